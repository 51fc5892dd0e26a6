using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// An API call of a company (EmpresaId); its name is unique per company and tenant.
    /// </summary>
    public class Api : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public string Nombre { get; set; }

        public string Descripcion { get; set; }

        [Required]
        public string LlamadaApi { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
