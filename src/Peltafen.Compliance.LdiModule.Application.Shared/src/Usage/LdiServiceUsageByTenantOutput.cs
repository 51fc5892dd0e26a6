/*
 * Returns a tenant's call counters together with its portfolio batch-control totals.
 */
namespace Peltafen.Compliance.LdiModule.Usage
{
    public class LdiServiceUsageByTenantOutput
    {
        public LdiServiceUsage ServiceUsage { get; set; }

        public LdiPortfolioBatchControlUsage BatchControlUsage { get; set; }
    }
}
