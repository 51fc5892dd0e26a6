// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: a rule's condition and tuples, and its parsing into a segment condition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// A rule's condition: its predicates as one segment condition tree, parsed on first read and
    /// kept, so that changes made to the tree stay with the rule.
    /// </summary>
    public class RuleCondition
    {
        private SearchCondition _condition;

        public RuleCondition(Rule rule)
        {
            Rule = rule ?? throw new ArgumentNullException(nameof(rule));
        }

        public Rule Rule { get; }

        public SearchCondition Condition => _condition ??= new SegmentationManager().ParseSosCondition(this);
    }

    /// <summary>
    /// An occurrence window added to a rule's segment condition: OccurrenceSubtype SELECT_ALL,
    /// BEFORE, AFTER or BETWEEN, Occurrence its count.
    /// </summary>
    public class RuleTuple
    {
        public string OccurrenceSubtype { get; set; }

        public string Occurrence { get; set; }
    }

    /// <summary>
    /// The condition and the occurrence tuples of a rule, kept with the rule instance.
    /// </summary>
    public static class RuleSegmentationExtensions
    {
        private static readonly ConditionalWeakTable<Rule, RuleCondition> ConditionTable = new();
        private static readonly ConditionalWeakTable<Rule, List<RuleTuple>> TupleTable = new();

        extension(Rule rule)
        {
            public RuleCondition Condition => ConditionTable.GetValue(rule, r => new RuleCondition(r));

            public List<RuleTuple> Tuples => TupleTable.GetValue(rule, _ => new List<RuleTuple>());
        }
    }

    /// <summary>
    /// Parses a rule's predicates into a segment condition.
    /// </summary>
    public class SegmentationManager
    {
        /// <summary>
        /// Builds the condition tree of the rule's predicates, in Index order, each joined to
        /// what precedes it by its Relation (Or, else And); the predicates of a group (Start to
        /// End) are joined first. A predicate compares the data set info named by its column
        /// (an Info operand) with its value (a constant; In and NotIn take a comma-separated list).
        /// Throws ApplicationException for a rule without predicates.
        /// </summary>
        public SearchCondition ParseSosCondition(RuleCondition ruleCondition)
        {
            if (ruleCondition == null)
                throw new ArgumentNullException(nameof(ruleCondition));

            var predicates = ruleCondition.Rule.Predicates.OrderBy(p => p.Index).ToList();
            if (predicates.Count == 0)
                throw new ApplicationException("The rule has no condition");

            return Join(predicates, ruleCondition.Rule.PrediateGroups.ToList());
        }

        private static SearchCondition Join(List<RulePredicate> predicates, List<RulePredicateGroup> groups)
        {
            SearchCondition result = null;
            int i = 0;
            while (i < predicates.Count)
            {
                var predicate = predicates[i];
                var group = groups.FirstOrDefault(g => g.Start == predicate.Index && g.End > g.Start);
                SearchCondition part;

                if (group != null)
                {
                    var members = predicates.Skip(i).TakeWhile(p => p.Index <= group.End).ToList();
                    part = Join(members, groups.Where(g => g != group).ToList());
                    i += members.Count;
                }
                else
                {
                    part = Leaf(predicate);
                    i++;
                }

                if (result == null)
                {
                    result = part;
                }
                else
                {
                    result = new SearchCondition(predicate.Relation == RelationalOperator.Or ? ConditionOperator.Or : ConditionOperator.And, result);
                    result.Value0.Add(part);
                }
            }
            return result;
        }

        private static SearchCondition Leaf(RulePredicate predicate)
        {
            var info = new DatabaseObject(DatabaseObject.DbObjType.Info, predicate.ColumnName);

            switch (predicate.Comparison)
            {
                case RuleComparisonOperator.Equal:
                    return new SearchCondition(info, ConditionOperator.Equals, Constant(predicate.Value));
                case RuleComparisonOperator.NotEqual:
                    return new SearchCondition(ConditionOperator.Not, new SearchCondition(info, ConditionOperator.Equals, Constant(predicate.Value)));
                case RuleComparisonOperator.GreaterThan:
                    return new SearchCondition(info, ConditionOperator.GreaterThan, Constant(predicate.Value));
                case RuleComparisonOperator.GreaterThanOrEqual:
                    return new SearchCondition(info, ConditionOperator.GreaterThanOrEqual, Constant(predicate.Value));
                case RuleComparisonOperator.LessThan:
                    return new SearchCondition(info, ConditionOperator.LessThan, Constant(predicate.Value));
                case RuleComparisonOperator.LessThanOrEqual:
                    return new SearchCondition(info, ConditionOperator.LessThanOrEqual, Constant(predicate.Value));
                case RuleComparisonOperator.Like:
                    return new SearchCondition(info, ConditionOperator.Like, Constant(predicate.Value));
                case RuleComparisonOperator.NotLike:
                    return new SearchCondition(ConditionOperator.Not, new SearchCondition(info, ConditionOperator.Like, Constant(predicate.Value)));
                case RuleComparisonOperator.In:
                    return In(info, predicate.Value);
                case RuleComparisonOperator.NotIn:
                    return new SearchCondition(ConditionOperator.Not, In(info, predicate.Value));
                default:
                    throw new ApplicationException("Invalid operator '" + predicate.Comparison + "'");
            }
        }

        private static SearchCondition In(DatabaseObject info, string values)
        {
            var condition = new SearchCondition(ConditionOperator.In, info);
            foreach (var value in (values ?? "").Split(','))
                condition.Value1.Add(Constant(value.Trim()));
            return condition;
        }

        private static DatabaseObject Constant(string value) => new DatabaseObject(DatabaseObject.DbObjType.Constant, (object)value);
    }
}
