// Stand-in for the Abp.ZeroCore package (not served here): ITenantStore (used by ABP's tenant resolvers and SettingManager) over ITenantCache.
using Abp.Dependency;

namespace Abp.MultiTenancy
{
    public class TenantStore : ITenantStore, ITransientDependency
    {
        private readonly ITenantCache _tenantCache;

        public TenantStore(ITenantCache tenantCache)
        {
            _tenantCache = tenantCache;
        }

        public TenantInfo Find(int tenantId)
        {
            var tenant = _tenantCache.GetOrNull(tenantId);
            return tenant == null ? null : new TenantInfo(tenant.Id, tenant.TenancyName);
        }

        public TenantInfo Find(string tenancyName)
        {
            var tenant = _tenantCache.GetOrNull(tenancyName);
            return tenant == null ? null : new TenantInfo(tenant.Id, tenant.TenancyName);
        }
    }
}
