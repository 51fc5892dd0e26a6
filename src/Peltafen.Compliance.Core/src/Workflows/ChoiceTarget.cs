/*
 * Maps one target of a workflow choice to Workflows.ChoiceTarget: the step that the choice named
 * by ChoiceId leads to. It has a string key, ABP auditing and a tenant filter.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// A step that a choice leads to.
    /// </summary>
    [Table("ChoiceTarget", Schema = "Workflows")]
    public class ChoiceTarget : AuditedEntity<string>, IMustHaveTenant
    {
        /// <summary>
        /// Overrides the inherited string Id only to mark it as key and limit it to 50 characters.
        /// </summary>
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ChoiceId { get; set; }

        [Required]
        [MaxLength(50)]
        public string TargetStepId { get; set; }
    }
}
