/*
 * Maps one operation row to table CvaOperacion in schema Sos, with a string key and ABP creation
 * auditing. It shares the tenant, expansion, operation, subject, amount, branch and business-rule
 * columns of SosConcesionariosOperacion. In place of the invoice and payment amounts it has a
 * Forma pago block and vehicle fields, and it allows 500 characters of comments. Only
 * OperacionTipo, Person, Producto, MonedaOperacion, EmpresaTransaccion and SucursalTransaccion
 * have navigation properties; the other ids are plain columns.
 */
using Abp.Domain.Entities.Auditing;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Cva
{
    [Table("CvaOperacion", Schema = "Sos")]
    public class SosCvaOperacion : CreationAuditedEntity<string>
    {
        #region Tenant & Expansion

        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool EsManual { get; set; }

        [Required]
        public int Expansion { get; set; }

        [MaxLength(128)]
        public string ExpansionFromId { get; set; }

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
        public System.DateTime FechaOperacion { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required]
        public System.DateTime FechaInformacion { get; set; }

        #endregion Osiris, Petunia

        #region Sujeto

        [Required]
        public long PersonId { get; set; }

        #endregion Sujeto

        #region Producto

        /// <summary>
        /// Unlike SosConcesionariosOperacion, this class has no Cuenta navigation, so CuentaId is a
        /// plain nullable column rather than a convention-paired link.
        /// </summary>
        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        #endregion Producto

        #region Forma pago

        /// <summary>
        /// None of the three Forma pago ids has a navigation property. ModalidadPagoId is
        /// non-nullable, so it is 0 on a new instance until set, while the other two may be null.
        /// </summary>
        public long? OrigenFondosId { get; set; }

        [Required]
        public long ModalidadPagoId { get; set; }

        public long? CanalOperacionId { get; set; }

        #endregion Forma pago

        #region OTROS DATOS

        [Required]
        public long MonedaOperacionId { get; set; }

        [Required]
        public decimal MontoMonedaOperacion { get; set; }

        [Required]
        public decimal MontoMonedaLocal { get; set; }

        [Required]
        public double Coeficiente { get; set; }

        #endregion OTROS DATOS

        #region  SUCURSAL TRANSACCIÓN

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        #endregion  SUCURSAL TRANSACCIÓN

        #region Foo & Ser

        /// <summary>
        /// These three ids are nullable and have no navigation properties.
        /// </summary>
        public long? IdentificacionConcesionarioId { get; set; }

        public long? ProvinciaConcesionarioId { get; set; }

        public long? VehiculoTipoId { get; set; }

        /// <summary>
        /// VehiculoModelo and VehiculoVersion are optional and capped at 30 characters each.
        /// </summary>
        [MaxLength(30)]
        public string VehiculoModelo { get; set; }

        [MaxLength(30)]
        public string VehiculoVersion { get; set; }

        #endregion Foo & Ser

        /// <summary>
        /// Twice the 255-character limit used in SosConcesionariosOperacion.
        /// </summary>
        [MaxLength(500)]
        public string Comentarios { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        /// <summary>
        /// The bool flags default to false on a new instance.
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

        /// <summary>
        /// Paired with the non-nullable PersonId, so the link is required.
        /// </summary>
        public Person Person { get; set; }

        #endregion Sujeto

        #region Producto

        public Descriptive Producto { get; set; }

        #endregion Producto

        #region

        public SosMoneda MonedaOperacion { get; set; }

        #endregion

        #region SucursalTransaccion

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }

        #endregion SucursalTransaccion

        #endregion FK
    }
}
