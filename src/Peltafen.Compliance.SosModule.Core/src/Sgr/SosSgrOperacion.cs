/*
 * Maps SGR operations and their deletion copies to two tables of the Sos schema. The live row
 * takes creation auditing from its ABP base class. The deletion row repeats every operation column
 * and adds its own creation and deletion fields, so a removed operation keeps who created it, who
 * deleted it and why. The live class links to the operation type, person, account and product
 * through id properties paired with navigation properties. The deletion copy holds only the ids.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// An exchange operation of a mutual guarantee society (SGR), keyed by a string Id.
    /// </summary>
    [Table("SgrOperacion", Schema = "Sos")]
    public class SosSgrOperacion : CreationAuditedEntity<string>
    {
        /// <summary>
        /// Value-type columns such as this int are non-nullable, so they map to NOT NULL whether or
        /// not [Required] is present.
        /// </summary>
        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool EsManual { get; set; }

        /// <summary>
        /// Expansion is a plain int. ExpansionFromId is optional and capped at 128 characters, the
        /// same length as OperacionNro.
        /// </summary>
        [Required]
        public int Expansion { get; set; }

        [MaxLength(128)]
        public string ExpansionFromId { get; set; }

        /// <summary>
        /// ExpansionConfig, AcumulatorInfo and AlertConfigurations set no MaxLength, so their
        /// columns have no length limit.
        /// </summary>
        public string ExpansionConfig { get; set; }

        public string AcumulatorInfo { get; set; }

        public string AlertConfigurations { get; set; }

        [Required]
        [MaxLength(128)]
        public string OperacionNro { get; set; }

        [Required]
        public long OperacionTipoId { get; set; }

        [Required]
        public DateTime FechaOperacion { get; set; }

        [Required]
        public DateTime FechaInformacion { get; set; }

        [Required]
        public long PersonId { get; set; }

        /// <summary>
        /// CuentaId, ProductoId and OficialCuentaUserId are nullable; when CuentaId is null, the
        /// Cuenta navigation stays null as well.
        /// </summary>
        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OficialCuentaUserId { get; set; }

        [Required]
        public long MonedaOperacionId { get; set; }

        /// <summary>
        /// Both amounts are decimal, so they keep exact values.
        /// </summary>
        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        /// <summary>
        /// Unlike the amounts, Coeficiente is a double, so it is stored as floating point.
        /// </summary>
        [Required]
        public double Coeficiente { get; set; }

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        /// <summary>
        /// The property name is used as it stands. It is capped at 128 characters, like
        /// BusinessRulesIdentifier on SosCaptureBusinessRulesProcessControl, but here it is
        /// optional.
        /// </summary>
        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        /// <summary>
        /// BusinessRules0 and BusinessRules1 have the same names as the two rule-stage flags on
        /// SosCaptureBusinessRulesProcessControl.
        /// </summary>
        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// OperacionTipo and Producto are both Descriptive and are matched by convention to
        /// OperacionTipoId and ProductoId.
        /// </summary>
        public Descriptive OperacionTipo { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }
    }

    /// <summary>
    /// Copy of a deleted SGR operation; the creation data is held in its own CreatedByUserId and
    /// CreatedOnUtc columns.
    /// </summary>
    [Table("SgrOperacionDeletion", Schema = "Sos")]
    public class SosSgrOperacionDeletion : Entity<string>
    {
        /// <summary>
        /// Every column from here to BusinessRules1 mirrors SosSgrOperacion, so a change to one
        /// class must be repeated in the other.
        /// </summary>
        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool EsManual { get; set; }

        [Required]
        public int Expansion { get; set; }

        [MaxLength(128)]
        public string ExpansionFromId { get; set; }

        public string ExpansionConfig { get; set; }

        public string AcumulatorInfo { get; set; }

        public string AlertConfigurations { get; set; }

        [Required]
        [MaxLength(128)]
        public string OperacionNro { get; set; }

        [Required]
        public long OperacionTipoId { get; set; }

        [Required]
        public DateTime FechaOperacion { get; set; }

        [Required]
        public DateTime FechaInformacion { get; set; }

        [Required]
        public long PersonId { get; set; }

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OficialCuentaUserId { get; set; }

        [Required]
        public long MonedaOperacionId { get; set; }

        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        [Required]
        public double Coeficiente { get; set; }

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// This is nullable, like the creator id of a creation-audited entity, while CreatedOnUtc
        /// is required.
        /// </summary>
        public long? CreatedByUserId { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        [Required]
        public DateTime DeletedOnUtc { get; set; }

        /// <summary>
        /// Unlike CreatedByUserId, this is non-nullable, so every deletion row must name a user.
        /// </summary>
        [Required]
        public long DeletedByUserId { get; set; }

        /// <summary>
        /// As a required string, validation also rejects an empty reason, not only a null one.
        /// </summary>
        [Required]
        public string DeletionReason { get; set; }
    }
}
