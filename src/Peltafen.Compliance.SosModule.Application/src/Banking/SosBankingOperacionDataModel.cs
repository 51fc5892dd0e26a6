/*
 * Flat copy of a SosBankingOperacion, with one property for each copied field, used as a
 * DataModel. The parameterless constructor leaves every property at its default value. The other
 * constructor copies each listed field from the source one to one and rejects a null source.
 */
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Banking
{
    public class SosBankingOperacionDataModel : DataModel
    {
        public SosBankingOperacionDataModel()
        {
        }

        /// <summary>
        /// Each value is assigned as is. String fields such as ExpansionConfig, AcumulatorInfo and
        /// AlertConfigurations point to the same string instances as the source, and strings cannot
        /// be changed in place.
        /// </summary>
        public SosBankingOperacionDataModel(SosBankingOperacion source)
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }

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
            CodigoSwift = source.CodigoSwift;
            OtroBanco = source.OtroBanco;
            OtroCuenta = source.OtroCuenta;
            OtroIdPersona = source.OtroIdPersona;
            OtroTipoIdPersona = source.OtroTipoIdPersona;
            OtroNombrePersona = source.OtroNombrePersona;
            BusinessRulesIdentfier = source.BusinessRulesIdentfier;
            SkipBusinessRules0 = source.SkipBusinessRules0;
            BusinessRules0 = source.BusinessRules0;
            BusinessRules1 = source.BusinessRules1;
            // The creation time and creator come from the source, so the model keeps the source's
            // audit values rather than stamping new ones.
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
        public long OperacionTipoId { get; set; }
        public DateTime FechaOperacion { get; set; }
        public DateTime FechaInformacion { get; set; }
        public long PersonId { get; set; }
        /// <summary>
        /// The account, product, officer and branch ids are nullable and stay null when the source
        /// has none. OperacionTipoId, PersonId, MonedaOperacionId and EmpresaTransaccionId always
        /// hold a value, which is 0 after the parameterless constructor.
        /// </summary>
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? OficialCuentaUserId { get; set; }
        public long MonedaOperacionId { get; set; }
        /// <summary>
        /// Both amounts are decimal while Coeficiente is double, so any arithmetic that mixes them
        /// needs an explicit conversion.
        /// </summary>
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        public double Coeficiente { get; set; }
        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }
        public string CodigoSwift { get; set; }
        public string OtroBanco { get; set; }
        public string OtroCuenta { get; set; }
        public string OtroIdPersona { get; set; }
        public string OtroTipoIdPersona { get; set; }
        public string OtroNombrePersona { get; set; }
        /// <summary>
        /// The spelling of this name must match the source property exactly for the copy in the
        /// constructor to compile.
        /// </summary>
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
        public DateTime CreationTime { get; set; }
        public long? CreatorUserId { get; set; }
    }
}
