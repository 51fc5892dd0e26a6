/*
 * Maps one workflow step to the Step table of schema Workflows. Its Id and WorkflowId share the
 * 50-character limit of WorkflowDefinition.Id and InitialStepId. No foreign key is declared, so a
 * step is tied to its definition only by the WorkflowId value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// A step of a workflow definition, treated in one organization unit (OUTratamientoId).
    /// </summary>
    [Table("Step", Schema = "Workflows")]
    public class Step : AuditedEntity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        /// <summary>
        /// As IMustHaveTenant, ABP filters queries on this value, so steps of other tenants stay
        /// out of results.
        /// </summary>
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string WorkflowId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public long OUTratamientoId { get; set; }

        public int? DaysToExpiration { get; set; }

        public bool CanBePosponed { get; set; }

        public string Procedure { get; set; }

        public JobAssignOption AssignOption { get; set; }

        public JobPriority JobPriority { get; set; }
    }
}
