/*
 * Carries one repository column: its title, data type and kind, an optional description type, and
 * the optional sizing values Precision, Escala and LongitudCaracter.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A column of a repository.
    /// </summary>
    public class RepositorioColumnaDto : EntityDto
    {
        public int RepositorioId { get; set; }

        public string Titulo { get; set; }

        public int? TipoDescripcionId { get; set; }

        public DataType2 TipoDato { get; set; }

        public DataKind TipoInformacion { get; set; }

        public int? Precision { get; set; }

        public int? Escala { get; set; }

        public int? LongitudCaracter { get; set; }
    }
}
