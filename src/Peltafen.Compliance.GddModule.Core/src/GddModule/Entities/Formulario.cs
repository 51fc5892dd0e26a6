using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// A form of a module (Modulo) of a company, over a repository; its name is unique per module,
    /// company and tenant.
    /// </summary>
    public class Formulario : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public string Modulo { get; set; }

        [Required]
        public string Nombre { get; set; }

        [Required]
        public int RepositorioId { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
