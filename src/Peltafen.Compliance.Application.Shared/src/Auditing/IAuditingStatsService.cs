/*
 * Contract for one source of auditing statistics, with a ServiceName, an Order, and stats for a
 * tenant id that may be null.
 */
using System.Threading.Tasks;

namespace Peltafen.Compliance.Auditing
{
    public interface IAuditingStatsService
    {
        string ServiceName { get; }
        int Order { get; }
        Task<AuditingStats> GetStatsAsync(int? tenantId);
    }
}
