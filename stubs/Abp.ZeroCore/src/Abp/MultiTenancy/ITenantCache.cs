// Stand-in for the Abp.ZeroCore package (not served here): lookup of a tenant's basic data by id or tenancy name.
using System.Threading.Tasks;

namespace Abp.MultiTenancy
{
    public interface ITenantCache
    {
        TenantCacheItem GetOrNull(int tenantId);

        TenantCacheItem GetOrNull(string tenancyName);

        Task<TenantCacheItem> GetOrNullAsync(int tenantId);
    }

    public class TenantCacheItem
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string TenancyName { get; set; }

        public string ConnectionString { get; set; }

        public int? EditionId { get; set; }

        public bool IsActive { get; set; }
    }
}
