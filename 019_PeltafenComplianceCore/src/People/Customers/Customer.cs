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

        /// <summary>
        /// The person's company; the import model names it as a customer column.
        /// </summary>
        [NotMapped]
        public int? EmpresaId => Person?.EmpresaId;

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
