/*
 * Describes two Sos capture tables to a repository framework as importable repository definitions:
 * one for boleto rows and one for operacion rows. Each definition maps display captions to
 * database columns with types, lengths and mandatory flags. Both public lookups first check the
 * tenant and read the tenant's person-sharing setting. They pass both to Initialize, then read the
 * shared _repositories field. The setting decides whether the operacion definition includes a
 * per-company person column, and the class is registered as transient, so each resolution gets its
 * own instance and its own field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule;

public partial class SosRepositoryProvider : RepositoryProvider, Abp.Dependency.ITransientDependency
{
    /// <summary>
    /// Shared by both lookups, which read it right after calling Initialize; the constructor leaves
    /// it null, so nothing reads it before the first lookup.
    /// </summary>
    private List<Repository> _repositories;

    public SosRepositoryProvider()
    {
        // Set before any L call, since Caption and every caption in the Init_ builders pass their
        // keys through L.
        LocalizationSourceName = "Sos";
        _repositories = null;
    }

    /// <summary>
    /// Localized name of the provider, looked up by key each time the property is read.
    /// </summary>
    public override string Caption => L("SosRepositoryProvider");

    /// <summary>
    /// Finds one definition by exact, case-sensitive Name. An unknown name yields a completed task
    /// holding null, and if two definitions shared a name the earlier one in the list would win.
    /// Nothing is awaited; the result is wrapped with Task.FromResult.
    /// </summary>
    public override Task<Repository> GetRepositoryAsync(int? tenantId, string name)
    {
        // Runs before tenantId.Value is read; reaching .Value with a null tenant would throw
        // InvalidOperationException.
        ThrowHelper.EnsureTenantId(tenantId);
        // The sharing flag is read fresh on each call, so a change to the tenant setting is picked
        // up by the next lookup.
        Initialize(tenantId.Value, GetSharePeopleBetweenEmpresas(tenantId.Value));
        return Task.FromResult(_repositories.FirstOrDefault(x => x.Name == name));
    }

    /// <summary>
    /// Returns every definition sorted by localized DisplayName with the default string comparer,
    /// so the order can differ between cultures. OrderBy is stable, so equal captions keep list
    /// order. The sequence is deferred: sorting happens when the caller enumerates, over the list
    /// object captured here.
    /// </summary>
    public override Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId)
    {
        ThrowHelper.EnsureTenantId(tenantId);
        Initialize(tenantId.Value, GetSharePeopleBetweenEmpresas(tenantId.Value));
        return Task.FromResult(_repositories.OrderBy(x => x.DisplayName).AsEnumerable());
    }

    /// <summary>
    /// Indica si se comparten Personas entre distintas Compañías
    /// </summary>
    private bool GetSharePeopleBetweenEmpresas(int tenantId)
    {
        // A missing setting falls back to "true". bool.TryParse accepts True or False in any
        // letter case with surrounding spaces, so "FALSE" gives false, while a value like "no"
        // fails to parse.
        if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var result))
        {
            return result;
        }

        // Unparseable values land here, so only a parseable false turns sharing off; for example
        // "0" returns true.
        return true;
    }

    /// <summary>
    /// Builds the boleto capture definition mapped to Sos.AlycBoleto, with a BigInt Id. Columns
    /// flagged IsInternal are the key, tenant and audit fields; the rest carry localized captions
    /// as their Name. HasOptions is set on the visible Id-valued columns. The three fee and two
    /// percentage columns (ImporteDerecho*, Porcentaje*) are the only visible ones with no
    /// Mandatory rule.
    /// </summary>
    private Repository Init_SosAlycBoletoCaptureOnly()
    {
        // Name is the key GetRepositoryAsync matches on, while Alias differs from TableOrViewName.
        // Both Sos definitions share the SosCapture category and are importable.
        return new Repository
        {
            Name = "SosAlycBoletoCaptureOnly",
            DisplayName = L("SosRepositoryProvider.SosAlycBoletoCaptureOnly"),
            Categories = "SosCapture",
            CanBeImported = true,
            Schema = "Sos",
            TableOrViewName = "AlycBoleto",
            Alias = "SosAlycBoleto",
            Columns = new RepositoryColumnCollection() {
                new RepositoryColumn{Name="Id", ColumnName="Id", DataType=DataType.BigInt, IsInternal=true},
                new RepositoryColumn{Name="TenantId", ColumnName="TenantId", DataType=DataType.Int, IsInternal=true},
                new RepositoryColumn{Name=L("SosAlycBoleto.CodigoBoleto.Caption"), ColumnName="CodigoBoleto", DataType=DataType.NVarChar, CharacterLength=128, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.FechaInformacion.Caption"), ColumnName="FechaInformacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.EmpresaId.Caption"), ColumnName="EmpresaId", DataType=DataType.Int, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.CaptureOnly.CuentaNumero"), ColumnName="CuentaNumero", DataType=DataType.NVarChar, CharacterLength=30, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.CaptureOnly.CuentaTipoId"), ColumnName="CuentaTipoId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.CaptureOnly.CuentaEmpresaId"), ColumnName="CuentaEmpresaId", DataType=DataType.Int, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.ProductoId.Caption"), ColumnName="ProductoId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.AgenteUserId.Caption"), ColumnName="AgenteUserId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.Bruto.Caption"), ColumnName="Bruto", DataType=DataType.Decimal, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.Neto.Caption"), ColumnName="Neto", DataType=DataType.Decimal, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.Precio.Caption"), ColumnName="Precio", DataType=DataType.Decimal, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.Cantidad.Caption"), ColumnName="Cantidad", DataType=DataType.Int, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.FechaConcertacion.Caption"), ColumnName="FechaConcertacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.FechaLiquidacion.Caption"), ColumnName="FechaLiquidacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.ImporteDerechoBolsa.Caption"), ColumnName="ImporteDerechoBolsa", DataType=DataType.Decimal},
                new RepositoryColumn{Name=L("SosAlycBoleto.ImporteDerechoMercado.Caption"), ColumnName="ImporteDerechoMercado", DataType=DataType.Decimal},
                new RepositoryColumn{Name=L("SosAlycBoleto.PorcentajeArancel.Caption"), ColumnName="PorcentajeArancel", DataType=DataType.Int},
                new RepositoryColumn{Name=L("SosAlycBoleto.PorcentajeDerechoBolsa.Caption"), ColumnName="PorcentajeDerechoBolsa", DataType=DataType.Int},
                new RepositoryColumn{Name=L("SosAlycBoleto.PorcentajeDerechoMercado.Caption"), ColumnName="PorcentajeDerechoMercado", DataType=DataType.Int},
                new RepositoryColumn{Name=L("SosAlycBoleto.InstrumentoAbrev.Caption"), ColumnName="InstrumentoAbrev", DataType=DataType.NVarChar, CharacterLength=30, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.InstrumentoCodigo.Caption"), ColumnName="InstrumentoCodigo", DataType=DataType.NVarChar, CharacterLength=128, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.AlPortador.Caption"), ColumnName="AlPortador", DataType=DataType.Boolean, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycBoleto.NominativoEndosable.Caption"), ColumnName="NominativoEndosable", DataType=DataType.Boolean, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name="CreationTime", ColumnName="CreationTime", DataType=DataType.DateTime, IsInternal=true},
                new RepositoryColumn{Name="CreatorUserId", ColumnName="CreatorUserId", DataType=DataType.BigInt, IsInternal=true},
                new RepositoryColumn{Name="LastModificationTime", ColumnName="LastModificationTime", DataType=DataType.DateTime, IsInternal=true},
                new RepositoryColumn{Name="LastModifierUserId", ColumnName="LastModifierUserId", DataType=DataType.BigInt, IsInternal=true, Validation=new ValidationProperties()},
                new RepositoryColumn{Name="IsDeleted", ColumnName="IsDeleted", DataType=DataType.Boolean, IsInternal=true},
                new RepositoryColumn{Name="DeleterUserId", ColumnName="DeleterUserId", DataType=DataType.BigInt, IsInternal=true},
                new RepositoryColumn{Name="DeletionTime", ColumnName="DeletionTime", DataType=DataType.DateTime, IsInternal=true},
            }
        };
    }

    /// <summary>
    /// Builds the operacion capture definition for Sos.AlycOperacion; unlike the boleto one, its Id
    /// is NVarChar(128). spbe is the tenant's person-sharing flag and decides whether a
    /// PersonEmpresaId column is included.
    /// </summary>
    private Repository Init_SosAlycOperacionCaptureOnly(bool spbe)
    {
        // Starts with the 11 columns that come before the optional person-company column, so that
        // column lands right after PersonIdentificationTypeId when present.
        var columns = new RepositoryColumnCollection() {
                new RepositoryColumn{Name="Id", ColumnName="Id", DataType=DataType.NVarChar, CharacterLength=128, IsInternal=true},
                new RepositoryColumn{Name="TenantId", ColumnName="TenantId", DataType=DataType.Int, IsInternal=true},
                new RepositoryColumn{Name=L("SosAlycOperacion.OperacionNro.Caption"), ColumnName="OperacionNro", DataType=DataType.NVarChar, CharacterLength=128, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.OperacionTipoId.Caption"), ColumnName="OperacionTipoId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.FechaOperacion.Caption"), ColumnName="FechaOperacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.FechaInformacion.Caption"), ColumnName="FechaInformacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.FechaConcertacion.Caption"), ColumnName="FechaConcertacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.FechaLiquidacion.Caption"), ColumnName="FechaLiquidacion", DataType=DataType.DateTime, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.CodigoBoleto"), ColumnName="CodigoBoleto", DataType=DataType.NVarChar, CharacterLength=128},
                new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.PersonIdentification"), ColumnName="PersonIdentification", DataType=DataType.NVarChar, CharacterLength=128, Validation=new ValidationProperties {Mandatory=true}},
                new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.PersonIdentificationTypeId"), ColumnName="PersonIdentificationTypeId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}},
        };
        // Only when people are not shared between companies does the definition ask for the
        // person's company, as a mandatory option column. With the setting "false", spbe is false
        // and the collection ends with 11 + 1 + 20 = 32 columns; with sharing on it has 31.
        if (!spbe)
        {
            columns.Add(new RepositoryColumn { Name = L("SosAlycOperacion.CaptureOnly.PersonEmpresaId"), ColumnName = "PersonEmpresaId", DataType = DataType.Int, HasOptions = true, Validation = new ValidationProperties { Mandatory = true } });
        }
        // The remaining 20 columns are appended in a fixed order regardless of spbe. The account,
        // currency, amount and transaction-company columns are mandatory, while product, funds
        // origin, payment mode, account officer and bank details are optional.
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.CuentaNumero"), ColumnName="CuentaNumero", DataType=DataType.NVarChar, CharacterLength=30, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.CuentaTipoId"), ColumnName="CuentaTipoId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.CaptureOnly.CuentaEmpresaId"), ColumnName="CuentaEmpresaId", DataType=DataType.Int, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.ProductoId.Caption"), ColumnName="ProductoId", DataType=DataType.BigInt, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.OrigenFondosId.Caption"), ColumnName="OrigenFondosId", DataType=DataType.BigInt, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.ModalidadPagoId.Caption"), ColumnName="ModalidadPagoId", DataType=DataType.BigInt, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.OficialCuentaUserId.Caption"), ColumnName="OficialCuentaUserId", DataType=DataType.BigInt, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.MonedaOperacionId.Caption"), ColumnName="MonedaOperacionId", DataType=DataType.BigInt, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.MontoMonedaOperacion.Caption"), ColumnName="MontoMonedaOperacion", DataType=DataType.Decimal, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.MontoMonedaLocal.Caption"), ColumnName="MontoMonedaLocal", DataType=DataType.Decimal, Validation=new ValidationProperties {Mandatory=true}});
        // Coeficiente is the only Double column; the monetary amounts are Decimal.
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.Coeficiente.Caption"), ColumnName="Coeficiente", DataType=DataType.Double});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.EmpresaTransaccionId.Caption"), ColumnName="EmpresaTransaccionId", DataType=DataType.Int, HasOptions=true, Validation=new ValidationProperties {Mandatory=true}});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.SucursalTransaccionId.Caption"), ColumnName="SucursalTransaccionId", DataType=DataType.Int, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.PaisTransaccionId.Caption"), ColumnName="PaisTransaccionId", DataType=DataType.BigInt, HasOptions=true});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.CodigoSwift.Caption"), ColumnName="CodigoSwift", DataType=DataType.NVarChar, CharacterLength=128});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.BancoCorresponsal.Caption"), ColumnName="BancoCorresponsal", DataType=DataType.NVarChar, CharacterLength=128});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.BancoGirado.Caption"), ColumnName="BancoGirado", DataType=DataType.NVarChar, CharacterLength=128});
        // Cotizacion is stored as text of up to 100 characters, not as a number.
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.Cotizacion.Caption"), ColumnName="Cotizacion", DataType=DataType.NVarChar, CharacterLength=100});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.BeneficiarioIdentification.Caption"), ColumnName="BeneficiarioIdentification", DataType=DataType.NVarChar, CharacterLength=256});
        columns.Add(new RepositoryColumn{Name=L("SosAlycOperacion.BeneficiarioIdentificationTypeId.Caption"), ColumnName="BeneficiarioIdentificationTypeId", DataType=DataType.BigInt, HasOptions=true});
        // Columns is the collection built above, so its order and the presence of PersonEmpresaId
        // follow spbe.
        return new Repository
        {
            Name = "SosAlycOperacionCaptureOnly",
            DisplayName = L("SosRepositoryProvider.SosAlycOperacionCaptureOnly"),
            Categories = "SosCapture",
            CanBeImported = true,
            Schema = "Sos",
            TableOrViewName = "AlycOperacion",
            Alias = "SosAlycOperacion",
            Columns = columns
        };
    }
}
