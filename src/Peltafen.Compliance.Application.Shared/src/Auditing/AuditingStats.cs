using System.Collections.Generic;

namespace Peltafen.Compliance.Auditing
{
    /// <summary>
    /// The figures one auditing stats service shows on the auditing dashboard.
    /// </summary>
    public class AuditingStats
    {
        public string ServiceName { get; set; }

        public List<Listing> Stats { get; set; } = new List<Listing>();
    }
}
