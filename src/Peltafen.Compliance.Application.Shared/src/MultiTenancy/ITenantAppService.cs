/*
 * Declares tenant administration: paged listing, creation from input or from a template, edit
 * loading and updates, deletion, feature editing and reset, and admin unlock. Reads, deletes,
 * resets and unlocks take an EntityDto whose int Id selects the tenant. Both updates take their
 * own input types.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.MultiTenancy
{
    public interface ITenantAppService : IApplicationService, ITransientDependency
    {
        Task<PagedResultDto<TenantListDto>> GetTenants(GetTenantsInput input);
        Task CreateTenant(CreateTenantInput input);
        Task CreateTenantTemplate(CreateTenantTemplateInput input);
        Task<TenantEditDto> GetTenantForEdit(EntityDto input);
        Task UpdateTenant(TenantEditDto input);
        Task DeleteTenant(EntityDto input);
        Task<GetTenantFeaturesEditOutput> GetTenantFeaturesForEdit(EntityDto input);
        Task UpdateTenantFeatures(UpdateTenantFeaturesInput input);
        Task ResetTenantSpecificFeatures(EntityDto input);
        Task UnlockTenantAdmin(EntityDto input);
    }
}
