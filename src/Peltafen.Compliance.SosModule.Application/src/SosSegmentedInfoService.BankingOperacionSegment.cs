/*
 * Builds a query segment over one person's banking operations from a data set and a rule. The
 * statement selects from the operation object, with left joins to operation type, customer,
 * product, currency, company, branch and country, and shows localized caption columns. The rule's
 * predicates are walked in order. Special column names become predicates on a joined table; every
 * other name is resolved through the data set and filters the operation object itself. A stack of
 * search conditions mirrors the rule's nested predicate groups while the where clause is
 * assembled. Finally, person and tenant filters are appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Hangfire;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using static System.Net.WebRequestMethods;

namespace Peltafen.Compliance.SosModule
{   
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Returns a segment that only describes the query; nothing is executed here. tenantId may
        /// be null in most paths, but the accumulator branch reads tenantId.Value and so needs a
        /// value. personId is used by the value lookups and, unless the rule already covers it, as
        /// a where filter.
        /// </summary>
        public async Task<Segment> GenerateSegmentAsync(DataSet dataSet, Rule rule, int? tenantId, long personId)
        {
            // tipoOperacion and producto point at the same Commons.Descriptive object and differ
            // only in their third argument. The joins and columns below refer to these instances,
            // so each lookup keeps its own identity in the statement.
            var operacion = new DatabaseObject("Sos", "BankingOperacion");
            var tipoOperacion = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
            var producto = new DatabaseObject("Commons", "Descriptive", "Producto");
            var pais = new DatabaseObject("Commons", "Pais", "Pais");
            var moneda = new DatabaseObject("Sos", "Moneda");
            var customer = new DatabaseObject("People", "Customer");
            var empresa = new DatabaseObject("Commons", "Empresa");
            var sucursal = new DatabaseObject("Commons", "Sucursal");

            // The segment takes the data set's name. Its statement is rooted at the operation
            // object, and every relation below hangs off it.
            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(operacion)
            };
            // Id is added with no caption, object or type, unlike the captioned columns that
            // follow.
            segment.Statement.Columns.Add(new Column("Id"));
            // Captions come from L, except the two customer columns, which use LPeople. Every
            // column is declared as DataType.String, including dates, amounts and the coefficient.
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OperacionNro.Caption"),"OperacionNro", operacion, DataType.String));
            // This caption column reads Description from the joined operation type. It depends on
            // the relation on tipoOperacion added below.
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OperacionTipoId.Caption"), "Description", tipoOperacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.FechaOperacion.Caption"), "FechaOperacion", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.FechaInformacion.Caption"), "FechaInformacion", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", customer, DataType.String));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", customer, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.ProductoId.Caption"), "Description", producto, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.MonedaOperacionId.Caption"), "Name", moneda, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.MontoMonedaOperacion.Caption"), "MontoMonedaOperacion", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.MontoMonedaLocal.Caption"), "MontoMonedaLocal", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.Coeficiente.Caption"), "Coeficiente", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.EmpresaTransaccionId.Caption"), "Name", empresa, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.SucursalTransaccionId.Caption"), "Name", sucursal, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.CodigoSwift.Caption"), "CodigoSwift", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OtroBanco.Caption"), "OtroBanco", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OtroCuenta.Caption"), "OtroCuenta", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OtroIdPersona.Caption"), "OtroIdPersona", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OtroTipoIdPersona.Caption"), "OtroTipoIdPersona", operacion, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosBankingOperacion.OtroNombrePersona.Caption"), "OtroNombrePersona", operacion, DataType.String));

            // All joins are left joins, so an operation with no matching lookup row is still
            // returned. Its lookup columns and any predicates on them then see nulls.
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, tipoOperacion,
                new ColumnPredicate(new Column("Id", tipoOperacion), ComparisonOperator.Equal, new Column("OperacionTipoId", operacion))));
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, customer,
                new ColumnPredicate(new Column("PersonId", customer), ComparisonOperator.Equal, new Column("PersonId", operacion))));
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, producto,
                new ColumnPredicate(new Column("Id", producto), ComparisonOperator.Equal, new Column("ProductoId", operacion))));
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, moneda,
                new ColumnPredicate(new Column("Id", moneda), ComparisonOperator.Equal, new Column("MonedaOperacionId", operacion))));
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, empresa,
                new ColumnPredicate(new Column("Id", empresa), ComparisonOperator.Equal, new Column("EmpresaTransaccionId", operacion))));
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, sucursal,
                new ColumnPredicate(new Column("Id", sucursal), ComparisonOperator.Equal, new Column("SucursalTransaccionId", operacion))));
            // The country is matched by Swift code against the operation's CodigoSwift, and the
            // join also restricts country rows to tenantId. Because the tenant check sits in the
            // join condition rather than the where clause, operations with no matching country row
            // are kept.
            segment.Statement.Relations.Add(new Relation(type: RelationType.Left, pais,
                new ColumnPredicate(new Column("Swift", pais), ComparisonOperator.Equal, new Column("CodigoSwift", operacion)),
                new ValuePredicate(RelationalOperator.And, new PredicateColumn("TenantId", DataType.Integer, pais, "Pais_TenantId"), ComparisonOperator.Equal, tenantId)));

            
            // searchCondition is the root of the rule's where clause. The stack holds the groups
            // that are currently open; the innermost open group is on top.
            var searchCondition = new SearchCondition();
            var searchConditionStack = new Stack<SearchCondition>();
            for (int i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // Several groups can start at the same predicate index. For example, two groups
                // with Start == 2 push two nested search conditions before predicate 2 is placed.
                var groupsStart = rule.PrediateGroups.Count(p => p.Start == i);
                if (groupsStart > 0)
                {
                    var enclosing = searchConditionStack.Count > 0 ? searchConditionStack.Peek() : searchCondition;
                    // Only the outermost newly opened group carries a joining operator. It takes
                    // the predicate's own relation unless its container is still empty. Example:
                    // predicates p0 and p1 (Or), with a group starting at 1. The root already
                    // holds p0, so the group gets Or, and p1 itself is reset to None inside the
                    // group.
                    var outerRelation = enclosing.Predicates.Count == 0 ? RelationalOperator.None : rulePredicate.Relation;
                    for (var j = 0; j < groupsStart; j++)
                    {
                        // Groups opened inside that first one get None, because each is the first
                        // child of its container. The groups are attached to their parents only
                        // when they close.
                        searchConditionStack.Push(new SearchCondition(j == 0 ? outerRelation : RelationalOperator.None));
                    }
                }

                Predicate predicate = null;

                // Each special column name maps to a column on a joined table.
                // GetValueForRulePredicateAsync returns either a Column, which produces a
                // column-to-column comparison, or a plain value, which produces a parameterized
                // value comparison.
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.OperacionTipoId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(
                            rulePredicate.Relation,
                            new Column("RiskLevel", tipoOperacion),
                            rulePredicate.Comparison.ToComparisonOperator(),
                            column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Integer, tipoOperacion, "TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                if (rulePredicate.ColumnName == "RiskAssessmentIgr")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(
                            rulePredicate.Relation,
                            new Column("RiskAssessmentIgr", customer),
                            rulePredicate.Comparison.ToComparisonOperator(),
                            column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentIgr", DataType.Integer, customer, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
                {
                    // Unlike the integer risk fields, the customer's weighted total is compared as
                    // Decimal.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(
                            rulePredicate.Relation,
                            new Column("RiskAssessmentPonderacionTotal", customer),
                            rulePredicate.Comparison.ToComparisonOperator(),
                            column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentPonderacionTotal", DataType.Decimal, customer, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.ProductoId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column column)
                    {
                        predicate = new ColumnPredicate(
                            rulePredicate.Relation,
                            new Column("RiskLevel", producto),
                            rulePredicate.Comparison.ToComparisonOperator(),
                            column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Integer, producto, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.CodigoSwift.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column column)
                    {
                        // The country risk level comes through the Swift-code join. If no country
                        // row matches, it is null.
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column("RiskLevel", pais), rulePredicate.Comparison.ToComparisonOperator(), column);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Integer, pais, "Pais_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.CodigoSwift.ParaisoFiscal")
                {
                    // The value is fetched as a string, and only an exact "False" selects false.
                    // Any other result, including "false" or null, selects true. The rule's
                    // comparison is ignored here, and the operator is always Equal.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(value))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, pais, "Pais_ParaisoFiscal"), ComparisonOperator.Equal, false);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, pais, "Pais_ParaisoFiscal"), ComparisonOperator.Equal, true);
                    }
                }
                else
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.CodigoSwift.PaisNoColaborativoGAFI")
                {
                    // Same pattern as the tax-haven flag: only an exact "False" tests for false,
                    // and the comparison is always Equal.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(value))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, pais, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.Equal, false);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, pais, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.Equal, true);
                    }
                }
                else
                if (rulePredicate.ColumnName == "Sos.Banking.Operacion.Acumulator")
                {
                    // The accumulator predicate is built by ProcessAcumulatorRulePredicate against
                    // the operation object and the segment. It needs tenantId to have a value.
                    predicate = ProcessAcumulatorRulePredicate(tenantId.Value, personId, operacion, rulePredicate, segment);
                }
                else
                {
                    // First throws if the data set has no column whose Name matches the rule's
                    // column name. The matched entry supplies the real column name and data type
                    // used below.
                    var column = dataSet.Columns.First(c => c.Name == rulePredicate.ColumnName);
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, segment, column.DataType, rulePredicate);
                    if (value is Column valueColumn)
                    {
                        predicate = new ColumnPredicate(
                            rulePredicate.Relation,
                            new Column(column.ColumnName, operacion),
                            rulePredicate.Comparison.ToComparisonOperator(),
                            valueColumn);
                    }
                    else
                    {
                        // The parameter alias is prefixed with Operacion_. For example, a column
                        // MontoMonedaLocal becomes Operacion_MontoMonedaLocal.
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(column.ColumnName, column.DataType, operacion, $"Operacion_{column.ColumnName}"), rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }

                // The predicate joins the innermost open group, or the root when no group is open.
                // The first predicate in a container has its relation cleared to None, so the
                // container never starts with a dangling operator.
                if (searchConditionStack.TryPeek(out SearchCondition parent))
                {
                    if (parent.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    parent.Predicates.Add(predicate);
                }
                else
                {
                    if (searchCondition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }

                    searchCondition.Predicates.Add(predicate);
                }

                // Closing groups are popped innermost first. Each is attached to the next open
                // group or, if none is left, to the root. Example: groups [1..3] and [2..3] both
                // end at 3. The inner group goes into the outer one, then the outer group goes
                // into the root.
                var groupsEnd = rule.PrediateGroups.Count(p => p.End == i);
                if (groupsEnd > 0)
                {
                    for (var k = 0; k < groupsEnd; k++)
                    {
                        // Pop throws if more groups end at this index than are open, so group
                        // bounds must be properly nested.
                        var sc = searchConditionStack.Pop();
                        if (searchConditionStack.TryPeek(out SearchCondition newParent))
                        {
                            newParent.Predicates.Add(sc);
                        }
                        else
                        {
                            searchCondition.Predicates.Add(sc);
                        }
                    }
                }
            }


            // The root is added only when the rule produced at least one predicate. An empty rule
            // leaves the where list for the person and tenant filters alone.
            if (searchCondition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(searchCondition);
            }

            // The person filter is added only when the rule has no PersonId information column of
            // its own. Its operator is None when it is the first where condition and And
            // otherwise.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                var op = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(op, new ValuePredicate(new PredicateColumn("PersonId", DataType.BigInt, operacion, "Operacion_PersonId"), ComparisonOperator.Equal, personId)));
            }
            {
                // The tenant filter is appended in every case, after any rule and person
                // conditions, and it compares the operation's TenantId with tenantId.
                var op = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                segment.Statement.WhereConditions.Add(new SearchCondition(op, new ValuePredicate(new PredicateColumn("TenantId", DataType.Integer, operacion, "Operacion_TenantId"), ComparisonOperator.Equal, tenantId)));
            }

            return segment;
        }
    }
}
