/*
 * Defines the stored row of a payment service provider operation and the row its data is copied to
 * on deletion. Both are keyed by a string Id and carry creation audit fields. The deletion row
 * repeats every scalar column of the operation, but none of its navigation properties, and adds
 * who deleted it, when and why. The operation's id columns are the ones the Psp data set reads for
 * pick lists and RiskLevel lookups.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// A payment service provider operation, keyed by a string Id; Coeficiente is optional.
    /// </summary>
    [Table("PspOperacion", Schema = "Sos")]
    public class SosPspOperacion : CreationAuditedEntity<string>
    {
        /// <summary>
        /// Like the other value-type columns marked Required, this one is non-nullable in the model
        /// whether or not it carries the attribute.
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

        /// <summary>
        /// The operation number is a required text of up to 128 characters, separate from the
        /// string key.
        /// </summary>
        [Required]
        [MaxLength(128)]
        public string OperacionNro { get; set; }

        [Required]
        public long OperacionTipoId { get; set; }

        [Required]
        public DateTime FechaOperacion { get; set; }

        [Required]
        public DateTime FechaInformacion { get; set; }

        /// <summary>
        /// Every operation belongs to a person, reachable through the Person navigation; the
        /// account is optional.
        /// </summary>
        [Required]
        public long PersonId { get; set; }

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? ModalidadPagoId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long? ActividadPersonaId { get; set; }

        /// <summary>
        /// The currency id is paired with the MonedaOperacion navigation by the usual Entity
        /// Framework naming convention.
        /// </summary>
        [Required]
        public long MonedaOperacionId { get; set; }

        /// <summary>
        /// Two required amounts are kept: one in the operation's currency and one in local
        /// currency.
        /// </summary>
        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        /// <summary>
        /// Coeficiente is a nullable double, while both amounts are decimals.
        /// </summary>
        public double? Coeficiente { get; set; }

        /// <summary>
        /// The company id is an int, unlike the long ids of the lookups.
        /// </summary>
        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        [MaxLength(50)]
        public string TarjetaNro { get; set; }

        /// <summary>
        /// Origin and destination country ids are each turned into a RiskLevel column by the Psp
        /// data set.
        /// </summary>
        public long? PaisOrigenId { get; set; }

        public long? PaisDestinoId { get; set; }

        [MaxLength(50)]
        public string IdTributariaOrigen { get; set; }

        [MaxLength(50)]
        public string IdTributariaDestino { get; set; }

        [MaxLength(50)]
        public string CbuOrigen { get; set; }

        [MaxLength(50)]
        public string CbuDestino { get; set; }

        /// <summary>
        /// The CBU type ids are also RiskLevel lookups of the Psp data set; the CBU texts
        /// themselves are not.
        /// </summary>
        public long? TipoCbuOrigenId { get; set; }

        public long? TipoCbuDestinoId { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// OperacionTipo and Producto both point to Descriptive rows, through OperacionTipoId and
        /// ProductoId.
        /// </summary>
        public Descriptive OperacionTipo { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public SosMoneda MonedaOperacion { get; set; }

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }
    }

    /// <summary>
    /// Copy of a deleted PSP operation with its creation data and who deleted it, when and why.
    /// </summary>
    [Table("PspOperacionDeletion", Schema = "Sos")]
    public class SosPspOperacionDeletion : CreationAuditedEntity<string>
    {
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

        public long? ModalidadPagoId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long? ActividadPersonaId { get; set; }

        [Required]
        public long MonedaOperacionId { get; set; }

        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        public double? Coeficiente { get; set; }

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        [MaxLength(50)]
        public string TarjetaNro { get; set; }

        public long? PaisOrigenId { get; set; }

        public long? PaisDestinoId { get; set; }

        [MaxLength(50)]
        public string IdTributariaOrigen { get; set; }

        [MaxLength(50)]
        public string IdTributariaDestino { get; set; }

        [MaxLength(50)]
        public string CbuOrigen { get; set; }

        [MaxLength(50)]
        public string CbuDestino { get; set; }

        public long? TipoCbuOrigenId { get; set; }

        public long? TipoCbuDestinoId { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// The three deletion fields are all required, so a deletion row cannot be stored without a
        /// time, a user and a reason.
        /// </summary>
        [Required]
        public DateTime DeletedOnUtc { get; set; }

        [Required]
        public long DeletedByUserId { get; set; }

        [Required]
        public string DeletionReason { get; set; }
    }
}
