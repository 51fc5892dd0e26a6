/*
 * Builds the security entry of the auditing dashboard for one tenant: counts of its non-deleted
 * roles and users, packed into a single Listing with two items. The tenant id is checked first.
 * The counts then run with the soft-delete and tenant filters switched off, so the tenant and
 * deletion conditions in each query are the only ones in force.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Auditing
{
    [UnitOfWork]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SecurityAuditingStatsService : AuditingStatsService, ITransientDependency
    {
        public override string ServiceName => typeof(SecurityAuditingStatsService).Name;

        public override async Task<AuditingStats> GetStatsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            AuditingStats stats = new AuditingStats() { ServiceName = ServiceName };

            var dbcntx = DbContextProvider.GetDbContext();

            // Because all three filters are off inside this block, dropping the TenantId or
            // IsDeleted condition from a count would count rows across tenants or include deleted
            // ones. Leaving the using block restores the filters.
            using (CurrentUnitOfWork.DisableFilter("SoftDelete", "MayHaveTenant", "MustHaveTenant"))
            {
                // The two counts are awaited one after the other because a single EF Core
                // DbContext cannot run queries concurrently.
                var roleCount = await dbcntx.Roles.CountAsync(x => x.TenantId == tenantId && !x.IsDeleted);
                var userCount = await dbcntx.Users.CountAsync(x => x.TenantId == tenantId && !x.IsDeleted);

                stats.Stats.Add(new Listing()
                {
                    Caption = L("SecurityAuditingStatsService"),
                    Legend = L("SecurityAuditingStatsService.Legend"),
                    Route = "/app/auditing/security",
                    Icon = "fas fa-lock",
                    Items = new ListItemCollection()
                    {
                        new ListItem()
                        {
                            // Each count is turned into a string with ToString, since
                            // ListItem.Value is assigned as text.
                            Caption = L("SecurityAuditingStatsService.ActiveRoles"),
                            Legend = L("SecurityAuditingStatsService.ActiveRoles.Legend"),
                            Icon = "fas fa-users",
                            Value = roleCount.ToString()
                        },
                        new ListItem()
                        {
                            Caption = L("SecurityAuditingStatsService.ActiveUsers"),
                            Legend = L("SecurityAuditingStatsService.ActiveUsers.Legend"),
                            Icon = "fas fa-user",
                            Value = userCount.ToString()
                        }
                    }
                });
            }

            return stats;
        }
    }
}
