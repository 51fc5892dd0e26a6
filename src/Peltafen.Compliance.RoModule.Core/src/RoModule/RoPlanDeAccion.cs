/*
 * Stores an action plan through its two stages. Each stage, execution and verification, has its
 * own workflow instance, its text kept as RoClobData, its acting user and its time. Responsibility
 * lies with an organization unit and, optionally, with one user. Creation auditing comes from
 * CreationAuditedEntity, and events go to SystemLogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// An action plan launched from a control execution or a risk evaluation (TargetType, with the
    /// launching record in InputEntityId). CurrentStep is 1 (execution), 2 (verification) or 0
    /// (finished); on verification the new execution or evaluation goes to OutputEntityId.
    /// </summary>
    [Table("PlanDeAccion", Schema = Consts.SchemaName)]
    public class RoPlanDeAccion : CreationAuditedEntity<string>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public RoPlanDeAccionTargetType TargetType { get; set; }

        /// <summary>
        /// Required and capped at 50 characters, like the other string ids in this entity.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string InputEntityId { get; set; }

        [MaxLength(50)]
        public string OutputEntityId { get; set; }

        /// <summary>
        /// Title is capped at 50 characters, while Details has no length cap.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Title { get; set; }

        public string Details { get; set; }

        [Required]
        public long ResponsibleOUId { get; set; }

        /// <summary>
        /// Optional. When it is null, only ResponsibleOUId names who is responsible.
        /// </summary>
        public long? ResponsibleUserId { get; set; }

        public DateTime? EstimatedCompletionDate { get; set; }

        /// <summary>
        /// A new instance starts at the byte default of 0, which the summary defines as finished,
        /// so the step has to be set when the plan is created.
        /// </summary>
        [Required]
        public byte CurrentStep { get; set; }

        [MaxLength(50)]
        public string ExecutionWorkflowInstanceId { get; set; }

        /// <summary>
        /// Points to a RoClobData row by its string Id, so the comment text itself lives outside
        /// this table.
        /// </summary>
        [MaxLength(50)]
        public string ExecutionCommentId { get; set; }

        public long? ExecutionUserId { get; set; }

        public DateTime? ExecutionTime { get; set; }

        /// <summary>
        /// Filled for the verification stage, together with VerificationOpinionId,
        /// VerificationUserId and VerificationTime.
        /// </summary>
        [MaxLength(50)]
        public string VerficationWorkflowInstanceId { get; set; }

        [MaxLength(50)]
        public string VerificationOpinionId { get; set; }

        public long? VerificationUserId { get; set; }

        public DateTime? VerificationTime { get; set; }

        /// <summary>
        /// Required, so a value is always stored; until one is assigned, it holds the enum's
        /// default.
        /// </summary>
        [Required]
        public RoPlanDeAccionEfectividad Efectividad { get; set; }

        #region FK

        public OrganizationUnit ResponsibleOU { get; set; }

        public User ResponsibleUser { get; set; }

        public RoClobData ExecutionComment { get; set; }

        public User ExecutionUser { get; set; }

        public RoClobData VerificationOpinion { get; set; }

        public User VerificationUser { get; set; }

        /// <summary>
        /// One RoPlanDeAccionSystemLog per event, linked by its PlanDeAccionId.
        /// </summary>
        public ICollection<RoPlanDeAccionSystemLog> SystemLogs { get; set; }

        #endregion FK
    }
}
