/*
 * Defines a live banking operation and its deletion record in the Sos schema, both keyed by a
 * string Id. SosBankingOperacion gets CreationTime and CreatorUserId from CreationAuditedEntity.
 * SosBankingOperacionDeletion derives from plain Entity, so it declares CreatedOnUtc and
 * CreatedByUserId itself next to the deletion time, user id and reason. Compared with the Alyc
 * operations, these rows have no boleto, FechaConcertacion or FechaLiquidacion. They also make the
 * account optional and the coefficient required, and they describe the other party through the
 * Otro columns.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Banking
{
    [Table("BankingOperacion", Schema = "Sos")]
    public class SosBankingOperacion : CreationAuditedEntity<string>
    {
        public SosBankingOperacion()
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

        /// <summary>
        /// PersonId is required but CuentaId is nullable, so a banking operation can belong to a
        /// person with no SosCuenta, in which case the Cuenta navigation is empty.
        /// </summary>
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

        /// <summary>
        /// Unlike in the Alyc classes, Coeficiente here is a required, non-nullable double, so
        /// every row stores a value, 0 if it is never assigned.
        /// </summary>
        [Required]
        public double Coeficiente { get; set; }

        [Required]
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        [MaxLength(128)]
        public string CodigoSwift { get; set; }

        /// <summary>
        /// The Otro columns hold the counterparty as free text rather than as foreign keys, so no
        /// navigation backs them; OtroIdPersona is capped at 50 characters and OtroTipoIdPersona at
        /// 30.
        /// </summary>
        [MaxLength(128)]
        public string OtroBanco { get; set; }  // Normalmente destino

        [MaxLength(128)]
        public string OtroCuenta { get; set; }  // Normalmente destino

        [MaxLength(50)]
        public string OtroIdPersona { get; set; }  // Normalmente origen

        [MaxLength(30)]
        public string OtroTipoIdPersona { get; set; }  // Normalmente origen

        [MaxLength(128)]
        public string OtroNombrePersona { get; set; }  // Normalmente origen

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        [Required]
        public bool SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }


        /// <summary>
        /// Each navigation below pairs by name with its id property; OperacionTipo and Producto
        /// both target Descriptive and are told apart by OperacionTipoId and ProductoId.
        /// </summary>
        public Descriptive OperacionTipo { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public User OficialCuentaUser { get; set; }

        public SosMoneda MonedaOperacion { get; set; }

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }



    }

    /// <summary>
    /// Any column added to SosBankingOperacion needs a matching property here, because no
    /// relationship connects the two tables.
    /// </summary>
    [Table("BankingOperacionDeletion", Schema = "Sos")]
    public class SosBankingOperacionDeletion : Entity<string>
    {
        public SosBankingOperacionDeletion()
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
        public string CodigoSwift { get; set; }

        [MaxLength(128)]
        public string OtroBanco { get; set; }  // Normalmente destino

        [MaxLength(128)]
        public string OtroCuenta { get; set; }  // Normalmente destino

        [MaxLength(50)]
        public string OtroIdPersona { get; set; }  // Normalmente origen

        [MaxLength(30)]
        public string OtroTipoIdPersona { get; set; }  // Normalmente origen

        [MaxLength(128)]
        public string OtroNombrePersona { get; set; }  // Normalmente origen

        [MaxLength(128)]
        public string BusinessRulesIdentfier { get; set; }

        /// <summary>
        /// SkipBusinessRules0 is nullable here but a required bool on the live class: a value from
        /// a live row converts implicitly to bool?, but reading it back from a deletion row needs a
        /// null check.
        /// </summary>
        public bool? SkipBusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules0 { get; set; }

        [Required]
        public bool BusinessRules1 { get; set; }

        /// <summary>
        /// CreatedByUserId is nullable and has no navigation, while CreatedOnUtc is required;
        /// together they take the place of the inherited creation fields on SosBankingOperacion.
        /// </summary>
        public long? CreatedByUserId { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        /// <summary>
        /// DeletedOnUtc and DeletedByUserId are non-nullable, and DeletionReason is a required
        /// string with no MaxLength, so every deletion row has a time, a user id and a non-null
        /// reason of any length.
        /// </summary>
        [Required]
        public DateTime DeletedOnUtc { get; set; }

        [Required]
        public long DeletedByUserId { get; set; }

        [Required]
        public string DeletionReason { get; set; }


        public Descriptive OperacionTipo { get; set; }

        public Person Person { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public User OficialCuentaUser { get; set; }

        public SosMoneda MonedaOperacion { get; set; }

        public Empresa EmpresaTransaccion { get; set; }

        public Sucursal SucursalTransaccion { get; set; }

        /// <summary>
        /// DeletedByUser pairs with the non-nullable DeletedByUserId, which makes that relationship
        /// required.
        /// </summary>
        public User DeletedByUser { get; set; }

    }
}
