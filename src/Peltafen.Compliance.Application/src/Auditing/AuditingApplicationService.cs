/*
 * Exposes the registered auditing statistics services to callers. Both methods resolve every
 * IAuditingStatsService from the IoC container and then release all of them in a finally block, in
 * reverse order of resolution, even when an exception is thrown. One method lists the services'
 * names and orders. The other runs the service whose name matches exactly for the current tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.Auditing;

public class AuditingApplicationService : ComplianceAppServiceBase, IAuditingApplicationService
{
    public Task<AuditingHubDto> GetAuditingStatsServiceNames()
    {
        var serviceInfos = new HashSet<AuditingStatsServiceInfo>();

        var services = IocManager.Instance.ResolveAll<IAuditingStatsService>();

        try
        {
            for (var serviceIndex = 0; serviceIndex < services.Length; serviceIndex++)
            {
                var statsService = services[serviceIndex];
                serviceInfos.Add(new AuditingStatsServiceInfo(statsService.ServiceName, statsService.Order));
            }
        }
        finally
        {
            for (var serviceIndex = services.Length - 1; serviceIndex >= 0; serviceIndex--)
            {
                var statsService = services[serviceIndex];
                IocManager.Instance.Release(statsService);
            }
        }

        // OrderBy sorts ascending, so services with orders 2, 0 and 1 are listed as 0, 1, 2.
        return Task.FromResult(new AuditingHubDto
            { Services = serviceInfos.OrderBy(x => x.Order).ToArray() });
    }

    public async Task<AuditingStats> GetAuditingStats(
        string serviceName
    )
    {
        var tenantId = GetCurrentTenantIdOrCrash();
        var services = IocManager.Instance.ResolveAll<IAuditingStatsService>();
        try
        {
            // Only the first exact, case-sensitive name match is used when several services share
            // a name.
            var service = services.FirstOrDefault(x => x.ServiceName == serviceName);
            if (service is not null)
            {
                // Awaiting inside the try makes the finally block release the services only after
                // the stats call has completed.
                return await service.GetStatsAsync(tenantId);
            }
        }
        finally
        {
            for (var serviceIndex = services.Length - 1; serviceIndex >= 0; serviceIndex--)
            {
                var statsService = services[serviceIndex];
                IocManager.Instance.Release(statsService);
            }
        }

        // An unknown or null service name yields an empty AuditingStats rather than an error.
        return new AuditingStats();
    }
}
