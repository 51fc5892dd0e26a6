using Abp.Application.Features;
using Abp.Dependency;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// The tenant's subscription cap for Ldi evaluations: its feature Ldi.Limits.MaxMonthlyEvaluationsLimit,
    /// null when that is not a number above zero (no limit).
    /// </summary>
    public static class TenantCapExtensions
    {
        extension(Tenant tenant)
        {
            public int? Cap => int.TryParse(IocManager.Instance.Resolve<IFeatureChecker>().GetValue(tenant.Id, "Ldi.Limits.MaxMonthlyEvaluationsLimit"), out var cap) && cap > 0 ? cap : null;
        }
    }
}
