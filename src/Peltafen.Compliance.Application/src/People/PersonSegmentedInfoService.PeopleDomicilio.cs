/*
 * Turns a stored rule into a query over People.Domicilio addresses, runs it for one person and
 * tenant, and packages the matching rows as a rule result. The addresses are joined to the person,
 * the country and the province. ExecuteRule_PeopleDomicilioAsync loads the repository and data
 * set, gets the segment from BuildForRule_PeopleDomicilioAsync, then counts and reads it through
 * SegmentService. The builder turns the rule's flat predicate list and its start/end group markers
 * into nested search conditions. Country and province risk flags are mapped onto the joined
 * tables. Value options for data-set columns come from stored distinct values for Piso and
 * Departamento and from another helper for the rest.
 */
using Abp.Dependency;
using Abp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        #region BuildFor

        #region People.Domicilio
        /// <summary>
        /// Returns a segment whose where conditions hold the rule's predicates, then an optional
        /// person filter, then the tenant filter. ExecuteRule_PeopleDomicilioAsync reads labels and
        /// values in column order, so reordering columns changes both together.
        /// </summary>
        async Task<Segment> BuildForRule_PeopleDomicilioAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // These four table objects are reused in the columns, joins and predicates, so each
            // column or predicate refers to the same object its table is joined through.
            var domicilio = new DatabaseObject("People", "Domicilio");
            var person = new DatabaseObject("People", "Person");
            var pais = new DatabaseObject("Commons", "Pais");
            var provincia = new DatabaseObject("Commons", "Provincia");

            Segment segment = new Segment { Name = dataSet.Name, Statement = new SelectStatement(domicilio) };

            // Id is kept as the record key, but ExecuteRule_PeopleDomicilioAsync excludes it from
            // labels and values.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.PersonId"), "PersonId"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Name"), "Name", person));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Calle"), "Calle", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.CalleNumero"), "CalleNumero", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Piso"), "Piso", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Departamento"), "Departamento", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.CodigoPostal"), "CodigoPostal", domicilio));
            // Country and province appear through their Name column under the PaisId and
            // ProvinciaId labels. Person, Pais and Provincia all supply a column called Name, told
            // apart by table object and label.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.PaisId"), "Name", pais));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.ProvinciaId"), "Name", provincia));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Localidad"), "Localidad", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Telefono"), "Telefono", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Principal"), "Principal", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Tipo"), "Tipo", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.RiskLevel"), "RiskLevel", domicilio));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.TripleFrontera"), "TripleFrontera", domicilio));

            // Each Range relation joins a lookup table on its Id equal to the matching foreign key
            // in Domicilio. Without these joins, the columns and predicates that reference person,
            // pais or provincia would have no source.
            segment.Statement.Relations.Add(new Relation(Data.Query.RelationType.Range, person, new Predicate[] { new ColumnPredicate(new Column(null, "Id", person), ComparisonOperator.Equal, new Column(null, "PersonId", domicilio), false) }));
            segment.Statement.Relations.Add(new Relation(Data.Query.RelationType.Range, pais, new Predicate[] { new ColumnPredicate(new Column(null, "Id", pais), ComparisonOperator.Equal, new Column(null, "PaisId", domicilio), false) }));
            segment.Statement.Relations.Add(new Relation(Data.Query.RelationType.Range, provincia, new Predicate[] { new ColumnPredicate(new Column(null, "Id", provincia), ComparisonOperator.Equal, new Column(null, "ProvinciaId", domicilio), false) }));

            // condition is the root of the predicate tree, and conditionStack holds the groups
            // still open, with the innermost on top.
            SearchCondition condition = new SearchCondition();
            var conditionStack = new Stack<SearchCondition>();

            Predicate predicate;
            SearchCondition currentCondition;
            int count;

            for (int i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // One nested condition is opened for each group that starts at this predicate's
                // index. The outermost takes the predicate's own relation to what precedes it, and
                // inner ones use And because they begin with this same predicate. For example, two
                // groups starting at index 3 push an outer condition with predicate 3's relation,
                // then an inner And condition.
                count = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (count > 0)
                {
                    for (int j = 0; j < count; j++)
                        conditionStack.Push(new SearchCondition(j == 0 ? rulePredicate.Relation : RelationalOperator.And));
                }

                // Four column names address the joined Pais and Provincia tables rather than
                // Domicilio, and they are matched literally before the general data-set lookup.
                if (rulePredicate.ColumnName == "People.Domicilio.PaisId.RiskLevel")
                {
                    object valuePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    // A Column result means the rule compares against another column, which gives
                    // a column-to-column predicate. Any other value becomes a literal comparison
                    // aliased Pais_RiskLevel.
                    if (valuePredicate is Column valueColumn)
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", pais, DataType.Int32), rulePredicate.Comparison.ToComparisonOperator(), valueColumn, false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, pais, "Pais_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valuePredicate);
                }
                else if (rulePredicate.ColumnName == "People.Domicilio.PaisId.ParaisoFiscal")
                {
                    object valuePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    // Boolean flags ignore the rule's comparison and always test equality. Only
                    // the exact string "False" selects false; any other value, null included,
                    // selects true.
                    if ("False".Equals(valuePredicate))
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, pais, "Pais_ParaisoFiscal"), ComparisonOperator.Equal, false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, pais, "Pais_ParaisoFiscal"), ComparisonOperator.Equal, true);
                }
                else if (rulePredicate.ColumnName == "People.Domicilio.PaisId.PaisNoColaborativoGAFI")
                {
                    object valuePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(valuePredicate))
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, pais, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.Equal, false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, pais, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.Equal, true);
                }
                else if (rulePredicate.ColumnName == "People.Domicilio.ProvinciaId.RiskLevel")
                {
                    object valuePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    if (valuePredicate is Column valueColumn)
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", provincia, DataType.Int32), rulePredicate.Comparison.ToComparisonOperator(), valueColumn, false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, provincia, "Provincia_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valuePredicate);
                }
                else
                {
                    // First throws InvalidOperationException when the rule names a column the data
                    // set lacks, which aborts the whole build.
                    var colDataSet = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);

                    object valuePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, colDataSet.DataType, rulePredicate);

                    // General columns are taken from Domicilio with the data set's type, and
                    // literal predicates are aliased "Domicilio_" plus the column name.
                    if (valuePredicate is Column valueColumn)
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, colDataSet.ColumnName, domicilio, colDataSet.DataType), rulePredicate.Comparison.ToComparisonOperator(), valueColumn, false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(colDataSet.ColumnName, colDataSet.DataType, domicilio, (@"Domicilio_" + colDataSet.ColumnName)), rulePredicate.Comparison.ToComparisonOperator(), valuePredicate);
                }

                // The predicate goes into the innermost open group, or into the root when no group
                // is open. The first predicate of any condition is forced to And because nothing
                // precedes it; its original relation was already given to the group pushed above.
                if (conditionStack.TryPeek(out currentCondition))
                {
                    if (currentCondition.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.And;

                    currentCondition.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.And;

                    condition.Predicates.Add(predicate);
                }

                // One group is closed for each marker ending here: it is popped and attached to
                // the next open group or to the root. Predicates 0, 1 and 2 with a group from 1 to
                // 2 give root [p0, (p1 And p2)], and the group carries p1's relation. A group end
                // with no earlier matching start makes Pop throw on the empty stack.
                count = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (count > 0)
                {
                    for (int j = 0; j < count; j++)
                    {
                        var groupCondition = conditionStack.Pop();
                        if (conditionStack.TryPeek(out currentCondition))
                            currentCondition.Predicates.Add(groupCondition);
                        else
                            condition.Predicates.Add(groupCondition);
                    }
                }
            }

            // An empty root is skipped, so a rule without predicates adds no empty condition.
            if (condition.Predicates.Count > 0)
                segment.Statement.WhereConditions.Add(condition);

            // Rows are limited to the given person unless the helper reports that the rule already
            // covers a PersonId column. The first where condition gets relation None, and later
            // ones get And.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
                segment.Statement.WhereConditions.Add(new SearchCondition((segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.And, new Predicate[] { new ValuePredicate(new PredicateColumn("PersonId", DataType.Key, domicilio, "Domicilio_PersonId"), ComparisonOperator.Equal, personId) }));

            // The tenant filter is always appended last, so every built query is scoped to
            // tenantId.
            segment.Statement.WhereConditions.Add(new SearchCondition((segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.And, new Predicate[] { new ValuePredicate(new PredicateColumn("TenantId", DataType.Int32, domicilio, "Domicilio_TenantId"), ComparisonOperator.Equal, tenantId) }));

            return segment;
        }

        /// <summary>
        /// Builds the rule's result: column labels, the match count, whether the rule matched, and
        /// one record per matching row.
        /// </summary>
        async Task<RuleResult> ExecuteRule_PeopleDomicilioAsync(int? tenantId, long personId, Rule rule)
        {
            // strCallSite names this method in the wrapped exceptions thrown below.
            string strCallSite = GetType().FullName + ".ExecuteRule_PeopleDomicilioAsync";

            var repository = await GetRepositoryAsync(tenantId, "People.Domicilio");
            var dataSet = InitializeDS_PeopleDomicilio(repository);

            RuleResult ruleResult = new RuleResult { InfoServiceName = rule.InfoServiceName, DataSetName = rule.DataSetName, DataSetDisplayName = rule.DataSetDisplayName };

            var segment = await BuildForRule_PeopleDomicilioAsync(dataSet, tenantId, personId, rule);

            // Labels exclude the Id column and follow column order, which keeps them aligned with
            // the per-record values built below.
            foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                ruleResult.ColumnLabels.Add(col.Name);

            // Counting failures are rethrown as PeltafenComplianceException, with a localized
            // message naming the data set and the original exception as the inner one.
            try { ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true); }
            catch (Exception ex) { throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Domicilio"), strCallSite, ex); }

            // ComputeIsMatch decides from the rule and the count alone, before any rows are read.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // Rows are fetched only when the count is positive, so a zero count skips the second
            // query.
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var row in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        // Each record is keyed by the row's Id as a string. Values are read by
                        // each column's Name, the same key used for labels, because three columns
                        // share the ColumnName "Name".
                        var data = new RuleResultRecord(Convert.ToString(row["Id"]));

                        foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                            data.Columns.Add(ConvertToString(row[col.Name]));

                        ruleResult.Records.Add(data);
                    }
                }
                catch (Exception ex) { throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Domicilio"), strCallSite, ex); }
            }

            return ruleResult;
        }

        /// <summary>
        /// Offers the distinct stored values for Piso and Departamento; the other columns take
        /// their lists from Fill.
        /// </summary>
        async Task<NameValue[]> GetDSColValueOptions_PeopleDomicilioAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            switch (dataSetColumn.ColumnName)
            {
                case "Piso":
                case "Departamento":
                    // Values are read as strings, deduplicated and sorted with the default
                    // comparer. Each option uses the same string for Name and Value.
                    List<object> piso = (await this.GetObjectsAsync(tenantId, "People.Domicilio", dataSetColumn.ColumnName, DataType.String)).Distinct().ToList();
                    piso.Sort();
                    return piso.Select(x => new NameValue { Name = Convert.ToString(x), Value = Convert.ToString(x) }).ToArray();

                default:
                    return await GetPeopleDomicilioColumnValueOptionsAsync(tenantId, dataSetColumn);
            }
        }

        #endregion

        #endregion
    }

}
