using System;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Source kind and period of the situation chart.
    /// </summary>
    public class SituationBySourceKindInput
    {
        public int SourceKindId { get; set; }

        public DateTime From { get; set; }

        public DateTime To { get; set; }
    }
}
