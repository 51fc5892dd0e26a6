/*
 * Builds the Sos module's tenant-specific data sets and routes rule execution, column build-step
 * options, column value options and risk-assessment queries to a per-data-set method chosen by
 * data set name. The public entry points recompute the data set list on each call through
 * InitializeDataSetsAsync. That method checks the "Sos" feature and one feature per business line,
 * then pulls repositories through GetRepositoryAsync. Repositories are discovered once per tenant
 * and kept in a per-instance cache. Rule execution and risk-assessment calls dispatch on the name
 * alone, without building the data set list.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Localization;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Provides the data sets, rule execution and column options of the Sos module.
    /// </summary>
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        private readonly IRepository<Country, long> _countryRepository;
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<Pais, long> _paisRepository;
        private readonly IRepository<SosAcumulatorConfiguration, long> _sosAcumulatorConfigurationRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<Provincia, long> _provinciaRepository;
        /// <summary>
        /// Maps a tenant id to every repository discovered for that tenant. It is filled lazily by
        /// GetRepositoryAsync and never evicted, so it lives exactly as long as this instance.
        /// </summary>
        private readonly Dictionary<int, Repository[]> _repositoryCache;

        /// <inheritdoc />
        public SosSegmentedInfoService(
              IRepository<Country, long> countryRepository
            , IRepository<Descriptive, long> descriptiveRepository
            , IRepository<Empresa> empresaRepository
            , IRepository<Sucursal> sucursalRepository
            , IRepository<Pais, long> paisRepository
            , IRepository<SosAcumulatorConfiguration, long> sosAcumulatorConfigurationRepository
            , IRepository<SosMoneda, long> sosMonedaRepository
            , IRepository<Provincia, long> provinciaRepository
            )
        {
            // Makes the L(...) lookups in the enumeration helpers at the bottom of the class
            // resolve their keys against the "Sos" localization source.
            LocalizationSourceName = "Sos";

            _countryRepository = countryRepository;
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _paisRepository = paisRepository;
            _sosAcumulatorConfigurationRepository = sosAcumulatorConfigurationRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _provinciaRepository = provinciaRepository;
            // The 32 is only an initial capacity hint. The dictionary grows past it as more
            // tenants are looked up.
            _repositoryCache = new Dictionary<int, Repository[]>(32);
        }

        /// <inheritdoc/>
        public override string ServiceName => nameof(SosSegmentedInfoService);

        /// <inheritdoc/>
        public override async Task<RuleResult> ExecuteRuleAsync(int? tenantId, long personId, Rule rule)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // Zero and negative ids are rejected before any dispatch, so every ExecuteRule_*
            // method can assume a positive person id.
            if (personId <= 0)
            {
                throw new ArgumentException("Argument personId must be greater then zero.");
            }

            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            // Calling Equals on the literal keeps a null DataSetName from throwing here; it simply
            // matches no branch and reaches the final throw. The comparison is exact and
            // case-sensitive, so "sos.customer" would not match.
            if ("Sos.Alyc.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_AlycOperationAsync(tenantId, personId, rule);
            }
            else if ("Sos.Banking.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_BankingOperationAsync(tenantId, personId, rule);
            }
            else if ("Sos.Concesionarios.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_ConcesionariosOperationAsync(tenantId, personId, rule);
            }
            else if ("Sos.CuentaPerson".Equals(rule.DataSetName))
            {
                return await ExecuteRule_CuentaPersonAsync(tenantId, personId, rule);
            }
            else if ("Sos.Customer".Equals(rule.DataSetName))
            {
                return await ExecuteRule_CustomerAsync(tenantId, personId, rule);
            }
            else if ("Sos.Cva.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_CvaOperationAsync(tenantId, personId, rule);
            }
            else if ("Sos.Psp.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PspOperationAsync(tenantId, personId, rule);
            }
            else if ("Sos.Sgr.Operacion".Equals(rule.DataSetName))
            {
                return await ExecuteRule_SgrOperationAsync(tenantId, personId, rule);
            }

            // Reached for a null name or for any name outside the eight handled above.
            throw new InvalidOperationException($"Unsupported data set: '{rule.DataSetName}'.");
        }

        /// <inheritdoc/>
        public override async Task<NameValue[]> GetDataSetColumnBuildStepOptions(int? tenantId, string dataSetName, string dataSetColumnName, int step, string[] selectedValues)
        {
            // The next line reads tenantId.Value, so this check must come before it.
            ThrowHelper.EnsureTenantId(tenantId);

            // The list is rebuilt on every call. When the tenant lacks the "Sos" feature it is
            // empty, and the method falls through to the empty result.
            var dataSets = await InitializeDataSetsAsync(tenantId.Value);
            var dataSet = dataSets.FirstOrDefault(x => x.Name == dataSetName);

            if (dataSet != null)
            {
                // Columns are matched by exact ColumnName. An unknown column yields the empty
                // array rather than an exception.
                DataSetColumn dataSetColumn = dataSet.Columns.FirstOrDefault(x => x.ColumnName == dataSetColumnName);

                if (dataSetColumn != null)
                {
                    // Alyc
                    if (dataSet.Name == "Sos.Alyc.Operacion")
                    {
                        return await GetDSColBuildStepOptions_AlycOperacionAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // Banking
                    if (dataSet.Name == "Sos.Banking.Operacion")
                    {
                        return await GetDSColBuildStepOptions_BankingOperacionAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // Concesionarios
                    if (dataSet.Name == "Sos.Concesionarios.Operacion")
                    {
                        // Concesionarios reuses a step builder shared with the Alyc and Banking
                        // naming, and the CVA, PSP and SGR branches below share a single builder.
                        // "Sos.CuentaPerson" has no branch here, so its columns always get an
                        // empty array.
                        return await GetAlycBankingConcesionariosAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // Customer
                    if (dataSet.Name == "Sos.Customer")
                    {
                        return await GetDSColBuildStepOptions_CustomerAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // CVA
                    if (dataSet.Name == "Sos.Cva.Operacion")
                    {
                        return await GetCvaPspSgrAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // PSP
                    if (dataSet.Name == "Sos.Psp.Operacion")
                    {
                        return await GetCvaPspSgrAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
                    }

                    // SGR
                    if (dataSet.Name == "Sos.Sgr.Operacion")
                    {
                        return await GetCvaPspSgrAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
                    }
                }
            }

            // Returned for an unknown data set, an unknown column, a data set disabled by
            // features, or one without build steps. A new zero-length array is allocated each
            // time.
            return new NameValue[0];
        }

        /// <inheritdoc/>
        public override async Task<NameValue[]> GetDataSetColumnValueOptions(int? tenantId, string dataSetName, string dataSetColumnName)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            var dataSets = await InitializeDataSetsAsync(tenantId.Value);
            var dataSet = dataSets.FirstOrDefault(x => x.Name == dataSetName);

            if (dataSet != null)
            {
                DataSetColumn dataSetColumn = dataSet.Columns.FirstOrDefault(x => x.ColumnName == dataSetColumnName);
                if (dataSetColumn != null)
                {
                    // Alyc
                    if (dataSetName == "Sos.Alyc.Operacion")
                    {
                        // This branch tests dataSetName while the others test dataSet.Name. The
                        // two are equal here, because dataSet was found by that exact name.
                        return await GetDSColValueOptions_AlycOperationAsync(tenantId, dataSetColumn);
                    }

                    // Banking
                    if (dataSet.Name == "Sos.Banking.Operacion")
                    {
                        return await GetDSColValueOptions_BankingOperationAsync(tenantId, dataSetColumn);
                    }

                    // Concesionarios
                    if (dataSet.Name == "Sos.Concesionarios.Operacion")
                    {
                        return await GetConcesionariosOperacionValueOptionsAsync(tenantId, dataSetColumn);
                    }

                    // Cuenta
                    if (dataSet.Name == "Sos.CuentaPerson")
                    {
                        return await GetCuentaPersonValueOptionsAsync(tenantId, dataSetColumn);
                    }

                    // Customer
                    if (dataSet.Name == "Sos.Customer")
                    {
                        // Argument order and nullability differ among these helpers. Customer and
                        // CVA take the column first, and PSP takes tenantId.Value, so each call
                        // must follow its helper's own signature.
                        return await GetCustomerValueOptionsAsync(dataSetColumn, tenantId);
                    }

                    // CVA
                    if (dataSet.Name == "Sos.Cva.Operacion")
                    {
                        return await GetCvaOperacionValueOptionsAsync(dataSetColumn, tenantId);
                    }

                    // PSP
                    if (dataSet.Name == "Sos.Psp.Operacion")
                    {
                        return await GetPspOperacionValueOptionsAsync(tenantId.Value, dataSetColumn);
                    }

                    // SGR
                    if (dataSet.Name == "Sos.Sgr.Operacion")
                    {
                        return await GetSgrOperacionValueOptionsAsync(tenantId, dataSetColumn);
                    }
                }
            }

            return new NameValue[0];
        }

        /// <inheritdoc />
        public override async Task<DataSet[]> GetDataSetsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // ToArray hands the caller its own array, in the order InitializeDataSetsAsync added
            // the data sets.
            var dataSets = await InitializeDataSetsAsync(tenantId.Value);
            return dataSets.ToArray();
        }

        /// <summary>
        /// Gets a repository by name. 
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="name">The name of the repository.</param>
        /// <param name="throwException">Indicates whether an exception should be thrown 
        /// if the name could not be found.
        /// </param>
        /// <returns>An instance of the <see cref="Repository"/> class.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task<Repository> GetRepositoryAsync(int? tenantId, string name, bool throwException = true)
        {
            // On the first request for a tenant, every repository of that tenant is discovered at
            // once and stored. Later lookups for the same tenant only scan the stored array, so a
            // repository that appears after that first discovery is not seen by this instance.
            if (!_repositoryCache.ContainsKey(tenantId.Value))
            {
                RepositoryDiscoverer discoverer = new RepositoryDiscoverer();
                _repositoryCache[tenantId.Value] = await discoverer.GetRepositoriesAsync(tenantId);
            }

            // This is a linear scan by exact, case-sensitive name that takes the first match if
            // names repeat.
            Repository repository = _repositoryCache[tenantId.Value].FirstOrDefault(x => x.Name == name);

            // With throwException set to false a missing name returns null, and the caller has to
            // handle that. The default is true, which every call in this class relies on.
            if (repository == null && throwException)
            {
                throw new InvalidOperationException($"Repository '{name}' not found!");
            }

            return repository;
        }

        /// <summary>
        /// Only the Alyc and SGR operation data sets support risk-assessment segmentation, and this
        /// path is synchronous, unlike rule execution.
        /// </summary>
        public override IEnumerable<IDataModel> GetRiskAssessmentSegmentedData(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            if ("Sos.Alyc.Operacion".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_AlycOperacion(tenantId, entityIdKind, entityId, from, to);
            }
            else if ("Sos.Sgr.Operacion".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_SgrOperacion(tenantId, entityIdKind, entityId, from, to);
            }

            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <summary>
        /// Mirrors GetRiskAssessmentSegmentedData for the same two data sets, so a name accepted by
        /// one is accepted by the other.
        /// </summary>
        public override int GetRiskAssessmentSegmentedDataCount(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            if ("Sos.Alyc.Operacion".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_AlycOperacion(tenantId, entityIdKind, entityId, from, to);
            }
            else if ("Sos.Sgr.Operacion".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_SgrOperacion(tenantId, entityIdKind, entityId, from, to);
            }

            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <summary>
        /// Initializes the information available for the different <see cref="DataSet"/>.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns>Returns a collection of data sets.</returns>
        private async Task<List<DataSet>> InitializeDataSetsAsync(int tenantId)
        {
            // The 16 is an initial capacity. At most eight data sets are added below.
            List<DataSet> dataSets = new List<DataSet>(16);

            // Just for check wether we should add specific rules or not...
            if (!await FeatureChecker.IsEnabledAsync(tenantId, "Sos"))
            {
                // Returning before any repository lookup means a tenant without the "Sos" feature
                // never triggers repository discovery or fills the cache.
                return dataSets;
            }

            // INITIALIZE THOSE BASIC THAT DON'T HAVE SOS RELATED ACTIVATION.
            {
                // CuentaPerson and Customer are added whenever "Sos" is on, regardless of business
                // flags. Both repository lookups throw InvalidOperationException if a name is
                // absent, which aborts the whole list.
                dataSets.Add(InitializeDS_CuentaPerson(
                      await GetRepositoryAsync(tenantId, "SosCuenta", true)
                    , await GetRepositoryAsync(tenantId, "SosCuentaPerson", true)));

                dataSets.Add(InitializeDS_Customer(tenantId, await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // Initialize the ones that depend on features!
            var hasBusinessBanking = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Banking");
            // Each business flag gates exactly one operation data set. They are added in the order
            // Banking, Concesionarios, Alyc, PSP, SGR, CVA, which is the order GetDataSetsAsync
            // returns.
            var hasBusinessConcesionarios = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Concesionarios");
            var hasBusinessAlyc = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Alyc");
            var hasBusinessPsp = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Psp");
            var hasBusinessSgr = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Sgr");
            var hasBusinessCva = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Cva");

            // SOS_BANKING_OPERACION
            if (hasBusinessBanking)
            {
                // The operation repository uses the default throwing lookup too, so an enabled
                // business without its repository fails the whole call. "People.Customer.Output"
                // is requested again for each business, but after the first discovery that is only
                // a scan of the cached array.
                dataSets.Add(InitializeDS_BankingOperacion(
                      tenantId
                    , repBankingOperacion: await GetRepositoryAsync(tenantId, "SosBankingOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // SOS_CONCESIONARIOS_OPERACION
            if (hasBusinessConcesionarios)
            {
                dataSets.Add(InitializeDS_ConcesionariosOperacion(
                      tenantId
                    , repConcesionariosOperacion: await GetRepositoryAsync(tenantId, "SosConcesionariosOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // SOS_ALYC_OPERACION
            if (hasBusinessAlyc)
            {
                dataSets.Add(InitializeDS_AlycOperacion(
                      tenantId
                    , repAlycOperacion: await GetRepositoryAsync(tenantId, "SosAlycOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // SOS_PSP_OPERACION
            if (hasBusinessPsp)
            {
                dataSets.Add(InitializeDS_PspOperacion(
                      tenantId
                    , repPspOperacion: await GetRepositoryAsync(tenantId, "SosPspOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true))
                    );
            }

            // SOS_SGR_OPERACION
            if (hasBusinessSgr)
            {
                dataSets.Add(InitializeDS_SgrOperacion(
                      tenantId
                    , repSgrOperacion: await GetRepositoryAsync(tenantId, "SosSgrOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // SOS_CVA_OPERACION
            if (hasBusinessCva)
            {
                dataSets.Add(InitializeDS_CvaOperacion(
                      tenantId
                    , repCvaOperacion: await GetRepositoryAsync(tenantId, "SosCvaOperacion")
                    , repCustomer: await GetRepositoryAsync(tenantId, "People.Customer.Output", true)));
            }

            // For a tenant with "Sos" and, say, only the Alyc and SGR flags, the list holds four
            // data sets: CuentaPerson, Customer, Alyc, SGR.
            return dataSets;
        }

        #region Dataset specific enumerations

        /// <summary>
        /// Gets the acumulator offset types.
        /// </summary>
        /// <returns></returns>
        private NameValue[] GetAcumulatorOffsetTypes()
        {
            // The codes "P" and "R" are the values kept as selections. Only the display names come
            // from localization, so changing a resource key alters the label but not the stored
            // value.
            return new NameValue[]
            {
                new NameValue(L("DS.Col.Acumulator.4.Period"), "P"),
                new NameValue(L("DS.Col.Acumulator.4.Range"), "R")
            };
        }

        /// <summary>
        /// Gets the acumulator properties.
        /// </summary>
        /// <returns></returns>
        private NameValue[] GetAcumulatorProperties()
        {
            // The six values are invariant names; only the labels are localized. The
            // "AcumulatorPropety" spelling is part of the resource keys, so it must match the
            // "Sos" source exactly.
            return new NameValue[]
            {
                new NameValue(L("DS.Col.AcumulatorPropety.Count"), "Count"),
                new NameValue(L("DS.Col.AcumulatorPropety.Total"), "Total"),
                new NameValue(L("DS.Col.AcumulatorPropety.Average"), "Average"),
                new NameValue(L("DS.Col.AcumulatorPropety.AnualAverage"), "AnualAverage"),
                new NameValue(L("DS.Col.AcumulatorPropety.Maximum"), "Maximum"),
                new NameValue(L("DS.Col.AcumulatorPropety.Minimum"), "Minimum")
            };
        }

        #endregion
    }
}
