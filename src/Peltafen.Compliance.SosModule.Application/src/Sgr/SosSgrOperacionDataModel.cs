/*
 * Carries a SosSgrOperacion as a flat set of properties derived from DataModel. The copying
 * constructor fills every property from the entity, and the empty constructor lets callers create
 * an instance and set the properties one by one.
 */
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Sgr
{
    public class SosSgrOperacionDataModel : DataModel
    {
        public SosSgrOperacionDataModel() { }

        /// <summary>
        /// A null source throws ArgumentNullException naming "source" before any property is set.
        /// </summary>
        public SosSgrOperacionDataModel(SosSgrOperacion source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Each value is read once from source at construction. Assigning new values to
            // source's properties afterwards does not change this model, and the model does not
            // write back.
            Id = source.Id;
            TenantId = source.TenantId;
            EsManual = source.EsManual;
            Expansion = source.Expansion;
            ExpansionFromId = source.ExpansionFromId;
            ExpansionConfig = source.ExpansionConfig;
            AcumulatorInfo = source.AcumulatorInfo;
            AlertConfigurations = source.AlertConfigurations;
            OperacionNro = source.OperacionNro;
            OperacionTipoId = source.OperacionTipoId;
            FechaOperacion = source.FechaOperacion;
            FechaInformacion = source.FechaInformacion;
            PersonId = source.PersonId;
            CuentaId = source.CuentaId;
            ProductoId = source.ProductoId;
            OficialCuentaUserId = source.OficialCuentaUserId;
            MonedaOperacionId = source.MonedaOperacionId;
            MontoMonedaOperacion = source.MontoMonedaOperacion;
            MontoMonedaLocal = source.MontoMonedaLocal;
            Coeficiente = source.Coeficiente;
            EmpresaTransaccionId = source.EmpresaTransaccionId;
            SucursalTransaccionId = source.SucursalTransaccionId;
            BusinessRulesIdentfier = source.BusinessRulesIdentfier;
            SkipBusinessRules0 = source.SkipBusinessRules0;
            BusinessRules0 = source.BusinessRules0;
            BusinessRules1 = source.BusinessRules1;
            CreationTime = source.CreationTime;
            CreatorUserId = source.CreatorUserId;
        }

        /// <summary>
        /// Id is held as a string, while the lookup keys below are numeric.
        /// </summary>
        public string Id { get; set; }
        public int TenantId { get; set; }
        public bool EsManual { get; set; }
        public int Expansion { get; set; }
        public string ExpansionFromId { get; set; }
        public string ExpansionConfig { get; set; }
        public string AcumulatorInfo { get; set; }
        public string AlertConfigurations { get; set; }
        public string OperacionNro { get; set; }
        public long OperacionTipoId { get; set; }
        public DateTime FechaOperacion { get; set; }
        public DateTime FechaInformacion { get; set; }
        public long PersonId { get; set; }
        /// <summary>
        /// CuentaId, ProductoId and OficialCuentaUserId are nullable and keep null when the source
        /// has no value. OperacionTipoId, PersonId and MonedaOperacionId always carry a number.
        /// </summary>
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? OficialCuentaUserId { get; set; }
        public long MonedaOperacionId { get; set; }
        /// <summary>
        /// Amounts are decimal, so they keep exact decimal digits; Coeficiente below is a double.
        /// </summary>
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        public double Coeficiente { get; set; }
        public int EmpresaTransaccionId { get; set; }
        /// <summary>
        /// A null SucursalTransaccionId means no branch, while EmpresaTransaccionId always has a
        /// value.
        /// </summary>
        public int? SucursalTransaccionId { get; set; }
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// CreatorUserId stays null when the source records no creating user.
        /// </summary>
        public long? CreatorUserId { get; set; }
    }
}
