/*
 * One alert from a batch control. It links to the control, the execution, the person record and
 * the evaluation, and holds creation and treatment audit, expiry, opinion and the alert
 * configuration it came from.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.LdiModule.Evaluations;
using Peltafen.Compliance.LdiModule.Alerts;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class SourceKindBatchControlAlertDto : EntityDto<string>
    {
        public string AlertName { get; set; }

        public long BatchControlConfigId { get; set; }

        public long BatchControlRecordId { get; set; }

        public long PersonControlRecordId { get; set; }

        public long EvaluationId { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public long CreatedByUserId { get; set; }

        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Treatment time and user are nullable and stay null until set, unlike the creation
        /// fields.
        /// </summary>
        public DateTime? TreatedOnUtc { get; set; }

        public long? TreatedByUserId { get; set; }

        public string Opinion { get; set; }

        public SourceKindAlertConfig Configuration { get; set; }

        /// <summary>
        /// Related records are carried as nested DTOs in addition to their ids.
        /// </summary>
        public PersonControlRecordDto PersonControlRecord { get; set; }

        public EvaluationDto Evaluation { get; set; }

        public UserListDto CreatedByUser { get; set; }

        public UserListDto TreatedByUser { get; set; }
    }
}
