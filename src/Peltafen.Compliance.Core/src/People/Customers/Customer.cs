using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.RiskMatrix.Operational;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A customer: the customer data of a person (table People.Customer, one row per person).
    /// </summary>
    [Table("Customer", Schema = "People")]
    public class Customer : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [MaxLength(150)]
        public string PrimerNombre { get; set; }

        [MaxLength(150)]
        public string SegundoNombre { get; set; }

        [MaxLength(150)]
        public string ApellidoPaterno { get; set; }

        [MaxLength(150)]
        public string ApellidoMaterno { get; set; }

        public DateTime? FechaNacimiento { get; set; }

        [MaxLength(256)]
        public string LugarNacimiento { get; set; }

        public long? NacionalidadId { get; set; }

        public long? SexoId { get; set; }

        public bool EsPep { get; set; }

        public long? PepPaisId { get; set; }

        [MaxLength(256)]
        public string PepCargo { get; set; }

        [MaxLength(256)]
        public string PepOrganismo { get; set; }

        public long? EstadoCivilId { get; set; }

        public long? OcupacionId { get; set; }

        public long? CondicionLaboralId { get; set; }

        public DateTime? FechaConstitucionSociedad { get; set; }

        public DateTime? FechaInscripcion { get; set; }

        [MaxLength(20)]
        public string NumeroInscripcion { get; set; }

        public long? FormaJuridicaId { get; set; }

        [MaxLength(256)]
        public string Email1 { get; set; }

        [MaxLength(256)]
        public string Email2 { get; set; }

        [MaxLength(64)]
        public string Phone1 { get; set; }

        [MaxLength(64)]
        public string Phone2 { get; set; }

        public bool? EsSujetoObligado { get; set; }

        public long? TipoSujetoObligadoId { get; set; }

        public long? ActividadId { get; set; }

        public long? CondicionFiscalId { get; set; }

        public DateTime? FechaIngreso { get; set; }

        public long? OficialCuentaUserId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long? PerfilInversorId { get; set; }

        public decimal? PerfilTransaccional { get; set; }

        public decimal? PerfilDocumental { get; set; }

        public DateTime? VencimientoKYC { get; set; }

        public long? RiskAssessmentId { get; set; }

        public int? RiskAssessmentIgr { get; set; }

        public decimal? RiskAssessmentPonderacionTotal { get; set; }

        public string SerializedDynFormData { get; set; }

        /// <summary>
        /// Last time the customer or its person's related data (addresses, activities, structure) changed.
        /// </summary>
        public DateTime? SystemLastModificationTime { get; set; }

        // The customer's own identification, business and credit data (UpdateCustomer).
        [MaxLength(128)]
        public string Identification { get; set; }

        public long? IdentificationTypeId { get; set; }

        [MaxLength(256)]
        public string BusinessName { get; set; }

        public PersonType? PersonType { get; set; }

        [MaxLength(256)]
        public string MainContribution { get; set; }

        public bool RetentionAgent { get; set; }

        [MaxLength(256)]
        public string MotherCompany { get; set; }

        public decimal? CreditAmount { get; set; }

        public int? CreditDays { get; set; }

        /// <summary>
        /// When the credit amount or days last changed; null once saved with no change.
        /// </summary>
        public DateTime? CreditInfoChange { get; set; }

        public ApprovalStatus? CreditStatus { get; set; }

        [MaxLength(128)]
        public string IdTributaria { get; set; }

        /// <summary>
        /// The company the customer belongs to (none when people are shared between companies);
        /// the import model names it as a customer column too.
        /// </summary>
        public int? EmpresaId { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        /// <summary>
        /// The attached form data (Data.DynFormData).
        /// </summary>
        public long? PersonalDFormDataId { get; set; }

        /// <summary>
        /// The customer's main person: the person the customer is (PersonId). A customer keeps
        /// its person, so null leaves it as it is.
        /// </summary>
        [NotMapped]
        public long? MainPersonId
        {
            get { return PersonId == 0 ? null : PersonId; }
            set { if (value.HasValue) PersonId = value.Value; }
        }

        public Person Person { get; set; }

        public Pais Nacionalidad { get; set; }

        public Descriptive Sexo { get; set; }

        public Descriptive Ocupacion { get; set; }

        public Descriptive CondicionLaboral { get; set; }

        public Descriptive TipoSujetoObligado { get; set; }

        public Descriptive Actividad { get; set; }

        public Descriptive CondicionFiscal { get; set; }

        public Descriptive FormaJuridica { get; set; }

        public User OficialCuentaUser { get; set; }

        public RiskAssessment RiskAssessment { get; set; }
    }
}
