/*
 * Builds the query segment for one rule over the Sos PspOperacion table. It selects operation
 * fields, plus the descriptive names and customer risk scores it gets through left outer joins.
 * The work runs in three stages: columns, then joins, then a loop that turns each rule predicate
 * into a query predicate and nests it in groups using a stack. A person filter is added when the
 * rule has none, and a tenant filter is always added last. For each predicate,
 * GetValueForRulePredicateAsync returns either a Column or a plain value, and that result decides
 * whether a ColumnPredicate or a ValuePredicate is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.SosModule;

public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
{

    #region OPERACION QUERY

    /// <summary>
    /// The result is a Segment named after the data set: a SelectStatement rooted at PspOperacion
    /// with its columns, joins and WHERE conditions filled in. Rule predicates are processed in
    /// list order. Group start and end positions come from rule.PrediateGroups. When a rule
    /// contains the accumulator column, tenantId must have a value, because that branch reads
    /// tenantId.Value.
    /// </summary>
    public async Task<Segment> BuildSosPspOperacionSegment(DataSet dataSet, Rule rule, int? tenantId, long personId)
    {
        // The seven objects built on Commons.Descriptive, and the two built on Commons.Pais,
        // differ only in their third argument. That argument is what keeps them apart, so each one
        // is joined separately below on its own foreign key in PspOperacion.
        var psp = new DatabaseObject("Sos", "PspOperacion");
        var company = new DatabaseObject("Commons", "Empresa");
        var branch = new DatabaseObject("Commons", "Sucursal");
        var operationType = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
        var product = new DatabaseObject("Commons", "Descriptive", "Producto");
        var fundOrigin = new DatabaseObject("Commons", "Descriptive", "OrigenFondos");
        var paymentModality = new DatabaseObject("Commons", "Descriptive", "ModalidadPago");
        var originCBUType = new DatabaseObject("Commons", "Descriptive", "TipoCbuOrigen");
        var destinationCBUType = new DatabaseObject("Commons", "Descriptive", "TipoCbuDestino");
        var operationChannel = new DatabaseObject("Commons", "Descriptive", "CanalOperacion");
        var personActivity = new DatabaseObject("Commons", "Descriptive", "ActividadPersona");
        var paisOrigen = new DatabaseObject("Commons", "Pais", "PaisOrigen");
        var paisDestino = new DatabaseObject("Commons", "Pais", "PaisDestino");
        var currency = new DatabaseObject("Sos", "Moneda");
        var customer = new DatabaseObject("People", "Customer");

        // The segment takes the data set's name. All columns, joins and conditions below are
        // attached to this one statement.
        var segment = new Segment { Name = dataSet.Name };
        segment.Statement = new SelectStatement(psp);
        #region COLUMNS
        // Id is added by name only, with no caption, source object or type. Every other column
        // passes a localized caption, a column name, its source object and a DataType.
        segment.Statement.Columns.Add(new Column("Id"));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.OperacionNro.Caption"), "OperacionNro", psp, DataType.Long));
        // For lookup fields, the displayed value is the Description or Name column of the joined
        // object rather than the raw id from PspOperacion. These columns only resolve because of
        // the matching joins added under RELATIONS.
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.OperacionTipoId.Caption"), "Description", operationType, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.FechaOperacion.Caption"), "FechaOperacion", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.FechaInformacion.Caption"), "FechaInformacion", psp, DataType.Long));
        // The two risk assessment columns come from the People customer record and use LPeople
        // captions instead of L. They rely on the customer join, which matches on PersonId.
        segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", customer, DataType.Long));
        segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", customer, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.ProductoId.Caption"), "Description", product, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.ModalidadPagoId.Caption"), "Description", paymentModality, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.CanalOperacionId.Caption"), "Description", operationChannel, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.ActividadPersonaId.Caption"), "Description", personActivity, DataType.Long));
        // The currency is shown by its Name from Sos.Moneda, joined on MonedaOperacionId.
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MonedaOperacionId.Caption"), "Name", currency, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MontoMonedaOperacion.Caption"), "MontoMonedaOperacion", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.MontoMonedaLocal.Caption"), "MontoMonedaLocal", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.Coeficiente.Caption"), "Coeficiente", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.EmpresaTransaccionId.Caption"), "Name", company, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.SucursalTransaccionId.Caption"), "Name", branch, DataType.Long));
        // Origin and destination countries both read Name from Commons.Pais, through the two
        // separately joined objects paisOrigen and paisDestino.
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.PaisOrigenId.Caption"), "Name", paisOrigen, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.PaisDestinoId.Caption"), "Name", paisDestino, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.IdTributariaOrigen.Caption"), "IdTributariaOrigen", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.IdTributariaDestino.Caption"), "IdTributariaDestino", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.CbuOrigen.Caption"), "CbuOrigen", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.CbuDestino.Caption"), "CbuDestino", psp, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.TipoCbuOrigenId.Caption"), "Description", originCBUType, DataType.Long));
        segment.Statement.Columns.Add(new Column(L("SosPspOperacion.TipoCbuDestinoId.Caption"), "Description", destinationCBUType, DataType.Long));

        #endregion
        #region RELATIONS
        // Every join is a left outer join, so an operation whose foreign key matches no lookup row
        // is still returned, with null in that lookup's columns. Each selected column and each
        // RiskLevel predicate below that names a joined object depends on that object's relation
        // being present here.
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, operationType, new Predicate[] { new ColumnPredicate(new Column(null, "Id", operationType),ComparisonOperator.Equals, new Column(null, "OperacionTipoId", psp)) }));
        // The customer is the only object joined on PersonId rather than on Id against a foreign
        // key column of PspOperacion.
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, customer, new Predicate[] { new ColumnPredicate(new Column(null, "PersonId", customer),ComparisonOperator.Equals, new Column(null, "PersonId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, product, new Predicate[]{ new ColumnPredicate(new Column(null, "Id", product),ComparisonOperator.Equals, new Column(null, "ProductoId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, paymentModality, new Predicate[] { new ColumnPredicate(new Column(null, "Id", paymentModality),ComparisonOperator.Equals, new Column(null, "ModalidadPagoId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, operationChannel, new Predicate[] { new ColumnPredicate(new Column(null, "Id", operationChannel),ComparisonOperator.Equals, new Column(null, "CanalOperacionId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, personActivity, new Predicate[] { new ColumnPredicate(new Column(null, "Id", personActivity),ComparisonOperator.Equals, new Column(null, "ActividadPersonaId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, currency, new Predicate[] { new ColumnPredicate(new Column(null, "Id", currency),ComparisonOperator.Equals, new Column(null, "MonedaOperacionId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, company, new Predicate[] { new ColumnPredicate(new Column(null, "Id", company),ComparisonOperator.Equals, new Column(null, "EmpresaTransaccionId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, branch, new Predicate[] { new ColumnPredicate(new Column(null, "Id", branch),ComparisonOperator.Equals, new Column(null, "SucursalTransaccionId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, paisOrigen, new Predicate[] { new ColumnPredicate(new Column(null, "Id", paisOrigen),ComparisonOperator.Equals, new Column(null, "PaisOrigenId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, paisDestino, new Predicate[] { new ColumnPredicate(new Column(null, "Id", paisDestino),ComparisonOperator.Equals, new Column(null, "PaisDestinoId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, originCBUType, new Predicate[] { new ColumnPredicate(new Column(null, "Id", originCBUType),ComparisonOperator.Equals, new Column(null, "TipoCbuOrigenId", psp)) }));
        segment.Statement.Relations.Add(new Relation(RelationType.LeftOuter, destinationCBUType, new Predicate[] { new ColumnPredicate(new Column(null, "Id", destinationCBUType),ComparisonOperator.Equals, new Column(null, "TipoCbuDestinoId", psp)) }));
        #endregion
        #region CONDITIONS
        // condition is the root WHERE condition. levelStack holds the groups that are currently
        // open, with the innermost on top. Predicates go into the top group, or into the root when
        // no group is open.
        var condition = new SearchCondition();
        var levelStack = new Stack<SearchCondition>();
        for (int i = 0; i < rule.Predicates.Count; i++)
        {
            Predicate predicate;

            var rulePredicate = rule.Predicates[i];

            // This counts how many groups begin at this predicate's position, so several groups
            // can open at the same predicate. The position comes from IndexOf on the predicate
            // list.
            var ieFound = rule.PrediateGroups.Count(pg => pg.Start == rule.Predicates.IndexOf(rulePredicate));
            if (ieFound > 0)
            {
                for (var x = 0; x < ieFound; x++)
                {
                    // Only the outermost new group takes the predicate's Relation, which links the
                    // group to what comes before it. Inner groups opened at the same spot get
                    // None. Example: for predicates A, B, C with one group from 1 to 2, the code
                    // pushes a group carrying B's relation, adds B with None, adds C, closes the
                    // group at C and adds it to the root, giving A then (B C).
                    levelStack.Push(new SearchCondition(x == 0 ? rulePredicate.Relation : RelationalOperator.None));
                }
            }

            // Column names of the form Sos.Psp.Operacion.<field>.RiskLevel are not PspOperacion
            // columns. Each one maps to the RiskLevel column of the matching joined lookup object,
            // and its value is resolved as Bool.
            if (rulePredicate.ColumnName == "Sos.Psp.Operacion.OperacionTipoId.RiskLevel")
            {
                // The resolver receives the segment and the expected type. When the result is a
                // Column, the predicate compares two columns. Any other result is used as a
                // literal value.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);
                // The last PredicateColumn argument is a label that differs for each lookup: here
                // TipoOperacion_RiskLevel, built from the object and column names.
                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", operationType), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, operationType, $"TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "RiskAssessmentIgr")
            {
                // RiskAssessmentIgr is compared on the joined customer row, not on PspOperacion,
                // and its value is resolved as Bool.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentIgr", customer), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentIgr", DataType.Bool, customer, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
            {
                // This score is resolved with the Decimal type, unlike the other risk columns,
                // which use Bool.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);

                // The Decimal type is used both when resolving the value and in the
                // PredicateColumn, so the two stay consistent for this score.
                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentPonderacionTotal", customer), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentPonderacionTotal", DataType.Decimal, customer, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);
            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.ProductoId.RiskLevel")
            {
                // This branch targets the RiskLevel of the product lookup, labelled
                // Producto_RiskLevel.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", product), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, product, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.ModalidadPagoId.RiskLevel")
            {
                // This branch targets the RiskLevel of the payment modality lookup, labelled
                // ModalidadPago_RiskLevel.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", paymentModality), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, paymentModality, "ModalidadPago_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.CanalOperacionId.RiskLevel")
            {
                // This branch targets the RiskLevel of the operation channel lookup, labelled
                // CanalOperacion_RiskLevel.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", operationChannel), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, operationChannel, "CanalOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.ActividadPersonaId.RiskLevel")
            {
                // This branch targets the RiskLevel of the person activity lookup. Its label is
                // AcividadPersona_RiskLevel, spelled exactly as it stands here.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", personActivity), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, personActivity, "AcividadPersona_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.PaisOrigenId.RiskLevel")
            {
                // Origin and destination countries come from the same Pais table, so each branch
                // uses its own joined object and label to reach the correct country row.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", paisOrigen), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, paisOrigen, "PaisOrigen_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.PaisDestinoId.RiskLevel")
            {
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", paisDestino), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, paisDestino, "PaisDestino_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);
            }

            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.TipoCbuOrigenId.RiskLevel")
            {
                // The origin and destination CBU type branches target separate Descriptive
                // objects, each joined on its own foreign key in PspOperacion.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", originCBUType), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, originCBUType, "TipoCbuOrigen_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.TipoCbuDestinoId.RiskLevel")
            {
                // This is the last RiskLevel mapping. Any column name not matched by the branches
                // above falls through to the accumulator check or to the generic branch.
                var valueForRulePredicate = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Bool, rulePredicate);

                if (valueForRulePredicate is Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", destinationCBUType), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.Bool, destinationCBUType, "TipoCbuDestino_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }
            else if (rulePredicate.ColumnName == "Sos.Psp.Operacion.Acumulator")
            {
                // The accumulator predicate is built in full by ProcessAcumulatorRulePredicate
                // from the psp object, the person and the tenant. It skips the value resolution
                // the other branches perform.
                predicate = this.ProcessAcumulatorRulePredicate(tenantId.Value, personId, psp, rulePredicate, segment);
            }
            else
            {
                // Any other column name must appear in dataSet.Columns. First throws
                // InvalidOperationException when there is no match, which ends the whole build.
                var dataSetColumnFound = dataSet.Columns.First(c => c.ColumnName == rulePredicate.ColumnName);
                object valueForRulePredicate;
                // Here the value is resolved with the data set column's own DataType rather than a
                // fixed type, and the predicate targets that column on PspOperacion under an
                // Operacion_ label.
                valueForRulePredicate = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, dataSetColumnFound.DataType, rulePredicate);
                if (valueForRulePredicate is Data.Query.Column valueForRuleColumn)
                    predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, dataSetColumnFound.ColumnName, psp), rulePredicate.Comparison.ToComparisonOperator(), valueForRuleColumn);
                else
                    predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(dataSetColumnFound.ColumnName, dataSetColumnFound.DataType, psp, $"Operacion_{dataSetColumnFound.ColumnName}"), rulePredicate.Comparison.ToComparisonOperator(), valueForRulePredicate);

            }

            // The predicate goes into the innermost open group, or into the root if no group is
            // open. The first entry in any container gets None as its relation, so the condition
            // never begins with a dangling AND or OR.
            if (levelStack.TryPeek(out SearchCondition upperCondition))
            {
                if (upperCondition.Predicates.Count == 0)
                    predicate.Relation = RelationalOperator.None;
                upperCondition.Predicates.Add(predicate);
            }
            else
            {
                if (condition.Predicates.Count == 0)
                    predicate.Relation = RelationalOperator.None;
                condition.Predicates.Add(predicate);
            }

            // This counts how many groups close at this predicate's position. Each closing group
            // is popped and attached to the next outer group, or to the root once the stack is
            // empty.
            var searchConditionsCount = rule.PrediateGroups.Count(x => x.End == rule.Predicates.IndexOf(rulePredicate));
            if (searchConditionsCount > 0)
            {
                
                for (var x = 0; x < searchConditionsCount; x++)
                {
                    // Pop throws when more groups end than have been opened, so every group end
                    // must be matched by an earlier start.
                    var newLowerCondition = levelStack.Pop();
                    if (levelStack.TryPeek(out upperCondition))
                    {
                        upperCondition.Predicates.Add(newLowerCondition);
                    }
                    else
                    {
                        condition.Predicates.Add(newLowerCondition);
                    }
                }
            }
        }

        // The root is added only when at least one predicate or group reached it. A rule with no
        // predicates therefore adds no empty WHERE condition.
        if (condition.Predicates.Count > 0)
        {
            segment.Statement.WhereConditions.Add(condition);
        }
        #endregion

        // The person filter is added only when the rule does not already include a data set column
        // of the PersonId information kind. It is joined with And unless it is the first WHERE
        // condition.
        var ruleHasPersonId = SegmentedInfoServiceBase.DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule);
        if (!ruleHasPersonId)
        {
            // The person id value is compared against the psp PersonId column, declared here as
            // DataType.String.
            var op = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
            segment.Statement.WhereConditions.Add(new SearchCondition(op, new ValuePredicate(new PredicateColumn("PersonId", DataType.String, psp, "Operacion_PersonId"), ComparisonOperator.Equals, personId)));
        }

        // The tenant filter is added for every segment, after all other conditions, and is joined
        // with And when anything comes before it. The tenantId value is passed as it is, including
        // when it is null.
        var rsOperation = segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
        segment.Statement.WhereConditions.Add(new SearchCondition(rsOperation, new ValuePredicate(new PredicateColumn("TenantId", DataType.Int32, psp, "Operacion_TenantId"), ComparisonOperator.Equals, tenantId)));
        return segment;
    }

    #endregion

}
