/*
 * Declares the parametrization calls in groups of the same shape. Each group has a CreateOrUpdate
 * call taking an edit input, a Delete call taking one EntityDto<long> id, a GetForEdit call and a
 * paged list call. Alert configurations, schedules and capture configurations add Approve, Disable
 * or Launch calls keyed by a single id.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Sos parametrization: accumulators, alert configurations and schedules, account-opening
    /// rules, capture configurations, currencies and thresholds.
    /// </summary>
    public interface ISosParametrizationApplicationService : IApplicationService
    {
        /// <summary>
        /// Returns only a Task. Of the CreateOrUpdate calls here, only those for account-opening
        /// rules, currencies and thresholds hand back the saved record's DTO.
        /// </summary>
        Task CreateOrUpdateAcumulador(SosAcumulatorConfigurationEditInput input);

        Task DeleteAcumulador(EntityDto<long> input);

        /// <summary>
        /// Every list call here takes the same
        /// NamePagedSortedAndFilteredWithShowDeletedItemsInputDto and returns a PagedResultDto of
        /// its group's DTO.
        /// </summary>
        Task<PagedResultDto<SosAcumulatorConfigurationDto>> GetAcumuladoresForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task<SosAcumulatorConfigurationEditDto> GetAcumuladorForEdit(EntityDto<long> input);

        /// <summary>
        /// Takes the same EntityDto&lt;long&gt; id as DeleteAcumulador. Capture configurations are
        /// the one group here without a Recover call.
        /// </summary>
        Task RecoverAcumulador(EntityDto<long> input);

        /// <summary>
        /// Approve, Disable and LaunchAuditoriaIncumplimiento take only an EntityDto&lt;long&gt;
        /// and return no value, so a caller must read the configuration again to see any change.
        /// </summary>
        Task ApproveAlertConfig(EntityDto<long> input);

        Task CreateOrUpdateAlertConfig(SosAlertConfigurationEditInput input);

        Task DeleteAlertConfig(EntityDto<long> input);

        Task DisableAlertConfig(EntityDto<long> input);

        Task<SosAlertConfigurationEditDto> GetAlertConfigForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosAlertConfigurationDto>> GetAlertConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task LaunchAuditoriaIncumplimiento(EntityDto<long> input);

        Task RecoverAlertConfig(EntityDto<long> input);

        Task CreateOrUpdateAlertSchedule(SosAlertScheduleConfigurationEditInput input);

        Task DeleteAlertSchedule(EntityDto<long> input);

        Task<SosAlertScheduleConfigurationEditDto> GetAlertScheduleForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosAlertScheduleConfigurationDto>> GetAlertScheduleForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task LaunchAlertGenerationBackgroundJob(EntityDto<long> input);

        Task RecoverAlertSchedule(EntityDto<long> input);

        Task<SosAperturacionOperacionCuentaPersonConfigDto> CreateOrUpdateAperturacionOperacionCuentaPerson(SosAperturacionOperacionCuentaPersonConfigEditInput input);

        Task DeleteAperturacionOperacionCuentaPerson(EntityDto<long> input);

        Task<SosAperturacionOperacionCuentaPersonConfigEditDto> GetAperturacionOperacionCuentaPersonForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosAperturacionOperacionCuentaPersonConfigDto>> GetAperturacionOperacionCuentaPersonForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task RecoverAperturacionOperacionCuentaPerson(EntityDto<long> input);

        Task CreateOrUpdateCaptureConfig(SosCaptureConfigurationEditInput input);

        Task DeleteCaptureConfig(EntityDto<long> input);

        Task<SosCaptureConfigurationEditDto> GetCaptureConfigForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosCaptureConfigurationDto>> GetCaptureConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        /// <summary>
        /// Unlike GetCaptureConfigForEdit, takes a SosCaptureConfigurationInputDto, whose Id of 0
        /// asks for a new configuration. Both calls return SosCaptureConfigurationEditDto.
        /// </summary>
        Task<SosCaptureConfigurationEditDto> GetSosCaptureConfigurationAsync(SosCaptureConfigurationInputDto input);

        /// <summary>
        /// Both GetLaunchBusinessProcess calls take an EntityDto&lt;long&gt; and return
        /// SosCaptureLaunchBusinessProcessOnlyDto. The two LaunchCapture calls take the same id
        /// type and return nothing.
        /// </summary>
        Task<SosCaptureLaunchBusinessProcessOnlyDto> GetLaunchBusinessProcessControl(EntityDto<long> input);

        Task<SosCaptureLaunchBusinessProcessOnlyDto> GetLaunchBusinessProcessWithoutCaptureDialogInfo(EntityDto<long> input);

        Task LaunchCaptureBackgroundJob(EntityDto<long> input);

        Task LaunchCaptureBackgroundJobWithoutCapture(EntityDto<long> input);

        Task<SosMonedaDto> CreateOrUpdateMoneda(SosMonedaEditInput input);

        Task DeleteMoneda(EntityDto<long> input);

        Task<SosMonedaEditDto> GetMonedaForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosMonedaDto>> GetMonedasForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task RecoverMoneda(EntityDto<long> input);

        Task<SosUmbralDto> CreateOrUpdateUmbral(SosUmbralEditInput input);

        Task DeleteUmbral(EntityDto<long> input);

        /// <summary>
        /// Returns SosUmbralEditInput, the very type CreateOrUpdateUmbral takes. The other groups
        /// return a separate EditDto from their GetForEdit call.
        /// </summary>
        Task<SosUmbralEditInput> GetUmbralForEdit(EntityDto<long> input);

        Task<PagedResultDto<SosUmbralDto>> GetUmbralesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task RecoverUmbral(EntityDto<long> input);
    }
}
