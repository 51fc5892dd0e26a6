/*
 * Exposes one data set, Ldi.Person.Evaluation.Results, to the rules engine and runs rules against
 * it for a single person. ExecuteRuleAsync checks its input and passes the rule to a builder that
 * turns the rule's predicates and groups into a Segment. The Segment selects from Ldi.Evaluation
 * joined to its matches, host sources and source kinds, with where conditions for the rule, the
 * person and the tenant. The segment service then counts and reads the rows, and each row becomes
 * a RuleResult record of localized text columns. The data set list and its column value options
 * appear only when the tenant has the Ldi feature, and the risk-assessment entry points always
 * throw.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Servicio de información segmentada del Ldi.
    /// </summary>
    public class LdiSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Supplies the batch control configurations offered as value options for the ControlId
        /// column; it is only read here, without change tracking.
        /// </summary>
        private readonly IRepository<BatchControlConfig, long> _batchControlConfigRepository;
        public LdiSegmentedInfoService(IRepository<BatchControlConfig, long> batchControlConfigRepository)
        {
            // Makes the base L(...) lookups resolve keys from the "Ldi" localization source;
            // LGlobal reads the "Globals" source instead.
            LocalizationSourceName = "Ldi";
            _batchControlConfigRepository = batchControlConfigRepository;
        }

        /// <inheritdoc/>
        public override string ServiceName => "LdiSegmentedInfoService";

        /// <inheritdoc/>
        public override async Task<RuleResult> ExecuteRuleAsync(int? tenantId, long personId, Rule rule)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // Zero and negative ids are rejected before any query, because the id is later used as
            // the default PersonId filter.
            if (personId <= 0)
            {
                throw new System.ArgumentException("Argument personId must be greater then zero."); ;
            }

            if (rule == null)
            {
                throw new System.ArgumentNullException(nameof(rule));
            }

            // Dispatch is an exact, case-sensitive match on the data set name; any other name,
            // null included, falls through to the InvalidOperationException below.
            if ("Ldi.Person.Evaluation.Results".Equals(rule.DataSetName))
            {
                return await ExecuteRule_PersonEvaluationResultsAsync(tenantId, personId, rule)!;

            }

            throw new InvalidOperationException($"Unsupported data set: '{rule.DataSetName}'.");
        }
        /// <inheritdoc/>
        public override Task<NameValue[]> GetDataSetColumnBuildStepOptions(int? tenantId, string dataSetName, string dataSetColumnName, int step, string[] selectedValues)
        {
            // No column of this service builds its value in steps, so every request gets an empty
            // option list.
            return Task.FromResult(Array.Empty<NameValue>());
        }

        /// <inheritdoc/>
        public override async Task<NameValue[]> GetDataSetColumnValueOptions(int? tenantId, string dataSetName, string columnName)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // The data set is looked up in the feature-gated list, so a tenant without the Ldi
            // feature, an unknown data set name or an unknown column all yield an empty array.
            var dataSet = (await InitializeDataSetsAsync(tenantId))
                .FirstOrDefault(x => x.Name == dataSetName);
            if (dataSet != null)
            {
                var column = dataSet.Columns.FirstOrDefault(x => x.ColumnName == columnName);
                if (column != null && "Ldi.Person.Evaluation.Results".Equals(dataSetName))
                {
                    return await GetDSColValueOptions_PersonEvaluationResults(tenantId, column);
                }
            }
            return Array.Empty<NameValue>();
        }

        /// <inheritdoc/> 
        public override async Task<DataSet[]> GetDataSetsAsync(int? tenantId)
        {

            ThrowHelper.EnsureTenantId(tenantId);

            // The result is either the single Ldi.Person.Evaluation.Results data set or, when the
            // tenant lacks the Ldi feature, an empty array.
            return (await InitializeDataSetsAsync(tenantId!)).ToArray();

        }

        /// <inheritdoc/>
        public override IEnumerable<IDataModel> GetRiskAssessmentSegmentedData(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // No data set of this service takes part in risk assessment.
            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <inheritdoc/>
        public override int GetRiskAssessmentSegmentedDataCount(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to)
        {
            // Counting is unsupported for every data set name; the tenant check still runs before
            // the exception.
            ThrowHelper.EnsureTenantId(tenantId);

            throw new InvalidOperationException($"Unsupported data set: '{dataSetName}'.");
        }

        /// <summary>
        /// Finds a named data repository for the tenant through a new discoverer and turns a
        /// missing one into an InvalidOperationException, so the caller gets either a repository or
        /// an exception.
        /// </summary>
        private static async Task<Data.Repository> GetRepositoryAsync(int? tenantId, string name)
        {
            var discoverer = new Data.RepositoryDiscoverer();
            var repository = await discoverer.FindAsync(tenantId, name);
            if (repository == null)
            {
                throw new InvalidOperationException($"Repository '{name}' not found!");
            }
            return repository;
        }

        /// <summary>
        /// Builds the data set list afresh on each call, and the Ldi feature check decides between
        /// one data set and none. tenantId.Value throws on null, so the public callers run
        /// ThrowHelper.EnsureTenantId before reaching this.
        /// </summary>
        async Task<List<DataSet>> InitializeDataSetsAsync(int? tenantId)
        {
            var dataSets = new List<DataSet>();
            if (await base.FeatureChecker!.IsEnabledAsync(tenantId!.Value, "Ldi"))
            {
                dataSets.Add(InitializeDS_PersonEvaluationResults());
            }

            return dataSets;
        }

        /// <summary>
        /// Reads a shared string from the "Globals" source; it supplies the Yes and No labels of
        /// the boolean columns.
        /// </summary>
        private string LGlobal(string name)
        {
            return base.LocalizationManager.GetString("Globals", name);
        }


        private async Task<RuleResult> ExecuteRule_PersonEvaluationResultsAsync(int? tenantId, long personId, Rule rule)
        {
            // Names this method as the source in the wrapped exceptions below.
            var sourceName = this.GetType().FullName + ".ExecuteRule_PersonEvaluationResultsAsync";
            // A fresh data set definition is built on each call; the builder uses it for the
            // segment name and for the PersonId information-kind check.
            var dataSet = InitializeDS_PersonEvaluationResults();
            var result = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };

            var segment = await BuildForRule_PersonEvaluationResultsAsync(dataSet, tenantId, personId, rule);
            // Labels follow the select order without the Id column. The record loop below walks
            // the same filtered list, so label i always describes record column i.
            foreach (var c in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                result.ColumnLabels.Add(c.Name);
            }

            try
            {
                // The rows are counted first and fetched only when the count is positive. Any
                // failure here is rethrown inside a PeltafenComplianceException that carries the
                // localized data set name and this source.
                result.Count = base.SegmentService!.CountSegmentedData(tenantId, segment);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException($"{base.LData("InfoServices.CountSegmentedData.Failed")} - {base.L("Ldi.Person.Evaluation.Results")}", sourceName, e);
            }

            // IsMatch depends only on the rule and the count, so it is set even when no rows are
            // read.
            result.IsMatch = ComputeIsMatch(rule, result.Count);
            if (result.Count > 0)
            {
                // The try covers both enumeration and formatting, so an error while reading or
                // converting any row is wrapped the same way and no partial result is returned.
                try
                {
                    foreach (var m in base.SegmentService!.GetSegmentedData(tenantId, segment))
                    {
                        // Each record is keyed by the row's Id, which is selected but never shown
                        // as a column.
                        RuleResultRecord ruleResultRecord = new RuleResultRecord(Convert.ToString(m["Id"])!);
                        foreach (var c in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            if ("SystemResult".Equals(c.ColumnName))
                            {
                                // Enum.TryParse accepts the stored value as a member name or as a
                                // number. Positive wins over Posible when both flags are set, and
                                // any other parsed value shows as Negative; text that does not
                                // parse is passed through as a plain string.
                                if (Enum.TryParse(typeof(MatchResult), Convert.ToString(m[c.Name]), out var matchResult))
                                {
                                    var innerValue = ((MatchResult)matchResult).HasFlag(MatchResult.Positive)
                                        ? base.L("Ldi.MatchResult.Positive")
                                        : (((MatchResult)matchResult).HasFlag(MatchResult.Posible)
                                            ? base.L("Ldi.MatchResult.Posible")
                                            : base.L("Ldi.MatchResult.Negative"));
                                    ruleResultRecord.Columns.Add(innerValue);
                                }
                                else
                                {
                                    ruleResultRecord.Columns.Add(base.ConvertToString(m[c.Name]));
                                }
                            }
                            else if ("EvaluationResult".Equals(c.ColumnName))
                            {
                                // Unlike SystemResult, this is an exact comparison, not a flag
                                // test: Positive and Negative get their own labels, and every
                                // other parsed value, NotEvaluated included, shows as
                                // NotEvaluated.
                                if (Enum.TryParse(typeof(EvaluationResultType), Convert.ToString(m[c.Name]), out var localEvaluationResult))
                                {
                                    var value = ((EvaluationResultType)localEvaluationResult) == EvaluationResultType.Positive
                                        ? base.L("Ldi.EvaluationResultType.Positive")
                                        : (((EvaluationResultType)localEvaluationResult) == EvaluationResultType.Negative
                                            ? base.L("Ldi.EvaluationResultType.Negative")
                                            : base.L("Ldi.EvaluationResultType.NotEvaluated"));
                                    ruleResultRecord.Columns.Add(value);
                                }
                                else
                                {
                                    ruleResultRecord.Columns.Add(base.ConvertToString(m[c.Name]));
                                }
                            }
                            else
                            {
                                ruleResultRecord.Columns.Add(base.ConvertToString(m[c.Name]));
                            }
                        }

                        result.Records.Add(ruleResultRecord);
                    }
                }
                catch (Exception e)
                {
                    throw new PeltafenComplianceException($"{base.LData("InfoServices.GetSegmentedData.Failed")} - {base.L("Ldi.Person.Evaluation.Results")}", sourceName, e);
                }
            }

            // With a zero count no records are added, so the result carries only the labels, the
            // count and IsMatch.
            return result;
        }



        private async Task<Segment> BuildForRule_PersonEvaluationResultsAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // Every select starts from Ldi.Evaluation; its Id, PersonId and TenantId columns are
            // what the joins and filters below key on.
            DatabaseObject statementFrom = new DatabaseObject("Ldi", "Evaluation");
            // Records whether the PersonControlRecord join has been added, so several ControlId
            // predicates share one join.
            var hasControlJoin = false;
            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(statementFrom)
            };
            // Id goes first and has no label; ExecuteRule_PersonEvaluationResultsAsync uses it as
            // the record key and skips it when building visible columns.
            segment.Statement.Columns.Add(new Column("Id"));
            // Every selected column is typed as String whatever its stored type, and the localized
            // label becomes the result header. Reordering these Add calls reorders both the
            // headers and the record values.
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.CreatedOnUtc"), "CreatedOnUtc", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.SearchedName"), "SearchedName", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.SearchedDocument"), "SearchedDocument", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.SearchedIdTributaria"), "SearchedIdTributaria", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.IncludesOwnSources"), "IncludesOwnSources", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.MatchCount"), "MatchCount", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.SystemResult"), "SystemResult", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.EvaluationResult"), "EvaluationResult", statementFrom, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.EvaluatedOnUtc"), "EvaluatedOnUtc", statementFrom, DataType.String));

            var statementMatches = new DatabaseObject("Ldi", "EvaluationMatch");
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.Match.Score"), "Score", statementMatches, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.Match.IsDocumentMatch"), "IsDocumentMatch", statementMatches, DataType.String));

            var statementSource = new DatabaseObject("Ldi", "HostSource");
            segment.Statement.Columns.Add(new Column(L("Ldi.HostSource.Name"), "Caption", statementSource, DataType.String));

            var statementSourceKind = new DatabaseObject("Ldi", "HostSourceKind");
            var statementControl = new DatabaseObject("Ldi", "PersonControlRecord");
            segment.Statement.Columns.Add(new Column(L("Ldi.HostSourceKind.Legend"), "Legend", statementSourceKind, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.Match.Name"), "Name", statementMatches, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.Match.Document"), "Document", statementMatches, DataType.String));
            segment.Statement.Columns.Add(new Column(L("Ldi.Evaluation.Match.IdTributaria"), "IdTributaria", statementMatches, DataType.String));



            // All three joins are inner, so each match gives one row. An evaluation with no
            // matches, or a match without its source or source kind, gives no row at all.
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, statementMatches, new ColumnPredicate(new Column(null, "EvaluationId", statementMatches, DataType.String), ComparisonOperator.EqualTo, new Column(null, "Id", statementFrom, DataType.String))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, statementSource, new ColumnPredicate(new Column(null, "Id", statementSource, DataType.String), ComparisonOperator.EqualTo, new Column(null, "SourceId", statementMatches, DataType.String))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, statementSourceKind, new ColumnPredicate(new Column(null, "Id", statementSourceKind, DataType.String), ComparisonOperator.EqualTo, new Column(null, "SourceKindId", statementMatches, DataType.String))));

            // search collects the top-level predicates, and stack holds the groups still open,
            // innermost on top.
            SearchCondition search = new SearchCondition();
            var stack = new Stack<SearchCondition>();
            // Example: predicates with Index 0, 1 and 2 and one group with Start 1 and End 2.
            // Predicate 0 goes into search with relation None. At 1, a group carrying predicate
            // 1's relation is pushed, and predicate 1 enters it as None. Predicate 2 joins the
            // group with its own relation. After 2 the group is popped into search, which gives P0
            // rel (P1 rel P2).
            for (int i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];
                // Groups are matched by the predicate's Index, not by the loop position. Several
                // groups may start at one predicate, and each one pushes its own empty condition
                // carrying that predicate's relation.
                var x = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (x > 0)
                {
                    for (int j = 0; j < x; j++)
                    {
                        stack.Push(new SearchCondition(rulePredicate!.Relation, Array.Empty<Predicate>()));
                    }
                }

                Predicate? predicate = null;

                // PersonId compares Evaluation.PersonId with another column when the base resolver
                // returns a Column, and with a plain value otherwise; Utils.ToComparisonOperator
                // maps the rule's comparison.
                if ("PersonId".Equals(rulePredicate!.ColumnName))
                {
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate!);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Column(null, "PersonId", statementFrom, DataType.Integer),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PersonId", DataType.Integer, statementFrom, "Evaluation_PersonId"), Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                    }
                }
                else if ("Ldi.Person.Evaluation.ControlId".Equals(rulePredicate!.ColumnName))
                {
                    // The control join is added on first use only. It ties
                    // PersonControlRecord.LastEvaluationId to Evaluation.Id, so only an evaluation
                    // that is a control record's last evaluation can pass this filter.
                    if (hasControlJoin is false)
                    {
                        segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, statementControl, new ColumnPredicate(new Column(null, "LastEvaluationId", statementControl, DataType.String), ComparisonOperator.EqualTo, new Column(null, "Id", statementFrom, DataType.String))));
                        hasControlJoin = true;
                    }

                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate!);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "ControlId", statementControl, DataType.Integer),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ControlId", DataType.Integer, statementControl, "PersonControlRecord_ControlId"), Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                    }
                }
                else if ("Ldi.Person.Evaluation.Results.EsPEP".Equals(rulePredicate.ColumnName))
                {
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate!);

                    // The rule's comparison is ignored for the boolean source-kind columns. A
                    // resolved value equal to the string "False" filters HostSourceKind.Code as
                    // not equal to the code, and any other value, "True" included, filters on
                    // equality; EsTER and EsSO below follow the same rule.
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("Code", DataType.String, statementSourceKind, "HostSourceKind_Code"), "False".Equals(value) ?
                        ComparisonOperator.NotEqual : ComparisonOperator.EqualTo, "PEP");
                }
                else if ("Ldi.Person.Evaluation.Results.EsTER".Equals(rulePredicate.ColumnName))
                {
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate!);

                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("Code", DataType.String, statementSourceKind, "HostSourceKind_Code"),
                        "False".Equals(value) ?
                        ComparisonOperator.NotEqual : ComparisonOperator.EqualTo, "TER");
                }
                else if ("Ldi.Person.Evaluation.Results.EsSO".Equals(rulePredicate.ColumnName))
                {
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate!);

                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("Code", DataType.String, statementSourceKind, "HostSourceKind_Code"), "False".Equals(value) ?
                        ComparisonOperator.NotEqual : ComparisonOperator.EqualTo, "SO");
                }
                else if ("Ldi.Person.Evaluation.Results.SystemResult".Equals(rulePredicate.ColumnName))
                {
                    // SystemResult is resolved and compared as a Byte, which fits the integer
                    // strings offered as its value options.
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Byte, rulePredicate!);

                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("SystemResult", DataType.Byte, statementFrom, "Evaluation_SystemResult"), Utils.ToComparisonOperator(rulePredicate.Comparison),  value);
                }
                else
                {
                    // Any other column name lands here, so both EvaluationResult and any unlisted
                    // name filter Evaluation.EvaluationResult as a string.
                    var value = await base.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate!);

                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("EvaluationResult", DataType.String, statementFrom, "Evaluation_EvaluationResult"), Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                }

                // The first predicate of a group, or of the top level, gets relation None so that
                // no operator comes before it; later predicates keep the rule's relation.
                if (stack.TryPeek(out var topSearch))
                {
                    if (topSearch.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }

                    topSearch.Predicates.Add(predicate);
                }
                else
                {
                    if (search.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }

                    search.Predicates.Add(predicate);
                }

                // Each group ending at this predicate is popped and added to the next open group,
                // or to search when none is open. An End with no open group makes Stack.Pop throw
                // InvalidOperationException.
                var y = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (y > 0)
                {
                    for (int z = 0; z < y; z++)
                    {
                        var pop = stack.Pop();

                        if (stack.TryPeek(out topSearch))
                        {
                            topSearch.Predicates.Add(pop);
                        }
                        else
                        {
                            search.Predicates.Add(pop);
                        }
                    }
                }
            }

            // A rule with no predicates adds no condition of its own, which leaves only the person
            // and tenant filters below.
            if (search.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(search);
            }

            // When the rule has no column of the PersonId information kind, the evaluations are
            // limited to the person being checked. A rule that filters on PersonId itself gets no
            // such default.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The first WHERE condition gets None and each later one gets And; the tenant
                // filter uses the same pattern.
                RelationalOperator relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(relation, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("PersonId", DataType.Integer, statementFrom, "Evaluation_PersonId"), ComparisonOperator.EqualTo, personId)
                }));
            }

            // Tenant
            {
                // The tenant filter is added to every segment whatever the rule contains, and it
                // is joined with And whenever other conditions exist.
                RelationalOperator relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(relation, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("TenantId", DataType.Integer, statementFrom, "Evaluation_TenantId"), ComparisonOperator.EqualTo, tenantId)
                }));
            }

            return segment;
        }



        /// <summary>
        /// Defines the data set shown to rule editors. Its column names are the ColumnName values
        /// that the builder and the value-option method switch on, so renaming one requires
        /// matching changes in both.
        /// </summary>
        private DataSet InitializeDS_PersonEvaluationResults()
        {
            return new DataSet
            {
                Name = "Ldi.Person.Evaluation.Results",
                DisplayName = L("Ldi.Person.Evaluation.Results"),
                ServiceName = this.ServiceName,
                Columns = new DataSetColumnCollection
                {
                    new DataSetColumn("PersonId", L("Ldi.Person.Evaluation.Results.PersonId"))
                    {
                        // Only this column has an information kind; the builder checks for this
                        // kind to decide whether to add its default person filter.
                        InformationKind = "PersonId",
                        DataType = DataType.Integer,
                        Operators = new[] { RuleComparisonOperator.EqualTo, RuleComparisonOperator.DifferentFrom },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.ControlId", L("Ldi.Person.Evaluation.ControlId"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.Integer,
                        Operators = new[] { RuleComparisonOperator.EqualTo, RuleComparisonOperator.DifferentFrom },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.Results.EsPEP", L("Ldi.Person.Evaluation.Results.EsPEP"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.Boolean,
                        Operators = new[] { RuleComparisonOperator.EqualTo },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.Results.EsTER", L("Ldi.Person.Evaluation.Results.EsTER"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.Boolean,
                        Operators = new[] { RuleComparisonOperator.EqualTo },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.Results.EsSO", L("Ldi.Person.Evaluation.Results.EsSO"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.Boolean,
                        Operators = new[] { RuleComparisonOperator.EqualTo },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.Results.SystemResult", L("Ldi.Person.Evaluation.Results.SystemResult"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.Byte,
                        Operators = new[] { RuleComparisonOperator.EqualTo, RuleComparisonOperator.DifferentFrom },
                    },
                    new DataSetColumn("Ldi.Person.Evaluation.Results.EvaluationResult", L("Ldi.Person.Evaluation.Results.EvaluationResult"))
                    {
                        HasValueOptions = true,
                        DataType = DataType.String,
                        Operators = new[] { RuleComparisonOperator.EqualTo, RuleComparisonOperator.DifferentFrom },
                    }
                }
            };
        }

        private async Task<NameValue[]> GetDSColValueOptions_PersonEvaluationResults(int? tenantId, DataSetColumn dataSetColumn)
        {

            // ControlId options list the tenant's batch control configurations that are not
            // deleted, ordered by name, with the id as text; the ControlId predicate later
            // compares against these values.
            if ("Ldi.Person.Evaluation.ControlId".Equals(dataSetColumn.ColumnName))
            {
                var personControlConfigs = await _batchControlConfigRepository
                    .GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync();

                return personControlConfigs;
            }
            else if ("Ldi.Person.Evaluation.Results.EsPEP".Equals(dataSetColumn.ColumnName) ||
                "Ldi.Person.Evaluation.Results.EsTER".Equals(dataSetColumn.ColumnName) ||
                "Ldi.Person.Evaluation.Results.EsSO".Equals(dataSetColumn.ColumnName))
            {
                // The option values are bool.ToString() output, "False" and "True", which the
                // EsPEP, EsTER and EsSO predicates compare against "False".
                var options = new NameValue[]
                {
                    new NameValue(LGlobal("Lbl.No"), false.ToString()),
                    new NameValue(LGlobal("Lbl.Yes"), true.ToString()),
                };
                return options;
            }
             else if ("Ldi.Person.Evaluation.Results.SystemResult".Equals(dataSetColumn.ColumnName))
            {
                // SystemResult values are the integer form of each MatchResult member, which fits
                // the Byte predicate, and the labels reuse the keys used when formatting result
                // rows.
                var options = new NameValue[]
                {
                    new NameValue(L("Ldi.MatchResult.Negative"), Convert.ToString((int)MatchResult.Negative)),
                    new NameValue(L("Ldi.MatchResult.Posible"), Convert.ToString((int)MatchResult.Posible)),
                    new NameValue(L("Ldi.MatchResult.Positive"), Convert.ToString((int)MatchResult.Positive)),
                };
                return options;
            }
            else if ("Ldi.Person.Evaluation.Results.EvaluationResult".Equals(dataSetColumn.ColumnName))
            {
                // EvaluationResult values are enum member names, since Convert.ToString on an enum
                // yields its name, and Enum.TryParse on result rows reads either a name or a
                // number.
                var options = new NameValue[]
                {
                    new NameValue(L("Ldi.EvaluationResultType.NotEvaluated"), Convert.ToString(EvaluationResultType.NotEvaluated)),
                    new NameValue(L("Ldi.EvaluationResultType.Negative"), Convert.ToString(EvaluationResultType.Negative)),
                    new NameValue(L("Ldi.EvaluationResultType.Positive"), Convert.ToString(EvaluationResultType.Positive)),
                };
                return options;
            }

            // Columns without value options, such as PersonId, get an empty array.
            return Array.Empty<NameValue>();
        }

    }
}
