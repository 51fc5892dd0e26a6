using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.RiskMatrix.Operational;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A supplier: the supplier data of a person (table People.Supplier, one row per person),
    /// with its due dilligence state and its external user.
    /// </summary>
    [Table("Supplier", Schema = "People")]
    public class Supplier : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [MaxLength(150)]
        public string ApellidoMaterno { get; set; }

        [MaxLength(150)]
        public string ApellidoPaterno { get; set; }

        [MaxLength(150)]
        public string PrimerNombre { get; set; }

        [MaxLength(150)]
        public string SegundoNombre { get; set; }

        public DateTime? FechaConstitucionSociedad { get; set; }

        public DateTime? FechaInscripcion { get; set; }

        [MaxLength(20)]
        public string NumeroInscripcion { get; set; }

        public long? FormaJuridicaId { get; set; }

        public long? ActividadId { get; set; }

        public long? CondicionFiscalId { get; set; }

        public DateTime? FechaIngreso { get; set; }

        [MaxLength(256)]
        public string NombreContactoPagos { get; set; }

        [MaxLength(256)]
        public string TelefonoPagos { get; set; }

        [MaxLength(256)]
        public string MailPagos { get; set; }

        public bool EsPep { get; set; }

        [MaxLength(128)]
        public string PepRelation { get; set; }

        [MaxLength(128)]
        public string PepTitularName { get; set; }

        [MaxLength(128)]
        public string PepPolitcalPosition { get; set; }

        [MaxLength(128)]
        public string PepOrganization { get; set; }

        public DateTime? PepStartPosition { get; set; }

        public DateTime? PepEndPosition { get; set; }

        public bool? EsSujetoObligado { get; set; }

        public long? TipoSujetoObligadoId { get; set; }

        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }

        public long? CurrentDueDilligenceProcessId { get; set; }

        public long? ExternalUserId { get; set; }

        public long? RiskAssessmentId { get; set; }

        public int? RiskAssessmentIgr { get; set; }

        public decimal? RiskAssessmentPonderacionTotal { get; set; }

        public string SerializedDynFormData { get; set; }

        /// <summary>
        /// Last time the supplier or its person's related data (addresses, documents, accounts) changed.
        /// </summary>
        public DateTime? SystemLastModificationTime { get; set; }

        // The supplier's own identification and business data (UpdateSupplier); the supplier
        // import model carries the person's columns under these names.
        [MaxLength(128)]
        public string Identification { get; set; }

        public long? IdentificationTypeId { get; set; }

        [NotMapped]
        public string Name => Person?.Name;

        public PersonType? PersonType { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        [MaxLength(256)]
        public string BusinessName { get; set; }

        [MaxLength(256)]
        public string MainContribution { get; set; }

        [MaxLength(256)]
        public string RepresentanteLegal { get; set; }

        public long? AgenteRetencionId { get; set; }

        public bool ContabilidadEnLinea { get; set; }

        [MaxLength(128)]
        public string IdTributaria { get; set; }

        /// <summary>
        /// The company the supplier belongs to (none when people are shared between companies).
        /// </summary>
        public int? EmpresaId { get; set; }

        /// <summary>
        /// The attached form data (Data.DynFormData).
        /// </summary>
        public long? PersonalDFormDataId { get; set; }

        /// <summary>
        /// The supplier's main person: the person the supplier is (PersonId). A supplier keeps
        /// its person, so null leaves it as it is.
        /// </summary>
        [NotMapped]
        public long? MainPersonId
        {
            get { return PersonId == 0 ? null : PersonId; }
            set { if (value.HasValue) PersonId = value.Value; }
        }

        public Person Person { get; set; }

        public Descriptive Actividad { get; set; }

        public Descriptive CondicionFiscal { get; set; }

        public Descriptive TipoSujetoObligado { get; set; }

        public Descriptive FormaJuridica { get; set; }

        public RiskAssessment RiskAssessment { get; set; }
    }
}
