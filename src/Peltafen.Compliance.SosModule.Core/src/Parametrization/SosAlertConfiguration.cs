/*
 * Maps a named, per-tenant alert definition to table AlertConfiguration in schema Sos with full
 * ABP auditing, so edits are stamped and deletes are soft. It links to a workflow definition and
 * optionally to an approving user, and keeps its rules as serialized text.
 */
using Abp.Auditing;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Within one tenant, two configurations cannot share a Name, but different tenants can use the
    /// same one.
    /// </summary>
    [Table("AlertConfiguration", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosAlertConfiguration.Indexes.Uk)]
    public class SosAlertConfiguration : FullAuditedEntity<long>
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosAlertConfiguration";
        }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        [Required, MaxLength(50)]
        public string WorkflowId { get; set; }

        /// <summary>
        /// With a string column type, EF Core stores the enum by member name, so renaming a member
        /// breaks reading rows saved under the old name.
        /// </summary>
        [Required, Column(TypeName = "nvarchar(32)")]
        public SosWorkflowMappingMode WorkflowMappingMode { get; set; }

        [Required, Column(TypeName = "nvarchar(32)")]
        public SosAlertSkipOption PersonSkipOption { get; set; }

        [Required]
        public bool GroupPersonInCases { get; set; }

        public int? DaysToExpiration { get; set; }

        /// <summary>
        /// Validation accepts 0 through 5 inclusive; 6 is rejected.
        /// </summary>
        [Required, Range(0, 5)]
        public int RiskLevel { get; set; }

        public string Documentation { get; set; }

        [Required]
        public string SerializedRuleSet { get; set; }

        public string SerializedAuditoriaIncumplimiento { get; set; }

        [Required]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Both approval fields are nullable; while they stay null, ApprovedByUser is empty.
        /// </summary>
        public DateTime? ApprovedOnUtc { get; set; }

        public long? ApprovedByUserId { get; set; }

        [Required]
        public int TenantId { get; set; }

        #region FK

        public WorkflowDefinition Workflow { get; set; }

        public User ApprovedByUser { get; set; }

        #endregion FK
    }
}
