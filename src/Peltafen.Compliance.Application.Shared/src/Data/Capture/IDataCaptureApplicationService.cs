/*
 * Declares the data-capture application service. It creates, reads, lists and deletes API and
 * plain-text import configurations, and returns API configurations as files. It also looks up
 * repositories, their columns' options and option mappings by repository and column name. Deriving
 * from ITransientDependency lets ABP's container register implementations with a transient
 * lifetime.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Data.Capture
{
    public interface IDataCaptureApplicationService : IApplicationService, ITransientDependency
    {
        Task CreateOrUpdateApiImportConfiguration(ApiImportConfigurationEditInput input);

        Task<PlainTextImportConfigurationEditInput> CreateOrUpdatePlainTextImportConfiguration(PlainTextImportConfigurationEditInput input);

        /// <summary>
        /// There are two deletes, a general one and one for API configurations. Both take only the
        /// long id wrapped in an EntityDto&lt;long&gt;.
        /// </summary>
        Task DeleteImportConfiguration(EntityDto<long> input);

        Task DeleteImportConfigurationApi(EntityDto<long> input);

        Task<ApiImportConfigurationEditDto> GetApiImportConfigurationForEdit(EntityDto<long> input);

        Task<PagedResultDto<ImportConfigurationApiDto>> GetApiImportConfigurationForList(PagedSortedAndFilteredInputDto input);

        /// <summary>
        /// Both file methods return a FileDto for the configuration whose id is given: this one as
        /// a doc file, the next as JSON.
        /// </summary>
        Task<FileDto> GetApiImportConfigurationDocFileDto(EntityDto<long> input);

        Task<FileDto> GetApiImportConfigurationJsonFileDto(EntityDto<long> input);

        Task<PlainTextImportConfigurationEditInput[]> GetPlainTextImportConfigurations(
            string repositoryName
            );

        Task<Repository[]> GetRepositories(
            GetRepositoriesInput input
            );

        Task<OptionMapping[]> GetRepositoryColumnOptionsMappings(
            string repositoryName,
            string columnName
            );

        Task<RepositoryColumnOptions[]> GetRepositoryColumnsOptions(
            string repositoryName
            );
    }
}
