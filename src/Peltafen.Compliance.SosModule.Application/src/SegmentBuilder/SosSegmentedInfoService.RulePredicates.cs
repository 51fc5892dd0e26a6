using System;
using System.Collections.Generic;
using System.Linq;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The pieces of SosSegmentedInfoService.PspAndSgrOperacion's Sgr rule segment (BuildForRule_SgrOperacionAsync):
    /// its main table, the rule's predicate tree and the rule's elapsed-time filter.
    /// </summary>
    public partial class SosSegmentedInfoService
    {
        /// <summary>
        /// The main table of a Sos operation unit: a unit named "Sos.&lt;Business&gt;.Operacion" (the
        /// data set's name when none is given) is the table Sos.&lt;Business&gt;Operacion.
        /// </summary>
        private DataSetTable GetMainEntityInSegment(DataSet dataSet, string unitName)
        {
            var parts = (unitName ?? dataSet.Name).Split('.');
            return new DataSetTable(new DatabaseObject(parts[0], string.Concat(parts.Skip(1))));
        }

        /// <summary>
        /// Adds the rule's predicates from rulePredicate on to condition, in index order: each is a
        /// comparison on the main table's column with its value as a parameter (a DataSetColumn
        /// value compares two columns). A group that starts at a predicate nests a search condition
        /// one level down (groups holds the open ones, innermost on top), which joins its parent
        /// condition when the group ends. Gives back the predicate the parent goes on with (null
        /// once all are added).
        /// </summary>
        private RulePredicate AddPredicate(Segment segment, SearchCondition condition, RulePredicate rulePredicate, DataSet dataSet, Rule rule,
            SearchCondition parent, Stack<RulePredicateGroup> groups, int level)
        {
            var own = level > 0 ? groups.Peek() : null;
            var predicate = rulePredicate;
            while (predicate != null && (own == null || predicate.Index <= own.End))
            {
                var current = predicate;
                var group = rule.Groups.Where(g => g.Start == current.Index && !groups.Take(level).Contains(g)).OrderByDescending(g => g.End).FirstOrDefault();
                if (group != null)
                {
                    groups.Push(group);
                    predicate = AddPredicate(segment, new SearchCondition(condition.Predicates.Count == 0 ? RelationalOperator.None : current.Relation),
                        current, dataSet, rule, condition, groups, level + 1);
                    continue;
                }

                var dsColumn = dataSet.Columns.FirstOrDefault(c => c.ColumnName == current.ColumnName);
                if (dsColumn == null || dsColumn.ColumnName.Contains('.') || dsColumn.ColumnName.StartsWith("RiskAssessment"))
                    throw new NotSupportedException($"The rule column '{current.ColumnName}' is not on the main table of '{dataSet.Name}'.");
                var exprKind = current.ValueExpression.IsPresent() ? current.ValueExpression.Split(':')[0] : null;
                if (exprKind == "RuntimePersonId" || exprKind == "ValueProvider" || (exprKind != null && exprKind.StartsWith("Perfil")))
                    throw new NotSupportedException($"The value expression '{current.ValueExpression}' needs the tenant or the person, which the rule's predicate tree is not given.");

                var value = GetValueForRulePredicate(null, 0, segment, dsColumn.DataType, current);
                var relation = condition.Predicates.Count == 0 ? RelationalOperator.None : current.Relation;
                var comparison = current.Comparison.ToComparisonOperator();
                var main = segment.Statement.DatabaseObject;
                condition.Predicates.Add(value is Column column
                    ? new ColumnPredicate(relation, new Column(null, dsColumn.ColumnName, main), comparison, column)
                    : new ValuePredicate(relation, new PredicateColumn(dsColumn.ColumnName, dsColumn.DataType, main, "Rule_" + current.Index), comparison, value, true));

                predicate = rule.Predicates.Where(p => p.Index > current.Index).OrderBy(p => p.Index).FirstOrDefault();
            }

            if (level > 0)
            {
                groups.Pop();
                if (condition.Predicates.Count > 0)
                    parent.Predicates.Add(condition);
            }
            return predicate;
        }

        /// <summary>
        /// Limits the segment to operations dated within the rule's risk period (PeriodHelper),
        /// ANDed after its conditions; a rule with no period is not limited. qualified names the
        /// date column on the statement's main table, else unqualified, as the select list names it.
        /// </summary>
        private void ApplyTimeElapsedFilters(Segment segment, Rule rule, bool qualified)
        {
            var (to, fr) = PeriodHelper.GetPeriodoToFr(rule.RuleRiskPeriod.PeriodoCode);
            if (fr == null)
                return;

            var table = qualified ? segment.Statement.DatabaseObject : null;
            segment.Statement.WhereConditions.Add(new SearchCondition(segment.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And,
                new ValuePredicate(new PredicateColumn("FechaOperacion", DataType.DateTime, table, "Elapsed_Fr"), ComparisonOperator.GreaterThanOrEqual, fr),
                new ValuePredicate(RelationalOperator.And, new PredicateColumn("FechaOperacion", DataType.DateTime, table, "Elapsed_To"), ComparisonOperator.LessThanOrEqual, to)));
        }
    }
}
