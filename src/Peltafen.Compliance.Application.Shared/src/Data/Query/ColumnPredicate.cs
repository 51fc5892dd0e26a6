namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate where one column must match another.
    /// </summary>
    public class ColumnPredicate : Predicate
    {
        /// <summary>
        /// Parameterless form with no relation and no parentheses; the columns must be set
        /// afterwards.
        /// </summary>
        public ColumnPredicate()
            : base(RelationalOperator.None, false)
        {
        }

        public ColumnPredicate(Column leftColumn, ComparisonOperator comparison, Column rightColumn, bool useParenthesis = false)
            : this(RelationalOperator.None, leftColumn, comparison, rightColumn, useParenthesis)
        {
        }

        /// <summary>
        /// The columns are not null-checked here.
        /// </summary>
        public ColumnPredicate(RelationalOperator relation, Column leftColumn, ComparisonOperator comparison, Column rightColumn, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            LeftColumn = leftColumn;
            Comparison = comparison;
            RightColumn = rightColumn;
        }

        /// <summary>
        /// Gets or sets the left column.
        /// </summary>
        public Column LeftColumn { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public ComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the right column.
        /// </summary>
        public Column RightColumn { get; set; }
    }
}
