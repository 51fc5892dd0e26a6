/*
 * Identifies an auditing stats service by name, with an Order fixed at construction for sorting.
 */
namespace Peltafen.Compliance.Auditing
{
    public class AuditingStatsServiceInfo
    {
        public AuditingStatsServiceInfo(string serviceName, int order)
        {
            ServiceName = serviceName;
            Order = order;
        }

        public string ServiceName { get; set; }

        public int Order { get; set; }
    }
}
