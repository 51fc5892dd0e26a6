/*
 * Returns one link in a corporate structure. It joins a legal person (PersonaJuridica) to a
 * related person and gives the nomina type, an optional parent link, share and vote figures,
 * declaration flags and comments.
 */
using Peltafen.Compliance.Commons;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People.Structures
{
    public class CorporateStructureDto : FullAuditedEntityDto<long>
    {
        /// <summary>
        /// Expanded objects that sit beside PersonaJuridicaId and RelatedPersonId below, which
        /// carry the same links as plain numbers.
        /// </summary>
        public PersonDto2 PersonaJuridica { get; set; }
        public PersonDto2 RelatedPerson { get; set; }
        public DescriptiveDto TipoNomina { get; set; }

        public long PersonaJuridicaId { get; set; }
        public long RelatedPersonId { get; set; }
        /// <summary>
        /// A null ParentId means this link has no parent link.
        /// </summary>
        public long? ParentId { get; set; }
        public long TipoNominaId { get; set; }
        public int? CantidadCuotas { get; set; }
        public int? CantidadAcciones { get; set; }
        public decimal? PorcentajeAcciones { get; set; }
        public decimal? PorcentajeCapital { get; set; }
        public decimal? PorcentajeVotos { get; set; }
        public long? TipoPersonaControlanteId { get; set; }
        public long? TipoSociedadId { get; set; }
        public long? TipoSocioId { get; set; }
        public long? TipoRelacionId { get; set; }
        /// <summary>
        /// Nullable bools keep three states: true, false, or null when unset.
        /// </summary>
        public bool? DeclaracionFacta { get; set; }
        public bool? DeclaracionSsoo { get; set; }
        public bool? DeclaracionCrs { get; set; }
        public bool? DeclaracionPep { get; set; }
        public string LugarEstablecimiento { get; set; }
        public bool? CotizaEnBolsa { get; set; }
        public bool? ResidenciaDistintasJurisdicciones { get; set; }
        public string Comentarios { get; set; }
    }
}
