/*
 * Holds a flat copy of an operation record for the data layer, with one property per entity field
 * plus creation audit data. The parameterless constructor leaves every value at its default. The
 * other constructor copies each field from a SosCvaOperacion, one property at a time.
 */
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Cva
{
    public class SosCvaOperacionDataModel : DataModel
    {
        public SosCvaOperacionDataModel()
        {
            
        }

        /// <summary>
        /// Copies values as they are with no conversion or validation. A null source throws
        /// ArgumentNullException naming "source", before any property is set.
        /// </summary>
        public SosCvaOperacionDataModel(SosCvaOperacion source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Id is a string here, not a number, so lookups by id compare text.
            Id = source.Id;
            TenantId = source.TenantId;
            EsManual = source.EsManual;
            Expansion = source.Expansion;
            ExpansionFromId = source.ExpansionFromId;
            ExpansionConfig = source.ExpansionConfig;
            AcumulatorInfo = source.AcumulatorInfo;
            AlertConfigurations = source.AlertConfigurations;
            OperacionNro = source.OperacionNro;
            // Several foreign keys below share their names with the column names offered in
            // SosCvaOperacionCaptureOnlyRepositoryServices, e.g. OperacionTipoId, ModalidadPagoId
            // and SucursalTransaccionId.
            OperacionTipoId = source.OperacionTipoId;
            FechaOperacion = source.FechaOperacion;
            FechaInformacion = source.FechaInformacion;
            PersonId = source.PersonId;
            CuentaId = source.CuentaId;
            ProductoId = source.ProductoId;
            OrigenFondosId = source.OrigenFondosId;
            ModalidadPagoId = source.ModalidadPagoId;
            CanalOperacionId = source.CanalOperacionId;
            MonedaOperacionId = source.MonedaOperacionId;
            MontoMonedaOperacion = source.MontoMonedaOperacion;
            MontoMonedaLocal = source.MontoMonedaLocal;
            Coeficiente = source.Coeficiente;
            EmpresaTransaccionId = source.EmpresaTransaccionId;
            SucursalTransaccionId = source.SucursalTransaccionId;
            IdentificacionConcesionarioId = source.IdentificacionConcesionarioId;
            ProvinciaConcesionarioId = source.ProvinciaConcesionarioId;
            VehiculoTipoId = source.VehiculoTipoId;
            VehiculoModelo = source.VehiculoModelo;
            VehiculoVersion = source.VehiculoVersion;
            Comentarios = source.Comentarios;
            BusinessRulesIdentfier = source.BusinessRulesIdentfier;
            SkipBusinessRules0 = source.SkipBusinessRules0;
            BusinessRules0 = source.BusinessRules0;
            BusinessRules1 = source.BusinessRules1;

            // Only creation audit fields are carried over; no modification or deletion data is
            // copied.
            CreationTime = source.CreationTime;
            CreatorUserId = source.CreatorUserId;
        }

        public string Id { get; set; }

        public int TenantId { get; set; }

        public bool EsManual { get; set; }

        public int Expansion { get; set; }

        public string ExpansionFromId { get; set; }

        public string ExpansionConfig { get; set; }

        public string AcumulatorInfo { get; set; }

        public string AlertConfigurations { get; set; }

        public string OperacionNro { get; set; }

        /// <summary>
        /// Non-nullable: with the parameterless constructor this stays 0 until set, which matches
        /// no catalog row id offered in the options.
        /// </summary>
        public long OperacionTipoId { get; set; }

        public DateTime FechaOperacion { get; set; }

        public DateTime FechaInformacion { get; set; }

        public long PersonId { get; set; }

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OrigenFondosId { get; set; }

        /// <summary>
        /// ModalidadPagoId and MonedaOperacionId are required longs, while most other catalog
        /// references in this model are nullable.
        /// </summary>
        public long ModalidadPagoId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long MonedaOperacionId { get; set; }

        public decimal MontoMonedaOperacion { get; set; }

        public decimal MontoMonedaLocal { get; set; }

        /// <summary>
        /// Coeficiente is a double while both amounts are decimal, so arithmetic mixing them needs
        /// an explicit conversion.
        /// </summary>
        public double Coeficiente { get; set; }

        /// <summary>
        /// An int, matching the int key of the company repository that fills the
        /// EmpresaTransaccionId options.
        /// </summary>
        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        public long? IdentificacionConcesionarioId { get; set; }

        public long? ProvinciaConcesionarioId { get; set; }

        public long? VehiculoTipoId { get; set; }

        public string VehiculoModelo { get; set; }

        public string VehiculoVersion { get; set; }

        public string Comentarios { get; set; }

        public string BusinessRulesIdentfier { get; set; }

        /// <summary>
        /// These three flags, together with BusinessRulesIdentfier, are copied from the entity
        /// unchanged; nothing in this class sets or interprets them.
        /// </summary>
        public bool SkipBusinessRules0 { get; set; }

        public bool BusinessRules0 { get; set; }

        public bool BusinessRules1 { get; set; }
        
        /// <summary>
        /// Gets or sets the creation time.
        /// </summary>
        /// <value>
        /// The creation time.
        /// </value>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Gets or sets the creator user identifier.
        /// </summary>
        /// <value>
        /// The creator user identifier.
        /// </value>
        public long? CreatorUserId { get; set; }
    }
}
