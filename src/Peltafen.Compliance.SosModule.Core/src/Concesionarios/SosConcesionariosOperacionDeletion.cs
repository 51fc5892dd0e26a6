/*
 * Maps rows of table ConcesionariosOperacionDeletion in schema Sos. Each row repeats every scalar
 * column of SosConcesionariosOperacion with the same lengths and nullability, and adds the Borrado
 * fields: when, by whom and why a row was deleted. The class declares no navigation properties, so
 * the copied ids are plain values and loading a row brings in no related entities.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// Creation auditing stamps when this row itself was written, and that stamp is stored apart
    /// from DeletedOnUtc.
    /// </summary>
    [Table("ConcesionariosOperacionDeletion", Schema = "Sos")]
    public class SosConcesionariosOperacionDeletion : CreationAuditedEntity<string>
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
        public DateTime FechaOperacion { get; set; }

        /// <summary>Dato de Operación</summary>
        [Required]
        public DateTime FechaInformacion { get; set; }

        #endregion Osiris, Petunia

        #region Sujeto

        /// <summary>
        /// With no Person navigation here, PersonId and the other copied ids are not paired with
        /// related entities by EF Core convention.
        /// </summary>
        [Required]
        public long PersonId { get; set; }

        #endregion Sujeto

        #region Producto

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        #endregion Producto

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

        #region SUCURSAL TRANSACCIÓN

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        #endregion SUCURSAL TRANSACCIÓN

        #region Foo & Ser

        public long? PersonIntervinienteId { get; set; }

        [Required]
        [MaxLength(20)]
        public string Dominio { get; set; }

        public DateTime? FechaFactura { get; set; }

        [MaxLength(30)]
        public string NumeroFactura { get; set; }

        [MaxLength(30)]
        public string NumeroRecibo { get; set; }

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

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        #region Borrado

        /// <summary>
        /// Required cannot flag an unset DateTime, because DateTime.MinValue is still a value; an
        /// unset one is stored as DateTime.MinValue.
        /// </summary>
        [Required]
        public DateTime DeletedOnUtc { get; set; }

        /// <summary>
        /// A plain long; this class has no User navigation for it.
        /// </summary>
        [Required]
        public long DeletedByUserId { get; set; }

        /// <summary>
        /// Required with no MaxLength: the column is non-null and unbounded, and validation rejects
        /// an empty reason.
        /// </summary>
        [Required]
        public string DeletionReason { get; set; }

        #endregion Borrado
    }
}
