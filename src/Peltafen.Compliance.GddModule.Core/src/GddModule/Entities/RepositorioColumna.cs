using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddModule.Entities
{
    /// <summary>
    /// A column of a repository. A column bound to a description type (TipoDescripcionId) has the
    /// Descripcion data type.
    /// </summary>
    public class RepositorioColumna : Entity, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int RepositorioId { get; set; }

        [Required]
        public string Titulo { get; set; }

        public int? TipoDescripcionId { get; set; }

        [Required]
        public DataType2 TipoDato { get; set; }

        [Required]
        public DataKind TipoInformacion { get; set; }

        public int? Precision { get; set; }

        public int? Escala { get; set; }

        public int? LongitudCaracter { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
    }
}
