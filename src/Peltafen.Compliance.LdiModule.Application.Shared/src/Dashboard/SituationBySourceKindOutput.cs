using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Situation chart data of one source kind, returned with the kind itself.
    /// </summary>
    public class SituationBySourceKindOutput
    {
        public HostSourceKindDto SourceKind { get; set; }

        public ChartData[] Data { get; set; }
    }
}
