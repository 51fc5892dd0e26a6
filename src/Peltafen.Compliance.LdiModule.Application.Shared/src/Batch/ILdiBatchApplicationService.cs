/*
 * Declares the batch control contract on ABP: IApplicationService marks it as an application
 * service, and ITransientDependency has the container create a new instance on each resolve.
 * Configuration calls take and return the edit, detail, schedule and list DTOs. The Launch and
 * Schedule calls return only a Task, so a caller learns nothing beyond completion or an exception.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Batch controls: their configuration, schedule, runs, exports and reports.
    /// </summary>
    public interface ILdiBatchApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// The result is a BatchControlConfigDto, which carries the Id that the EntityDto-based
        /// calls below expect.
        /// </summary>
        Task<BatchControlConfigDto> CreateOrUpdateBatchControlConfig(BatchControlConfigEditInput input);

        Task DeleteBatchControlConfig(EntityDto input);

        Task<BatchControlDetails> GetBatchControlConfigForDetails(EntityDto input);

        Task<BatchControlConfigEditDto> GetBatchControlConfigForEdit(EntityDto input);

        Task<BatchControlConfigScheduleInput> GetBatchControlConfigForSchedule(EntityDto input);

        Task<PagedResultDto<BatchControlConfigDto>> GetBatchControlConfigForUIList(BatchControlConfigListInput input);

        Task<BatchControlExportConfiguration> GetBatchControlExportConfiguration(EntityDto input);

        Task<ListResultDto<ExportConfigurationDto>> GetBatchControlExportConfigurations();

        Task<BatchControlExportConfigurationEditInput> CreateOrUpdateBatchControlExportConfiguration(BatchControlExportConfigurationEditInput input);

        /// <summary>
        /// Unlike the other reads, this takes two raw ids: the control and a batch control record,
        /// as listed by GetBatchControlRecordsForUIList. The report comes back as a FileDto.
        /// </summary>
        Task<FileDto> GetBatchControlReport(long controlId, long batchControlRecordId);

        Task<PagedResultDto<PersonControlRecordDto>> GetPeopleEvaluatedByControlForUIList(PersonControlRecordListInput input);

        Task<PagedResultDto<BatchControlRecordDto>> GetBatchControlRecordsForUIList(BatchControlRecordListInput input);

        Task LaunchBatchControlProcess(EntityDto input);

        Task LaunchBatchExportProcess(BatchControlExportLaunchInput input);

        Task RecoverBatchControlConfig(EntityDto input);

        Task ScheduleBatchControlProcess(BatchControlConfigScheduleInput input);
    }
}
