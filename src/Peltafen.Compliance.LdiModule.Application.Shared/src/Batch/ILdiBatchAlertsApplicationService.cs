/*
 * Operations on batch alerts: reading an alert, managing its attachments, reading the evaluation
 * behind it and that evaluation's history, and recording how an alert was treated.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public interface ILdiBatchAlertsApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// Alerts are looked up by a string id, while attachments use long ids.
        /// </summary>
        Task<SourceKindBatchControlAlertDto> GetSourceKindBatchAlert(EntityDto<string> input);

        Task DeleteAlertAttachment(EntityDto<long> input);

        Task UpdateAlertAttachment(SourceKindBatchControlAlertAttachmentEditInput input);

        Task<SourceKindBatchControlAlertAttachmentDto[]> GetSourceKindBatchAlertAttachments(string alertId);

        Task<SourceKindBatchControlAlertAttachmentDto> GetSourceKindBatchAlertAttachmentForEdit(EntityDto<long> input);

        Task<FileDto> GetSourceKindBatchAlertAttachmentFileDto(EntityDto<long> input);

        Task<EvaluationDetailsMatches> GetEvaluationDetailsMatches(long evaluationId);

        Task<EvaluationDto[]> GetEvaluationHistory(long fromEvaluationId);

        Task<EvaluationDto[]> GetMoreEvaluationHistory(long fromEvaluationId);

        /// <summary>
        /// Recording a treatment takes the alert id together with an online evaluation input, and
        /// returns the alert.
        /// </summary>
        Task<SourceKindBatchControlAlertDto> RegisterAlertTreatment(SourceKindBatchControlAlertInput input);
    }
}
