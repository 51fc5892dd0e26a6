// Stand-in for the Abp.ZeroCore package (not served here): a feature value set for one tenant.
using Abp.Application.Features;

namespace Abp.MultiTenancy
{
    public class TenantFeatureSetting : FeatureSetting
    {
        public TenantFeatureSetting()
        {
        }

        public TenantFeatureSetting(int tenantId, string name, string value)
            : base(name, value)
        {
            TenantId = tenantId;
        }
    }
}
