/*
 * Registers a new tenant, lists editions for selection, or fetches one edition by its int id. All
 * calls are asynchronous.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.Editions.Dto;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.MultiTenancy
{
    public interface ITenantRegistrationAppService : IApplicationService, ITransientDependency
    {
        Task<RegisterTenantOutput> RegisterTenant(RegisterTenantInput input);

        Task<EditionsSelectOutput> GetEditionsForSelect();

        Task<EditionSelectDto> GetEdition(int editionId);
    }
}
