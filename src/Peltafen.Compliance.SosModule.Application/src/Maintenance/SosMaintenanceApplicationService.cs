/*
 * Exposes an authorized, tenant-side HTTP POST action that passes the tenant id from
 * GetCurrentTenantOrCrash and the session user id to SosMaintenanceJobLauncher, which enqueues the
 * recomputation of the tenant's registered accumulators.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Timing;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Maintenance
{
    /// <summary>
    /// Any caller must be logged in, and the action also requires the Sos.Tenant.Management
    /// permission.
    /// </summary>
    [AbpAuthorize]
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class SosMaintenanceApplicationService : SosApplicationServiceBase, ISosMaintenanceApplicationService
    {
        private readonly SosMaintenanceJobLauncher _maintenanceJobLauncher;

        public SosMaintenanceApplicationService(SosMaintenanceJobLauncher maintenanceJobLauncher)
        {
            _maintenanceJobLauncher = maintenanceJobLauncher;
        }

        /// <summary>
        /// Zařadí do fronty přepočet registrovaných akumulátorů aktuálního tenanta.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Sos.Tenant.Management")]
        public async Task RecomputeRegisteredAcumulators()
        {
            var tenantId = GetCurrentTenantOrCrash();
            // UserId is nullable, so .Value throws InvalidOperationException when the session has
            // no user.
            var userId = AbpSession.UserId.Value;

            // The action completes when the launcher's enqueue call completes.
            await _maintenanceJobLauncher.EnqueueRecomputeRegisteredAcumulatorsProcessAsync(tenantId, userId);
        }
    }
}
