using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// The workflow of a process (Proceso) of a company; its steps are WorkflowPaso.
    /// </summary>
    public class Workflow : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public string Proceso { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
