using System;
using System.Linq;
using System.Text;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService
    {
        /// <summary>
        /// Builds the rule select of SosSegmentedInfoService.AlycAndBankingOperacion's operation builders: the operation
        /// table d of the tenant with its Id (the record key) and its data set columns, the customer (cDomain, on
        /// PersonId) and the looked-up operation type, product, fund origin and payment method with
        /// their risk levels (each on the operation's id column, when the data set has it). The
        /// Spo object and the customer's own product, fund origin and payment method objects hold
        /// no column of these data sets, so nothing joins them. The rule's predicates (with their
        /// groups) come back as WHERE text over those objects; each value is a parameter that the
        /// statement carries (@RuleValue_n), a value taken from the person is @PersonId, which the
        /// caller's condition supplies.
        /// </summary>
        private void BuildForRuleAddColumns(DataSet dataSet, int? tenantId, DatabaseObject d, DatabaseObject domain, DatabaseObject cDomain, DatabaseObject drDomain, DatabaseObject pDomain, DatabaseObject prDomain, DatabaseObject pcDomain, DatabaseObject ofDomain, DatabaseObject ofrDomain, DatabaseObject ofcDomain, DatabaseObject mpDomain, DatabaseObject mprDomain, DatabaseObject mpcDomain, Rule rule, out SelectStatement statement, out string whereEntityConditions)
        {
            var select = statement = new SelectStatement(d);
            statement.Columns.Add(new Column("Id"));
            foreach (var dsColumn in dataSet.Columns.Where(c => c.ColumnName != "Id" && !c.ColumnName.Contains('.') && !c.ColumnName.StartsWith("RiskAssessment")))
            {
                statement.Columns.Add(new Column(dsColumn.Name, dsColumn.ColumnName, d, dsColumn.DataType));
            }
            statement.Columns.Add(new Column("RiskAssessmentIgr", cDomain));
            statement.Columns.Add(new Column("RiskAssessmentPonderacionTotal", cDomain));
            // The tenant's operations only; the caller's conditions are ANDed after it.
            statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("TenantId", DataType.Int32, d, "Operacion_TenantId"), ComparisonOperator.Equal, tenantId)));
            statement.Relations.Add(new Relation(RelationType.Inner, cDomain, new ColumnPredicate(new Column("PersonId", cDomain), ComparisonOperator.Equal, new Column("PersonId", d))));
            void Lookup(DatabaseObject lookup, string idColumn, string column)
            {
                if (dataSet.Columns.Any(c => c.ColumnName == idColumn))
                {
                    select.Relations.Add(new Relation(RelationType.Left, lookup, new ColumnPredicate(new Column("Id", lookup), ComparisonOperator.Equal, new Column(idColumn, d))));
                    select.Columns.Add(new Column(column == "RiskLevel" ? $"{dataSet.Name}.{idColumn}.RiskLevel" : $"{idColumn}.{column}", column, lookup, DataType.Object));
                }
            }
            Lookup(drDomain, "OperacionTipoId", "RiskLevel");
            Lookup(pDomain, "ProductoId", "Description");
            Lookup(prDomain, "ProductoId", "RiskLevel");
            Lookup(ofDomain, "OrigenFondosId", "Description");
            Lookup(ofrDomain, "OrigenFondosId", "RiskLevel");
            Lookup(mpDomain, "ModalidadPagoId", "Description");
            Lookup(mprDomain, "ModalidadPagoId", "RiskLevel");

            // The column a rule column names, as [object].[column], with its data set type.
            (string Sql, DataType Type) ColumnOf(string name)
            {
                var dsColumn = dataSet.Columns.FirstOrDefault(c => c.ColumnName == name);
                var column = select.Columns.FirstOrDefault(c => c.DatabaseObject != null && c.DatabaseObject != d ? c.Name == name : c.ColumnName == name);
                if (dsColumn == null || column == null)
                    throw new NotSupportedException($"The rule column '{name}' is on no object the rule select of '{dataSet.Name}' joins.");
                return ($"[{(column.DatabaseObject ?? d).Alias}].[{column.ColumnName}]", dsColumn.DataType);
            }

            var text = new StringBuilder();
            for (var i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];
                if (text.Length > 0 && text[text.Length - 1] != '(')
                    text.Append(rulePredicate.Relation == RelationalOperator.Or ? " OR " : " AND ");
                text.Append('(', rule.PrediateGroups.Count(g => g.Start == i));
                var (left, type) = ColumnOf(rulePredicate.ColumnName);
                var comparison = rulePredicate.Comparison.ToComparisonOperator();
                var exprKind = rulePredicate.ValueExpression.IsPresent() ? rulePredicate.ValueExpression.Split(':')[0] : null;
                string right;
                if (exprKind == "DataSetColumn")
                    right = ColumnOf(rulePredicate.ValueExpression.Split(':')[1]).Sql;
                else if (exprKind == "RuntimePersonId")
                    right = "@PersonId";
                else if (exprKind != null && exprKind.StartsWith("Perfil"))
                    throw new NotSupportedException($"The value expression '{rulePredicate.ValueExpression}' needs the person's profile, which the rule select of '{dataSet.Name}' does not read.");
                else if (comparison == ComparisonOperator.In || comparison == ComparisonOperator.NotIn)
                {
                    var values = (rulePredicate.Value ?? string.Empty).Split(',');
                    for (var v = 0; v < values.Length; v++)
                        select.Parameters[$"@RuleValue_{i}_{v}"] = (type, ConvertToDataType(type, values[v].Trim()));
                    right = "(" + string.Join(", ", values.Select((_, v) => $"@RuleValue_{i}_{v}")) + ")";
                }
                else
                {
                    var value = exprKind != null ? GetValueForRulePredicate(tenantId, 0, null, type, rulePredicate) : ConvertToDataType(type, rulePredicate.Value);
                    right = value == null ? null : $"@RuleValue_{i}";
                    if (value != null)
                        select.Parameters[right] = (type, value);
                }
                text.Append(right == null || comparison == ComparisonOperator.IsNotNull
                    ? $"{left} {(comparison == ComparisonOperator.Equal ? "IS NULL" : "IS NOT NULL")}"
                    : $"{left} {SqlComparison(comparison)} {right}");
                text.Append(')', rule.PrediateGroups.Count(g => g.End == i));
            }
            // A rule with no predicates limits nothing.
            whereEntityConditions = text.Length == 0 ? "1 = 1" : $"({text})";
        }

        private static string SqlComparison(ComparisonOperator comparison) => comparison switch
        {
            ComparisonOperator.Equal => "=",
            ComparisonOperator.GreaterThan => ">",
            ComparisonOperator.GreaterThanOrEqual => ">=",
            ComparisonOperator.LessThan => "<",
            ComparisonOperator.LessThanOrEqual => "<=",
            ComparisonOperator.NotEqual => "<>",
            ComparisonOperator.Like => "LIKE",
            ComparisonOperator.NotLike => "NOT LIKE",
            ComparisonOperator.In => "IN",
            ComparisonOperator.NotIn => "NOT IN",
            _ => throw new NotSupportedException($"Comparison '{comparison}' is not supported.")
        };
    }
}
