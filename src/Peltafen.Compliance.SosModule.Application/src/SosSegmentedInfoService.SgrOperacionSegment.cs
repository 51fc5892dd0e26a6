/*
 * Builds the query that selects SGR operation rows for one rule, person and tenant, and lists the
 * choices offered at one step of rule setup. GetDataSetSegment starts a SelectStatement on the
 * operation table, adds captioned output columns and left joins to the lookup tables, then turns
 * each rule predicate into a column or value predicate. A stack of SearchConditions nests those
 * predicates by the rule's predicate groups before they reach the WHERE clause. Person and tenant
 * filters are then appended after the rule's conditions.
 * GetAllAvailableDataSetSelectableValuesAsync dispatches on the step number and returns
 * accumulator dimensions from tenant configuration for step 3 only.
 */
using Abp;
using Abp.AutoMapper;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.SosModule.Parametrization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Returns a Segment named after the data set whose statement selects the operation table.
        /// Each rule predicate becomes a ColumnPredicate when its resolved value is a Column and a
        /// ValuePredicate otherwise. Predicates on the four risk columns target joined tables,
        /// accumulator predicates are built by ProcessAcumulatorRulePredicate, and every other
        /// predicate targets the operation table. Person and tenant filters follow the rule's
        /// conditions.
        /// </summary>
        public async Task <Segment> GetDataSetSegment(DataSet dataSet, Rule rule, int? tenantId, long personId)
        {
            // These instances are reused in columns, joins and predicates, so every reference to a
            // table below points at the same object.
            var operation = new DatabaseObject("Sos", "SgrOperacion");
            var businessEntities = new DatabaseObject("Commons", "Empresa");
            var branches = new DatabaseObject("Commons", "Sucursal");
            var operationTypes = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
            var products = new DatabaseObject("Commons", "Descriptive", "Producto");
            var currencies = new DatabaseObject("Sos", "Moneda");
            var customers = new DatabaseObject("People", "Customer");

            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(operation)
            };

            // Columnas que se deben retornar
            segment.Statement.Columns.Add(new Column("Id"));
            // Every output column is declared as DataType.String, including the date, amount and
            // coefficient columns.
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.OperacionNro.Caption"), "OperacionNro", operation, DataType.String));
            // Two columns are named Description (operation type and product) and three are named
            // Name (currency, company, branch), so only their source object and caption tell them
            // apart.
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.OperacionTipoId.Caption"), "Description", operationTypes, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.FechaOperacion.Caption"), "FechaOperacion", operation, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.FechaInformacion.Caption"), "FechaInformacion", operation, DataType.String));
            // The customer risk captions come from LPeople, while the other captions come from L.
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", customers, DataType.String));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", customers, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.ProductoId.Caption"), "Description", products, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.MonedaOperacionId.Caption"), "Name", currencies, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.MontoMonedaOperacion.Caption"), "MontoMonedaOperacion", operation, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.MontoMonedaLocal.Caption"), "MontoMonedaLocal", operation, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.Coeficiente.Caption"), "Coeficiente", operation, DataType.String));

            // Company and branch names come from the joins on EmpresaTransaccionId and
            // SucursalTransaccionId below.
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.EmpresaTransaccionId.Caption"), "Name", businessEntities, DataType.String));
            segment.Statement.Columns.Add(new Column(L("SosSgrOperacion.SucursalTransaccionId.Caption"), "Name", branches, DataType.String));

            // Relaciones entre las tablas a utilizar
            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin, 
                    operationTypes, 
                    new ColumnPredicate(
                        new Column(null, "Id", operationTypes), 
                        ComparisonOperator.EqualTo, 
                        new Column(null, "OperacionTipoId", operation))));

            // Customers are matched on PersonId rather than on Id. As a left join, it keeps
            // operations that have no customer row, and the customer columns are then null.
            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin,
                    customers,
                    new ColumnPredicate(
                        new Column(null, "PersonId", customers),
                        ComparisonOperator.EqualTo,
                        new Column(null, "PersonId", operation))));

            // Each lookup join is a left join on the lookup table's Id, so a missing or unmatched
            // foreign key never drops the operation row.
            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin,
                    products,
                    new ColumnPredicate(
                        new Column(null, "Id", products),
                        ComparisonOperator.EqualTo,
                        new Column(null, "ProductoId", operation))));

            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin,
                    currencies,
                    new ColumnPredicate(
                        new Column(null, "Id", currencies),
                        ComparisonOperator.EqualTo,
                        new Column(null, "MonedaOperacionId", operation))));

            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin,
                    businessEntities,
                    new ColumnPredicate(
                        new Column(null, "Id", businessEntities),
                        ComparisonOperator.EqualTo,
                        new Column(null, "EmpresaTransaccionId", operation))));

            segment.Statement.Relations.Add(
                new Relation(
                    RelationType.LeftJoin,
                    branches,
                    new ColumnPredicate(
                        new Column(null, "Id", branches),
                        ComparisonOperator.EqualTo,
                        new Column(null, "SucursalTransaccionId", operation))));

            // whereCondition collects the top-level predicates. conditionStack holds the groups
            // that are still open, with the innermost group on top.
            var whereCondition = new SearchCondition();
            var conditionStack = new Stack<SearchCondition>();
           
            // Agregar los predicados y grupos de predicados a la sentencia
            for (var i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // Counts the predicate groups that open at this index. For example, groups (Start
                // 0, End 2) and (Start 0, End 1) both open at 0, so two conditions are pushed.
                var nestedStackCount = rule.PrediateGroups.Count(rpg => rpg.Start == i);
                if (nestedStackCount > 0)
                {
                    for (var j = 0; j < nestedStackCount; j++)
                    {
                        // Only the first group pushed (the outermost) takes the predicate's
                        // relation to what precedes it. Any deeper group is the first item of its
                        // parent, so it gets NotApplicable.
                        conditionStack.Push(new SearchCondition(j == 0 ? rulePredicate.Relation : RelationalOperator.NotApplicable));
                    }
                }

                object value;
                Predicate predicate;

                // The four risk-related column names map to columns of the joined operation type,
                // customer and product tables instead of the operation table.
                if (rulePredicate.ColumnName == "Sos.Sgr.Operacion.OperacionTipoId.RiskLevel")
                {
                    // The rule's value is resolved as an Integer. If the result is a Column, the
                    // rule compares two columns; otherwise the value is bound through a
                    // ValuePredicate that carries the parameter alias TipoOperacion_RiskLevel.
                    value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);

                    if (value is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", operationTypes), rulePredicate.Comparison.ToComparisonOperator(), (Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Integer, operationTypes, "TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), value, true);
                    }
                }
                else if (rulePredicate.ColumnName == "RiskAssessmentIgr")
                {
                    value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);

                    if (value is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentIgr", customers), rulePredicate.Comparison.ToComparisonOperator(), (Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentIgr", DataType.Integer, customers, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), value, true);
                    }
                }
                else if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
                {
                    // The total weighting is resolved and compared as a Decimal, while the other
                    // risk values use Integer.
                    value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);

                    if (value is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentPonderacionTotal", customers), rulePredicate.Comparison.ToComparisonOperator(), (Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentPonderacionTotal", DataType.Decimal, customers, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), value, true);
                    }
                }
                else if (rulePredicate.ColumnName == "Sos.Sgr.Operacion.ProductoId.RiskLevel")
                {
                    value = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);

                    if (value is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", products), rulePredicate.Comparison.ToComparisonOperator(), (Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Integer, products, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), value, true);
                    }
                }
                else if (rulePredicate.ColumnName == "Sos.Sgr.Operacion.Acumulator")
                {
                    // tenantId.Value throws InvalidOperationException when tenantId is null, so an
                    // accumulator rule needs a tenant.
                    predicate = ProcessAcumulatorRulePredicate(tenantId.Value, personId, operation, rulePredicate, segment);
                }
                else
                {
                    // Criterio(s) para condición genérica de comparación aplicado sobre las columnas base
                    var dataSetColumn = dataSet.Columns.First(c => c.ColumnName == rulePredicate.ColumnName);

                    // dataSetColumn comes from First on the data set's columns, which throws when
                    // the rule names a column the data set lacks. The value is resolved with that
                    // column's own data type.
                    value = await GetValueForRulePredicateAsync(tenantId, personId, segment, dataSetColumn.DataType, rulePredicate);

                    if (value is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, dataSetColumn.ColumnName, operation), rulePredicate.Comparison.ToComparisonOperator(), (Column)value);
                    }
                    else
                    {
                        // The parameter alias is the column name prefixed with Operacion_, for
                        // example Operacion_MontoMonedaLocal.
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(dataSetColumn.ColumnName, dataSetColumn.DataType, operation, "Operacion_" + dataSetColumn.ColumnName), rulePredicate.Comparison.ToComparisonOperator(), value, true);
                    }
                }

                // El primer predicado de un grupo no lleva operador relacional
                if (conditionStack.TryPeek(out var currentCondition))
                {
                    // The predicate's relation is blanked here because the group's own relation,
                    // set when the group was pushed, already links the group to what precedes it.
                    if (currentCondition.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.NotApplicable;

                    currentCondition.Predicates.Add(predicate);
                }
                else
                {
                    // At top level, the first predicate likewise loses its relation. For example,
                    // a rule whose first predicate is stored with And still renders without a
                    // leading AND.
                    if (whereCondition.Predicates.Count == 0)
                        predicate.Relation = RelationalOperator.NotApplicable;

                    whereCondition.Predicates.Add(predicate);
                }

                // Cerrar los grupos que terminan en este predicado
                var closingStackCount = rule.PrediateGroups.Count(rpg => rpg.End == i);
                // Closes one group for each predicate group that ends at this index, working from
                // the innermost group outward.
                if (closingStackCount > 0)
                {
                    for (var k = 0; k < closingStackCount; k++)
                    {
                        // Pop throws InvalidOperationException if more groups end at this index
                        // than are open.
                        var closedCondition = conditionStack.Pop();

                        // A closed group is added as a single item to the group that encloses it,
                        // or to the top-level condition when no group remains open.
                        if (conditionStack.TryPeek(out var parentCondition))
                            parentCondition.Predicates.Add(closedCondition);
                        else
                            whereCondition.Predicates.Add(closedCondition);
                    }
                }
            }

            // Si las condiciones de la regla arrojaron un criterio de búsqueda
            // hay que agregarlo a la sentencia SQL
            if (whereCondition.Predicates.Count > 0)
                segment.Statement.WhereConditions.Add(whereCondition);

            // Si la regla no evalúa nada que tenga que ver con el cliente como tal, hay que
            // agregar como condición el identificador único del cliente
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // relação chains with And only when a condition already exists, so the first WHERE
                // condition has no leading operator.
                var relação = segment.Statement.WhereConditions.Count == 0 ?
                    RelationalOperator.NotApplicable :
                    RelationalOperator.And;

                // The PersonId equality filter is added only when
                // DoesRuleHasColumnOfInformationKind returns false for PersonId.
                segment.Statement.WhereConditions.Add(
                                    new SearchCondition(relação,
                                                        new ValuePredicate(
                                                            new PredicateColumn("PersonId", DataType.Long, operation, "Operacion_PersonId"),
                                                            ComparisonOperator.EqualTo,
                                                            personId,
                                                            true)));
            }

            // Condición principal
            {
                // The tenant filter is added on every call and always last, so it is ANDed with
                // whatever conditions precede it.
                var relação = segment.Statement.WhereConditions.Count == 0 ?
                    RelationalOperator.NotApplicable :
                    RelationalOperator.And;

                // tenantId is passed as is, so a null tenant becomes a null parameter value for
                // the TenantId comparison.
                segment.Statement.WhereConditions.Add(
                                    new SearchCondition(relação,
                                                        new ValuePredicate(
                                                            new PredicateColumn("TenantId", DataType.Integer, operation, "Operacion_TenantId"),
                                                            ComparisonOperator.EqualTo,
                                                            tenantId,
                                                            true)));
            }

            // The caller receives the statement unexecuted, with columns, joins and WHERE
            // conditions in place.
            return segment;
        }

        /// <summary>
        /// Returns the selectable values for one rule-setup step. Step 3 yields the accumulator
        /// dimensions; every other step returns null, which callers must handle.
        /// </summary>
        public async Task<NameValue[]> GetAllAvailableDataSetSelectableValuesAsync(int? tenantId, DataSetColumn dataSetColumn, int step, params string[] selectedValues)
        {
            switch (step)
            {
                case 3:
                    return await GetSelectableValuesForStep3Async(tenantId, selectedValues);
                default:
                    return null;
            }
        }

        private async Task <NameValue[]> GetSelectableValuesForStep3Async(int? tenantId, string[] selectedValues)
        {
            // Configuration is read per tenant, so different tenants can offer different dimension
            // lists.
            var config = await _acumulatorConfigurationManager.GetConfigurationAsync(tenantId);
            // Each configured dimension becomes a NameValue built from its Dimension and
            // DimensionId, in configuration order.
            return config.Dimensions.Select(d => new NameValue(d.Dimension, d.DimensionId)).ToArray();
        }
    }
}
