/*
 * Builds the data sets the service offers for six operation businesses, account-person links and
 * customers, and reads a tenant's accumulator dimensions. Each data set starts in CreateSosDataSet
 * as a copy of every column of its repository, with a pick list on the names it is given. Derived
 * columns are then appended by name through AddSosColumn, which keeps the first column of a name,
 * and the accumulator column through AddAcumulatorColumn. The operation initializers differ only
 * in the name and lookup lists they pass to CreateOperacionDataSet.
 * SosAcumulatorConfigurationManager merges the columns of the tenant's configurations into one
 * sorted dimension list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The data sets this service offers (InitializeDataSetsAsync lists them, the ExecuteRule_*
    /// methods build their segments from them): each takes the columns of its repository and adds
    /// the derived columns its segment builder handles by name (the risk levels of the looked-up
    /// values, the customer's risk assessment, the accumulator column with its five build steps
    /// "acumId:periodKind:column:offset:offsetType"). Columns with a pick list are marked
    /// HasValueOptions.
    /// </summary>
    public partial class SosSegmentedInfoService
    {
        private DataSet InitializeDS_AlycOperacion(int? tenantId, Repository repAlycOperacion, Repository repCustomer)
        {
            // CodigoSwift is in both lookup lists, so besides
            // "Sos.Alyc.Operacion.CodigoSwift.RiskLevel" it gets
            // "Sos.Alyc.Operacion.CodigoSwift.ParaisoFiscal" and
            // "Sos.Alyc.Operacion.CodigoSwift.PaisNoColaborativoGAFI"; PaisTransaccionId gets the
            // same three.
            return CreateOperacionDataSet("Sos.Alyc.Operacion", repAlycOperacion,
                new[] { "OperacionTipoId", "ProductoId", "OrigenFondosId", "ModalidadPagoId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId", "PaisTransaccionId" },
                new[] { "OperacionTipoId", "ProductoId", "OrigenFondosId", "ModalidadPagoId", "PaisTransaccionId", "CodigoSwift" },
                new[] { "PaisTransaccionId", "CodigoSwift" });
        }

        private DataSet InitializeDS_BankingOperacion(int? tenantId, Repository repBankingOperacion, Repository repCustomer)
        {
            // With derivedColumnsHaveOptions false, the RiskLevel, ParaisoFiscal,
            // PaisNoColaborativoGAFI and RiskAssessmentIgr columns of Banking get no pick list,
            // while the repository columns in the first list still do.
            return CreateOperacionDataSet("Sos.Banking.Operacion", repBankingOperacion,
                new[] { "OperacionTipoId", "ProductoId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId" },
                new[] { "OperacionTipoId", "ProductoId", "CodigoSwift" },
                new[] { "CodigoSwift" },
                derivedColumnsHaveOptions: false);
        }

        private DataSet InitializeDS_ConcesionariosOperacion(int? tenantId, Repository repConcesionariosOperacion, Repository repCustomer)
        {
            // No country lookups are passed, so this data set gets RiskLevel columns but no
            // ParaisoFiscal or PaisNoColaborativoGAFI columns.
            return CreateOperacionDataSet("Sos.Concesionarios.Operacion", repConcesionariosOperacion,
                new[] { "OperacionTipoId", "ProductoId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId" },
                new[] { "OperacionTipoId", "ProductoId" });
        }

        private DataSet InitializeDS_CvaOperacion(int? tenantId, Repository repCvaOperacion, Repository repCustomer)
        {
            return CreateOperacionDataSet("Sos.Cva.Operacion", repCvaOperacion,
                new[] { "OperacionTipoId", "ProductoId", "OrigenFondosId", "ModalidadPagoId", "CanalOperacionId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId", "IdentificacionConcesionarioId", "ProvinciaConcesionarioId", "VehiculoTipoId" },
                new[] { "OperacionTipoId", "ProductoId", "OrigenFondosId", "ModalidadPagoId", "CanalOperacionId", "IdentificacionConcesionarioId", "ProvinciaConcesionarioId", "VehiculoTipoId" });
        }

        private DataSet InitializeDS_PspOperacion(int? tenantId, Repository repPspOperacion, Repository repCustomer)
        {
            return CreateOperacionDataSet("Sos.Psp.Operacion", repPspOperacion,
                new[] { "OperacionTipoId", "ProductoId", "ModalidadPagoId", "CanalOperacionId", "ActividadPersonaId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId", "PaisOrigenId", "PaisDestinoId", "TipoCbuOrigenId", "TipoCbuDestinoId" },
                new[] { "OperacionTipoId", "ProductoId", "ModalidadPagoId", "CanalOperacionId", "ActividadPersonaId", "PaisOrigenId", "PaisDestinoId", "TipoCbuOrigenId", "TipoCbuDestinoId" });
        }

        private DataSet InitializeDS_SgrOperacion(int? tenantId, Repository repSgrOperacion, Repository repCustomer)
        {
            return CreateOperacionDataSet("Sos.Sgr.Operacion", repSgrOperacion,
                new[] { "OperacionTipoId", "ProductoId", "MonedaOperacionId", "EmpresaTransaccionId", "SucursalTransaccionId" },
                new[] { "OperacionTipoId", "ProductoId" });
        }

        private DataSet InitializeDS_CuentaPerson(Repository repCuenta, Repository repCuentaPerson)
        {
            var dataSet = CreateSosDataSet("Sos.CuentaPerson", repCuentaPerson, "TipoRelacionId", "TipoFirmanteId");

            // The account's own columns that the account segment filters on.
            foreach (var columnName in new[] { "TipoCuentaId", "PerfilTransaccional", "PerfilDocumental", "LastActivity" })
            {
                // A name the account repository lacks gives null here and is left out of the data
                // set.
                var repositoryColumn = repCuenta.Columns.FirstOrDefault(x => x.ColumnName == columnName);

                // A column the account-person repository already copied in keeps its own settings
                // and is not replaced by the account's.
                if (repositoryColumn != null && !dataSet.Columns.Any(x => x.ColumnName == columnName))
                {
                    // Of the four account columns, only TipoCuentaId gets a pick list.
                    dataSet.Columns.Add(new DataSetColumn(repositoryColumn) { HasValueOptions = columnName == "TipoCuentaId" });
                }
            }

            foreach (var lookup in new[] { "TipoCuentaId", "TipoRelacionId", "TipoFirmanteId" })
            {
                // Yields, for example, "Sos.CuentaPerson.TipoFirmanteId.RiskLevel", always with a
                // pick list; this data set gets no accumulator column.
                AddSosColumn(dataSet, $"Sos.CuentaPerson.{lookup}.RiskLevel", DataType.Integer, true);
            }

            return dataSet;
        }

        private DataSet InitializeDS_Customer(int? tenantId, Repository repPerson)
        {
            // The customer data set gets pick lists on these person columns but no derived
            // RiskLevel columns.
            var dataSet = CreateSosDataSet("Sos.Customer", repPerson,
                "NacionalidadId", "SexoId", "OcupacionId", "CondicionLaboralId", "EsPep", "EsSujetoObligado", "TipoSujetoObligadoId", "ActividadId", "CondicionFiscalId", "RiskAssessmentIgr");

            AddAcumulatorColumn(dataSet, "Sos.Customer.Acumulator");
            return dataSet;
        }

        /// <summary>
        /// derivedColumnsHaveOptions is false where the data set's pick-list piece lists only the
        /// operation's own lookups (Banking, GetColumnOptions).
        /// </summary>
        private DataSet CreateOperacionDataSet(string name, Repository operacion, string[] columnsWithOptions, string[] riskLevelLookups, string[] countryLookups = null, bool derivedColumnsHaveOptions = true)
        {
            // The array fills CreateSosDataSet's params list, so only these repository columns are
            // marked with a pick list.
            var dataSet = CreateSosDataSet(name, operacion, columnsWithOptions);

            foreach (var lookup in riskLevelLookups)
            {
                // For name "Sos.Cva.Operacion" and lookup "ProductoId" this adds
                // "Sos.Cva.Operacion.ProductoId.RiskLevel"; the name prefix keeps the columns of
                // different businesses apart.
                AddSosColumn(dataSet, $"{name}.{lookup}.RiskLevel", DataType.Integer, derivedColumnsHaveOptions);
            }

            // A null country list is treated as empty, so no country columns are added.
            foreach (var lookup in countryLookups ?? new string[0])
            {
                AddSosColumn(dataSet, $"{name}.{lookup}.ParaisoFiscal", DataType.Boolean, derivedColumnsHaveOptions);
                AddSosColumn(dataSet, $"{name}.{lookup}.PaisNoColaborativoGAFI", DataType.Boolean, derivedColumnsHaveOptions);
            }

            // These two names carry no data-set prefix; if the repository already has a column of
            // the same name, that column stays and this one is skipped.
            AddSosColumn(dataSet, "RiskAssessmentIgr", DataType.Integer, derivedColumnsHaveOptions);
            // The weighted total never gets a pick list, whatever derivedColumnsHaveOptions is.
            AddSosColumn(dataSet, "RiskAssessmentPonderacionTotal", DataType.Decimal, false);
            AddAcumulatorColumn(dataSet, $"{name}.Acumulator");
            return dataSet;
        }

        private DataSet CreateSosDataSet(string name, Repository repository, params string[] columnsWithOptions)
        {
            var columns = new DataSetColumnCollection();

            foreach (var repositoryColumn in repository.Columns)
            {
                // The match is on the exact column name, so a name that differs only in case gets
                // no pick list.
                columns.Add(new DataSetColumn(repositoryColumn)
                {
                    HasValueOptions = columnsWithOptions.Contains(repositoryColumn.ColumnName)
                });
            }

            // The display name comes from the localization key "DS.DisplayName." plus the data-set
            // name, e.g. "DS.DisplayName.Sos.Psp.Operacion".
            return new DataSet
            {
                Name = name,
                DisplayName = L($"DS.DisplayName.{name}"),
                ServiceName = ServiceName,
                Columns = columns
            };
        }

        private void AddSosColumn(DataSet dataSet, string columnName, DataType dataType, bool hasValueOptions)
        {
            // Only the first column of a given name is kept; a later call with the same name
            // leaves the existing column unchanged.
            if (!dataSet.Columns.Any(x => x.ColumnName == columnName))
            {
                // The column's display name is looked up with the column name itself as the
                // localization key.
                dataSet.Columns.Add(new DataSetColumn(columnName, L(columnName)) { DataType = dataType, HasValueOptions = hasValueOptions });
            }
        }

        /// <summary>
        /// The accumulator column: its value is built in five steps, the accumulator, its period,
        /// the property read, the offset and the offset type (see GetCatalogAsync / GetInfo).
        /// </summary>
        private void AddAcumulatorColumn(DataSet dataSet, string columnName)
        {
            // Steps 0, 1, 2 and 4 are chosen from option lists while step 3, the offset, is
            // entered as a value; the column is also excluded from risk matrix concepts.
            dataSet.Columns.Add(new DataSetColumn(columnName, L(columnName))
            {
                DataType = DataType.Decimal,
                NotForRiskMatrixConcept = true,
                BuildSteps = new[]
                {
                    new DataSetColumnBuildStep(0, DataSetColumnBuildStepKind.Options, L("DS.Col.Acumulator.0")),
                    new DataSetColumnBuildStep(1, DataSetColumnBuildStepKind.Options, L("DS.Col.Acumulator.1")),
                    new DataSetColumnBuildStep(2, DataSetColumnBuildStepKind.Options, L("DS.Col.Acumulator.2")),
                    new DataSetColumnBuildStep(3, DataSetColumnBuildStepKind.Value, L("DS.Col.Acumulator.3")),
                    new DataSetColumnBuildStep(4, DataSetColumnBuildStepKind.Options, L("DS.Col.Acumulator.4"))
                }
            });
        }

        /// <summary>
        /// The accumulator dimensions of a tenant (GetAllAvailableDataSetSelectableValuesAsync, step
        /// 3): the columns its accumulator configurations add up by, each by its display name.
        /// </summary>
        private SosAcumulatorConfigurationManager _acumulatorConfigurationManager => new SosAcumulatorConfigurationManager(_sosAcumulatorConfigurationRepository);

        /// <summary>
        /// The property that returns this manager creates a new instance on every access, wrapping
        /// the same configuration repository.
        /// </summary>
        private sealed class SosAcumulatorConfigurationManager
        {
            private readonly IRepository<SosAcumulatorConfiguration, long> _repository;

            public SosAcumulatorConfigurationManager(IRepository<SosAcumulatorConfiguration, long> repository)
            {
                _repository = repository;
            }

            public async Task<SosAcumulatorDimensions> GetConfigurationAsync(int? tenantId)
            {
                // Read without change tracking; only the tenant's configurations not marked
                // deleted are taken, and since TenantId is a non-nullable int, a null tenantId
                // matches none.
                var serializedColumns = await _repository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .Select(x => x.SerializedColumns)
                    .ToListAsync();

                // Columns are grouped by ColumnName, so a column listed in two configurations
                // becomes one dimension with the first display name found, e.g. two configurations
                // both grouping by ProductoId give one entry; the list is then sorted by display
                // name.
                return new SosAcumulatorDimensions
                {
                    Dimensions = serializedColumns
                        .SelectMany(x => x.DeserializeFromJson(System.Array.Empty<SosAcumulatorColumn>()))
                        .GroupBy(x => x.ColumnName)
                        .Select(x => new SosAcumulatorDimension { Dimension = x.First().DisplayName, DimensionId = x.Key })
                        .OrderBy(x => x.Dimension)
                        .ToList()
                };
            }
        }

        private sealed class SosAcumulatorDimensions
        {
            public List<SosAcumulatorDimension> Dimensions { get; set; }
        }

        private sealed class SosAcumulatorDimension
        {
            /// <summary>
            /// Dimension holds the display name and DimensionId the column name the accumulator
            /// groups by.
            /// </summary>
            public string Dimension { get; set; }

            public string DimensionId { get; set; }
        }
    }
}
