/*
 * Builds the query segment that loads one customer's profile and tests a rule against it. A select
 * over People.Customer is joined to Person and to company, branch and descriptive lookup tables,
 * with one output column per customer attribute. The rule's flat predicate list is turned into a
 * nested search condition: a stack holds the groups that are still open, while start and end
 * indexes on the rule's groups decide when to push and pop them. Some column names get special
 * handling, and an accumulator column becomes a SQL subquery. PersonId and TenantId filters are
 * then appended, and the unexecuted segment is returned.
 */
using Abp;
using Abp.Dependency;
using Abp.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Returns a segment whose statement selects the customer row for personId in tenantId and
        /// applies the rule's predicates. Rule values are resolved through
        /// GetValueForRulePredicateAsync and GetValueForRulePredicate, and the accumulator key
        /// comes from BuildAcumulatorIdTerm. The statement is only built here; nothing is executed.
        /// </summary>
        public async Task<Segment> GetSosCustomerSegmentAsync(DataSet dataSet, Rule rule, int? tenantId, long personId)
        {
            //> Base statement
            var dbCustomer = new DatabaseObject("People", "Customer");
            // Person supplies Name and Identification, and its EmpresaTransId and SucursalTransId
            // keys lead on to the company and branch tables.
            var dbPerson = new DatabaseObject("People", "Person");
            var dbEmpresa = new DatabaseObject("Commons", "Empresa");
            var dbSucursal = new DatabaseObject("Commons", "Sucursal");
            // The five descriptive lookups all use Commons.Descriptive and differ only in their
            // third argument.
            var dbSexo = new DatabaseObject("Commons", "Descriptive", "Sexo");
            var dbOcupacion = new DatabaseObject("Commons", "Descriptive", "Ocupacion");
            var dbActividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var dbCondFiscal = new DatabaseObject("Commons", "Descriptive", "CondicionFiscal");
            var dbCondLaboral = new DatabaseObject("Commons", "Descriptive", "CondicionLaboral");

            // The segment takes its name from the data set, and every column, relation and
            // condition below is added to this one statement.
            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(dbCustomer)
            };

            segment.Statement.Columns.Add(new Column("Id")); //> PersonId + Segment key
            // Several columns share a field name, such as "Description" on each descriptive lookup
            // or "Name" on Person, Empresa and Sucursal. Each is told apart by its localized
            // caption and its source object.
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Person.Name"), "Name", dbPerson, DataType.String));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Person.Identification"), "Identification", dbPerson, DataType.String));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.FechaNacimiento"), "FechaNacimiento", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.LugarNacimiento"), "LugarNacimiento", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.SexoId"), "Description", dbSexo));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.EsPep"), "EsPep", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.OcupacionId"), "Description", dbOcupacion));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.CondicionLaboralId"), "Description", dbCondLaboral));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.FechaConstitucionSociedad"), "FechaConstitucionSociedad", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.FechaInscripcion"), "FechaInscripcion", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.NumeroInscripcion"), "NumeroInscripcion", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Person.EmpresaTransId"), "Name", dbEmpresa));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Person.SucursalTransId"), "Name", dbSucursal));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.Email1"), "Email1", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.Email2"), "Email2", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.Phone1"), "Phone1", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.Phone2"), "Phone2", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.EsSujetoObligado"), "EsSujetoObligado", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.ActividadId"), "Description", dbActividad));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.CondicionFiscalId"), "Description", dbCondFiscal));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.FechaIngreso"), "FechaIngreso", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.PerfilTransaccional"), "PerfilTransaccional", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.PerfilDocumental"), "PerfilDocumental", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", dbCustomer));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", dbCustomer));

            // Each relation joins one row of a lookup by matching its Id to a foreign key. Person
            // is matched on Customer.PersonId; the descriptive tables are matched on the
            // customer's own *Id columns.
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbPerson, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbPerson), ComparisonOperator.Equals, new Column(null, "PersonId", dbCustomer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbSexo, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbSexo), ComparisonOperator.Equals, new Column(null, "SexoId", dbCustomer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbOcupacion, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbOcupacion), ComparisonOperator.Equals, new Column(null, "OcupacionId", dbCustomer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbCondLaboral, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbCondLaboral), ComparisonOperator.Equals, new Column(null, "CondicionLaboralId", dbCustomer)) }));
            // Empresa and Sucursal match Person's columns rather than Customer's, so they rely on
            // the Person join added above.
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbEmpresa, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbEmpresa), ComparisonOperator.Equals, new Column(null, "EmpresaTransId", dbPerson)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbSucursal, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbSucursal), ComparisonOperator.Equals, new Column(null, "SucursalTransId", dbPerson)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbActividad, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbActividad), ComparisonOperator.Equals, new Column(null, "ActividadId", dbCustomer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.One, dbCondFiscal, new Predicate[] { new ColumnPredicate(new Column(null, "Id", dbCondFiscal), ComparisonOperator.Equals, new Column(null, "CondicionFiscalId", dbCustomer)) }));

            //> Base statement

            // > Where conditions
            var searchCondition = new SearchCondition();
            // The top of the stack is the innermost group still open; an empty stack means
            // predicates go straight into searchCondition.
            var stackOfGroups = new Stack<SearchCondition>();
            foreach (var rulePredicate in rule.Predicates)
            {
                // Several groups can start at the same index; each one adds a nesting level, and
                // all of them open before this predicate is added.
                var groupsCount = rule.PrediateGroups.Count(g => g.Start == rule.Predicates.IndexOf(rulePredicate));
                if (groupsCount > 0)
                {
                    // The predicate's own relation moves to the outermost new group, unless the
                    // enclosing condition is still empty. Inner groups and the predicate itself
                    // then get None. Example: A, B, C with one group from index 1 to 2 and B
                    // joined by Or gives A Or (B, C).
                    var enclosing = stackOfGroups.Count > 0 ? stackOfGroups.Peek() : searchCondition;
                    var outerRelation = enclosing.Predicates.Count == 0 ? RelationalOperator.None : rulePredicate.Relation;
                    for (int i = 0; i < groupsCount; i++)
                    {
                        stackOfGroups.Push(new SearchCondition(i == 0 ? outerRelation : RelationalOperator.None, new Predicate[] { }));
                    }
                }

                // Each branch below sets predicate; any other column must exist in the data set.
                Predicate predicate = null;
                // The value is read as a string and compared exactly: only "False" gives false,
                // while any other text, "false" or null included, gives true. The rule's
                // comparison operator is not used; the test is always Equals.
                if ("EsPep".Equals(rulePredicate.ColumnName))
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(value))
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("EsPep", DataType.Boolean, dbCustomer, "Customer_EsPep"), ComparisonOperator.Equals, value: false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("EsPep", DataType.Boolean, dbCustomer, "Customer_EsPep"), ComparisonOperator.Equals, value: true);
                }
                else if ("EsSujetoObligado".Equals(rulePredicate.ColumnName))
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(value))
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("EsSujetoObligado", DataType.Boolean, dbCustomer, "Customer_EsSujetoObligado"), ComparisonOperator.Equals, value: false);
                    else
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("EsSujetoObligado", DataType.Boolean, dbCustomer, "Customer_EsSujetoObligado"), ComparisonOperator.Equals, value: true);
                }
                else if ("Sos.Customer.Acumulator".Equals(rulePredicate.ColumnName))
                {
                    // Expresión: '{accumulatorId}:{serviceId}:{metricKey}:{lastDays}[:{R|P}]' (P por defecto)
                    var expr = rulePredicate.ColumnExpression ?? "";
                    var parts = expr.Split(':');
                    if (parts.Length < 4)
                        throw new InvalidOperationException($"Invalid column expression for column: '{rulePredicate.ColumnName}'.");
                    var accumulatorIdStr = parts[0];
                    var accumulatorServiceIdStr = parts[1];
                    var metricKey = parts[2];
                    var lastDaysStr = parts[3];
                    var rangeMode = (parts.Length > 4) ? parts[4] : "P";

                    // A failed parse leaves 0, so "abc" as an id looks up accumulator 0, and a bad
                    // day count gives lastDays 0.
                    long.TryParse(accumulatorIdStr, out long accumulatorId);
                    int.TryParse(lastDaysStr, out int lastDays);

                    var now = Clock.Now;
                    // The time of day is dropped; the key and any range are built from today's
                    // date.
                    var currentDate = now.Date;

                    var config = GetAcumulatorConfiguration(tenantId, accumulatorId);
                    var columns = config.SerializedColumns.DeserializeFromJson<SosAcumulatorColumn[]>(new SosAcumulatorColumn[] { });

                    // Only an accumulator keyed by person, with no extra columns, fits this data
                    // set. An accumulator set to skip the person, or one with any configured
                    // column, is rejected.
                    if (config.SkipPersonId || columns.Length != 0)
                    {
                        throw new InvalidOperationException($"El acumulador '{config.Name}' no es válido para el data set de clientes.");
                    }

                    // La clave (PK) se construye con el formato canónico vía el helper de la base.
                    string accIdValueExpr = BuildAcumulatorIdTerm(config, dbCustomer, currentDate, accumulatorServiceIdStr, rangeMode, lastDays);

                    // The metric decides the data type of the comparison value resolved further
                    // down.
                    var finalType = GetAcumulatorColumnDataType(metricKey);

                    // "R" or "r" selects the range form. "P", a missing mode and any other text
                    // all fall through to the single-row lookup.
                    if ("R".Equals(rangeMode, StringComparison.OrdinalIgnoreCase))
                    {
                        // In the range form, every accumulator row whose Id matches the key
                        // pattern and whose period lies inside the computed window is summed. Both
                        // bounds are written as yyyy-MM-dd HH:mm:ss literals and converted with
                        // style 20.
                        var (start, end) = ComputeRangeStartAndEndOfPeriod(currentDate, accumulatorServiceIdStr, lastDays);

                        // Interpolar DateTime completo para evitar truncado a la fecha (matching de registro diario)
                        expr = $"(SELECT SUM([{metricKey}]) FROM [Sos].[Acumulator]\r\n                                       WHERE [Id] LIKE {accIdValueExpr}\r\n                                         AND [StartOfPeriod] >= CONVERT(datetime2, '{start.Year}-{start.Month:D2}-{start.Day:D2} {start.Hour:D2}:{start.Minute:D2}:{start.Second:D2}', 20)\r\n                                         AND [EndOfPeriod] <= CONVERT(datetime2, '{end.Year}-{end.Month:D2}-{end.Day:D2} {end.Hour:D2}:{end.Minute:D2}:{end.Second:D2}', 20))".RemoveSpaces();
                    }
                    else
                    {
                        // In the single-row form, the metric is read from the one row whose Id
                        // equals the built key. A missing row yields NULL for the comparison.
                        expr = $"(SELECT [{metricKey}] FROM [Sos].[Acumulator] WHERE [Id] = {accIdValueExpr})".RemoveSpaces();
                    }

                    // This branch resolves the value through the synchronous overload, typed by
                    // the metric rather than by a data-set column.
                    var finalValue = GetValueForRulePredicate(tenantId, personId, segment, finalType, rulePredicate);

                    // A value that is itself a column compares the subquery to that column; any
                    // other value becomes a typed parameter named "Value".
                    if (finalValue is Column columnValue)
                    {
                        predicate = new SqlColumnPredicate(rulePredicate.Relation, expr, Utils.ToComparisonOperator(rulePredicate.Comparison), columnValue);
                    }
                    else
                    {
                        predicate = new SqlValuePredicate(rulePredicate.Relation, expr, finalType, Utils.ToComparisonOperator(rulePredicate.Comparison), finalValue, "Value");
                    }
                }
                else
                {
                    // First throws when the rule names a column the data set does not define. The
                    // column is always read from Customer.
                    var column = dataSet.Columns.First(c => c.ColumnName == rulePredicate.ColumnName);
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, column.DataType, rulePredicate);

                    // As with accumulators, a column value produces a column-to-column comparison
                    // and anything else becomes a parameter named "Customer_{column}".
                    predicate = value is Column valueColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, column.ColumnName, dbCustomer), Utils.ToComparisonOperator(rulePredicate.Comparison), valueColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn(column.ColumnName, column.DataType, dbCustomer, $"Customer_{column.ColumnName}"), Utils.ToComparisonOperator(rulePredicate.Comparison), value);
                }

                // The predicate goes into the innermost open group, or into the root when no group
                // is open.
                if (stackOfGroups.TryPeek(out var c))
                {
                    // The first entry of a group or of the root gets None, so no condition begins
                    // with And or Or; the relation it had is dropped.
                    if (c.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.None;

                    c.Predicates.Add(predicate);
                }
                else
                {
                    if (searchCondition.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.None;

                    searchCondition.Predicates.Add(predicate);
                }

                // groupsCount is reused here for the groups that close at this index. Several can
                // close together, as when one predicate ends nested groups.
                if ((groupsCount = rule.PrediateGroups.Count(g => g.End == rule.Predicates.IndexOf(rulePredicate))) > 0)
                {
                    for (int i = 0; i < groupsCount; i++)
                    {
                        // Groups close innermost first. Each closed group is attached to the next
                        // enclosing one, or to the root when none is left, which rebuilds the
                        // nesting.
                        var subCondition = stackOfGroups.Pop();
                        if (stackOfGroups.TryPeek(out c))
                        {
                            c.Predicates.Add(subCondition);
                        }
                        else
                        {
                            searchCondition.Predicates.Add(subCondition);
                        }
                    }
                }
            }

            // A rule with no predicates adds no condition, so the remaining filters decide the
            // result alone.
            if (searchCondition.Predicates.Count > 0)
                segment.Statement.WhereConditions.Add(searchCondition);

            //> Always add a filter for PersonId, if the rule did not already contain it
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The PersonId filter is joined with And only when a rule condition comes before
                // it.
                var relationalOperator = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(relationalOperator, new Predicate[] {
                    new ValuePredicate(
                        new PredicateColumn("PersonId", DataType.Int64, dbCustomer, "Customer_PersonId"),
                        ComparisonOperator.Equals, value: personId) }));
            }

            //> Always add a filter for TenantId
            var n = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
            // TenantId is filtered on every statement, joined with And to whatever conditions come
            // before it.
            segment.Statement.WhereConditions.Add(new SearchCondition(n, new Predicate[] {
                new ValuePredicate(
                    new PredicateColumn("TenantId", DataType.Int32, dbCustomer, "Customer_TenantId"),
                    ComparisonOperator.Equals, value: tenantId) }));

            // The caller receives the built segment and is responsible for running it.
            return segment;
        }
    }
}
