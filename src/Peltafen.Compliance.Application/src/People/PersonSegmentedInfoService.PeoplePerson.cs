/*
 * Evaluates a compliance rule against the People.Person data set for a single person.
 * ExecuteRule_PeoplePersonAsync loads the Person repository, describes the rule-selectable columns
 * with InitializeDS_PeoplePerson, and has BuildForRule_PeoplePersonAsync turn the rule into a
 * segment: a select over Person with left joins and a nested where clause. It then counts and
 * reads rows through SegmentService to fill a RuleResult. Both builders receive the same
 * sharedPeopleBetweenEmpresas flag, which adds or drops the Empresa column and join in each, so
 * they stay aligned.
 */
using Abp.Dependency;
using Abp;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using static Peltafen.Compliance.Data.InfoServices.SegmentedInfoServiceBase;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Builds the segment in a fixed order: display columns, left joins, then the rule
        /// predicates folded into one top-level condition. After that it adds a filter to personId,
        /// unless the rule already covers a PersonId-kind column, and it always adds a tenant
        /// filter.
        /// </summary>
        private async Task<Data.Segments.Segment> BuildForRule_PeoplePersonAsync(DataSet dataSet, int? tenantId, bool sharedPeopleBetweenEmpresas, long personId, Rule rule)
        {
            // These objects are reused both as column sources and as join targets, so each table
            // is referenced through the same instance everywhere.
            DatabaseObject person = new DatabaseObject("People", "Person");
            DatabaseObject identificationType = new DatabaseObject("People", "IdentificationType");
            DatabaseObject empresa = new DatabaseObject("Commons", "Empresa");
            DatabaseObject customer = new DatabaseObject("People", "Customer");
            DatabaseObject supplier = new DatabaseObject("People", "Supplier");

            Data.Segments.Segment segment = new Data.Segments.Segment
            {
                Name = dataSet.Name
                ,
                Statement = new SelectStatement(person)
            };

            // The unlabelled Id column is the record key; ExecuteRule_PeoplePersonAsync leaves it
            // out of labels and record values.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Name"), "Name", person));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Identification"), "Identification", person));
            // Shows the identification type's name rather than the raw id, which relies on the
            // identificationType join added below.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.IdentificationType.Name"), "Name", identificationType));

            // The Empresa name is shown only when people are not shared between empresas; the
            // matching join is added under the same condition.
            if (!sharedPeopleBetweenEmpresas)
            {
                segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.EmpresaId"), "Name", empresa));
            }

            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.PersonType"), "PersonType", person));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.IdTributaria"), "IdTributaria", person));

            // A left join keeps persons with no identification type, which then get null in that
            // column.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, identificationType, new Predicate[] {
                new ColumnPredicate(
                    leftColumn: new Column(name: null, columnName: "Id", databaseObject: identificationType),
                    comparison: ComparisonOperator.Equals,
                    rightColumn: new Column(name: null, columnName: "IdentificationTypeId", databaseObject: person))
            }));

            if (!sharedPeopleBetweenEmpresas)
            {
                segment.Statement.Relations.Add(new Relation(RelationType.Left, empresa, new Predicate[] {
                    new ColumnPredicate(
                        leftColumn: new Column(name: null, columnName: "Id", databaseObject: empresa),
                        comparison: ComparisonOperator.Equals,
                        rightColumn: new Column(name: null, columnName: "EmpresaId", databaseObject: person))
                }));
            }

            // The Customer and Supplier joins are only needed by the IsCustomer and IsSupplier
            // predicates, which test whether the joined row's Id is present.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, customer, new Predicate[] {
                new ColumnPredicate(
                    leftColumn: new Column(name: null, columnName: "PersonId", databaseObject: customer),
                    comparison: ComparisonOperator.Equals,
                    rightColumn: new Column(name: null, columnName: "Id", databaseObject: person))
            }));

            segment.Statement.Relations.Add(new Relation(RelationType.Left, supplier, new Predicate[] {
                new ColumnPredicate(
                    leftColumn: new Column(name: null, columnName: "PersonId", databaseObject: supplier),
                    comparison: ComparisonOperator.Equals,
                    rightColumn: new Column(name: null, columnName: "Id", databaseObject: person))
            }));

            // condition collects top-level predicates; the stack holds the groups that are
            // currently open, innermost on top.
            SearchCondition condition = new SearchCondition();
            Stack<SearchCondition> conditionStack = new Stack<SearchCondition>();

            for (int pi = 0; pi < rule.Predicates.Count; pi++)
            {
                RulePredicate rulePredicate = rule.Predicates[pi];
                // Counts how many groups open at this predicate. For example, groups (Start 0, End
                // 2) and (Start 0, End 1) push two conditions: the outer one takes the predicate's
                // relation and the inner one gets None.
                int startGroupCount = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);

                if (startGroupCount > 0)
                {
                    for (int j = 0; j < startGroupCount; j++)
                    {
                        conditionStack.Push(new SearchCondition(j == 0 ? rulePredicate.Relation : RelationalOperator.None));
                    }
                }

                Predicate predicate;

                // IsCustomer is not a Person column, so it is resolved here by name before the
                // data set lookup. A "False" value compares the joined Customer Id with null; any
                // other value requires it to be not null. The rule's comparison is not consulted,
                // and the data set offers only EqualTo for this column.
                if (rulePredicate.ColumnName == "IsCustomer")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);

                    if ("False".Equals(value))
                    {
                        predicate = new ValuePredicate(
                          relation: rulePredicate.Relation,
                          column: new PredicateColumn(columnName: "Id"
                            , type: DataType.Long, databaseObject: customer),
                          comparison: ComparisonOperator.Equals,
                          value: null,
                          parameterize: true);
                    }
                    else
                    {
                        predicate = new ValuePredicate(
                          relation: rulePredicate.Relation,
                          column: new PredicateColumn(columnName: "Id"
                            , type: DataType.Long, databaseObject: customer),
                          comparison: ComparisonOperator.IsNotNull,
                          value: null,
                          parameterize: true);
                    }
                }
                else if (rulePredicate.ColumnName == "IsSupplier")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);

                    if ("False".Equals(value))
                    {
                        predicate = new ValuePredicate(
                          relation: rulePredicate.Relation,
                          column: new PredicateColumn(columnName: "Id"
                            , type: DataType.Long, databaseObject: supplier),
                          comparison: ComparisonOperator.Equals,
                          value: null,
                          parameterize: true);
                    }
                    else
                    {
                        predicate = new ValuePredicate(
                          relation: rulePredicate.Relation,
                          column: new PredicateColumn(columnName: "Id"
                            , type: DataType.Long, databaseObject: supplier),
                          comparison: ComparisonOperator.IsNotNull,
                          value: null,
                          parameterize: true);
                    }
                }
                else
                {
                    // Every other predicate must name a data set column; First throws
                    // InvalidOperationException when none matches.
                    DataSetColumn col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, col.DataType, rulePredicate);

                    // The resolved value is either another column, which produces a
                    // column-to-column comparison, or a literal, which is sent as the parameter
                    // Person_<ColumnName>.
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(
                          relation: rulePredicate.Relation,
                          leftColumn: new Column(name: null, columnName: col.ColumnName, type: col.DataType, databaseObject: person),
                          comparison: Utils.ToComparisonOperator(rulePredicate.Comparison),
                          rightColumn: column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(
                            relation: rulePredicate.Relation,
                            column: new PredicateColumn(columnName: col.ColumnName,
                            type: col.DataType,
                            databaseObject: person,
                            parameterName: $"Person_{col.ColumnName}"),
                            comparison: Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value: value,
                            parameterize: true);
                    }
                }

                // The first predicate in any condition has its relation cleared, so no AND or OR
                // is emitted before it.
                if (conditionStack.TryPeek(out SearchCondition searchCondition))
                {
                    if (searchCondition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    searchCondition.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    condition.Predicates.Add(predicate);
                }
                // Closes every group ending at this predicate: each popped group is nested into
                // the enclosing open group, or into the top-level condition if none is open.
                // Stack.Pop throws if more groups end than were opened.
                int endGroupCount = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);

                if (endGroupCount > 0)
                {
                    for (int j = 0; j < endGroupCount; j++)
                    {
                        SearchCondition sc = conditionStack.Pop();
                        if (conditionStack.TryPeek(out searchCondition))
                        {
                            searchCondition.Predicates.Add(sc);
                        }
                        else
                        {
                            condition.Predicates.Add(sc);
                        }
                    }
                }
            }

            // A rule with no predicates adds no empty condition.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }

            // Without a PersonId-kind column in the rule, the query is limited to the person being
            // evaluated.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The first where condition gets None and later ones get And; the same pattern is
                // repeated for the tenant filter.
                RelationalOperator relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;

                segment.Statement.WhereConditions.Add(new SearchCondition(
                        relation: relation,
                        new ValuePredicate(column: new PredicateColumn(columnName: "Id",
                                                                   type: DataType.Long,
                                                                   databaseObject: person,
                                                                   parameterName: "Person_Id"),
                                       comparison: ComparisonOperator.Equals,
                                       value: personId,
                                       parameterize: true)
                       )
                    );
            }

            {
                // The tenant filter is always appended, and tenantId is passed as is, even when
                // null.
                RelationalOperator relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;

                segment.Statement.WhereConditions.Add(new SearchCondition(
                        relation: relation,
                        new ValuePredicate(column: new PredicateColumn(columnName: "TenantId",
                                                                   type: DataType.Int,
                                                                   databaseObject: person,
                                                                   parameterName: "Person_TenantId"),
                                       comparison: ComparisonOperator.Equals,
                                       value: tenantId,
                                       parameterize: true)
                       )
                    );
            }

            return segment;
        }

        /// <summary>
        /// Runs the rule for one person and returns labels, match count, match flag and one record
        /// per matching row. Failures in counting or reading are wrapped with a localized message
        /// and this method's source name.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PeoplePersonAsync(int? tenantId, bool sharedPeopleBetweenEmpresas, long personId, Rule rule)
        {
            // Identifies this method as the source in the exceptions thrown below.
            string src = GetType().FullName + ".ExecuteRule_PeoplePersonAsync";

            Repository person = await GetRepositoryAsync(tenantId, "People.Person", true);
            // The data set must be built with the same sharedPeopleBetweenEmpresas value as the
            // segment, so that rule columns and joins agree.
            DataSet dataSet = InitializeDS_PeoplePerson(person, sharedPeopleBetweenEmpresas);
            RuleResult result = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };

            var segment = await BuildForRule_PeoplePersonAsync(dataSet: dataSet,
                                                               tenantId: tenantId,
                                          sharedPeopleBetweenEmpresas: sharedPeopleBetweenEmpresas,
                                                                 personId: personId,
                                                                     rule: rule);

            // Labels skip Id using the same filter as the record loop, so each label lines up by
            // position with a record value.
            foreach (var column in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                result.ColumnLabels.Add(column.Name);
            }

            try
            {
                // Counting comes first because the match decision and the choice to fetch rows
                // both depend on it.
                result.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception e)
            {
                throw new Errors.PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " +  L("DS.People.Person"), src, e);
            }
            
            // ComputeIsMatch decides the match from the rule and the count alone; the row data is
            // not needed.
            result.IsMatch = ComputeIsMatch(rule: rule, count: result.Count);

            // Rows are read only when the count is positive, which avoids a second query for a
            // zero count.
            if (result.Count > 0)
            {
                try
                {
                    var dataModels = SegmentService.GetSegmentedData(tenantId, segment, true);

                    foreach (var dataModel in dataModels)
                    {
                        // Each record is keyed by the person Id converted to a string.
                        RuleResultRecord ruleResultRecord = new RuleResultRecord(Convert.ToString(dataModel["Id"]));

                        foreach (var column in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Row values are looked up by the column's label (Name), not by
                            // ColumnName, matching how the columns were added in the segment.
                            ruleResultRecord.Columns.Add(ConvertToString(dataModel[column.Name]));
                        }

                        result.Records.Add(ruleResultRecord);
                    }
                }
                catch (Exception e)
                {
                    throw new Errors.PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Person"), src, e);
                }
            }

            return result;
        }
        /// <summary>
        /// Describes which Person fields a rule may filter on and how, for the given sharing mode.
        /// IsCustomer and IsSupplier are added as computed columns not backed by the repository.
        /// </summary>
        private DataSet InitializeDS_PeoplePerson(Repository person, bool sharedPeopleBetweenEmpresas)
        {
            DataSetColumnCollection dsColumns = new DataSetColumnCollection
            {
                new DataSetColumn(person["Id"])
                {
                    // Id allows only equal and not-equal comparisons.
                    Operators = new RuleComparisonOperator[]{
                        RuleComparisonOperator.EqualTo,
                        RuleComparisonOperator.NotEqualTo
                    }
                },
                new DataSetColumn(person["Name"]),
                new DataSetColumn(person["Identification"]),
                new DataSetColumn(person["IdentificationTypeId"])
                {
                    HasValueOptions = true
                }
            };

            // EmpresaId is offered only when people are not shared, mirroring the Empresa column
            // and join in BuildForRule_PeoplePersonAsync.
            if (!sharedPeopleBetweenEmpresas)
            {
                dsColumns.Add(new DataSetColumn(person["EmpresaId"])
                {
                    HasValueOptions = true
                });
            }

            dsColumns.Add(new DataSetColumn(person["PersonType"])
            {
                HasValueOptions = true
            });

            dsColumns.Add(new DataSetColumn(person["IdTributaria"]));

            // This is a Bool column with only EqualTo; BuildForRule_PeoplePersonAsync reads its
            // value as a string and treats "False" as "no customer row".
            dsColumns.Add(new DataSetColumn("IsCustomer", L("DS.People.Person.IsCustomer"))
            {
                DataType = DataType.Bool,
                HasValueOptions = true,
                Operators = new RuleComparisonOperator[] {
                    RuleComparisonOperator.EqualTo
                }
            });

            dsColumns.Add(new DataSetColumn("IsSupplier", L("DS.People.Person.IsSupplier"))
            {
                DataType = DataType.Bool,
                HasValueOptions = true,
                Operators = new RuleComparisonOperator[] {
                    RuleComparisonOperator.EqualTo
                }
            });

            // The data set name matches the repository name loaded in
            // ExecuteRule_PeoplePersonAsync.
            DataSet dataSet = new DataSet
            {
                Name = "People.Person",
                DisplayName = L("DS.People.Person"),
                ServiceName = ServiceName,
                Columns = dsColumns
            };

            return dataSet;
        }
    }
}
