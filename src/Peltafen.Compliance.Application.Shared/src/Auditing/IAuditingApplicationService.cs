/*
 * Declares a service that lists the names of auditing stats services and returns the stats for one
 * named service.
 */
using System.Threading.Tasks;
using Abp.Application.Services;

namespace Peltafen.Compliance.Auditing
{
    public interface IAuditingApplicationService : IApplicationService
    {
        Task<AuditingHubDto> GetAuditingStatsServiceNames();
        Task<AuditingStats> GetAuditingStats(string serviceName);
    }
}
