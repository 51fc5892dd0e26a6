using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// A data repository of a company; its columns are RepositorioColumna.
    /// </summary>
    public class Repositorio : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public string Descripcion { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
