/*
 * Maps rows of table CvaOperacionDeletion in schema Sos. Each row repeats every scalar column of
 * SosCvaOperacion with the same lengths and nullability, and adds the Borrado fields: when, by
 * whom and why a row was deleted. The class declares no navigation properties, so all copied ids
 * are plain values and loading a row brings in no related entities.
 */
using Abp.Domain.Entities.Auditing;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Cva
{
    /// <summary>
    /// Creation auditing stamps when this row itself was written, apart from DeletedOnUtc.
    /// </summary>
    [Table("CvaOperacionDeletion", Schema = "Sos")]
    public class SosCvaOperacionDeletion : CreationAuditedEntity<string>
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

        /// <summary>
        /// With no navigation properties here, PersonId and the other ids are not paired with
        /// related entities by convention.
        /// </summary>
        [Required]
        public long PersonId { get; set; }

        #endregion Sujeto

        #region Producto

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        #endregion Producto

        #region Forma pago

        public long? OrigenFondosId { get; set; }

        /// <summary>
        /// Non-nullable, so it is 0 on a new instance until set.
        /// </summary>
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

        public long? IdentificacionConcesionarioId { get; set; }

        public long? ProvinciaConcesionarioId { get; set; }

        public long? VehiculoTipoId { get; set; }

        [MaxLength(30)]
        public string VehiculoModelo { get; set; }

        [MaxLength(30)]
        public string VehiculoVersion { get; set; }

        #endregion Foo & Ser

        [MaxLength(500)]
        public string Comentarios { get; set; }

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        #region Borrado

        /// <summary>
        /// Required cannot flag an unset DateTime; an unset value is stored as DateTime.MinValue.
        /// </summary>
        [Required]
        public System.DateTime DeletedOnUtc { get; set; }

        [Required]
        public long DeletedByUserId { get; set; }

        /// <summary>
        /// Required with no MaxLength: non-null, unbounded, and validation rejects an empty reason.
        /// </summary>
        [Required]
        public string DeletionReason { get; set; }

        #endregion Borrado
    }
}
