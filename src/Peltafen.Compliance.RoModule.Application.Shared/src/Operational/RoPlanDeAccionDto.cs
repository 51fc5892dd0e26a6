/*
 * Carries an action plan through its lifecycle. Creation comes from the inherited creation audit
 * fields; an execution step records a comment, user and time; a verification step records an
 * opinion, user, time and effectiveness. Each relation appears as a raw key and, when loaded, as
 * an expanded DTO, and SystemLogs lists the plan's log entries.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPlanDeAccionDto : CreationAuditedEntityDto<string> // Id
    {
        public RoPlanDeAccionTargetType TargetType { get; set; }
        public string InputEntityId { get; set; } // external
        public string OutputEntityId { get; set; } // external
        public string Title { get; set; }
        public string Details { get; set; }
        public long ResponsibleOUId { get; set; } // external
        public long? ResponsibleUserId { get; set; } // external
        public DateTime? EstimatedCompletionDate { get; set; }
        /// <summary>
        /// A byte, so it ranges 0 to 255. RoPlanDeAccionStep1EditInput supplies the execution
        /// comment and RoPlanDeAccionStep2EditInput the verification opinion and effectiveness.
        /// </summary>
        public byte CurrentStep { get; set; }
        public string ExecutionWorkflowInstanceId { get; set; } // external
        /// <summary>
        /// ExecutionCommentId and VerificationOpinionId are keys to long-text records. Their
        /// content arrives in ExecutionComment and VerificationOpinion.
        /// </summary>
        public string ExecutionCommentId { get; set; } // internal -> RoClobDataDto
        public long? ExecutionUserId { get; set; } // external
        public DateTime? ExecutionTime { get; set; }
        public string VerficationWorkflowInstanceId { get; set; } // external
        public string VerificationOpinionId { get; set; } // internal -> RoClobDataDto
        public long? VerificationUserId { get; set; } // external
        public DateTime? VerificationTime { get; set; }
        public RoPlanDeAccionEfectividad Efectividad { get; set; }
        public OrganizationUnitDto ResponsibleOU { get; set; } // external
        public UserListDto ResponsibleUser { get; set; } // external
        public RoClobDataDto ExecutionComment { get; set; } // internal
        public UserListDto ExecutionUser { get; set; } // external
        public RoClobDataDto VerificationOpinion { get; set; } // internal
        public UserListDto VerificationUser { get; set; } // external
        public ICollection<RoPlanDeAccionSystemLogDto> SystemLogs { get; set; } // internal
    }
}
