namespace Peltafen.Compliance.Chart
{
    /// <summary>
    /// One point of a chart: its label, its value and any extra data the chart passes on.
    /// </summary>
    public class ChartData
    {
        public string Name { get; set; }

        public double Value { get; set; }

        public object Extra { get; set; }
    }
}
