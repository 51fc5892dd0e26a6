/*
 * Declares the host-side contract for sources and source kinds. Create and edit share one call
 * each, and a null Id in the edit input means create.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;

namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// Host-side sources and source kinds shared by every tenant.
    /// </summary>
    public interface ILdiHostConfigurationApplicationService : IApplicationService, ITransientDependency
    {
        Task<HostSourceDto> CreateOrUpdateHostSource(HostSourceEditInput input);

        Task<HostSourceKindDto> CreateOrUpdateHostSourceKind(HostSourceKindEditInput input);

        Task DeleteHostSource(EntityDto input);

        Task DeleteHostSourceKind(EntityDto input);

        Task<HostSourceEditInput> GetSourceForEdit(EntityDto input);

        Task<HostSourceKindDto[]> GetSourceKindsForSelect();

        Task<PagedResultDto<HostSourceListOutput>> GetSources(HostSourceListInput input);

        /// <summary>
        /// Returns the updated HostSourceDto, so the caller can read the enabled state after
        /// toggling.
        /// </summary>
        Task<HostSourceDto> ToggleSourceEnabled(EntityDto input);
    }
}
