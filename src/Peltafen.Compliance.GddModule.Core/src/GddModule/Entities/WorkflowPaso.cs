using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;
using Abp.Organizations;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// A step of a workflow, handled by an organization unit (OUTratamiento); PasoAnteriorId names
    /// the step it follows.
    /// </summary>
    public class WorkflowPaso : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int WorkflowId { get; set; }

        [Required]
        public string Paso { get; set; }

        public int? PasoAnteriorId { get; set; }

        [Required]
        public long OUTratamientoId { get; set; }

        public OrganizationUnit OUTratamiento { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
