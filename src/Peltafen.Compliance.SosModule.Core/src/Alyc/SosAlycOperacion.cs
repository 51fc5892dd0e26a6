/*
 * Defines two mirror tables for Alyc operations in the Sos schema. SosAlycOperacion holds a live
 * operation keyed by a string Id with ABP creation auditing. SosAlycOperacionDeletion repeats
 * every one of its columns and navigations and adds when, by whom and why the row was deleted.
 * Each operation belongs to a person and an account, may reference a boleto, carries two amounts,
 * and has Expansion, AcumulatorInfo and business-rule fields. The deletion record has no
 * relationship back to a live row, so a column added to one class has no counterpart in the other
 * until it is added there too.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// CreationAuditedEntity&lt;string&gt; supplies the string Id plus CreationTime and
    /// CreatorUserId, so no creation columns are declared here.
    /// </summary>
    [Table("AlycOperacion", Schema = "Sos")]
    public class SosAlycOperacion : CreationAuditedEntity<string>
    {
        public SosAlycOperacion()
        {
        }

        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool EsManual { get; set; }

        /// <summary>
        /// Expansion is a required int, while ExpansionFromId, ExpansionConfig, AcumulatorInfo and
        /// AlertConfigurations are optional strings. The last three declare no MaxLength, so EF
        /// Core maps them to the provider's unbounded string type.
        /// </summary>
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
        public DateTime FechaConcertacion { get; set; }

        [Required]
        public DateTime FechaLiquidacion { get; set; }

        /// <summary>
        /// BoletoId is nullable, so an operation need not reference a SosAlycBoleto; when it is
        /// set, it pairs with the Boleto navigation by name.
        /// </summary>
        public long? BoletoId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [Required]
        public long CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OrigenFondosId { get; set; }

        public long? ModalidadPagoId { get; set; }

        public long? OficialCuentaUserId { get; set; }

        [Required]
        public long MonedaOperacionId { get; set; }

        /// <summary>
        /// Both amounts are required decimals stored side by side; nothing in this class computes
        /// one from the other or from Coeficiente.
        /// </summary>
        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        /// <summary>
        /// Coeficiente is a nullable double rather than a decimal like the amounts, so it holds
        /// binary floating-point values and may be absent.
        /// </summary>
        public double? Coeficiente { get; set; }

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        public long? PaisTransaccionId { get; set; }

        [MaxLength(128)]
        public string CodigoSwift { get; set; }

        [MaxLength(128)]
        public string BancoCorresponsal { get; set; }

        [MaxLength(128)]
        public string BancoGirado { get; set; }

        [MaxLength(100)]
        public string Cotizacion { get; set; }

        [MaxLength(256)]
        public string BeneficiarioIdentification { get; set; }

        public long? BeneficiarioIdentificationTypeId { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        /// <summary>
        /// The three business-rule flags are required booleans; BusinessRulesIdentfier beside them
        /// is an optional string of up to 128 characters.
        /// </summary>
        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }


        /// <summary>
        /// Each navigation below pairs with the id property of the same name plus Id.
        /// OperacionTipo, Producto, OrigenFondos and ModalidadPago all point at Descriptive rows,
        /// so each needs its own id property to tell EF Core which relationship is which.
        /// </summary>
        public Descriptive OperacionTipo { get; set; }

        public SosAlycBoleto Boleto { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public Descriptive OrigenFondos { get; set; }

        public Descriptive ModalidadPago { get; set; }

        public User OficialCuentaUser { get; set; }

        public SosMoneda MonedaOperacion { get; set; }

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }

        public Pais PaisTransaccion { get; set; }

        public IdentificationType BeneficiarioIdentificationType { get; set; }

    }

    /// <summary>
    /// Deletion record for an Alyc operation: it carries a string Id and its own creation auditing
    /// like the live class, with the deletion data added after the copied columns.
    /// </summary>
    [Table("AlycOperacionDeletion", Schema = "Sos")]
    public class SosAlycOperacionDeletion : CreationAuditedEntity<string>
    {
        public SosAlycOperacionDeletion()
        {
        }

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
        public DateTime FechaConcertacion { get; set; }

        [Required]
        public DateTime FechaLiquidacion { get; set; }

        public long? BoletoId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [Required]
        public long CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OrigenFondosId { get; set; }

        public long? ModalidadPagoId { get; set; }

        public long? OficialCuentaUserId { get; set; }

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

        public long? PaisTransaccionId { get; set; }

        [MaxLength(128)]
        public string CodigoSwift { get; set; }

        [MaxLength(128)]
        public string BancoCorresponsal { get; set; }

        [MaxLength(128)]
        public string BancoGirado { get; set; }

        [MaxLength(100)]
        public string Cotizacion { get; set; }

        [MaxLength(256)]
        public string BeneficiarioIdentification { get; set; }

        public long? BeneficiarioIdentificationTypeId { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// Deletion time, user id and reason are all non-nullable; DeletionReason has no MaxLength,
        /// so it maps to an unbounded string column that rejects null.
        /// </summary>
        [Required]
        public DateTime DeletedOnUtc { get; set; }

        [Required]
        public long DeletedByUserId { get; set; }

        [Required]
        public string DeletionReason { get; set; }

        public Descriptive OperacionTipo { get; set; }

        public SosAlycBoleto Boleto { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public Descriptive OrigenFondos { get; set; }

        public Descriptive ModalidadPago { get; set; }

        public User OficialCuentaUser { get; set; }

        public SosMoneda MonedaOperacion { get; set; }

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }

        public Pais PaisTransaccion { get; set; }

        public IdentificationType BeneficiarioIdentificationType { get; set; }

        /// <summary>
        /// DeletedByUser pairs with DeletedByUserId; because that id is non-nullable, the
        /// relationship is required.
        /// </summary>
        public User DeletedByUser { get; set; }

    }
}
