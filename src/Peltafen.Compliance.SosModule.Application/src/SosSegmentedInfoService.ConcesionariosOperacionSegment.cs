/*
 * Builds, without running it, a select statement over the ConcesionariosOperacion table of the Sos
 * schema for one person and tenant, and returns it inside a Segment. It joins descriptive,
 * currency, company, branch, person and customer tables to supply readable display columns. The
 * rule's flat list of predicates is turned into a nested where clause: group boundaries given by
 * predicate index open and close SearchConditions on a stack. Filters on PersonId and TenantId are
 * appended after the rule's conditions.
 */
using System;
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
	/// <summary>
	/// Each predicate is resolved in order, with an await per value lookup. The tenantId is passed
	/// through as nullable, but an Acumulator predicate reads tenantId.Value, which throws
	/// InvalidOperationException when tenantId is null.
	/// </summary>
	public async Task<Segment> GetBaseInfoForSegmentedInsightFinding(int? tenantId, long personId, DataSet dataSet, Rule rule)
	{
		// The operation table is the FROM source; all the other objects below are joined to it by
		// id.
		DatabaseObject ods = new DatabaseObject("Sos", "ConcesionariosOperacion");
		DatabaseObject empresa = new DatabaseObject("Commons", "Empresa");
		DatabaseObject sucursal = new DatabaseObject("Commons", "Sucursal");
		DatabaseObject tipoOperacion = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
		DatabaseObject producto = new DatabaseObject("Commons", "Descriptive", "Producto");
		DatabaseObject moneda = new DatabaseObject("Sos", "Moneda");
		DatabaseObject person = new DatabaseObject("People", "Person");
		DatabaseObject customer = new DatabaseObject("People", "Customer");
		// The segment takes its name from the data set, so two segments built from the same data
		// set share a name.
		Segment segment = new Segment
		{
			Name = dataSet.Name,
			Statement = new SelectStatement(ods)
		};
		// Id is added without a caption or table, unlike every other column.
		segment.Statement.Columns.Add(new Column("Id"));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.OperacionNro.Caption"), "OperacionNro", ods, DataType.Q));
		// Several joined tables expose a column with the same name (Description, Name), so the
		// caption and source table are what tell these columns apart.
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.OperacionTipoId.Caption"), "Description", tipoOperacion, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.FechaOperacion.Caption"), "FechaOperacion", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.FechaInformacion.Caption"), "FechaInformacion", ods, DataType.Q));
		// Customer risk columns take their captions from LPeople rather than L, because those keys
		// sit under the people module's names.
		segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", customer, DataType.Q));
		segment.Statement.Columns.Add(new Column(LPeople("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", customer, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.ProductoId.Caption"), "Description", producto, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MonedaOperacionId.Caption"), "Name", moneda, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoMonedaOperacion.Caption"), "MontoMonedaOperacion", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoMonedaLocal.Caption"), "MontoMonedaLocal", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.Coeficiente.Caption"), "Coeficiente", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.EmpresaTransaccionId.Caption"), "Name", empresa, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.SucursalTransaccionId.Caption"), "Name", sucursal, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.PersonIntervinienteId.Caption"), "Name", person, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.Dominio.Caption"), "Dominio", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.FechaFactura.Caption"), "FechaFactura", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.NumeroFactura.Caption"), "NumeroFactura", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.NumeroRecibo.Caption"), "NumeroRecibo", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoFactura.Caption"), "MontoFactura", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoCheque.Caption"), "MontoCheque", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoDeposito.Caption"), "MontoDeposito", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoEfectivo.Caption"), "MontoEfectivo", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoFinanciado.Caption"), "MontoFinanciado", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoTomaUsado.Caption"), "MontoTomaUsado", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.MontoTransferencia.Caption"), "MontoTransferencia", ods, DataType.Q));
		segment.Statement.Columns.Add(new Column(L("SosConcesionariosOperacion.Comentarios.Caption"), "Comentarios", ods, DataType.Q));
		// All joins are inner. An operation row whose OperacionTipoId, ProductoId,
		// MonedaOperacionId, EmpresaTransaccionId, SucursalTransaccionId, PersonIntervinienteId or
		// PersonId has no matching row drops out of the result entirely.
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, tipoOperacion, new ColumnPredicate(new Column(null, "Id", tipoOperacion, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "OperacionTipoId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, customer, new ColumnPredicate(new Column(null, "PersonId", customer, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "PersonId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, producto, new ColumnPredicate(new Column(null, "Id", producto, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "ProductoId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, moneda, new ColumnPredicate(new Column(null, "Id", moneda, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "MonedaOperacionId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, empresa, new ColumnPredicate(new Column(null, "Id", empresa, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "EmpresaTransaccionId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, sucursal, new ColumnPredicate(new Column(null, "Id", sucursal, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "SucursalTransaccionId", ods, DataType.Q))));
		segment.Statement.Relations.Add(new Relation(RelationType.Inner, person, new ColumnPredicate(new Column(null, "Id", person, DataType.Q), ComparisonOperator.EqualTo, new Column(null, "PersonIntervinienteId", ods, DataType.Q))));
		// searchConditionRule is the root condition. The stack holds the groups that are currently
		// open, and the innermost group is on top.
		SearchCondition searchConditionRule = new SearchCondition();
		Stack<SearchCondition> searchConditionRuleStack = new Stack<SearchCondition>();
		for (int i = 0; i < rule.Predicates.Count; i++)
		{
			RulePredicate rulePredicate = rule.Predicates[i];
			// Several groups can start at the same predicate. For example, two groups with Start
			// == 3 push two conditions at i = 3.
			int numberOfGroupStart = ((IEnumerable<RulePredicateGroup>)rule.PrediateGroups).Count((Func<RulePredicateGroup, bool>)((RulePredicateGroup x) => x.Start == i));
			if (numberOfGroupStart > 0)
			{
				for (int j = 0; j < numberOfGroupStart; j++)
				{
					// Only the outermost newly opened group carries the predicate's relation
					// toward its parent. Any inner groups start with None, since they are the
					// first item of the group that encloses them.
					searchConditionRuleStack.Push(new SearchCondition((j == 0) ? rulePredicate.Relation : RelationalOperator.None));
				}
			}
			Predicate addingPredicate;
			// These special column names are matched against columns of the joined tables instead
			// of the operation table, so they do not need an entry in dataSet.Columns.
			if (rulePredicate.ColumnName == "Sos.Concesionarios.Operacion.OperacionTipoId.RiskLevel")
			{
				// When the lookup returns a Column, the predicate compares two columns. Any other
				// result is treated as a literal and compared through an aliased PredicateColumn.
				object ruleValue = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.O, rulePredicate);
				if (ruleValue is Column valueAsCol)
				{
					addingPredicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", tipoOperacion, DataType.Q), rulePredicate.Comparison.ToComparisonOperator(), valueAsCol);
				}
				else
				{
					addingPredicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.O, tipoOperacion, "TipoOperacion_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), ruleValue);
				}
			}
			else if (rulePredicate.ColumnName == "RiskAssessmentIgr")
			{
				object ruleValue = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.O, rulePredicate);
				if (ruleValue is Column valueAsCol)
				{
					addingPredicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentIgr", customer, DataType.Q), rulePredicate.Comparison.ToComparisonOperator(), valueAsCol);
				}
				else
				{
					addingPredicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentIgr", DataType.O, customer, "Customer_RiskAssessmentIgr"), rulePredicate.Comparison.ToComparisonOperator(), ruleValue);
				}
			}
			else if (rulePredicate.ColumnName == "RiskAssessmentPonderacionTotal")
			{
				// Unlike the RiskLevel and Igr cases, this value is resolved and compared as
				// Decimal.
				object ruleValue = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Decimal, rulePredicate);
				if (ruleValue is Column valueAsCol)
				{
					addingPredicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskAssessmentPonderacionTotal", customer, DataType.Q), rulePredicate.Comparison.ToComparisonOperator(), valueAsCol);
				}
				else
				{
					addingPredicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskAssessmentPonderacionTotal", DataType.Decimal, customer, "Customer_RiskAssessmentPonderacionTotal"), rulePredicate.Comparison.ToComparisonOperator(), ruleValue);
				}
			}
			else if (rulePredicate.ColumnName == "Sos.Concesionarios.Operacion.ProductoId.RiskLevel")
			{
				object ruleValue = await GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.O, rulePredicate);
				if (ruleValue is Column valueAsCol)
				{
					addingPredicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, "RiskLevel", producto, DataType.Q), rulePredicate.Comparison.ToComparisonOperator(), valueAsCol);
				}
				else
				{
					addingPredicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.O, producto, "Producto_RiskLevel"), rulePredicate.Comparison.ToComparisonOperator(), ruleValue);
				}
			}
			else if (rulePredicate.ColumnName == "Sos.Concesionarios.Operacion.Acumulator")
			{
				// Accumulator predicates are built entirely by ProcessAcumulatorRulePredicate,
				// which receives the segment so it can work with the statement under construction.
				addingPredicate = ProcessAcumulatorRulePredicate(tenantId.Value, personId, ods, rulePredicate, segment);
			}
			else
			{
				// Every remaining predicate must name a column in dataSet.Columns. First throws
				// InvalidOperationException when none matches. The column's own DataType drives
				// how the value is resolved.
				DataSetColumn column = dataSet.Columns.First((DataSetColumn x) => x.ColumnName == rulePredicate.ColumnName);
				object ruleValue = await GetValueForRulePredicateAsync(tenantId, personId, segment, column.DataType, rulePredicate);
				if (ruleValue is Column valueAsCol)
				{
					addingPredicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, column.ColumnName, ods, DataType.Q), rulePredicate.Comparison.ToComparisonOperator(), valueAsCol);
				}
				else
				{
					addingPredicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(column.ColumnName, column.DataType, ods, "Operacion_" + column.ColumnName), rulePredicate.Comparison.ToComparisonOperator(), ruleValue);
				}
			}
			// A predicate goes into the innermost open group, or into the root when no group is
			// open.
			if (searchConditionRuleStack.TryPeek(out var searchConditionPeak))
			{
				// The first predicate in any condition has its relation cleared so that the clause
				// does not begin with a dangling And or Or.
				if (searchConditionPeak.Predicates.Count == 0)
				{
					addingPredicate.Relation = RelationalOperator.None;
				}
				searchConditionPeak.Predicates.Add(addingPredicate);
			}
			else
			{
				if (searchConditionRule.Predicates.Count == 0)
				{
					addingPredicate.Relation = RelationalOperator.None;
				}
				searchConditionRule.Predicates.Add(addingPredicate);
			}
			// Groups ending at i are closed after the predicate is added. Take groups A (0..3) and
			// B (1..2). At i = 2, B is popped into A. At i = 3, A is popped into the root. The
			// result is root[A], with A[p0, B, p3] and B[p1, p2].
			int numberOfGroupEnd = ((IEnumerable<RulePredicateGroup>)rule.PrediateGroups).Count((Func<RulePredicateGroup, bool>)((RulePredicateGroup x) => x.End == i));
			if (numberOfGroupEnd <= 0)
			{
				continue;
			}
			for (int j = 0; j < numberOfGroupEnd; j++)
			{
				// Stack.Pop throws InvalidOperationException if more groups end than are open.
				SearchCondition searchConditionDone = searchConditionRuleStack.Pop();
				if (searchConditionRuleStack.TryPeek(out searchConditionPeak))
				{
					searchConditionPeak.Predicates.Add(searchConditionDone);
				}
				else
				{
					searchConditionRule.Predicates.Add(searchConditionDone);
				}
			}
		}
		// When the rule has no predicates, no rule condition is added, and the person and tenant
		// filters become the whole where clause.
		if (searchConditionRule.Predicates.Count > 0)
		{
			segment.Statement.WhereConditions.Add(searchConditionRule);
		}
		// The person filter is skipped when the helper reports that the rule already uses a
		// PersonId-kind column of the data set, so the rule's own predicates decide which person
		// rows match.
		if (!SegmentedInfoServiceBase.DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
		{
			// The filter joins with And only when some earlier condition exists. Otherwise it
			// would start the where clause with a leading operator.
			RelationalOperator relation = ((segment.Statement.WhereConditions.Count != 0) ? RelationalOperator.And : RelationalOperator.None);
			segment.Statement.WhereConditions.Add(new SearchCondition(relation, new ValuePredicate(new PredicateColumn("PersonId", DataType.P, ods, "Operacion_PersonId"), ComparisonOperator.EqualTo, personId)));
		}
		// The tenant filter is always appended last. The nullable tenantId is passed as the
		// compared value without a null check.
		RelationalOperator relation2 = ((segment.Statement.WhereConditions.Count != 0) ? RelationalOperator.And : RelationalOperator.None);
		segment.Statement.WhereConditions.Add(new SearchCondition(relation2, new ValuePredicate(new PredicateColumn("TenantId", DataType.O, ods, "Operacion_TenantId"), ComparisonOperator.EqualTo, tenantId)));
		// The statement is returned without being executed, so callers can run it or extend it
		// further.
		return segment;
	}
}
