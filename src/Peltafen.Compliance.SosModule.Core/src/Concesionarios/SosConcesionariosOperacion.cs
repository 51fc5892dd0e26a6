/*
 * Maps one operation row to table ConcesionariosOperacion in schema Sos, with a string key and ABP
 * creation auditing but no modification or deletion stamps. Most ids sit beside a navigation
 * property in the FK region, and EF Core pairs them by the navigation name plus Id convention. A
 * nullable id gives an optional link and a non-nullable one a required link.
 * SosConcesionariosOperacionDeletion repeats these scalar columns and adds deletion data.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    [Table("ConcesionariosOperacion", Schema = "Sos")]
    public class SosConcesionariosOperacion : CreationAuditedEntity<string>
    {
        #region Tenant & Expansion

        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool EsManual { get; set; }

        [Required]
        public int Expansion { get; set; }

        /// <summary>
        /// ExpansionFromId is capped at 128 characters and has no navigation property, so it is
        /// stored as a plain string column.
        /// </summary>
        [MaxLength(128)]
        public string ExpansionFromId { get; set; }

        /// <summary>
        /// ExpansionConfig, AcumulatorInfo and AlertConfigurations set no length, so they take the
        /// provider's unbounded text type.
        /// </summary>
        public string ExpansionConfig { get; set; }

        #endregion Tenant & Expansion

        #region Osiris, Petunia

        public string AcumulatorInfo { get; set; }

        public string AlertConfigurations { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required, MaxLength(128)]
        public string OperacionNro { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required]
        public long OperacionTipoId { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required]
        public DateTime FechaOperacion { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required]
        public DateTime FechaInformacion { get; set; }

        #endregion Osiris, Petunia

        #region Sujeto

        /// <summary>
        /// Non-nullable, so by convention the Person link is required.
        /// </summary>
        [Required]
        public long PersonId { get; set; }

        #endregion Sujeto

        #region Producto

        /// <summary>
        /// Nullable, so the Cuenta link is optional; ProductoId below works the same way for
        /// Producto.
        /// </summary>
        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        #endregion Producto

        #region OTROS DATOS

        [Required]
        public long MonedaOperacionId { get; set; }

        /// <summary>
        /// The two amounts and Coeficiente are stored side by side, and this class derives none of
        /// them from the others. Coeficiente is a double while the amounts are decimal.
        /// </summary>
        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        [Required]
        public double Coeficiente { get; set; }

        #endregion OTROS DATOS

        #region SUCURSAL TRANSACCIÓN

        [Required]
        public int EmpresaTransaccionId { get; set; }

        /// <summary>
        /// An operation always names a company but may leave the branch null, in which case
        /// SucursalTransaccion stays empty.
        /// </summary>
        public int? SucursalTransaccionId { get; set; }

        #endregion SUCURSAL TRANSACCIÓN

        #region Foo & Ser

        /// <summary>
        /// No navigation property matches this id, so it is a plain nullable column here.
        /// </summary>
        public long? PersonIntervinienteId { get; set; }

        /// <summary>
        /// Required makes the column non-null and, in DataAnnotations validation, rejects null and
        /// empty strings; the value holds at most 20 characters.
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string Dominio { get; set; }

        public DateTime? FechaFactura { get; set; }

        [MaxLength(30)]
        public string NumeroFactura { get; set; }

        [MaxLength(30)]
        public string NumeroRecibo { get; set; }

        /// <summary>
        /// These payment amounts are nullable, so an amount that was not given stays null and is
        /// stored differently from an explicit zero.
        /// </summary>
        public decimal? MontoFactura { get; set; }

        public decimal? MontoCheque { get; set; }

        public decimal? MontoDeposito { get; set; }

        public decimal? MontoEfectivo { get; set; }

        public decimal? MontoFinanciado { get; set; }

        public decimal? MontoTomaUsado { get; set; }

        public decimal? MontoTransferencia { get; set; }

        #endregion Foo & Ser

        [MaxLength(255)]
        public string Comentarios { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        /// <summary>
        /// A new instance has all three flags false until they are set.
        /// </summary>
        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        #region FK

        #region Osiris, Petunia

        /// <summary>Dato de Operación</summary>
        public Descriptive OperacionTipo { get; set; }

        #endregion Osiris, Petunia

        #region Sujeto

        public Person Person { get; set; }

        #endregion Sujeto

        #region Producto

        /// <summary>
        /// Paired with CuentaId; it is empty whenever that id is null.
        /// </summary>
        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        #endregion Producto

        #region OTROS DATOS

        public SosMoneda MonedaOperacion { get; set; }

        #endregion OTROS DATOS

        #region SucursalTransaccion

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }

        #endregion SucursalTransaccion

        #endregion FK
    }
}
