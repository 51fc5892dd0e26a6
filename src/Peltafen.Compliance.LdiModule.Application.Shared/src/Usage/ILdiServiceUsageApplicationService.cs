using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.LdiModule.Usage
{
    /// <summary>
    /// Host-side view of how much each tenant uses the module.
    /// </summary>
    public interface ILdiServiceUsageApplicationService : IApplicationService, ITransientDependency
    {
        Task<LdiServiceUsageByTenantOutput> GetServiceUsageByTenant(LdiServiceUsageByTenantInput input);

        Task<PagedResultDto<TenantWithLastUsageDto>> GetTenantsWithLastUsage(TenantWithLastUsageListInput input);
    }
}
