/*
 * Declares the tenant configuration contract. Client sources use ClientSourceEditInput both as
 * input and as result. Search configurations are written with SearchConfigurationEditInput but
 * come back as SearchConfigurationDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// The tenant's own sources and search configurations.
    /// </summary>
    public interface ILdiConfigurationApplicationService : IApplicationService, ITransientDependency
    {
        Task<ClientSourceEditInput> CreateOrUpdateClientSource(ClientSourceEditInput input);

        Task<SearchConfigurationDto> CreateOrUpdateSearchConfiguration(SearchConfigurationEditInput input);

        Task DeleteClientSource(EntityDto input);

        Task DeleteSearchConfiguration(EntityDto input);

        Task<ClientSourceEditInput> GetClientSourceForEdit(EntityDto input);

        Task<PagedResultDto<ClientSourceListOutput>> GetClientSourcesForUIList(ClientSourceListInput input);

        Task<SearchConfigurationDto> GetDefaultSearchConfiguration();

        Task<SearchConfigurationEditSettings> GetSearchConfigurationEditSettings(EntityDto input);

        Task<SearchConfigurationOption[]> GetSearchConfigurationOptions();

        Task<PagedResultDto<SearchConfigurationDto>> GetSearchConfigurations(SearchConfigurationListInput input);

        Task SetSearchConfigurationAsDefault(EntityDto input);

        /// <summary>
        /// Returns the source as a ClientSourceEditInput rather than only a Task, so the caller can
        /// read IsEnabled after the toggle.
        /// </summary>
        Task<ClientSourceEditInput> ToggleClientSourceEnabled(EntityDto input);
    }
}
