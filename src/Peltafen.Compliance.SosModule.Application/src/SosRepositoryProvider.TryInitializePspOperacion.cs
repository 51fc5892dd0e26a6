/*
 * Builds two repository descriptors over the same Sos.PspOperacion table, both sharing the alias
 * "SosPspOperacion". TryInitialize_SosPspOperacion returns the full descriptor: it includes
 * internal bookkeeping columns for tenant, expansion, JSON configuration, business-rule flags and
 * audit data, and it references person and account by numeric id.
 * TryInitialize_SosPspOperacionCaptureOnly returns a narrower descriptor that can be imported
 * under the "SosCapture" category, and its spbe flag decides whether a PersonEmpresaId column is
 * included. Both follow the Try pattern: any exception while building yields a null repository and
 * false, and otherwise the filled descriptor and true.
 */
using Abp.Dependency;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Assembles the full descriptor in a single object initializer. Columns flagged IsInternal
        /// keep literal names, while user-facing columns take their Name from L with a
        /// "SosPspOperacion.&lt;Column&gt;.Caption" key. Requiredness is expressed in two ways:
        /// Mandatory in Validation for required values, and IsNullable for optional ones.
        /// InformationKind tags PersonId, CuentaId, EmpresaTransaccionId and SucursalTransaccionId
        /// with a kind string.
        /// </summary>
        private bool TryInitialize_SosPspOperacion(out Repository repository)
        {
            // The catch below has no filter, so any exception thrown while the initializer runs,
            // including one from an L call, is turned into a false result rather than propagated.
            try
            {
                // Categories is an empty string and CanBeImported is not set here, unlike the
                // capture-only descriptor, which sets both.
                repository = new Repository
                {
                    Name = "SosPspOperacion",
                    DisplayName = L("SosPspOperacion.Caption"),
                    Alias = "SosPspOperacion",
                    Schema = "Sos",
                    TableOrViewName = "PspOperacion",
                    Categories = "",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id" , DataType = Compliance.Data.DataType.String, IsInternal = true, CharacterLength = 128, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId" , DataType = Compliance.Data.DataType.Int, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
            new RepositoryColumn { Name = "EsManual", ColumnName = "EsManual" , DataType = Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
new RepositoryColumn { Name = L("SosPspOperacion.Expansion.Caption"), ColumnName = "Expansion" , DataType = Compliance.Data.DataType.Int, Validation = new ValidationProperties {  Mandatory = true } },
new RepositoryColumn { Name = "ExpansionFromId", ColumnName = "ExpansionFromId" , DataType = Compliance.Data.DataType.String, IsInternal = true, IsNullable = true, CharacterLength = 128 },
new RepositoryColumn { Name = "ExpansionConfig", ColumnName = "ExpansionConfig" , DataType = Compliance.Data.DataType.Json, IsInternal = true, IsNullable = true },
new RepositoryColumn { Name = "AcumulatorInfo", ColumnName = "AcumulatorInfo" , DataType = Compliance.Data.DataType.Json, IsInternal = true, IsNullable = true },
new RepositoryColumn { Name = "AlertConfigurations", ColumnName = "AlertConfigurations" , DataType = Compliance.Data.DataType.Json, IsInternal = true, IsNullable = true },
new RepositoryColumn { Name = L("SosPspOperacion.OperacionNro.Caption"), ColumnName = "OperacionNro" , DataType = Compliance.Data.DataType.String, CharacterLength = 128, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.OperacionTipoId.Caption"), ColumnName = "OperacionTipoId" , DataType = Compliance.Data.DataType.Long, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.FechaOperacion.Caption"), ColumnName = "FechaOperacion" , DataType = Compliance.Data.DataType.Date, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.FechaInformacion.Caption"), ColumnName = "FechaInformacion" , DataType = Compliance.Data.DataType.Date, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.PersonId.Caption"), ColumnName = "PersonId" , DataType = Compliance.Data.DataType.Long, InformationKind="PersonId",  Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.CuentaId.Caption"), ColumnName = "CuentaId" , DataType = Compliance.Data.DataType.Long, IsNullable = true, InformationKind="SosCuentaId" }, 
new RepositoryColumn { Name = L("SosPspOperacion.ProductoId.Caption"), ColumnName = "ProductoId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.ModalidadPagoId.Caption"), ColumnName = "ModalidadPagoId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.CanalOperacionId.Caption"), ColumnName = "CanalOperacionId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.ActividadPersonaId.Caption"), ColumnName = "ActividadPersonaId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.MonedaOperacionId.Caption"), ColumnName = "MonedaOperacionId" , DataType = Compliance.Data.DataType.Long, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.MontoMonedaOperacion.Caption"), ColumnName = "MontoMonedaOperacion" , DataType = Compliance.Data.DataType.Double, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.MontoMonedaLocal.Caption"), ColumnName = "MontoMonedaLocal" , DataType = Compliance.Data.DataType.Double, Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.Coeficiente.Caption"), ColumnName = "Coeficiente" , DataType = Compliance.Data.DataType.Decimal, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.EmpresaTransaccionId.Caption"), ColumnName = "EmpresaTransaccionId" , DataType = Compliance.Data.DataType.Int, InformationKind="SosEmpresaOperacionId",  Validation = new ValidationProperties {  Mandatory = true } }, 
new RepositoryColumn { Name = L("SosPspOperacion.SucursalTransaccionId.Caption"), ColumnName = "SucursalTransaccionId" , DataType = Compliance.Data.DataType.Int, IsNullable = true, InformationKind="SosSucursalOperacionId" }, 
new RepositoryColumn { Name = L("SosPspOperacion.TarjetaNro.Caption"), ColumnName = "TarjetaNro" , DataType = Compliance.Data.DataType.String, CharacterLength = 50, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.PaisOrigenId.Caption"), ColumnName = "PaisOrigenId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.PaisDestinoId.Caption"), ColumnName = "PaisDestinoId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.IdTributariaOrigen.Caption"), ColumnName = "IdTributariaOrigen" , DataType = Compliance.Data.DataType.String, CharacterLength = 50, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.IdTributariaDestino.Caption"), ColumnName = "IdTributariaDestino" , DataType = Compliance.Data.DataType.String, CharacterLength = 50, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.CbuOrigen.Caption"), ColumnName = "CbuOrigen" , DataType = Compliance.Data.DataType.String, CharacterLength = 50, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.CbuDestino.Caption"), ColumnName = "CbuDestino" , DataType = Compliance.Data.DataType.String, CharacterLength = 50, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.TipoCbuOrigenId.Caption"), ColumnName = "TipoCbuOrigenId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
new RepositoryColumn { Name = L("SosPspOperacion.TipoCbuDestinoId.Caption"), ColumnName = "TipoCbuDestinoId" , DataType = Compliance.Data.DataType.Long, IsNullable = true }, 
   new RepositoryColumn { Name = "BusinessRulesIdentfier", ColumnName = "BusinessRulesIdentfier" , DataType = Compliance.Data.DataType.String, IsInternal = true, IsNullable = true, CharacterLength = 128 },
				new RepositoryColumn { Name = "SkipBusinessRules0", ColumnName = "SkipBusinessRules0" , DataType = Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
				new RepositoryColumn { Name = "BusinessRules0", ColumnName = "BusinessRules0" , DataType = Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
				new RepositoryColumn { Name = "BusinessRules1", ColumnName = "BusinessRules1" , DataType = Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
				new RepositoryColumn { Name = "CreationTime", ColumnName = "CreationTime" , DataType = Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
				new RepositoryColumn { Name = "CreatorUserId", ColumnName = "CreatorUserId" , DataType = Compliance.Data.DataType.Long, IsInternal = true, IsNullable = true }
                    }
                };

            }
            catch
            {
                // An out parameter must be assigned on every return path, so it is set to null
                // before reporting failure. Callers should check the bool before using repository.
                repository = null;
                // Returning false here is the only signal of failure, because the exception is
                // swallowed.
                return false;
            }
            // Reached only when the whole initializer completed, so repository holds every column
            // listed above.
            return true;
        }

        /// <summary>
        /// Builds the import-facing descriptor for the same table. Person and account are
        /// identified by natural keys (identification plus type, account number plus type and
        /// company) instead of the numeric PersonId and CuentaId. Most lookup ids carry HasOptions.
        /// With spbe true the result has 30 columns: 8 from the initializer plus 22 added
        /// afterwards. With spbe false it has 31, because PersonEmpresaId is also added.
        /// </summary>
        private bool TryInitialize_SosPspOperacionCaptureOnly(bool spbe, out Repository repository)
        {

            // Assigned to Categories below. It is the only place this descriptor gets a category;
            // the full descriptor leaves Categories empty.
            var dataExchangeCategory = "SosCapture";

            // Covers both the initializer and the conditional Add calls, so a failure in any later
            // Add also yields null and false.
            try
            {
                // Name differs from the full descriptor ("...CaptureOnly"), while Alias, Schema
                // and TableOrViewName are identical, so both descriptors point at
                // Sos.PspOperacion. Only Id and TenantId are internal here, and none of the JSON,
                // expansion or business-rule columns appear.
                repository = new Repository
                {
                    Name = "SosPspOperacionCaptureOnly",
                    DisplayName = L("SosPspOperacion.CaptureOnly"),
                    Alias = "SosPspOperacion",
                    Schema = "Sos",
                    TableOrViewName = "PspOperacion",
                    Categories = dataExchangeCategory,
                    CanBeImported = true,
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id" , DataType = Compliance.Data.DataType.String, IsInternal = true, CharacterLength = 128, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId" , DataType = Compliance.Data.DataType.Int, IsInternal = true, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.OperacionNro.Caption"), ColumnName = "OperacionNro" , DataType = Compliance.Data.DataType.String, CharacterLength = 128, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.OperacionTipoId.Caption"), ColumnName = "OperacionTipoId" , DataType = Compliance.Data.DataType.Long, HasOptions = true, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.FechaOperacion.Caption"), ColumnName = "FechaOperacion" , DataType = Compliance.Data.DataType.Date, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.FechaInformacion.Caption"), ColumnName = "FechaInformacion" , DataType = Compliance.Data.DataType.Date, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.PersonIdentification"), ColumnName = "PersonIdentification" , DataType = Compliance.Data.DataType.String, CharacterLength = 128, Validation = new ValidationProperties {  Mandatory = true } },
                        new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.PersonIdentificationTypeId"), ColumnName = "PersonIdentificationTypeId" , DataType = Compliance.Data.DataType.Long, HasOptions = true, Validation = new ValidationProperties {  Mandatory = true }},
                    }
                };

                // The company of the person is only requested when spbe is false. When it is
                // requested it is mandatory and is added right after PersonIdentificationTypeId,
                // before the account columns.
                if (!spbe)
                {
                    // Int with HasOptions, matching the Int type of the other company columns
                    // (CuentaEmpresaId, EmpresaTransaccionId).
                    repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.PersonEmpresaId"), ColumnName = "PersonEmpresaId", DataType = Compliance.Data.DataType.Int, HasOptions = true, Validation = new ValidationProperties { Mandatory = true } });
                }

                // The account is described by number, type and company. None of the three is
                // Mandatory, so an operation without an account can be captured. The number is
                // limited to 30 characters.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.CuentaNumero"), ColumnName = "CuentaNumero", DataType = Compliance.Data.DataType.String, CharacterLength = 30});
                // Account type is a Long chosen from options and is optional like the account
                // number.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.CuentaTipoId"), ColumnName = "CuentaTipoId", DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Account company is Int, like PersonEmpresaId, and is not mandatory even when
                // spbe is false.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CaptureOnly.CuentaEmpresaId"), ColumnName = "CuentaEmpresaId", DataType = Compliance.Data.DataType.Int, HasOptions = true});

                // From here on the columns mirror the full descriptor's operational columns in the
                // same order. None sets IsNullable; optional columns are simply those without
                // Mandatory.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.ProductoId.Caption"), ColumnName = "ProductoId", DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Optional Long lookup with options, the same as ProductoId.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.ModalidadPagoId.Caption"), ColumnName = "ModalidadPagoId", DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Optional Long lookup with options.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CanalOperacionId.Caption"), ColumnName = "CanalOperacionId", DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Optional Long lookup with options.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.ActividadPersonaId.Caption"), ColumnName = "ActividadPersonaId", DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Currency is the only lookup in this block that is both option-backed and
                // Mandatory, matching its Mandatory flag in the full descriptor.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.MonedaOperacionId.Caption"), ColumnName = "MonedaOperacionId", DataType = Compliance.Data.DataType.Long, HasOptions = true, Validation = new ValidationProperties {  Mandatory = true } });
                // Amount in the operation currency is required and stored as Double, as in the
                // full descriptor.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.MontoMonedaOperacion.Caption"), ColumnName = "MontoMonedaOperacion" , DataType = Compliance.Data.DataType.Double, Validation = new ValidationProperties {  Mandatory = true } });
                // Amount in local currency is also required. Both amounts must be supplied, since
                // neither is computed from the other by the shown code.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.MontoMonedaLocal.Caption"), ColumnName = "MontoMonedaLocal" , DataType = Compliance.Data.DataType.Double, Validation = new ValidationProperties {  Mandatory = true } });
                // Decimal rather than Double, like the full descriptor, and optional here with no
                // Mandatory flag.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.Coeficiente.Caption"), ColumnName = "Coeficiente" , DataType = Compliance.Data.DataType.Decimal});
                // The transaction company is required and option-backed. This descriptor carries
                // no InformationKind, unlike the same column in the full descriptor.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.EmpresaTransaccionId.Caption"), ColumnName = "EmpresaTransaccionId" , DataType = Compliance.Data.DataType.Int, HasOptions = true, Validation = new ValidationProperties {  Mandatory = true } });
                // The branch is optional, matching the nullable SucursalTransaccionId in the full
                // descriptor.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.SucursalTransaccionId.Caption"), ColumnName = "SucursalTransaccionId" , DataType = Compliance.Data.DataType.Int, HasOptions = true });
                // Card number is an optional string capped at 50 characters, the same cap as in
                // the full descriptor.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.TarjetaNro.Caption"), ColumnName = "TarjetaNro" , DataType = Compliance.Data.DataType.String, CharacterLength = 50});
                // Origin country is an optional Long chosen from options.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.PaisOrigenId.Caption"), ColumnName = "PaisOrigenId" , DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Destination country mirrors the origin country: optional and option-backed.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.PaisDestinoId.Caption"), ColumnName = "PaisDestinoId" , DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // Origin tax id is an optional string capped at 50 characters.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.IdTributariaOrigen.Caption"), ColumnName = "IdTributariaOrigen" , DataType = Compliance.Data.DataType.String, CharacterLength = 50});
                // Destination tax id mirrors the origin tax id with the same 50-character cap.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.IdTributariaDestino.Caption"), ColumnName = "IdTributariaDestino" , DataType = Compliance.Data.DataType.String, CharacterLength = 50});
                // Origin CBU is an optional string capped at 50 characters.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CbuOrigen.Caption"), ColumnName = "CbuOrigen" , DataType = Compliance.Data.DataType.String, CharacterLength = 50});
                // Destination CBU mirrors the origin CBU, also capped at 50 characters.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.CbuDestino.Caption"), ColumnName = "CbuDestino" , DataType = Compliance.Data.DataType.String, CharacterLength = 50});
                // CBU type ids are option-backed Longs and optional, like their string CBU
                // columns.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.TipoCbuOrigenId.Caption"), ColumnName = "TipoCbuOrigenId" , DataType = Compliance.Data.DataType.Long, HasOptions = true});
                // This is the last column, so with spbe true the collection ends at 30 entries and
                // with spbe false at 31.
                repository.Columns.Add(new RepositoryColumn { Name = L("SosPspOperacion.TipoCbuDestinoId.Caption"), ColumnName = "TipoCbuDestinoId" , DataType = Compliance.Data.DataType.Long, HasOptions = true});
            }
            catch
            {
                // Clears the out value, because the descriptor may already have been assigned and
                // partly filled before an Add failed.
                repository = null;
                // Failure is reported only through this false result, since the exception is
                // discarded.
                return false;
            }
            // Reached only after every Add call succeeded, so the descriptor is complete for the
            // given spbe value.
            return true;
        }
    }
}
