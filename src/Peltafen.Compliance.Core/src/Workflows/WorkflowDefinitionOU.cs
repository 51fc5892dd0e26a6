using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// An organization unit that takes part in a workflow definition: the steps of the workflow
    /// are treated in its units.
    /// </summary>
    [Table("WorkflowDefinitionOU", Schema = "Workflows")]
    public class WorkflowDefinitionOU : AuditedEntity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string WorkflowId { get; set; }

        public long OrganizationUnitId { get; set; }

        [ForeignKey(nameof(OrganizationUnitId))]
        public OrganizationUnit OrganizationUnit { get; set; }
    }
}
