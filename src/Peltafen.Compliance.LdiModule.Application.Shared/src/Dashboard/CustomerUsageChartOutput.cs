using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Service usage by service kind, one entry per monthly period.
    /// </summary>
    public class CustomerUsageChartOutput
    {
        public ChartDataWithSeries[] Periods { get; set; }
    }
}
