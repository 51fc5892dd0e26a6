/*
 * Builds the query segment that lists a person's AlycOperacion rows for one rule: a select over
 * the operation table with display columns, inner joins to its lookup, customer, currency,
 * company, branch, country and boleto tables, and a where clause translated from the rule's
 * predicates. The predicates are walked once in order, and group start and end indices drive a
 * stack of nested search conditions. Each predicate becomes a column-to-column or column-to-value
 * comparison against the joined table its name points to, with GetValueForRulePredicateAsync
 * supplying the right-hand side. Person and tenant filters are appended after the rule's
 * conditions.
 */
using Abp.Dependency;
using Abp.Zero.Configuration;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Returns a fresh Segment named after the data set; nothing is cached, so each call
        /// rebuilds the whole statement. rule.Predicates and rule.PrediateGroups are both
        /// enumerated and must not be null. tenantId may be null except on the accumulator branch,
        /// where .Value is read.
        /// </summary>
        public async Task<Segment> GetSosSegmentedInfoForSosOperacion(int? tenantId, long personId, DataSet dataSet, Rule rule)
        {
            // The operation table is the FROM object; every joined table below is linked back to
            // one of its foreign-key columns, and the fallback predicate branch filters on its
            // columns directly.
            var statement = new DatabaseObject("Sos", "AlycOperacion");
            var empresaCO = new DatabaseObject("Commons", "Empresa");
            var sucursalCO = new DatabaseObject("Commons", "Sucursal");
            // Commons.Descriptive is joined four times and Commons.Pais twice. The third argument
            // gives each use of the same table its own value, so columns and predicates can name
            // one join without matching another.
            var tipoOperacionDescriptive = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
            var productoDescriptive = new DatabaseObject("Commons", "Descriptive", "Producto");
            var origenFondosDescriptive = new DatabaseObject("Commons", "Descriptive", "OrigenFondos");
            var modalidadPagoDescriptive = new DatabaseObject("Commons", "Descriptive", "ModalidadPago");
            var paisCO = new DatabaseObject("Commons", "Pais", "Pais");
            var paisTransaccion = new DatabaseObject("Commons", "Pais", "PaisTransaccion");
            var monedaCO = new DatabaseObject("Sos", "Moneda");
            var boletoCO = new DatabaseObject("Sos", "AlycBoleto");
            var customer = new DatabaseObject("People", "Customer");
            // The segment is created before any predicate is built because
            // GetValueForRulePredicateAsync and ProcessAcumulatorRulePredicate both receive it
            // while it is still being filled in.
            var segment = new Segment
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(statement),
            };
            // Id is the only column added without a caption. Every captioned column is typed
            // DataType.Object, so the select list does no typing of its own; typed comparisons
            // come only from the PredicateColumn instances built further down.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.OperacionNro.Caption"), "OperacionNro", statement, DataType.Object));
            // Several columns share the source name Description or Name but come from different
            // joined objects, so the caption and the table object, not the column name, tell them
            // apart.
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.OperacionTipoId.Caption"), "Description", tipoOperacionDescriptive, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.FechaOperacion.Caption"), "FechaOperacion", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.FechaInformacion.Caption"), "FechaInformacion", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.FechaConcertacion.Caption"), "FechaConcertacion", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.FechaLiquidacion.Caption"), "FechaLiquidacion", statement, DataType.Object));
            // These two customer columns use LPeople rather than L for their captions. They are
            // read through the Customer join on PersonId below.
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", customer, DataType.Object));
            segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", customer, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.ProductoId.Caption"), "Description", productoDescriptive, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.OrigenFondosId.Caption"), "Description", origenFondosDescriptive, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.ModalidadPagoId.Caption"), "Description", modalidadPagoDescriptive, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.MonedaOperacionId.Caption"), "Name", monedaCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.MontoMonedaOperacion.Caption"), "MontoMonedaOperacion", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.MontoMonedaLocal.Caption"), "MontoMonedaLocal", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.Coeficiente.Caption"), "Coeficiente", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.EmpresaTransaccionId.Caption"), "Name", empresaCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.SucursalTransaccionId.Caption"), "Name", sucursalCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.PaisTransaccionId.Caption"), "Name", paisTransaccion, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.CodigoSwift.Caption"), "CodigoSwift", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.BancoCorresponsal.Caption"), "BancoCorresponsal", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.BancoGirado.Caption"), "BancoGirado", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.Cotizacion.Caption"), "Cotizacion", statement, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycOperacion.BeneficiarioIdentification.Caption"), "BeneficiarioIdentification", statement, DataType.Object));
            // The boleto columns depend on the BoletoId join further down.
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.Bruto.Caption"), "Bruto", boletoCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.Neto.Caption"), "Neto", boletoCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.Precio.Caption"), "Precio", boletoCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.Cantidad.Caption"), "Cantidad", boletoCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.InstrumentoAbrev.Caption"), "InstrumentoAbrev", boletoCO, DataType.Object));
            segment.Statement.Columns.Add(new Column(L("SosAlycBoleto.InstrumentoCodigo.Caption"), "InstrumentoCodigo", boletoCO, DataType.Object));
            // Every relation is INNER. An operation with no matching row in any one of these
            // tables drops out of the segment entirely, for example one with no boleto or with a
            // CodigoSwift that matches no country of this tenant.
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, tipoOperacionDescriptive,
                    new ColumnPredicate(
                        new Column(null, "Id", tipoOperacionDescriptive, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "OperacionTipoId", statement, DataType.Object)
                    )
                ));
            // Customer is matched on PersonId rather than Id. The RiskAssessment columns and
            // predicates therefore describe the operation's own person.
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, customer,
                    new ColumnPredicate(
                        new Column(null, "PersonId", customer, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "PersonId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, productoDescriptive,
                    new ColumnPredicate(
                        new Column(null, "Id", productoDescriptive, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "ProductoId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, origenFondosDescriptive,
                    new ColumnPredicate(
                        new Column(null, "Id", origenFondosDescriptive, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "OrigenFondosId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, modalidadPagoDescriptive,
                    new ColumnPredicate(
                        new Column(null, "Id", modalidadPagoDescriptive, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "ModalidadPagoId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, monedaCO,
                    new ColumnPredicate(
                        new Column(null, "Id", monedaCO, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "MonedaOperacionId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, empresaCO,
                    new ColumnPredicate(
                        new Column(null, "Id", empresaCO, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "EmpresaTransaccionId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, sucursalCO,
                    new ColumnPredicate(
                        new Column(null, "Id", sucursalCO, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "SucursalTransaccionId", statement, DataType.Object)
                    )
                ));
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, paisTransaccion,
                    new ColumnPredicate(
                        new Column(null, "Id", paisTransaccion, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "PaisTransaccionId", statement, DataType.Object)
                    )
                ));
            // The country looked up by SWIFT code is matched on the code string and also
            // restricted to the current tenant's rows. The PaisTransaccion join above is matched
            // on Id alone, with no tenant condition.
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, paisCO,
                    new ColumnPredicate(
                        new Column(null, "Swift", paisCO, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "CodigoSwift", statement, DataType.Object)
                    ),
                    new ValuePredicate(
                        RelationalOperator.AND,
                        new PredicateColumn("TenantId", DataType.Int32, paisCO, "Pais_TenantId"),
                        ComparisonOperator.EQUAL, tenantId, true)
                ));
            // This join is what makes the Bruto, Neto, Precio, Cantidad and instrument columns
            // resolvable.
            segment.Statement.Relations.Add(new Relation(RelationType.INNER, boletoCO,
                    new ColumnPredicate(
                        new Column(null, "Id", boletoCO, DataType.Object),
                        ComparisonOperator.EQUAL,
                        new Column(null, "BoletoId", statement, DataType.Object)
                    )
                ));
            // whereConditions is the top-level container. Predicates outside any group land here
            // directly, and each group is added here once it closes with no enclosing group still
            // open.
            var whereConditions = new SearchCondition();
            // Holds the groups that are open at the current predicate index, innermost on top.
            // Ranges must nest: closing a group when none is open makes Stack.Pop throw
            // InvalidOperationException.
            var predicateGroups = new Stack<SearchCondition>();
            // Example with predicates P0, P1, P2 and one group Start=1, End=2. P0 goes to
            // whereConditions with Relation None. At index 1 a group is pushed carrying P1's
            // relation, and P1 enters it with Relation None. P2 joins the group with its own
            // relation, and the group is then popped into whereConditions. The result reads P0
            // rel1 (P1 rel2 P2).
            for (var rulePredicateCounter = 0; rulePredicateCounter < rule.Predicates.Count; rulePredicateCounter++)
            {
                var rulePredicate = rule.Predicates[rulePredicateCounter];
                // Several groups may start at the same predicate; each one found here adds one
                // more level of nesting.
                var rulePredicateGroupCount = rule.PrediateGroups.Count(p => p.Start == rulePredicateCounter);
                if (rulePredicateGroupCount > 0)
                {
                    for (var rulePredicateGroupCounter = 0; rulePredicateGroupCounter < rulePredicateGroupCount; rulePredicateGroupCounter++)
                    {
                        // Only the outermost of the groups opened here takes the predicate's
                        // relation, since that relation links the group to what precedes it. Inner
                        // groups are the first item of their parent, so they get None.
                        predicateGroups.Push(new SearchCondition(rulePredicateGroupCounter == 0 ? rulePredicate.Relation : RelationalOperator.None));
                    }
                }
                // Each named branch below selects the joined table and typed column the rule's
                // column name refers to. Every unrecognised name falls through to the data set
                // lookup in the final branch.
                Predicate predicate;
                if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.OperacionTipoId.RiskLevel")
                {
                    // The returned object is either a Column, meaning compare against another
                    // column, or a plain value. The pattern match that follows selects
                    // ColumnPredicate or ValuePredicate on that basis.
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    // Against a column, the left side is an untyped Column. Against a value, it is
                    // a PredicateColumn typed Int32 whose last string is distinct per table, for
                    // instance TipoOperacion_RiskLevel versus Producto_RiskLevel, so the several
                    // RiskLevel filters do not share one name.
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", tipoOperacionDescriptive, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, tipoOperacionDescriptive, "TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "RiskAssessmentIgr")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentIgr", customer, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentIgr", DataType.Int32, customer, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
                {
                    // PonderacionTotal is the only special column requested as Decimal; the risk
                    // levels and RiskAssessmentIgr are requested as Int32.
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentPonderacionTotal", customer, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentPonderacionTotal", DataType.Decimal, customer, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.ProductoId.RiskLevel")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", productoDescriptive, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, productoDescriptive, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.OrigenFondosId.RiskLevel")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", origenFondosDescriptive, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, origenFondosDescriptive, "OrigenFondos_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.PaisTransaccionId.RiskLevel")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", paisTransaccion, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, paisTransaccion, "PaisTransaccion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.PaisTransaccionId.ParaisoFiscal")
                {
                    // The flag branches ask for the value as DataType.Object and ignore the rule's
                    // comparison operator. They always test ParaisoFiscal or
                    // PaisNoColaborativoGAFI for equality with a boolean.
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Object, rulePredicate);
                    // String.Equals here is ordinal and case-sensitive and needs a string
                    // argument. Only the exact string "False" yields a false test; "false", a
                    // boxed bool false, null or anything else yields ParaisoFiscal = true.
                    predicate = "False".Equals(predicateColumnObject)
                        ? new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, paisTransaccion, "PaisTransaccion_ParaisoFiscal"), ComparisonOperator.EQUAL, false, true)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, paisTransaccion, "PaisTransaccion_ParaisoFiscal"), ComparisonOperator.EQUAL, true, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.PaisTransaccionId.PaisNoColaborativoGAFI")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Object, rulePredicate);
                    predicate = "False".Equals(predicateColumnObject)
                        ? new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, paisTransaccion, "PaisTransaccion_PaisNoColaborativoGAFI"), ComparisonOperator.EQUAL, false, true)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, paisTransaccion, "PaisTransaccion_PaisNoColaborativoGAFI"), ComparisonOperator.EQUAL, true, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.CodigoSwift.RiskLevel")
                {
                    // The CodigoSwift branches mirror the PaisTransaccion ones but read the Pais
                    // join, the country found through the SWIFT code rather than the country id.
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Int32, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", paisCO, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Int32, paisCO, "Pais_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.CodigoSwift.ParaisoFiscal")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Object, rulePredicate);
                    predicate = "False".Equals(predicateColumnObject)
                        ? new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, paisCO, "Pais_ParaisoFiscal"), ComparisonOperator.EQUAL, false, true)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("ParaisoFiscal", DataType.Boolean, paisCO, "Pais_ParaisoFiscal"), ComparisonOperator.EQUAL, true, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.CodigoSwift.PaisNoColaborativoGAFI")
                {
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Object, rulePredicate);
                    predicate = "False".Equals(predicateColumnObject)
                        ? new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, paisCO, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.EQUAL, false, true)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PaisNoColaborativoGAFI", DataType.Boolean, paisCO, "Pais_PaisNoColaborativoGAFI"), ComparisonOperator.EQUAL, true, true);
                }
                else if (rulePredicate.ColumnName == "Sos.Alyc.Operacion.Acumulator")
                {
                    // The accumulator predicate is built synchronously from the operation table
                    // and the segment. tenantId.Value throws InvalidOperationException when
                    // tenantId is null, so this branch requires a tenant.
                    predicate = ProcessAcumulatorRulePredicate(tenantId.Value, personId, statement, rulePredicate, segment);
                }
                else
                {
                    // First throws if no data set column has this name, so an unknown column
                    // name fails the whole build instead of being skipped.
                    var columnSchema = dataSet.Columns.First(c => c.ColumnName == rulePredicate.ColumnName);
                    // The data set column's declared type drives both the value conversion request
                    // and the typed PredicateColumn. The filtered column is taken from the
                    // operation table itself, with an Operacion_ prefix on its name.
                    var predicateColumnObject = await GetValueForRulePredicateAsync(tenantId, personId, segment, columnSchema.DataType, rulePredicate);
                    predicate = predicateColumnObject is Column predicateColumn
                        ? new ColumnPredicate(rulePredicate.Relation, new Column(null, columnSchema.ColumnName, statement, DataType.Object), rulePredicate.Comparison.ToComparisonOperator(), predicateColumn)
                        : new ValuePredicate(rulePredicate.Relation, new PredicateColumn(columnSchema.ColumnName, columnSchema.DataType, statement, "Operacion_" + columnSchema.ColumnName), rulePredicate.Comparison.ToComparisonOperator(), predicateColumnObject, true);
                }
                // A new predicate goes into the innermost open group if there is one, otherwise
                // straight into the top-level condition.
                if (predicateGroups.TryPeek(out var predicateGroup))
                {
                    if (predicateGroup.Predicates.Count == 0)
                    {
                        // The first item of any container is given Relation None, overwriting the
                        // rule's value, so no container starts with a dangling AND or OR.
                        predicate.Relation = RelationalOperator.None;
                    }
                    predicateGroup.Predicates.Add(predicate);
                }
                else
                {
                    // Groups appended later by the closing loop keep the relation they were
                    // created with; only predicates added at this point are reset.
                    if (whereConditions.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    whereConditions.Predicates.Add(predicate);
                }
                // Several groups may end on the same predicate. Each is popped innermost first, so
                // a group closes before the group that contains it.
                var rulePredicateGroupClosingCount = rule.PrediateGroups.Count(p => p.End == rulePredicateCounter);
                if (rulePredicateGroupClosingCount > 0)
                {
                    for (var rulePredicateGroupCounter = 0; rulePredicateGroupCounter < rulePredicateGroupClosingCount; rulePredicateGroupCounter++)
                    {
                        // A closed group is attached to its parent if one is still open, otherwise
                        // to the top level. It is attached only at closing time, so its contents
                        // are complete when it is added.
                        var group = predicateGroups.Pop();
                        if (predicateGroups.TryPeek(out predicateGroup))
                        {
                            predicateGroup.Predicates.Add(group);
                        }
                        else
                        {
                            whereConditions.Predicates.Add(group);
                        }
                    }
                }
            }
            // With no rule predicates the container stays empty and is not added, so the person
            // and tenant filters below become the first conditions and get Relation None.
            if (whereConditions.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(whereConditions);
            }
            // The person filter is added only when DoesRuleHasColumnOfInformationKind returns
            // false for PersonId. When it returns true, no PersonId = personId condition is added
            // here.
            if (!SegmentedInfoServiceBase.DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // Joined with AND only when a condition already exists, because the first search
                // condition must carry no leading operator.
                var relationalOperator = (segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.AND;
                // This PredicateColumn passes default(DataType) as its type instead of a named
                // DataType member.
                segment.Statement.WhereConditions.Add(new SearchCondition(relationalOperator,
                     new ValuePredicate(
                        new PredicateColumn("PersonId", default(DataType), statement, "Operacion_PersonId"),
                        ComparisonOperator.EQUAL, personId, true)
                 ));
            }
            // The tenant filter is added unconditionally and always last, ANDed to whatever
            // precedes it. tenantId is passed as given, including null.
            var tenantIdOperator = (segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.AND;
            segment.Statement.WhereConditions.Add(new SearchCondition(tenantIdOperator,
                    new ValuePredicate(
                        new PredicateColumn("TenantId", DataType.Int32, statement, "Operacion_TenantId"),
                        ComparisonOperator.EQUAL, tenantId, true)
                ));
            // The segment is returned unexecuted; columns, joins and conditions are only described
            // here.
            return segment;
        }

    }
}
