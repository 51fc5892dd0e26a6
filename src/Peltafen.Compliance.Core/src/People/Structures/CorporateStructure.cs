/*
 * Rows forming a member tree for each legal person. Each row names a related person in a role
 * (TipoNomina), with optional share counts, percentages and declarations, and can nest under
 * another row through ParentId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Structures
{
    /// <summary>
    /// A member of the corporate structure of a legal person (PersonaJuridica): the related
    /// person, its role (TipoNomina) and its share.
    /// </summary>
    [Table("CorporateStructure", Schema = "People")]
    public class CorporateStructure : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// PersonaJuridicaId and RelatedPersonId both point to People.Person. Each pairs by name
        /// with its own navigation, PersonaJuridica and RelatedPerson.
        /// </summary>
        [Required]
        public long PersonaJuridicaId { get; set; }

        [Required]
        public long RelatedPersonId { get; set; }

        /// <summary>
        /// Null makes a top-level member. A value nests this row under another one, so a chain A →
        /// B → C models members of members.
        /// </summary>
        public long? ParentId { get; set; }

        [Required]
        public long TipoNominaId { get; set; }

        public int? CantidadCuotas { get; set; }

        public int? CantidadAcciones { get; set; }

        /// <summary>
        /// Nullable decimals with no range check here, so nothing stops a value above 100 or
        /// members summing past 100.
        /// </summary>
        public decimal? PorcentajeAcciones { get; set; }

        public decimal? PorcentajeCapital { get; set; }

        public decimal? PorcentajeVotos { get; set; }

        public long? TipoPersonaControlanteId { get; set; }

        public long? TipoSociedadId { get; set; }

        public long? TipoSocioId { get; set; }

        public long? TipoRelacionId { get; set; }

        /// <summary>
        /// Nullable bools, so null means not answered, which is distinct from false.
        /// </summary>
        public bool? DeclaracionFacta { get; set; }

        public bool? DeclaracionSsoo { get; set; }

        public bool? DeclaracionCrs { get; set; }

        public bool? DeclaracionPep { get; set; }

        [MaxLength(128)]
        public string LugarEstablecimiento { get; set; }

        public bool? CotizaEnBolsa { get; set; }

        public bool? ResidenciaDistintasJurisdicciones { get; set; }

        public string Comentarios { get; set; }

        public Person PersonaJuridica { get; set; }

        public Person RelatedPerson { get; set; }

        public CorporateStructure Parent { get; set; }

        public Descriptive TipoNomina { get; set; }
    }
}
