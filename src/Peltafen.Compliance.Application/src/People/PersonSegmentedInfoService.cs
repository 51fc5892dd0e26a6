/*
 * Exposes the "People" data sets (person, customer and its activity, document and address views,
 * addresses, corporate structure, supplier) to a rule and segment engine, routing each call by
 * data set name to a dataset-specific method. Data set definitions are rebuilt on each request
 * from repositories discovered per tenant, and the discovered repositories and dynamic form
 * configurations are cached per tenant in two dictionaries that live as long as the service
 * instance. Every public entry point first checks the tenant id, and several read a tenant setting
 * on whether people are shared between companies. The corporate-structure rule builder turns a
 * rule's flat predicate list with grouping ranges into a nested SQL-like where clause, then scopes
 * it to the person and tenant.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Z.EntityFramework.Plus;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : Data.InfoServices.SegmentedInfoServiceBase, ITransientDependency
    {
        private readonly IRepository<Parameterization.Geo.Country, long> _countryRepository;
        private readonly IRepository<IdentificationType, long> _identifierRepository;
        private readonly IRepository<Commons.Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Commons.Pais, long> _paisRepository;
        private readonly IRepository<Commons.Provincia, long> _provinciaRepository;
        private readonly IRepository<Commons.Empresa> _empresaRepository;
        /// <summary>
        /// Repositories found by RepositoryDiscoverer, keyed by tenant id and filled on first use
        /// in GetRepositoryAsync, so discovery runs once per tenant for each service instance.
        /// </summary>
        private readonly Dictionary<int, Data.Repository[]> _repositoryCache;
        /// <summary>
        /// Dynamic form configurations keyed by tenant id, loaded once per tenant by
        /// GetDynamicFormConfig and then filtered by entity name in memory.
        /// </summary>
        private readonly Dictionary<int, Data.DynamicForms.DynamicFormConfigDto[]> _dynamicFormConfigCache;

        public PersonSegmentedInfoService(
            IRepository<Parameterization.Geo.Country, long> countryRepository,
            IRepository<IdentificationType, long> identifierRepository,
            IRepository<Commons.Descriptive, long> descriptiveRepository,
            IRepository<Commons.Pais, long> paisRepository,
            IRepository<Commons.Provincia, long> provinciaRepository,
            IRepository<Commons.Empresa> empresaRepository)
        {
            // The base class L(...) helper reads from this source, so captions built with L
            // resolve against the "People" resource; LCompliance and LGlobal cover the other two
            // sources.
            LocalizationSourceName = "People";
            _countryRepository = countryRepository;
            _identifierRepository = identifierRepository;
            _descriptiveRepository = descriptiveRepository;
            _paisRepository = paisRepository;
            _provinciaRepository = provinciaRepository;
            _empresaRepository = empresaRepository;
            // The initial capacity of 32 only presizes the dictionary; more tenants still fit.
            _repositoryCache = new Dictionary<int, Data.Repository[]>(32);
            _dynamicFormConfigCache = new Dictionary<int, Data.DynamicForms.DynamicFormConfigDto[]>(32);
        }

        public override string ServiceName => "PersonSegmentedInfoService";

        /// <summary>
        /// Rejects a missing tenant, a person id of zero or below, and a null rule before
        /// dispatching, so the per-dataset builders can assume all three are valid.
        /// </summary>
        public override async Task<Data.Rules.RuleResult> ExecuteRuleAsync(int? tenantId, long personId, Data.Rules.Rule rule)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            if (personId <= 0)
            {
                throw new ArgumentException($"Argument {nameof(personId)} must be greater then zero.");
            }

            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            // Read before dispatch but passed on only for "People.Person", the one data set whose
            // rule method takes the sharing flag.
            bool sharePeopleBetweenEmpresas = GetSharePeopleBetweenEmpresas(tenantId.Value);

            // Data set names are compared with ordinal, case-sensitive string equality, so
            // "people.person" would fall through to the unsupported-data-set exception.
            if ("People.Person".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeoplePersonAsync(tenantId, sharePeopleBetweenEmpresas, personId, rule);
            }

            if ("People.Customer".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleCustomerAsync(tenantId, personId, rule);
            }

            if ("People.Customer.Actividad".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleCustomerActividadAsync(tenantId, personId, rule);
            }

            if ("People.Customer.Document".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleCustomerDocumentAsync(tenantId, personId, rule);
            }

            if ("People.Customer.Domicilio".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleCustomerDomicilioAsync(tenantId, personId, rule);
            }

            if ("People.Domicilio".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleDomicilioAsync(tenantId, personId, rule);
            }

            if ("People.CorporateStructure".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleCorporateStructureAsync(tenantId, personId, rule);
            }

            if ("People.Supplier".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PeopleSupplierAsync(tenantId, personId, rule);
            }

            // Any name not matched above ends here, including a null DataSetName.
            throw new InvalidOperationException($"Unsupported data set: '{rule.DataSetName}'.");
        }

        /// <summary>
        /// No data set offers build steps, so every column gets an empty option list whatever the
        /// step or selected values.
        /// </summary>
        public override Task<Abp.NameValue[]> GetDataSetColumnBuildStepOptions(int? tenantId, string dataSetName, string dataSetColumnName, int step, string[] selectedValues)
        {
            return Task.FromResult(Array.Empty<Abp.NameValue>());
        }

        /// <summary>
        /// Builds the full data set list just to confirm that the named data set and column exist,
        /// then hands the resolved column to the matching per-dataset option method. An unknown
        /// data set or column name returns an empty array rather than throwing.
        /// </summary>
        public override async Task<Abp.NameValue[]> GetDataSetColumnValueOptions(int? tenantId, string dataSetName, string columnName)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            bool sharePeopleBetweenEmpresas = GetSharePeopleBetweenEmpresas(tenantId.Value);
            // Each call rebuilds all eight data set definitions, but the repositories behind them
            // come from the per-tenant cache after the first call.
            var dataSets = await InitializeDataSetsAsync(tenantId.Value, sharePeopleBetweenEmpresas);
            var dataSet = dataSets.FirstOrDefault(x => x.Name == dataSetName);
            if (dataSet != null)
            {
                var dataColumn = dataSet.Columns.FirstOrDefault(x => x.ColumnName == columnName);
                if (dataColumn != null)
                {
                    if (dataSet.Name == "People.Person")
                    {
                        return await GetDSColValueOptions_PeoplePersonAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Customer")
                    {
                        return await GetDSColValueOptions_PeopleCustomerAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Customer.Actividad")
                    {
                        return await GetDSColValueOptions_PeopleCustomerActividadAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Customer.Document")
                    {
                        return await GetDSColValueOptions_PeopleCustomerDocumentAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Customer.Domicilio")
                    {
                        return await GetDSColValueOptions_PeopleCustomerDomicilioAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Domicilio")
                    {
                        return await GetDSColValueOptions_PeopleDomicilioAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.CorporateStructure")
                    {
                        return await GetDSColValueOptions_PeopleCorporateStructureAsync(tenantId, dataColumn);
                    }
                    else if (dataSet.Name == "People.Supplier")
                    {
                        return await GetDSColValueOptions_PeopleSupplierAsync(tenantId, dataColumn);
                    }
                }
            }

            return Array.Empty<Abp.NameValue>();
        }

        /// <summary>
        /// Returns a fresh array copy of the list, in the order InitializeDataSetsAsync adds the
        /// data sets.
        /// </summary>
        public override async Task<Data.InfoServices.DataSet[]> GetDataSetsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            bool sharePeopleBetweenEmpresas = GetSharePeopleBetweenEmpresas(tenantId.Value);
            var dataSets = await InitializeDataSetsAsync(tenantId.Value, sharePeopleBetweenEmpresas);
            return dataSets.ToArray();
        }

        /// <summary>
        /// Returns the configuration with the highest Version for the entity, or null when the
        /// tenant has none for that entity name. For example, versions 1, 3 and 2 for "Customer"
        /// yield version 3. tenantId must have a value, since .Value throws on null.
        /// </summary>
        private Data.DynamicForms.DynamicFormConfigDto GetDynamicFormConfig(int? tenantId, string entityName)
        {
            // Only a missing key triggers loading; a tenant whose configuration array is empty
            // stays cached as empty and is not reloaded.
            if (!_dynamicFormConfigCache.ContainsKey(tenantId.Value))
            {
                _dynamicFormConfigCache[tenantId.Value] = DynamicFormHelpers.GetConfigurations(tenantId.Value);
            }
            return _dynamicFormConfigCache[tenantId.Value]
                .Where(x => x.EntityName == entityName)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks up a repository by exact name in the tenant's cached list, running discovery the
        /// first time the tenant is seen. With throwException false a missing name returns null, so
        /// callers using that option must handle null.
        /// </summary>
        private async Task<Data.Repository> GetRepositoryAsync(int? tenantId, string name, bool throwException = true, bool enabledFieldRequired = false, bool writable = false)
        {
            if (!_repositoryCache.ContainsKey(tenantId.Value))
            {
                var discoverer = new Data.RepositoryDiscoverer();
                _repositoryCache[tenantId.Value] = await discoverer.GetRepositoriesAsync(tenantId);
            }

            // FirstOrDefault returns the first match, so if discovery yields two repositories with
            // the same name the earlier one wins.
            var repository = _repositoryCache[tenantId.Value].FirstOrDefault(x => x.Name == name);
            if (repository == null && throwException)
            {
                throw new InvalidOperationException($"Repository '{name}' not found!");
            }

            return repository;
        }

        /// <summary>
        /// Only four data sets support risk-assessment data; "People.Person", document,
        /// address-only and corporate-structure names throw here even though rules can run on them.
        /// </summary>
        public override IEnumerable<Data.IDataModel> GetRiskAssessmentSegmentedData(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if ("People.Customer".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_PeopleCustomer(tenantId, entityId);
            }

            if ("People.Customer.Actividad".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_PeopleCustomerActividad(tenantId, entityId);
            }

            if ("People.Customer.Domicilio".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_PeopleCustomerDomicilio(tenantId, entityId);
            }

            if ("People.Supplier".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedData_PeopleSupplier(tenantId, entityId);
            }

            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <summary>
        /// Mirrors GetRiskAssessmentSegmentedData with the same four data set names, so the count
        /// and the data always accept the same names.
        /// </summary>
        public override int GetRiskAssessmentSegmentedDataCount(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if ("People.Customer".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_PeopleCustomer(tenantId, entityId);
            }

            if ("People.Customer.Actividad".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_PeopleCustomerActividad(tenantId, entityId);
            }

            if ("People.Customer.Domicilio".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_PeopleCustomerDomicilio(tenantId, entityId);
            }

            if ("People.Supplier".Equals(dataSetName))
            {
                return GetRiskAssessmentSegmentedDataCount_PeopleSupplier(tenantId, entityId);
            }

            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <summary>
        /// Sharing defaults to true both when the tenant setting is missing (the null is replaced
        /// with "true") and when its text is not a valid boolean; only a parseable "false" disables
        /// it.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            return bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out bool result)
                ? result : true;
        }

        /// <summary>
        /// Builds the data set definitions in a fixed order: person, customer, customer activity,
        /// customer document, customer address, address, corporate structure, supplier. Each
        /// repository lookup uses the default throwException, so a tenant missing any of these
        /// repositories makes the whole list, and every caller of it, fail with
        /// InvalidOperationException.
        /// </summary>
        private async Task<List<Data.InfoServices.DataSet>> InitializeDataSetsAsync(int tenantId, bool sharePeopleBetweenEmpresas)
        {
            // The customer and address repositories are fetched once and shared, because the
            // customer-address data set is built from both of them.
            var customerRepository = await GetRepositoryAsync(tenantId, "People.Customer.Output");
            var domicilioRepository = await GetRepositoryAsync(tenantId, "People.Domicilio");

            var result = new List<Data.InfoServices.DataSet>(32);
            result.Add(InitializeDS_PeoplePerson(await GetRepositoryAsync(tenantId, "People.Person"), sharePeopleBetweenEmpresas));
            result.Add(InitializeDS_PeopleCustomer(tenantId, customerRepository));
            result.Add(InitializeDS_PeopleCustomerActividad());
            result.Add(InitializeDS_PeopleCustomerDocument(await GetRepositoryAsync(tenantId, "People.Customer.Document")));
            result.Add(InitializeDS_PeopleCustomerDomicilio(customerRepository, domicilioRepository));
            result.Add(InitializeDS_PeopleDomicilio(domicilioRepository));
            result.Add(InitializeDS_PeopleCorporateStructure(await GetRepositoryAsync(tenantId, "People.CorporateStructure")));
            result.Add(InitializeDS_PeopleSupplier(tenantId, await GetRepositoryAsync(tenantId, "People.Supplier")));

            return result;
        }

        private string LCompliance(string name)
        {
            return LocalizationManager.GetString("Compliance", name);
        }

        private string LGlobal(string name)
        {
            return LocalizationManager.GetString("Globals", name);
        }

        /// <summary>
        /// Builds the query segment for a rule on the "People.CorporateStructure" data set: a
        /// select over CorporateStructure with display columns, left joins for names and the
        /// nomination description, the rule's predicates as a nested where clause, and then person
        /// and tenant filters.
        /// </summary>
        private async Task<Data.Segments.Segment> BuildForRule_PeopleCorporateStructureAsync(Data.InfoServices.DataSet dataSet, int? tenantId, long personId, Data.Rules.Rule rule)
        {
            var corporateStructure = new Data.Query.DatabaseObject("People", "CorporateStructure");
            // Person is joined twice, so the aliases "PJ" and "RelatedPerson" keep the two joins
            // apart in the generated query.
            var personaJuridica = new Data.Query.DatabaseObject("People", "Person", "PJ");
            var relatedPerson = new Data.Query.DatabaseObject("People", "Person", "RelatedPerson");
            var tipoNomina = new Data.Query.DatabaseObject("Commons", "Descriptive");

            var segment = new Data.Segments.Segment
            {
                Name = dataSet.Name,
                Statement = new Data.Query.SelectStatement(corporateStructure),
            };
            segment.Statement.Columns.Add(new Data.Query.Column("Id"));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.PersonaJuridicaId.Caption"), "Name", personaJuridica, Data.DataType.String));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.RelatedPersonId.Caption"), "Name", relatedPerson, Data.DataType.String));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.TipoNominaId.Caption"), "Description", tipoNomina, Data.DataType.String));
            // The four numeric-looking fields are typed as String here, so they are returned as
            // text.
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.CantidadCuotas.Caption"), "CantidadCuotas", corporateStructure, Data.DataType.String));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.CantidadAcciones.Caption"), "CantidadAcciones", corporateStructure, Data.DataType.String));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.PorcentajeCapital.Caption"), "PorcentajeCapital", corporateStructure, Data.DataType.String));
            segment.Statement.Columns.Add(new Data.Query.Column(L("CorporateStructure.PorcentajeVotos.Caption"), "PorcentajeVotos", corporateStructure, Data.DataType.String));
            // Left joins keep a corporate-structure row even when the legal person, related person
            // or nomination type it points to is missing; the joined name or description is then
            // empty.
            segment.Statement.Relations.Add(new Data.Query.Relation(Data.Query.RelationType.LeftJoin, personaJuridica, new Data.Query.ColumnPredicate(new Data.Query.Column(null, "Id", personaJuridica, Data.DataType.String), Data.ComparisonOperator.Equal, new Data.Query.Column(null, "PersonaJuridicaId", corporateStructure, Data.DataType.String))));
            segment.Statement.Relations.Add(new Data.Query.Relation(Data.Query.RelationType.LeftJoin, relatedPerson, new Data.Query.ColumnPredicate(new Data.Query.Column(null, "Id", relatedPerson, Data.DataType.String), Data.ComparisonOperator.Equal, new Data.Query.Column(null, "RelatedPersonId", corporateStructure, Data.DataType.String))));
            segment.Statement.Relations.Add(new Data.Query.Relation(Data.Query.RelationType.LeftJoin, tipoNomina, new Data.Query.ColumnPredicate(new Data.Query.Column(null, "Id", tipoNomina, Data.DataType.String), Data.ComparisonOperator.Equal, new Data.Query.Column(null, "TipoNominaId", corporateStructure, Data.DataType.String))));

            // condition is the root of the where clause; conditionStack holds the groups that are
            // open while predicates are read in order.
            var condition = new Data.Query.SearchCondition();
            var conditionStack = new Stack<Data.Query.SearchCondition>();
            for (int pi = 0; pi < rule.Predicates.Count; pi++)
            {
                var rulePredicate = rule.Predicates[pi];
                // Each predicate group marks a Start and End predicate Index. Every group starting
                // at this predicate opens a nested condition; the first takes the predicate's
                // relation so the group joins its parent with it, and any further groups opened at
                // the same index use None. For example, predicates 0,1,2 with one group Start=1,
                // End=2 give p0, then a group holding p1 and p2, with p1's relation linking the
                // group to p0.
                int c = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (c > 0)
                {
                    for (int pgi = 0; pgi < c; pgi++)
                    {
                        conditionStack.Push(new Data.Query.SearchCondition(pgi == 0 ? rulePredicate.Relation : Data.RelationalOperator.None, Array.Empty<Data.Query.Predicate>()));
                    }
                }

                Data.Query.Predicate predicate;
                // The nomination type's risk level is not a CorporateStructure column, so this
                // pseudo column is mapped to RiskLevel on the joined Descriptive table under the
                // alias "TipoNomina_RiskLevel".
                if (rulePredicate.ColumnName == "CorporateStructure.DS.TipoNominaId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, Data.DataType.Int, rulePredicate);
                    // GetValueForRulePredicateAsync may return a Column, which yields a
                    // column-to-column comparison; any other value becomes a literal comparison.
                    if (value is Data.Query.Column column)
                    {
                        predicate = new Data.Query.ColumnPredicate(rulePredicate.Relation, new Data.Query.Column(null, "RiskLevel", tipoNomina, Data.DataType.Int), Data.Utils.ToComparisonOperator(rulePredicate.Comparison), column);
                    }
                    else
                    {
                        predicate = new Data.Query.ValuePredicate(rulePredicate.Relation, new Data.Query.PredicateColumn("RiskLevel", Data.DataType.Int, tipoNomina, "TipoNomina_RiskLevel"), Data.Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                    }
                }
                else
                {
                    // First throws if the rule names a column the data set does not define.
                    var col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);

                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, col.DataType, rulePredicate);
                    if (value is Data.Query.Column column)
                    {
                        predicate = new Data.Query.ColumnPredicate(rulePredicate.Relation, new Data.Query.Column(null, col.ColumnName, corporateStructure, col.DataType), Data.Utils.ToComparisonOperator(rulePredicate.Comparison), column);
                    }
                    else
                    {
                        predicate = new Data.Query.ValuePredicate(rulePredicate.Relation, new Data.Query.PredicateColumn(col.ColumnName, col.DataType, corporateStructure, col.ColumnName), Data.Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                    }
                }

                // The predicate goes into the innermost open group, or into the root if none is
                // open. The first predicate in a condition has its relation cleared to None so the
                // clause never starts with a dangling AND or OR.
                if (conditionStack.TryPeek(out Data.Query.SearchCondition sc))
                {
                    if (sc.Predicates.Count == 0)
                    {
                        predicate.Relation = Data.RelationalOperator.None;
                    }
                    sc.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = Data.RelationalOperator.None;
                    }
                    condition.Predicates.Add(predicate);
                }

                // Closes one group for each group that ends at this predicate, innermost first,
                // nesting each closed group into the next open one or into the root. A Start with
                // no matching End leaves the group on the stack, and its predicates never reach
                // the where clause.
                c = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (c > 0)
                {
                    for (int pgi = 0; pgi < c; pgi++)
                    {
                        var q = conditionStack.Pop();
                        if (conditionStack.TryPeek(out sc))
                        {
                            sc.Predicates.Add(q);
                        }
                        else
                        {
                            condition.Predicates.Add(q);
                        }
                    }
                }
            }

            // An empty root is left out, so a rule without predicates adds no where condition of
            // its own.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }

            // When no rule column carries the "PersonId" information kind, results are limited to
            // rows where the person is either the legal person or the related person; the two
            // predicates are joined with OrElse inside one condition, so the OR stays grouped.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The first where condition takes None and later ones AndAlso, so the added filter
                // is ANDed with the rule's own conditions.
                var conditionOperator = segment.Statement.WhereConditions.Count == 0 ? Data.RelationalOperator.None : Data.RelationalOperator.AndAlso;
                segment.Statement.WhereConditions.Add(new Data.Query.SearchCondition(conditionOperator, 
                    new Data.Query.ValuePredicate(new Data.Query.PredicateColumn("PersonaJuridicaId", Data.DataType.Long, corporateStructure, "CorporateStructure_PersonaJuridicaId"), Data.ComparisonOperator.Equal, personId),
                    new Data.Query.ValuePredicate(Data.RelationalOperator.OrElse, new Data.Query.PredicateColumn("RelatedPersonId", Data.DataType.Long, corporateStructure, "CorporateStructure_RelatedPersonId"), Data.ComparisonOperator.Equal, personId)
                ));
            }

            // The tenant filter is always added last and ANDed with everything before it, so no
            // rule can return rows from another tenant's corporate structure.
            var conditionOperator2 = segment.Statement.WhereConditions.Count == 0 ? Data.RelationalOperator.None : Data.RelationalOperator.AndAlso;
            segment.Statement.WhereConditions.Add(new Data.Query.SearchCondition(conditionOperator2,
                new Data.Query.ValuePredicate(new Data.Query.PredicateColumn("TenantId", Data.DataType.Int, corporateStructure, "CorporateStructure_TenantId"), Data.ComparisonOperator.Equal, tenantId)
            ));

            return segment;
        }
    }
}
