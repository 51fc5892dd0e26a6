/*
 * Turns a compliance rule into a query over a person's customer documents, runs it, and packages
 * the matching rows as a rule result. Other code in the class also builds a domicile query for
 * risk assessment. The rule path runs in a fixed order: ExecuteRule_PeopleCustomerDocumentAsync
 * loads the repository and data set, BuildForRule_PeopleCustomerDocumentAsync turns the rule's
 * predicates and groups into a nested where clause, and SegmentService counts and then reads the
 * rows. Every query is limited to one tenant and to a single person or customer.
 */
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService
        : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Builds the select statement for one rule. It uses fixed columns and joins, the rule's
        /// predicates arranged into groups, and then the person and tenant filters. The data set
        /// supplies the column names and data types allowed in predicates.
        /// </summary>
        private async Task<Segment> BuildForRule_PeopleCustomerDocumentAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            RulePredicate rulePredicate;
            var customerDocument = new DatabaseObject("People", "CustomerDocument");
            var customer = new DatabaseObject("People", "Customer");
            var person = new DatabaseObject("People", "Person");
            // Unlike the other objects, the document type is addressed with three name parts.
            var documentType = new DatabaseObject("Commons", "Descriptive", "DocumentType");
            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(customerDocument)
            };
            // The "Id" column is left out of the result labels and serves as each record's key in
            // ExecuteRule_PeopleCustomerDocumentAsync.
            segment.Statement.Columns.Add(new Column("Id"));
            // This column and the next-but-one both select "Description", one from the joined
            // document type and one from the document itself. Only their labels tell them apart,
            // which is why rows are later read by label.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.DocumentTypeId"), "Description", documentType, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.Estado"), "Estado", null, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.Description"), "Description", null, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.FechaPrometida"), "FechaPrometida", null, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.VigenciaDesde"), "VigenciaDesde", null, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.VigenciaHasta"), "VigenciaHasta", null, DataType.Text));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.CustomerDocument.Almacenamiento"), "Almacenamiento", null, DataType.Text));
            // The left join keeps documents that have no matching document type. The two inner
            // joins below drop documents with no matching customer or person row.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, documentType,
                new ColumnPredicate(
                    new Column(null, "Id", documentType),
                    ComparisonOperator.Equals,
                    new Column(null, "DocumentTypeId", customerDocument))));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, customer,
                new ColumnPredicate(
                    new Column(null, "Id", customer),
                    ComparisonOperator.Equals,
                    new Column(null, "CustomerId", customerDocument))));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, person,
                new ColumnPredicate(
                    new Column(null, "Id", person),
                    ComparisonOperator.Equals,
                    new Column(null, "PersonId", customer))));
            // The rule's predicates are flat, and PrediateGroups marks where brackets open (Start)
            // and close (End) by predicate Index. Open groups wait on the stack, and finished ones
            // attach to the enclosing group or to the top-level condition.
            var condition = new SearchCondition();
            var conditionStack = new Stack<SearchCondition>();
            for (int pi = 0; pi < rule.Predicates.Count; pi++)
            {
                rulePredicate = rule.Predicates[pi];
                // Several groups may open on the same predicate, meaning nested brackets. The
                // first one pushed becomes the outermost group and carries the predicate's
                // relation to whatever precedes it. The inner ones use And, because each of them
                // is the first item of its parent.
                var predicateGroupsCount = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (predicateGroupsCount > 0)
                {
                    for (int i = 0; i < predicateGroupsCount; i++)
                    {
                        conditionStack.Push(new SearchCondition(i == 0 ? rulePredicate.Relation : RelationalOperator.And));
                    }
                }
                Predicate predicate;
                // The document type's risk level is not a column of the data set. It is matched by
                // name here, read from the joined document type table, and compared as a decimal.
                if (rulePredicate.ColumnName == "People.Customer.Document.DocumentTypeId.RiskLevel")
                {
                    // The rule value comes back either as a Column, which gives a column-to-column
                    // comparison, or as a literal, which gives a value comparison with a named
                    // parameter column.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);
                    if (value is Column columnEx)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Column(null, "RiskLevel", documentType, DataType.Decimal),
                            Utils.ToComparisonOperator(rulePredicate.Comparison),
                            columnEx);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn("RiskLevel", DataType.Decimal, documentType, "DocumentType_RiskLevel"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value);
                    }
                }
                else
                {
                    // Every other predicate column must exist in the data set, since First throws
                    // when none matches. It is compared on the document table using the data set's
                    // type.
                    var dataSetColumn = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, dataSetColumn.DataType, rulePredicate);
                    if (value is Column columnEx)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Column(null, dataSetColumn.ColumnName, customerDocument, dataSetColumn.DataType),
                            Utils.ToComparisonOperator(rulePredicate.Comparison),
                            columnEx);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(dataSetColumn.ColumnName, dataSetColumn.DataType, customerDocument, $"CustomerDocument_{dataSetColumn.ColumnName}"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison),
                            value);
                    }
                }
                // The predicate goes into the innermost open group, or into the top-level
                // condition when no group is open. The first entry of either container has its
                // relation forced to And, so no condition starts with an Or.
                if (conditionStack.TryPeek(out SearchCondition cnd))
                {
                    if (cnd.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.And;
                    }
                    cnd.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.And;
                    }
                    condition.Predicates.Add(predicate);
                }
                // This closes the groups that end on this predicate. Example: predicates 0, 1 and
                // 2 with one group where Start=1 and End=2 give p0, then (p1 op2 p2). The group's
                // relation comes from predicate 1, and p1 itself is reset to And.
                predicateGroupsCount = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (predicateGroupsCount > 0)
                {
                    for (int i = 0; i < predicateGroupsCount; i++)
                    {
                        // A closed group becomes a single item of its parent, or of the top-level
                        // condition once the stack is empty.
                        var scnd = conditionStack.Pop();
                        if (conditionStack.TryPeek(out SearchCondition scnd1))
                        {
                            scnd1.Predicates.Add(scnd);
                        }
                        else
                        {
                            condition.Predicates.Add(scnd);
                        }
                    }
                }
            }
            // A rule with no predicates adds no condition, so only the person and tenant filters
            // remain.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }
            // People.Person.Id = personId
            var logicRelationalOperator = segment.Statement.WhereConditions.Count == 0
                ? RelationalOperator.None
                : RelationalOperator.And;
            // The person filter gets no operator when it is the first where condition, and And
            // otherwise.
            segment.Statement.WhereConditions.Add(new SearchCondition(logicRelationalOperator,
                new ValuePredicate(
                    new PredicateColumn("Id", DataType.Number, person, "Person_Id"),
                    ComparisonOperator.Equals,
                    personId)
                ));
            // People.Customer.TenantId = tenantId
            logicRelationalOperator = segment.Statement.WhereConditions.Count == 0
                ? RelationalOperator.None
                : RelationalOperator.And;
            // The person filter has always been added by now, so this tenant filter always joins
            // with And.
            segment.Statement.WhereConditions.Add(new SearchCondition(logicRelationalOperator,
                new ValuePredicate(
                    new PredicateColumn("TenantId", DataType.Decimal, customer, "Person_TenantId"),
                    ComparisonOperator.Equals,
                    tenantId)
                ));
            return segment;
        }
        /// <summary>
        /// Runs one rule for one person. It builds the query, counts the matches, decides IsMatch
        /// from that count, and reads the rows only when the count is positive. Each row becomes a
        /// record of display strings, in the order of the labels.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PeopleCustomerDocumentAsync(int? tenantId, long personId, Rule rule)
        {
            // This source string goes into both wrapped exceptions, so a failure names this
            // method.
            var src = $"{GetType().FullName}.ExecuteRule_PeopleCustomerDocumentAsync";
            var repository = await GetRepositoryAsync(tenantId, "People.Customer.Document", true);
            var dataSet = InitializeDS_PeopleCustomerDocument(repository);
            var ruleResult = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };
            var segment = await BuildForRule_PeopleCustomerDocumentAsync(dataSet, tenantId, personId, rule);
            // The labels follow the order of the statement's columns, minus "Id". Each record
            // fills its values in that same order.
            var columns = segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)).ToList();
            foreach (var col in columns)
            {
                ruleResult.ColumnLabels.Add(col.Name);
            }
            try
            {
                // The count comes first and alone sets IsMatch. When it is zero the data query is
                // skipped and the result has no records.
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                // Failures are rethrown as PeltafenComplianceException with the data set named in
                // the message and the original kept as the inner exception.
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Customer.Document"), src, ex);
            }
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (IDataModel model in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        // The record key is the row's "Id" value as a string. Values are then read
                        // by column label (Name), not by ColumnName, because two columns share
                        // "Description".
                        var record = new RuleResultRecord(Convert.ToString(model["Id"]));
                        foreach (var column in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            if ("Estado".Equals(column.ColumnName))
                            {
                                // Enum.TryParse also succeeds on numeric strings such as "7" that
                                // match no named DocumentState. Such a value falls to the last
                                // switch arm. Text that does not parse at all is shown as it was
                                // stored.
                                if (Enum.TryParse(Convert.ToString(model[column.Name]), out DocumentState state))
                                {
                                    var str = state switch
                                    {
                                        DocumentState.Expired => LGlobal("DocumentState.3"),
                                        DocumentState.Rejected => LGlobal("DocumentState.2"),
                                        DocumentState.Pending => LGlobal("DocumentState.1"),
                                        DocumentState.Accepted => LGlobal("DocumentState.0"),
                                        _ => LGlobal("DocumentState.4")
                                    };
                                    record.Columns.Add(str);
                                }
                                else
                                {
                                    // A value that cannot be parsed is kept as stored rather than
                                    // dropped, so the record still lines up with the labels.
                                    record.Columns.Add(ConvertToString(model[column.Name]));
                                }
                            }
                            else
                            {
                                record.Columns.Add(ConvertToString(model[column.Name]));
                            }
                        }
                        // Records are added in the order the segment service returns them.
                        ruleResult.Records.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading or formatting rows is wrapped the same way as a
                    // count failure, so partial records are never returned to the caller.
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Customer.Document"), src, ex);
                }
            }
            return ruleResult;
        }
        /// <summary>
        /// Builds the query for a customer's addresses, with country and province names and risk
        /// levels, for one customer in one tenant. Every column is typed as Text, and the segment
        /// name is fixed rather than taken from a data set.
        /// </summary>
        private Segment BuildForRiskAssessment_PeopleCustomerDomicilio(int? tenantId, object entityId)
        {
            var customerDbo = new DatabaseObject("People", "Customer");
            var domicilioDbo = new DatabaseObject("People", "Domicilio");
            var paisDbo = new DatabaseObject("Commons", "Pais");
            var provinciaDbo = new DatabaseObject("Commons", "Provincia");
            var segment = new Segment
            {
                Name = "GetSegmentedData_PeopleCustomerDomicilio",
                Statement = new SelectStatement(customerDbo)
            };
            // The customer's own columns pass a null table and are read from the base table,
            // Customer.
            segment.Statement.Columns.Add(new Column("Customer.Id", "Id", null, DataType.Text));
            segment.Statement.Columns.Add(new Column("Customer.PersonId", "PersonId", null, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Calle", "Calle", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.CalleNumero", "CalleNumero", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Piso", "Piso", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Departamento", "Departamento", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.CodigoPostal", "CodigoPostal", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.PaisId", "PaisId", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.PaisId.Description", "Name", paisDbo, DataType.Text));
            // These risk level entries select the country's and the province's columns under
            // labels that share the "People.Customer.Domicilio" path.
            segment.Statement.Columns.Add(new Column("People.Customer.Domicilio.PaisId.RiskLevel", "RiskLevel", paisDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("People.Customer.Domicilio.PaisId.RiskLevel.Info", "Name", paisDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.ProvinciaId", "ProvinciaId", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.ProvinciaId.Description", "Name", provinciaDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("People.Customer.Domicilio.ProvinciaId.RiskLevel", "RiskLevel", provinciaDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("People.Customer.Domicilio.ProvinciaId.RiskLevel.Info", "Name", provinciaDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Localidad", "Localidad", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Telefono", "Telefono", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Principal", "Principal", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.Tipo", "Tipo", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.RiskLevel", "RiskLevel", domicilioDbo, DataType.Text));
            segment.Statement.Columns.Add(new Column("Domicilio.TripleFrontera", "TripleFrontera", domicilioDbo, DataType.Text));
            // Joins
            segment.Statement.Relations.Add(new Relation(RelationType.Left, domicilioDbo,
                new ColumnPredicate(
                    new Column(null, "PersonId", domicilioDbo),
                    ComparisonOperator.Equals,
                    new Column(null, "PersonId", customerDbo))));
            segment.Statement.Relations.Add(new Relation(RelationType.Left, paisDbo,
                new ColumnPredicate(
                    new Column(null, "Id", paisDbo),
                    ComparisonOperator.Equals,
                    new Column(null, "PaisId", domicilioDbo))));
            segment.Statement.Relations.Add(new Relation(RelationType.Left, provinciaDbo,
                new ColumnPredicate(
                    new Column(null, "Id", provinciaDbo),
                    ComparisonOperator.Equals,
                    new Column(null, "ProvinciaId", domicilioDbo))));
            // Conditions
            segment.Statement.WhereConditions.Add(new SearchCondition(
                new ValuePredicate(
                    new PredicateColumn("Id", DataType.Number, customerDbo, "Customer_Id"),
                    ComparisonOperator.Equals,
                    entityId)
                ));
            // The tenant filter always follows the customer Id filter, so it uses And.
            segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And,
                new ValuePredicate(
                    new PredicateColumn("TenantId", DataType.Decimal, customerDbo, "Customer_TenantId"),
                    ComparisonOperator.Equals,
                    tenantId)
                ));
            // The segment is only built here and is returned without being executed.
            return segment;
        }
    }
}
