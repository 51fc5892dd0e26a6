using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Evaluations by evaluation result, one entry per monthly period.
    /// </summary>
    public class EvaluationsChartOutput
    {
        public ChartDataWithSeries[] Periods { get; set; }
    }
}
