/*
 * Checks a person's addresses against a compliance rule. It queries People.Domicilio rows joined
 * to the customer, country and province tables. ExecuteRule_PeopleCustomerDomicilioAsync loads the
 * needed repositories and builds a data set, then gets a Segment from
 * BuildForRule_PeopleCustomerDomicilioAsync. It counts the matching rows, derives IsMatch from
 * that count, and reads the rows into RuleResultRecords only when the count is above zero. The
 * rule's predicates and predicate groups become a tree of SearchConditions, with person and tenant
 * filters added after it. Two small helpers return the rows or the row count of a segment built
 * for risk assessment, and wrap any failure in PeltafenComplianceException.
 */
using Abp;
using Abp.Dependency;
using Abp.Localization;
using Microsoft.AspNetCore.Http;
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
        #region Segment.Statement.ExecuteStatement Execution procedure definition .. PeopleCustomerDomicilio

        /// <summary>
        /// Turns the rule into a SELECT over the address table, with fixed columns and joins plus a
        /// WHERE built from the rule's predicates and groups.
        /// </summary>
        async Task<Segment> BuildForRule_PeopleCustomerDomicilioAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // The main table: every address column, the regular predicates and the person and
            // tenant filters are qualified with it.
            DatabaseObject valDbObj = new DatabaseObject("People", "Domicilio");

            // Joined with an inner join on PersonId, so an address only comes back if a customer
            // row has the same PersonId.
            DatabaseObject dbo_01_00 = new DatabaseObject("People", "Customer");
            // Country and province are left-joined, so an address with no country or province
            // still appears, with empty names.
            DatabaseObject dbo_02_01 = new DatabaseObject("Commons", "Pais");
            DatabaseObject dbo_03_01 = new DatabaseObject("Commons", "Provincia");

            Segment segment = new Segment()
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(valDbObj)
            };

            // Id has no label; it keys each result record and is left out of the labels and record
            // columns.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.PersonId"), "PersonId"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Calle"), "Calle", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.CalleNumero"), "CalleNumero", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Piso"), "Piso", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Departamento"), "Departamento", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.CodigoPostal"), "CodigoPostal", valDbObj));
            // Country and province show the Name from the joined tables rather than the raw ids,
            // under the PaisId and ProvinciaId labels.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.PaisId"), "Name", dbo_02_01));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.ProvinciaId"), "Name", dbo_03_01));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Localidad"), "Localidad", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Telefono"), "Telefono", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Principal"), "Principal", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.Tipo"), "Tipo", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.RiskLevel"), "RiskLevel", valDbObj));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Domicilio.TripleFrontera"), "TripleFrontera", valDbObj));

            segment.Statement.Relations.Add(new Relation(RelationType.inner, dbo_01_00,
                new ColumnPredicate(new Column(null, "PersonId", dbo_01_00), ComparisonOperator.equal, new Column(null, "PersonId", valDbObj))
            ));
            segment.Statement.Relations.Add(new Relation(RelationType.left, dbo_02_01,
                new ColumnPredicate(new Column(null, "Id", dbo_02_01), ComparisonOperator.equal, new Column(null, "PaisId", valDbObj))
            ));
            segment.Statement.Relations.Add(new Relation(RelationType.left, dbo_03_01,
                new ColumnPredicate(new Column(null, "Id", dbo_03_01), ComparisonOperator.equal, new Column(null, "ProvinciaId", valDbObj))
            ));

            // condition is the root of the WHERE tree; the stack holds the groups still open,
            // innermost on top.
            SearchCondition condition = new SearchCondition();
            Stack<SearchCondition> conditionStack = new Stack<SearchCondition>();

            // Rule predicates
            for (int i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // Counts how many groups open at this predicate's Index; several can open at once
                // for nested parentheses.
                int startGroupCount = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (startGroupCount > 0)
                {
                    for (int p = 0; p < startGroupCount; p++)
                    {
                        // Only the outermost new group takes the predicate's relation, linking it
                        // to what came before; groups inside it start with none because each is
                        // the first item of its parent.
                        conditionStack.Push(new SearchCondition(p == 0 ? rulePredicate.Relation : RelationalOperator.none));
                    }
                }

                Predicate predicate;
                // These column names point at risk fields on the joined country or province
                // tables, not at address columns, so each maps to its own table object.
                if (rulePredicate.ColumnName == "People.Customer.Domicilio.PaisId.RiskLevel")
                {
                    // The returned value is either a Column, giving a column-to-column comparison,
                    // or a plain value bound in a ValuePredicate.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.integer, rulePredicate);
                    if (value is Column col)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Column(null, "RiskLevel", dbo_02_01, DataType.integer), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            col);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("RiskLevel", DataType.integer, dbo_02_01, "Pais_RiskLevel"), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value, true);
                    }
                }
                // Domicilio.Pais.ParaisoFiscal
                else if (rulePredicate.ColumnName == "People.Customer.Domicilio.PaisId.ParaisoFiscal")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.none, rulePredicate);
                    // The rule's comparison is ignored here and the test is always equality; only
                    // the exact string "False" gives false, so "false", null or any other value
                    // tests for true.
                    if (("False").Equals(value))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("ParaisoFiscal", DataType.boolean, dbo_02_01, "Pais_ParaisoFiscal"), ComparisonOperator.equal,
                            false, true);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("ParaisoFiscal", DataType.boolean, dbo_02_01, "Pais_ParaisoFiscal"), ComparisonOperator.equal,
                            true, true);
                    }
                }
                // Domicilio.Pais.PaisNoColaborativoGAFI
                else if (rulePredicate.ColumnName == "People.Customer.Domicilio.PaisId.PaisNoColaborativoGAFI")
                {
                    // Same flag handling as ParaisoFiscal: only the exact string "False" selects
                    // false, and the comparison is always equal.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.none, rulePredicate);
                    if (("False").Equals(value))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("PaisNoColaborativoGAFI", DataType.boolean, dbo_02_01, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.equal,
                            false, true);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("PaisNoColaborativoGAFI", DataType.boolean, dbo_02_01, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.equal,
                            true, true);
                    }
                }
                // Domicilio.Provincia.RiskLevel
                else if (rulePredicate.ColumnName == "People.Customer.Domicilio.ProvinciaId.RiskLevel")
                {
                    // Same as the country RiskLevel case, but compared against the joined province
                    // table.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.integer, rulePredicate);
                    if (value is Column col)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Column(null, "RiskLevel", dbo_03_01, DataType.integer), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            col);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn("RiskLevel", DataType.integer, dbo_03_01, "Provincia_RiskLevel"), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value, true);
                    }
                }

                // Domicilio regular
                else
                {
                    // First throws InvalidOperationException when the data set has no column of
                    // that name, so every other predicate column must exist in dataSet.Columns.
                    var col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);

                    // The column's own DataType is passed so the value is read as that type.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, col.DataType, rulePredicate);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Column(null, col.ColumnName, valDbObj, col.DataType), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                           new PredicateColumn(col.ColumnName, col.DataType, valDbObj, $"Domicilio_{col.ColumnName}"), Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value, true);
                    }
                }

                // The predicate goes into the innermost open group, or the root if none is open;
                // the first item in either loses its relation so the condition never starts with a
                // dangling AND or OR.
                if (conditionStack.TryPeek(out var tempCondition))
                {
                    if (tempCondition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.none;
                    }

                    tempCondition.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.none;
                    }

                    condition.Predicates.Add(predicate);
                }

                // Ponemos los grupos con predicados al final
                int endGroupCount = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                // Closes the groups ending here, which may be several for nested groups.
                if (endGroupCount > 0)
                {
                    for (int p = 0; p < endGroupCount; p++)
                    {
                        // Each closed group is attached to its parent group or the root. Pop
                        // throws on an empty stack, so a group's End must not come before its
                        // Start. Example: P0, P1(or), P2(or) with one group Start=1 End=2 gives P0
                        // then (P1 OR P2) joined by P1's relation.
                        var tempGroupCondition = conditionStack.Pop();
                        if (conditionStack.TryPeek(out tempCondition))
                        {
                            tempCondition.Predicates.Add(tempGroupCondition);
                        }
                        else
                        {
                            condition.Predicates.Add(tempGroupCondition);
                        }
                    }
                }
            }

            // An empty root is skipped so no empty condition reaches the statement.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }

            // Adds a filter on this person unless the rule is found to already have a
            // PersonId-kind column.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The filter uses none when it is the first WHERE condition, otherwise it is
                // ANDed.
                var predicateRelation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.none : RelationalOperator.and;
                segment.Statement.WhereConditions.Add(new SearchCondition(predicateRelation, new ValuePredicate(new PredicateColumn("PersonId", DataType.text, valDbObj, "Domicilio_PersonId"), ComparisonOperator.equal, personId, true)));
            }

            // The tenant filter is always added last, ANDed when earlier conditions exist.
            var relation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.none : RelationalOperator.and;
            segment.Statement.WhereConditions.Add(new SearchCondition(relation, new ValuePredicate(new PredicateColumn("TenantId", DataType.integer, valDbObj, "Domicilio_TenantId"), ComparisonOperator.equal, tenantId, true)));
            return segment;
        }

        async Task<RuleResult> ExecuteRule_PeopleCustomerDomicilioAsync(int? tenantId, long personId, Rule rule)
        {
            // Names this method as the source in the exceptions thrown below.
            var src = $"{GetType().FullName}.ExecuteRule_PeopleCustomerDomicilioAsync";

            // 01. Pehaps load any repository you need for other queries
            var repo_People_Customer_Output = await GetRepositoryAsync(tenantId, "People.Customer.Output", enabledFieldRequired: true);
            var repo_People_Domicilio = await GetRepositoryAsync(tenantId, "People.Domicilio", enabledFieldRequired: true);

            // 02. Pehaps create dataSet
            var dataSet = InitializeDS_PeopleCustomerDomicilio(repo_People_Customer_Output, repo_People_Domicilio);
            // The result carries the rule's identity; the count, match and records are filled in
            // below.
            RuleResult result = new RuleResult()
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };

            // 03. Pehaps build segment
            var segment = await BuildForRule_PeopleCustomerDomicilioAsync(dataSet, tenantId, personId, rule);
            // Labels skip Id; the record loop uses the same filter and order, so each record's
            // values line up with these labels by position.
            foreach (var col in segment.Statement.Columns.Where(x=>!("Id").Equals(x.ColumnName)))
            {
                result.ColumnLabels.Add(col.Name);
            }

            // 04. You have always exceute COUNT 
            try
            {
                // Counting always runs, even when no rows will be read; a failure is rethrown with
                // a localized message naming the data set and the original exception inside.
                result.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException($"{LData("InfoServices.CountSegmentedData.Failed")} - {L("DS.People.Customer.Domicilio")}", src, ex);
            }

            // IsMatch depends only on the rule and the count, so it is set even when the count is
            // zero.
            result.IsMatch = ComputeIsMatch(rule, result.Count);
            // The data query runs only when rows were counted, which saves a second round trip for
            // a zero count.
            if (result.Count > 0)
            {
                try
                {
                    // Get segmented data
                    foreach (var dataRecord in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        // The record is keyed by the row Id, converted to a string.
                        var ruleResultRecord = new RuleResultRecord(Convert.ToString(dataRecord["Id"]));

                        foreach (var col in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
                        {
                            // Values are read by col.Name, the same value put in ColumnLabels, and
                            // turned into strings.
                            ruleResultRecord.Columns.Add(ConvertToString(dataRecord[col.Name]));
                        }

                        result.Records.Add(ruleResultRecord);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException($"{LData("InfoServices.GetSegmentedData.Failed")} - {L("DS.People.Customer.Domicilio")}", src, ex);
                }
            }

            return result;
        }

        #endregion

        #region DataSet Helper Functions

        #endregion

        #region RiskAssessment Execution Fuctions .. PeopleCustomerDomicilio

        #region Datasource Definitions Methods

        /// <summary>
        /// Fetches the rows of the segment built for risk assessment; entityId is passed to the
        /// builder unchanged.
        /// </summary>
        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_PeopleCustomerDomicilio(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleCustomerDomicilio(tenantId, entityId);
            try
            {
                // Only this call is inside the try, so a failure while building the segment is not
                // wrapped.
                return SegmentService.GetSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException($"{LData("InfoServices.GetSegmentedData.Failed")} - {L("DS.People.Customer.Domicilio")}", $"{GetType().FullName}.GetRiskAssessmentSegmentedData_PeopleCustomerDomcilio", ex);
            }
        }

        /// <summary>
        /// Same as the row helper, but returns only the number of rows the segment matches.
        /// </summary>
        private int GetRiskAssessmentSegmentedDataCount_PeopleCustomerDomicilio(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleCustomerDomicilio(tenantId, entityId);
            try
            {
                return SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException($"{LData("InfoServices.CountSegmentedData.Failed")} - {L("DS.People.Customer.Domicilio")}", $"{GetType().FullName}.GetRiskAssessmentSegmentedData_PeopleCustomer", ex);
            }
        }
        #endregion

        #endregion
    }
}
