using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Tenant-scoped reads of SosAlertApplicationService.TenantIntendedAlerts.
    /// </summary>
    internal static class SosAlertQueryExtensions
    {
        /// <summary>
        /// The tenant's alerts.
        /// </summary>
        public static IQueryable<SosAlert> Scope(this IQueryable<SosAlert> query, int tenantId)
        {
            return query.Where(x => x.TenantId == tenantId);
        }

        /// <summary>
        /// The tenant's customer with the given id; null when there is none.
        /// </summary>
        public static Task<Customer> FirstOrDefaultAsync(this IRepository<Customer, long> repository, int tenantId, long id)
        {
            return repository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
        }
    }
}
