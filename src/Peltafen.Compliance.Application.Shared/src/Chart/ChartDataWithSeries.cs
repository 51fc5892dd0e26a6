namespace Peltafen.Compliance.Chart
{
    /// <summary>
    /// A named series of chart points.
    /// </summary>
    public class ChartDataWithSeries
    {
        public string Name { get; set; }

        public ChartData[] Series { get; set; }
    }
}
