using System;

namespace Peltafen.Compliance.Data.Rules
{
    /// <summary>
    /// One condition within a rule; Index positions it among the rule's predicates, and Relation
    /// joins it to its neighbours.
    /// </summary>
    public class RulePredicate
    {
        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the rule relation operator.
        /// </summary>
        public RelationalOperator Relation { get; set; }

        /// <summary>
        /// Gets or sets the column name.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the column expression.
        /// </summary>
        public string ColumnExpression { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public RuleComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the value expression.
        /// </summary>
        public string ValueExpression { get; set; }
    }
}
