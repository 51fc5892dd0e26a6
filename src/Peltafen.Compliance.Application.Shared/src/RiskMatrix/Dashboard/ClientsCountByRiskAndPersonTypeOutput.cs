/*
 * Pairs a person type with the chart data points produced for it.
 */
using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    public class ClientsCountByRiskAndPersonTypeOutput
    {
        public PersonTypeDto PersonType { get; set; }
        public ChartData[] Data { get; set; }
    }
}
