/*
 * Builds a query segment over the CVA operations table for one person and tenant: a SELECT of
 * operation fields, descriptive lookups and customer risk values, plus a WHERE clause translated
 * from a rule. BuildSegmentAsync first creates one DatabaseObject handle per table and reuses
 * those handles for columns, joins and predicates. It then walks the rule's predicates in order. A
 * stack of SearchCondition objects opens and closes nested groups whose Start and End indexes
 * match the current predicate index. Each predicate's operand comes from
 * GetValueForRulePredicateAsync. The method finishes by appending person and tenant filters before
 * returning the unexecuted segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.SosModule.Cva;

using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule;

public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
{
    #region Methods
    /// <summary>
    /// Returns a Segment whose Statement holds columns, left outer joins and WHERE conditions;
    /// nothing is queried here. The accumulator branch reads tenantId.Value, so a rule with that
    /// column and a null tenantId throws InvalidOperationException. The fallback branch uses First,
    /// so a predicate column absent from dataSet.Columns also throws. Predicate order in
    /// rule.Predicates matters, because group boundaries are given as predicate indexes.
    /// </summary>
    public async Task<Segment> BuildSegmentAsync(int? tenantId, long personId, DataSet dataSet, Rule rule)
    {
        // The segment takes the data set's name; everything else is filled into Statement below.
        var segment = new Segment()
        {
            Name = dataSet.Name
        };
        #region Objetos de Base de Datos
        // Root table of the SELECT; every relation below joins a lookup or the customer table onto
        // it.
        var operacionesTable = new DatabaseObject("Sos", "CvaOperacion");

        // Eight lookups share the Descriptive table. Each gets its own third argument, so their
        // joins and RiskLevel predicates refer to distinct handles and not one shared table name.
        var tipoOperacion = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
        var moneda = new DatabaseObject("Sos", "Moneda");
        var producto = new DatabaseObject("Commons", "Descriptive", "Producto");
        var origenFondos = new DatabaseObject("Commons", "Descriptive", "OrigenFondos");
        var modalidadPago = new DatabaseObject("Commons", "Descriptive", "ModalidadPago");
        var canalOperacion = new DatabaseObject("Commons", "Descriptive", "CanalOperacion");
        var empresa = new DatabaseObject("Commons", "Empresa");
        var sucursal = new DatabaseObject("Commons", "Sucursal");
        var identificacionConcesionario = new DatabaseObject("Commons", "Descriptive", "IdentificacionConcesionario");
        var provinciaConcesionario = new DatabaseObject("Commons", "Provincia", "ProvinciaConcesionario");
        var tipoVehiculo = new DatabaseObject("Commons", "Descriptive", "TipoVehiculo");
        var customer = new DatabaseObject("People", "Customer");
        #endregion

        #region Definición del "Select"

        // The statement selects from the operations table; columns are added in display order.
        segment.Statement = new SelectStatement(operacionesTable);
        // The Id column has no caption and no table handle, unlike the captioned columns that
        // follow.
        segment.Statement.Columns.Add(new Column(nameof(SosCvaOperacion.Id)));
        // Captions are localized through L for this module and LPeople for customer fields. Every
        // visible column, including dates and amounts, is declared DataType.String.
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.OperacionNro.Caption"), nameof(SosCvaOperacionDto.OperacionNro), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.OperacionTipoId.Caption"), nameof(Descriptive.Description), tipoOperacion, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.FechaOperacion.Caption"), nameof(SosCvaOperacionDto.FechaOperacion), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.FechaInformacion.Caption"), nameof(SosCvaOperacionDto.FechaInformacion), operacionesTable, DataType.String));
        // Customer risk columns read from the joined customer table, so they depend on the
        // PersonId relation added below.
        segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), nameof(Customer.RiskAssessmentIgr), customer, DataType.String));
        segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), nameof(Customer.RiskAssessmentPonderacionTotal), customer, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.ProductoId.Caption"), nameof(Descriptive.Description), producto, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.OrigenFondosId.Caption"), nameof(Descriptive.Description), origenFondos, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.ModalidadPagoId.Caption"), nameof(Descriptive.Description), modalidadPago, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.CanalOperacionId.Caption"), nameof(Descriptive.Description), canalOperacion, DataType.String));
        // These captions reuse SosPspOperacion resource keys, while the values still come from the
        // CVA operations table or its joins.
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MonedaOperacionId.Caption"), nameof(SosMoneda.Name), moneda, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MontoMonedaOperacion.Caption"), nameof(SosCvaOperacionDto.MontoMonedaOperacion), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MontoMonedaLocal.Caption"), nameof(SosCvaOperacionDto.MontoMonedaLocal), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.Coeficiente.Caption"), nameof(SosCvaOperacionDto.Coeficiente), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.EmpresaTransaccionId.Caption"), nameof(Empresa.Name), empresa, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.SucursalTransaccionId.Caption"), nameof(Sucursal.Name), sucursal, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.IdentificacionConcesionarioId.Caption"), nameof(Descriptive.Description), identificacionConcesionario, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.ProvinciaConcesionarioId.Caption"), nameof(Provincia.Name), provinciaConcesionario, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.VehiculoTipoId.Caption"), nameof(Descriptive.Description), tipoVehiculo, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.VehiculoModelo.Caption"), nameof(SosCvaOperacionDto.VehiculoModelo), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.VehiculoVersion.Caption"), nameof(SosCvaOperacionDto.VehiculoVersion), operacionesTable, DataType.String));
        segment.Statement.Columns.Add(new Column(L("SosCvaOperacion.Comentarios.Caption"), nameof(SosCvaOperacionDto.Comentarios), operacionesTable, DataType.String));


        // Every relation is a left outer join on the lookup's Id against the matching foreign key
        // of the operations table. An operation with a null or unmatched id still appears, with an
        // empty description in that column.
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, tipoOperacion, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), tipoOperacion), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.OperacionTipoId), operacionesTable))));
        // The customer is joined on PersonId on both sides, not on Id like the lookups.
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, customer, new ColumnPredicate(new Column(nameof(SosCvaOperacion.PersonId), customer), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacion.PersonId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, producto, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), producto), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.ProductoId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, origenFondos, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), origenFondos), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.OrigenFondosId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, modalidadPago, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), modalidadPago), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.ModalidadPagoId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, canalOperacion, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), canalOperacion), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.CanalOperacionId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, moneda, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), moneda), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.MonedaOperacionId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, empresa, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), empresa), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.EmpresaTransaccionId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, sucursal, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), sucursal), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.SucursalTransaccionId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, identificacionConcesionario, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), identificacionConcesionario), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.IdentificacionConcesionarioId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, provinciaConcesionario, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), provinciaConcesionario), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.ProvinciaConcesionarioId), operacionesTable))));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, tipoVehiculo, new ColumnPredicate(new Column(nameof(SosCvaOperacion.Id), tipoVehiculo), ComparisonOperator.Equal, new Column(nameof(SosCvaOperacionDto.VehiculoTipoId), operacionesTable))));
        #endregion

        #region Definición  del "Where"
        // predicatesCond is the top-level condition; the stack holds the groups that are still
        // open, innermost on top.
        var predicatesCond = new SearchCondition();
        var predicatesGroupStack = new Stack<SearchCondition>();
        for (int i0 = 0; i0 < rule.Predicates.Count; i0++)
        {
            var rulePredicate = rule.Predicates[i0];
            Predicate predicateToUse;
            // Several groups may start at the same predicate when groups are nested, so all of
            // them are counted and pushed.
            int groupsStartingCount = rule.PrediateGroups.Count(rpg => rpg.Start == i0);
            if (groupsStartingCount > 0)
            {
                for (int i1 = 0; i1 < groupsStartingCount; i1++)
                {
                    // Only the outermost new group carries the predicate's AND/OR relation toward
                    // its parent; inner ones start with None. Example: groups A(0..2) and B(0..1)
                    // both start at 0. A is pushed with predicate 0's relation, then B with None,
                    // and predicate 0 lands in B.
                    predicatesGroupStack.Push(new SearchCondition(i1 == 0 ? rulePredicate.Relation : RelationalOperator.None));
                }
            }
            // RiskLevel rule columns filter on the RiskLevel of the joined lookup row, not on a
            // column of the operations table. The operand is requested as Int32.
            if (rulePredicate.ColumnName == "Sos.Cva.Operacion.OperacionTipoId.RiskLevel")
            {
                object tipoOperacionId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                // A Column operand produces a column-to-column comparison; any other value
                // produces a ValuePredicate bound under a fixed alias.
                var valueColumn = tipoOperacionId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), tipoOperacion), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    // The alias, here TipoOperacion_RiskLevel, is distinct per branch, so two
                    // different lookups' RiskLevel filters do not share a name.
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, tipoOperacion, "TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), tipoOperacionId);
                }
            }
            else if (rulePredicate.ColumnName == "RiskAssessmentIgr")
            {
                // The IGR filter runs against the joined customer row, so operations without a
                // matching customer fail any value comparison on it.
                object riskAssessmentIgr = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = riskAssessmentIgr as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Customer.RiskAssessmentIgr), customer), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Customer.RiskAssessmentIgr), DataType.Int32, customer, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), riskAssessmentIgr);
                }
            }
            else if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
            {
                // The weighted total is requested and compared as Double, unlike the other risk
                // fields, which use Int32.
                object riskAssessmentPonderacionTotal = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Double, rulePredicate);
                var valueColumn = riskAssessmentPonderacionTotal as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Customer.RiskAssessmentPonderacionTotal), customer), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Customer.RiskAssessmentPonderacionTotal), DataType.Double, customer, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), riskAssessmentPonderacionTotal);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.ProductoId.RiskLevel")
            {
                object productoId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = productoId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), producto), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, producto, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), productoId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.OrigenFondosId.RiskLevel")
            {
                object origenFondosId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = origenFondosId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), origenFondos), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, origenFondos, "OrigenFondos_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), origenFondosId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.ModalidadPagoId.RiskLevel")
            {
                object modalidadPagoId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = modalidadPagoId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), modalidadPago), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, modalidadPago, "ModalidadPago_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), modalidadPagoId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.CanalOperacionId.RiskLevel")
            {
                object canalOperacionId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = canalOperacionId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), canalOperacion), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, canalOperacion, "CanalOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), canalOperacionId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.IdentificacionConcesionarioId.RiskLevel")
            {
                object identificacionConcesionarioId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = identificacionConcesionarioId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), identificacionConcesionario), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, identificacionConcesionario, "IdentificacionConcesionario_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), identificacionConcesionarioId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.ProvinciaConcesionarioId.RiskLevel")
            {
                // The province lookup uses ProvinciaDto.RiskLevel for the column name, because it
                // comes from the Provincia table rather than Descriptive.
                object provinciaConcesionarioId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = provinciaConcesionarioId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(ProvinciaDto.RiskLevel), provinciaConcesionario), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(ProvinciaDto.RiskLevel), DataType.Int32, provinciaConcesionario, "ProvinciaConcesionario_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), provinciaConcesionarioId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.VehiculoTipoId.RiskLevel")
            {
                object tipoVehiculoId = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                var valueColumn = tipoVehiculoId as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(nameof(Descriptive.RiskLevel), tipoVehiculo), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(nameof(Descriptive.RiskLevel), DataType.Int32, tipoVehiculo, "TipoVehiculo_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), tipoVehiculoId);
                }
            }
            else if (rulePredicate.ColumnName == "Sos.Cva.Operacion.Acumulator")
            {
                // Accumulator predicates are built entirely by ProcessAcumulatorRulePredicate,
                // which receives the segment and the operations table; tenantId must have a value
                // here.
                predicateToUse = ProcessAcumulatorRulePredicate(tenantId.Value, personId, operacionesTable, rulePredicate, segment);
            }
            else
            {
                // Any other column must exist in the data set. Its declared DataType drives both
                // the operand lookup and the predicate, and the filter targets the operations
                // table directly, with alias Operacion_ plus the column name.
                var dsColumn = dataSet.Columns.First(dsc => dsc.ColumnName == rulePredicate.ColumnName);
                object value = await GetValueForRulePredicateAsync(tenantId, personId, segment, dsColumn.DataType, rulePredicate);
                var valueColumn = value as Column;
                if (valueColumn != null)
                {
                    predicateToUse = new ColumnPredicate(rulePredicate.Relation, new Column(dsColumn.ColumnName, operacionesTable), rulePredicate.Comparison.ToComparisonOperator(), valueColumn);
                }
                else
                {
                    predicateToUse = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(dsColumn.ColumnName, dsColumn.DataType, operacionesTable, $"Operacion_{dsColumn.ColumnName}"), rulePredicate.Comparison.ToComparisonOperator(), value);
                }
            }

            // The predicate goes into the innermost open group when one exists; otherwise it goes
            // to the top-level condition.
            if (predicatesGroupStack.TryPeek(out SearchCondition actualSC))
            {
                if (actualSC.Predicates.Count == 0)
                {
                    // The first entry of any condition gets relation None, so the generated clause
                    // does not begin with a dangling AND or OR.
                    predicateToUse.Relation = RelationalOperator.None;
                }
                actualSC.Predicates.Add(predicateToUse);
            }
            else
            {
                if (predicatesCond.Predicates.Count == 0)
                {
                    predicateToUse.Relation = RelationalOperator.None;
                }
                predicatesCond.Predicates.Add(predicateToUse);
            }

            // Groups ending here are popped innermost first. Each closed group is appended to the
            // next open group, or to the top level. In the A/B example, B closes at index 1 into
            // A, and A closes at index 2 into predicatesCond.
            int groupsEndingCount = rule.PrediateGroups.Count(rpg => rpg.End == i0);
            if (groupsEndingCount > 0)
            {
                for (int i2 = 0; i2 < groupsEndingCount; i2++)
                {
                    SearchCondition sc = predicatesGroupStack.Pop();
                    if (predicatesGroupStack.TryPeek(out actualSC))
                    {
                        actualSC.Predicates.Add(sc);
                    }
                    else
                    {
                        predicatesCond.Predicates.Add(sc);
                    }
                }
            }
        }
        // An empty rule adds no top-level condition, leaving only the person and tenant filters.
        if (predicatesCond.Predicates.Count > 0)
        {
            segment.Statement.WhereConditions.Add(predicatesCond);
        }
        // The person filter is skipped when the rule already uses a PersonId information column.
        // Otherwise it is joined with AND, or with None when it is the first WHERE condition.
        if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
        {
            segment.Statement.WhereConditions.Add(new SearchCondition(segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And,
                                                                      new ValuePredicate(new PredicateColumn(nameof(SosCvaOperacion.PersonId), DataType.Int64, operacionesTable, "Operacion_PersonId"), ComparisonOperator.Equal, personId)));
        }
        // The tenant filter is always appended, comparing Operacion_TenantId with tenantId as
        // passed, even when tenantId is null.
        segment.Statement.WhereConditions.Add(new SearchCondition(segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And,
                                                                  new ValuePredicate(new PredicateColumn(nameof(SosCvaOperacion.TenantId), DataType.Int32, operacionesTable, "Operacion_TenantId"), ComparisonOperator.Equal, tenantId)));
        #endregion

        // The caller receives the built segment; executing its statement is left to other code.
        return segment;
    }
    #endregion
}
