/*
 * Flat data shape for a SosAlycOperacion row, built on DataModel. The parameterless constructor
 * leaves every property at its default, so a model can be filled property by property. The other
 * constructor copies each value across from an entity. Id is a string, while the other ids are
 * numeric.
 */
#nullable disable

using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Alyc;

public class SosAlycOperacionDataModel : DataModel
{
    public SosAlycOperacionDataModel()
    {
    }

    /// <summary>
    /// Throws ArgumentNullException on null before copying anything, so a half-filled model never
    /// comes from a missing entity. Each property is assigned by hand, so a property added to both
    /// classes keeps its default here until a line is added below.
    /// </summary>
    public SosAlycOperacionDataModel(SosAlycOperacion source)
    {
        if (source is null)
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
        FechaConcertacion = source.FechaConcertacion;
        FechaLiquidacion = source.FechaLiquidacion;
        BoletoId = source.BoletoId;
        PersonId = source.PersonId;
        CuentaId = source.CuentaId;
        ProductoId = source.ProductoId;
        OrigenFondosId = source.OrigenFondosId;
        ModalidadPagoId = source.ModalidadPagoId;
        OficialCuentaUserId = source.OficialCuentaUserId;
        MonedaOperacionId = source.MonedaOperacionId;
        MontoMonedaOperacion = source.MontoMonedaOperacion;
        MontoMonedaLocal = source.MontoMonedaLocal;
        Coeficiente = source.Coeficiente;
        EmpresaTransaccionId = source.EmpresaTransaccionId;
        SucursalTransaccionId = source.SucursalTransaccionId;
        PaisTransaccionId = source.PaisTransaccionId;
        CodigoSwift = source.CodigoSwift;
        BancoCorresponsal = source.BancoCorresponsal;
        BancoGirado = source.BancoGirado;
        Cotizacion = source.Cotizacion;
        BeneficiarioIdentification = source.BeneficiarioIdentification;
        BeneficiarioIdentificationTypeId = source.BeneficiarioIdentificationTypeId;
        BusinessRulesIdentfier = source.BusinessRulesIdentfier;
        SkipBusinessRules0 = source.SkipBusinessRules0;
        BusinessRules0 = source.BusinessRules0;
        BusinessRules1 = source.BusinessRules1;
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

    public DateTime FechaConcertacion { get; set; }

    public DateTime FechaLiquidacion { get; set; }

    /// <summary>
    /// Nullable ids such as BoletoId may be null when no reference is set. Non-nullable ids like
    /// PersonId, CuentaId and MonedaOperacionId are 0 on a model built with the parameterless
    /// constructor and not yet filled.
    /// </summary>
    public long? BoletoId { get; set; }

    public long PersonId { get; set; }

    public long CuentaId { get; set; }

    public long? ProductoId { get; set; }

    public long? OrigenFondosId { get; set; }

    public long? ModalidadPagoId { get; set; }

    public long? OficialCuentaUserId { get; set; }

    public long MonedaOperacionId { get; set; }

    public decimal MontoMonedaOperacion { get; set; }

    public decimal MontoMonedaLocal { get; set; }

    public double? Coeficiente { get; set; }

    /// <summary>
    /// EmpresaTransaccionId and SucursalTransaccionId are int, while most other ids here are long;
    /// code that moves them between types must convert accordingly.
    /// </summary>
    public int EmpresaTransaccionId { get; set; }

    public int? SucursalTransaccionId { get; set; }

    public long? PaisTransaccionId { get; set; }

    public string CodigoSwift { get; set; }

    public string BancoCorresponsal { get; set; }

    public string BancoGirado { get; set; }

    public string Cotizacion { get; set; }

    public string BeneficiarioIdentification { get; set; }

    public long? BeneficiarioIdentificationTypeId { get; set; }

    public string BusinessRulesIdentfier { get; set; }

    public bool SkipBusinessRules0 { get; set; }

    /// <summary>
    /// The BusinessRules flags, together with SkipBusinessRules0, are copied from the entity as
    /// stored, with no evaluation or checking done here.
    /// </summary>
    public bool BusinessRules0 { get; set; }

    public bool BusinessRules1 { get; set; }

    /// <summary>
    /// The creation audit values are taken from the source, so a model built from an entity keeps
    /// when and by whom the row was first stored.
    /// </summary>
    public DateTime CreationTime { get; set; }

    public long? CreatorUserId { get; set; }
}
