/*
 * Builds and runs queries over a person's economic activities (PersonActividad rows joined to the
 * Actividad descriptive table and to Customer), either for risk assessment or for evaluating a
 * compliance rule. The risk-assessment path uses a fixed Segment filtered by customer id, deletion
 * flag and tenant, and hands it to SegmentService for rows or a count. The rule path turns the
 * rule's predicates and predicate groups into a nested WHERE tree, adds person and tenant filters,
 * then counts matches and reads the rows into a RuleResult. Both paths wrap any SegmentService
 * failure in a PeltafenComplianceException carrying a localized message and the calling method's
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService
    {
        /// <summary>
        /// Returns an unexecuted Segment that selects the activity rows of one customer, with each
        /// activity's risk level and description, for the given tenant; the two GetRiskAssessment
        /// methods at the end run it.
        /// </summary>
        private Segment BuildForRiskAssessment_PeopleCustomerActividad(int? tenantId, object entityId)
        {
            var dtoPersonActividad = new DatabaseObject("People", "PersonActividad", null);
            var dtoActividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var dtoCustomerSo = new DatabaseObject("People", "Customer", null);
            var segment = new Segment()
            {
                Name = "GetSegmentedData_PeopleCustomerActividad",
                Statement = new SelectStatement(dtoPersonActividad)
            };

            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column("PersonId", "PersonId", null, DataType.ULongInteger, false));
            segment.Statement.Columns.Add(new Column("ActividadId", "ActividadId", null, DataType.ULongInteger, false));
            // The first argument is the name the value is read back under, so RiskLevel and
            // Description from the joined Actividad row come back under the dotted names
            // "ActividadId.RiskLevel" and "ActividadId.RiskLevel.Info".
            segment.Statement.Columns.Add(new Column("ActividadId.RiskLevel", "RiskLevel", dtoActividad, DataType.ULongInteger, false));
            segment.Statement.Columns.Add(new Column("ActividadId.RiskLevel.Info", "Description", dtoActividad, DataType.ULongInteger, false));
            segment.Statement.Columns.Add(new Column("Principal", "Principal", null, DataType.ULongInteger, false));

            // Joins Customer on the shared PersonId so the WHERE condition below can filter
            // activity rows by the customer's own Id.
            segment.Statement.Relations.Add(new Relation(
                RelationType.Left, dtoCustomerSo, new Predicate[]
                {
                    new ColumnPredicate(new Column(null, "PersonId", dtoCustomerSo, DataType.ULongInteger, false), Data.ComparisonOperator.EqualsTo,
                        new Column(null, "PersonId", dtoPersonActividad, DataType.ULongInteger, false)),
                }));

            // An inner join, so an activity row whose ActividadId has no matching Descriptive row
            // is left out of the result.
            segment.Statement.Relations.Add(
                new Relation(RelationType.InnerJoin, dtoActividad, new Predicate[]
                {
                    new ColumnPredicate(new Column(null, "Id", dtoActividad, DataType.ULongInteger, false), Data.ComparisonOperator.EqualsTo,
                        new Column(null, "ActividadId", dtoPersonActividad, DataType.ULongInteger, false)),
                }));

            // This first condition is built without a relational operator; the two after it are
            // joined with And.
            segment.Statement.WhereConditions.Add(new SearchCondition(
                new ValuePredicate(new PredicateColumn("Id", DataType.Int, dtoCustomerSo, "Customer_Id"),
                    Data.ComparisonOperator.EqualsTo, entityId)));

            // Keeps only rows whose IsDeleted flag equals 0.
            segment.Statement.WhereConditions.Add(new SearchCondition(
                RelationalOperator.And, new Predicate[]
                {
                    new ValuePredicate(
                        new PredicateColumn(nameof(PersonActividad.IsDeleted), DataType.Boolean, dtoPersonActividad, "PersonActividad_IsDeleted"),
                        Data.ComparisonOperator.EqualsTo, 0),
                }));

            segment.Statement.WhereConditions.Add(new SearchCondition(
                RelationalOperator.And, new Predicate[]
                {
                    new ValuePredicate(
                        new PredicateColumn(nameof(PersonActividad.TenantId), DataType.Id, dtoPersonActividad, "PersonActividad_TenantId"),
                        Data.ComparisonOperator.EqualsTo, tenantId),
                }));
            return segment;
        }

        /// <summary>
        /// Builds the query for one rule: it selects Principal and the activity description under
        /// localized labels, translates the rule's predicates into a WHERE tree, then adds person
        /// and tenant filters. It awaits GetValueForRulePredicateAsync for each predicate, so the
        /// predicates are resolved in order.
        /// </summary>
        private async Task<Segment> BuildForRule_PeopleCustomerActividadAsync(DataSet dataSet, int? tenantId, long personId, Peltafen.Compliance.Data.Rules.Rule rule)
        {
            var dtoPersonActividad = new DatabaseObject("People", "PersonActividad", null);
            var dtoActividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var dtoCustomerSo = new DatabaseObject("People", "Customer", null);
            var segment = new Segment()
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(dtoPersonActividad)
            };

            segment.Statement.Columns.Add(new Column("Id"));
            // The labels from L(...) become each column's Name, and ExecuteRule later uses that
            // Name both as the column header and as the key for reading values.
            segment.Statement.Columns.Add(new Column(L("PersonActividad.Lbl.Principal"), "Principal", null, DataType.ULongInteger, false));
            segment.Statement.Columns.Add(new Column(L("PersonActividad.Lbl.ActividadId"), nameof(Descriptive.Description), dtoActividad, DataType.ULongInteger, false));

            segment.Statement.Relations.Add(new Relation(
                RelationType.Left, dtoCustomerSo, new Predicate[]
                {
                    new ColumnPredicate(new Column(null, "PersonId", dtoCustomerSo, DataType.ULongInteger, false), Data.ComparisonOperator.EqualsTo,
                        new Column(null, "PersonId", dtoPersonActividad, DataType.ULongInteger, false)),
                }));

            segment.Statement.Relations.Add(
                new Relation(RelationType.InnerJoin, dtoActividad, new Predicate[]
                {
                    new ColumnPredicate(new Column(null, "Id", dtoActividad, DataType.ULongInteger, false), Data.ComparisonOperator.EqualsTo,
                        new Column(null, "ActividadId", dtoPersonActividad, DataType.ULongInteger, false)),
                }));

            // condition is the root of the WHERE tree, and the stack holds the groups that are
            // still open. Example: for predicates 0, 1 and 2 with a group from 1 to 2, predicate 0
            // goes into the root, predicate 1 opens a group that receives 1 and 2, and when
            // predicate 2 closes the group it is added to the root. The result reads p0 (rel1) (p1
            // rel2 p2).
            var condition = new SearchCondition();
            var conditionStack = new Stack<SearchCondition>();

            for (var i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // Several groups may start at the same predicate index; one SearchCondition is
                // pushed for each.
                var groupsStarted = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (groupsStarted > 0)
                {
                    for (var grp = 0; grp < groupsStarted; grp++)
                    {
                        // Only the outermost new group takes the predicate's relation, which links
                        // it to what comes before it. Groups nested inside it are the first entry
                        // of their parent, so they get None.
                        conditionStack.Push(new SearchCondition(grp == 0 ? rulePredicate.Relation : RelationalOperator.None, Array.Empty<Predicate>()));
                    }
                }

                Predicate predicate;

                // Risk level is matched against the joined Actividad row rather than
                // PersonActividad, so this branch builds the column by hand instead of looking it
                // up in the data set.
                if (rulePredicate.ColumnName == "ActividadId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Id, rulePredicate);

                    // A Column value means the rule compares against another column, so a
                    // ColumnPredicate is built; any other value becomes a literal ValuePredicate.
                    if (value is Column columnValue)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, nameof(Descriptive.RiskLevel), dtoActividad, DataType.Id), rulePredicate.Comparison.ToComparisonOperator(), columnValue);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Id, dtoActividad, "ActividadId_RiskLevel"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "Principal")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.ULongInteger, rulePredicate);

                    // The rule's comparison operator is not used here. Only the string "False"
                    // produces Principal = false, and every other value, including null, produces
                    // Principal = true.
                    if ("False".Equals(value))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(PersonActividad.Principal), DataType.Boolean, dtoPersonActividad, "PersonActivdad_Principal"),
                            Peltafen.Compliance.Data.ComparisonOperator.EqualsTo, false);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(PersonActividad.Principal), DataType.Boolean, dtoPersonActividad, "PersonActivdad_Principal"),
                            Peltafen.Compliance.Data.ComparisonOperator.EqualsTo, true);
                    }
                }
                else
                {
                    // First throws InvalidOperationException when the data set has no column with
                    // the rule's column name.
                    var col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, col.DataType, rulePredicate);

                    if (value is Column columnValue)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, col.ColumnName, dtoPersonActividad, col.DataType), rulePredicate.Comparison.ToComparisonOperator(), columnValue);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(col.ColumnName, col.DataType, dtoPersonActividad, $"PersonActividad_{col.ColumnName}"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }

                }

                // The first predicate in a group, or in the root, gets the relation None, so no
                // condition starts with a dangling And or Or.
                if (conditionStack.TryPeek(out SearchCondition topCondition))
                {
                    if (topCondition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }

                    topCondition.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }

                    condition.Predicates.Add(predicate);
                }

                // Closes every group that ends at this index, innermost first, and attaches each
                // one to the enclosing group, or to the root when none is open. Groups must be
                // balanced: an End with no open group makes Pop throw.
                var groupsFinished = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (groupsFinished > 0)
                {
                    for (var grp = 0; grp < groupsFinished; grp++)
                    {
                        var lastCondition = conditionStack.Pop();
                        if (conditionStack.TryPeek(out topCondition))
                        {
                            topCondition.Predicates.Add(lastCondition);
                        }
                        else
                        {
                            condition.Predicates.Add(lastCondition);
                        }
                    }
                }
            }

            // An empty root would produce an empty condition, so it is added only when the rule
            // produced at least one predicate.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }

            // When this check returns false, the rows are limited to personId, joined with And
            // only if a condition already exists.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                var so_relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(so_relation, new ValuePredicate(
                        new PredicateColumn("PersonId", DataType.Int, dtoPersonActividad, "PersonActividad_PersonId"),
                        Data.ComparisonOperator.EqualsTo, personId))
                );
            }

            //TenantID constraint
            var tenantId_relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
            // The tenant filter is always appended last, whatever the rule contains.
            segment.Statement.WhereConditions.Add(new SearchCondition(
                tenantId_relation, new Predicate[]
                {
                    new ValuePredicate(
                        new PredicateColumn(nameof(PersonActividad.TenantId), DataType.Id, dtoPersonActividad, "PersonActivdad_TenantId"),
                        Data.ComparisonOperator.EqualsTo, tenantId),
                })
            );

            return segment;
        }

        /// <exception cref="PeltafenComplianceException"></exception>
        private async Task<RuleResult> ExecuteRule_PeopleCustomerActividadAsync(int? tenantId, long personId, Peltafen.Compliance.Data.Rules.Rule rule)
        {
            // The qualified method name is passed to both exceptions below so that failures can be
            // traced to this method.
            var method = GetType().FullName + "." + nameof(ExecuteRule_PeopleCustomerActividadAsync);

            var dataSet = InitializeDS_PeopleCustomerActividad();
            var ruleResult = new RuleResult()
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_PeopleCustomerActividadAsync(dataSet, tenantId, personId, rule);
            // Every column except the "Id" key becomes a header, in select order; the record loop
            // below uses the same filter so that values line up with headers.
            foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(col.Name);
            }

            try
            {
                // The count runs as its own query, before any rows are fetched.
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Customer.Actividad"),
                    method,
                    e
                );
            }
             
            // Whether the rule matches depends only on the count.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // When the count is zero, the row query is skipped and Records stays empty.
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var result in SegmentService.GetSegmentedData(tenantId, segment, writable: true))
                    {
                        // Each record is keyed by the row's Id, converted to a string.
                        var ruleResultRecord = new RuleResultRecord(Convert.ToString(result["Id"]));

                        foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            ruleResultRecord.Columns.Add(ConvertToString(result[col.Name]));
                        }

                        ruleResult.Records.Add(ruleResultRecord);
                    }
                }
                catch (Exception e)
                {
                    throw new PeltafenComplianceException(
                        base.LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Customer.Actividad"), 
                        method,
                        e
                    );
                }
            }

            return ruleResult;
        }
        /// <summary>
        /// Runs the risk-assessment segment and returns its rows; a failure in the call is rethrown
        /// as PeltafenComplianceException.
        /// </summary>
        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_PeopleCustomerActividad(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleCustomerActividad(tenantId, entityId);

            try
            {
                return SegmentService.GetSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Customer.Actividad"), 
                    GetType().FullName + "." + nameof(GetRiskAssessmentSegmentedData_PeopleCustomerActividad),
                    e
                );
            }
        }

        /// <summary>
        /// Runs the same segment as a count query, wrapping failures in the same way.
        /// </summary>
        private int GetRiskAssessmentSegmentedDataCount_PeopleCustomerActividad(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleCustomerActividad(tenantId, entityId);

            try
            {
                return SegmentService.CountSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Customer.Actividad"), 
                    GetType().FullName + ".GetSegmentedDataCount_PeopleCustomerActividad",
                    e
                );
            }
        }
    }
}
