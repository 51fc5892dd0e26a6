/*
 * Receives a create or update of a corporate structure link. Besides the link's own fields, it
 * carries the related person's identification, identification type, empresa, name, person type and
 * tax id, so one input can describe that person as well.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.People.Structures
{
    public class CorporateStructureEditInput
    {
        public string RelatedPersonIdentification { get; set; }
        public long RelatedPersonIdentificationTypeId { get; set; }
        public int? RelatedPersonEmpresaId { get; set; }

        /// <summary>
        /// MaxLength treats null as valid, so these text fields stay optional and only their length
        /// is bounded.
        /// </summary>
        [MaxLength(256)]
        public string RelatedPersonName { get; set; }
        public PersonType RelatedPersonType { get; set; }
        [MaxLength(128)]
        public string RelatedPersonIdTributaria { get; set; }

        public long? Id { get; set; }
        /// <summary>
        /// [Required] on a long is met by its default as well, so 0 passes this check. The same
        /// holds for RelatedPersonId and TipoNominaId.
        /// </summary>
        [Required]
        public long PersonaJuridicaId { get; set; }
        [Required]
        public long RelatedPersonId { get; set; }
        public long? ParentId { get; set; }
        [Required]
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
        public bool? DeclaracionFacta { get; set; }
        public bool? DeclaracionSsoo { get; set; }
        public bool? DeclaracionCrs { get; set; }
        public bool? DeclaracionPep { get; set; }
        [MaxLength(128)]
        public string LugarEstablecimiento { get; set; }
        public bool? CotizaEnBolsa { get; set; }
        public bool? ResidenciaDistintasJurisdicciones { get; set; }
        public string Comentarios { get; set; }
    }
}
