using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// An item of a description type; its legend is unique within the type.
    /// </summary>
    public class ItemDescripcion : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int TipoDescripcionId { get; set; }

        [Required]
        public string Leyenda { get; set; }

        public string Abreviatura { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
