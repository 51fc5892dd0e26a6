/*
 * Declares the alert and case calls as asynchronous ABP application-service methods, so every
 * caller awaits a Task. Single-record calls take either an EntityDto<long> or a bare long id. Some
 * calls are built to pair: one call returns the shape another call accepts, and one list input
 * feeds two listings.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Alerts and cases: listing, detail and report, treatment, forced closure, attachments and
    /// the start of their workflows.
    /// </summary>
    public interface ISosAlertApplicationService : IApplicationService
    {
        /// <summary>
        /// Takes the same SosAlertAttachmentEditInput as UpdateAlertAttachment, so one input object
        /// can be passed to either call.
        /// </summary>
        Task AttachOrUpdateCustomerDocument(SosAlertAttachmentEditInput input);

        Task DeleteAlertAttachment(EntityDto<long> input);

        Task ForceAlertsClosure(SosAlertForceClosureEditInput input);

        Task<SosAlertDto> GetAlert(EntityDto<long> input);

        Task<FileDto> GetAlertAttachmentFileDto(EntityDto<long> input);

        Task<SosAlertAttachmentDto> GetAlertAttachmentForEdit(EntityDto<long> input);

        Task<SosAlertAttachmentDto[]> GetAlertAttachments(long alertId);

        Task<FileDto> GetAlertReport(long id);

        Task<PagedResultDto<SosAlertDto>> GetAlertsByPersonForList(SosAlertByPersonListInput input);

        /// <summary>
        /// Takes the same input and returns the same output type as GetAllAlerts: a
        /// SosAlertListOutput of SosAlertListDto rows.
        /// </summary>
        Task<SosAlertListOutput> GetAlertsForList(SosAlertListInput input);

        Task<SosAlertListOutput> GetAllAlerts(SosAlertListInput input);

        Task<SosAlertConfigurationDto[]> GetAlertsForSelect();

        /// <summary>
        /// Takes the same SosIntendedAlertsListInput as GetForzableAlertsFromUserIntended, and its
        /// rows are of the type StartWorkflowOfAlert returns.
        /// </summary>
        Task<SosAlertStartWorkflowDto[]> GetAlertsWithMissingWorkflowFromUserIntended(SosIntendedAlertsListInput input);

        /// <summary>
        /// Returns the SosCaseCoverEditInput type that UpdateCaseCover takes, so the same object
        /// can be edited and sent back.
        /// </summary>
        Task<SosCaseCoverEditInput> GetCaseCoverEditInput(EntityDto<long> input);

        Task<SosCaseDto> GetCaseWithAlertsWithoutOriginal(long caseNumber);

        Task<SosCuentaPersonDto[]> GetCuentasForPerson(long personId);

        Task<SosAlertDto[]> GetForzableAlertsFromUserIntended(SosIntendedAlertsListInput input);

        Task<SosAlertDto> GetForViewAsync(EntityDto<long> input);

        Task<CustomerDocumentDto[]> GetSelectableCustomerDocuments(long alertId);

        Task MarkAlertAsUnusualAndRemoveOperationsFromStatistics(SosMarkAlertAsUnusualInput input);

        Task<SosAlertDto> RegisterAlertTreatment(SosAlertTreatmentEditInput input);

        Task<SosAlertStartWorkflowDto> StartWorkflowOfAlert(EntityDto<long> input);

        Task UpdateAlertAttachment(SosAlertAttachmentEditInput input);

        Task UpdateCaseCover(SosCaseCoverEditInput input);
    }
}
