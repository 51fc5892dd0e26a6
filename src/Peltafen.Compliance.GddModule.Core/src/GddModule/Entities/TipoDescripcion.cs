using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// A description type of a company; its items are ItemDescripcion.
    /// </summary>
    public class TipoDescripcion : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public string Titulo { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
