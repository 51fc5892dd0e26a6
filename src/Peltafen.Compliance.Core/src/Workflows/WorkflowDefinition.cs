/*
 * Stores a tenant's workflow definition in schema Workflows; InitialStepId is optional, holds a
 * step's Id within the same 50-character limit, and has no foreign key declared.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Workflows
{
    [Table("WorkflowDefinition", Schema = "Workflows")]
    public class WorkflowDefinition : AuditedEntity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        /// <summary>
        /// [Required] adds nothing on a non-nullable int; the column is NOT NULL either way.
        /// </summary>
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public DefinitionState State { get; set; }

        [MaxLength(50)]
        public string InitialStepId { get; set; }
    }
}
