/*
 * Flat transfer model for a SosPspOperacion, built on the DataModel base type. It carries the
 * operation's identity, tenant, expansion and alert data, amounts, parties, account and transfer
 * details, rule flags and audit fields as plain settable properties. Its only behavior is the copy
 * from the entity.
 */
using Peltafen.Compliance.Data;
using System;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// Property names and types mirror the entity's, so the copy constructor is a one-to-one
    /// assignment. A property added here must also be assigned there, or it stays at its default.
    /// </summary>
    public class SosPspOperacionDataModel : DataModel
    {
        /// <summary>
        /// Leaves every property at its default (null, 0, false or DateTime.MinValue) until it is
        /// set through the public setters.
        /// </summary>
        public SosPspOperacionDataModel()
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source before any property is touched. Every
        /// property is a string or a value type, so the copy is independent: later changes to the
        /// entity do not reach this model.
        /// </summary>
        public SosPspOperacionDataModel(SosPspOperacion source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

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
            ModalidadPagoId = source.ModalidadPagoId;
            CanalOperacionId = source.CanalOperacionId;
            ActividadPersonaId = source.ActividadPersonaId;
            MonedaOperacionId = source.MonedaOperacionId;
            MontoMonedaOperacion = source.MontoMonedaOperacion;
            MontoMonedaLocal = source.MontoMonedaLocal;
            Coeficiente = source.Coeficiente;
            EmpresaTransaccionId = source.EmpresaTransaccionId;
            SucursalTransaccionId = source.SucursalTransaccionId;
            TarjetaNro = source.TarjetaNro;
            PaisOrigenId = source.PaisOrigenId;
            PaisDestinoId = source.PaisDestinoId;
            IdTributariaOrigen = source.IdTributariaOrigen;
            IdTributariaDestino = source.IdTributariaDestino;
            CbuOrigen = source.CbuOrigen;
            CbuDestino = source.CbuDestino;
            TipoCbuOrigenId = source.TipoCbuOrigenId;
            TipoCbuDestinoId = source.TipoCbuDestinoId;
            BusinessRulesIdentfier = source.BusinessRulesIdentfier;
            SkipBusinessRules0 = source.SkipBusinessRules0;
            BusinessRules0 = source.BusinessRules0;
            BusinessRules1 = source.BusinessRules1;
            CreationTime = source.CreationTime;
            CreatorUserId = source.CreatorUserId;
        }

        /// <summary>
        /// Id is a string, while the related ids below are numeric. Nullable ids such as CuentaId
        /// stay null when the entity has no value.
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
        /// <summary>
        /// Several of these share names with the option columns built in GetColumnsOptionsAsync.
        /// Those options carry the Id as a string, whereas here the ids are numeric.
        /// </summary>
        public long OperacionTipoId { get; set; }
        public DateTime FechaOperacion { get; set; }
        public DateTime FechaInformacion { get; set; }
        public long PersonId { get; set; }
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? ModalidadPagoId { get; set; }
        public long? CanalOperacionId { get; set; }
        public long? ActividadPersonaId { get; set; }
        public long MonedaOperacionId { get; set; }
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        public double? Coeficiente { get; set; }
        /// <summary>
        /// These are int, matching the int keys of Empresa and Sucursal. The company is required,
        /// while the branch may be null.
        /// </summary>
        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }
        public string TarjetaNro { get; set; }
        public long? PaisOrigenId { get; set; }
        public long? PaisDestinoId { get; set; }
        public string IdTributariaOrigen { get; set; }
        public string IdTributariaDestino { get; set; }
        public string CbuOrigen { get; set; }
        public string CbuDestino { get; set; }
        public long? TipoCbuOrigenId { get; set; }
        public long? TipoCbuDestinoId { get; set; }
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
        public DateTime CreationTime { get; set; }
        public long? CreatorUserId { get; set; }


    }
}
