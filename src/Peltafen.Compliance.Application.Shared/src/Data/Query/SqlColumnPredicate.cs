namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a SQL predicate comparing a column to another column.
    /// </summary>
    public class SqlColumnPredicate : Predicate
    {
        /// <summary>
        /// Parameterless form; Sql stays null.
        /// </summary>
        public SqlColumnPredicate()
            : base(RelationalOperator.None, false)
        {
        }

        public SqlColumnPredicate(string sql, ComparisonOperator comparison, Column rightColumn, bool useParenthesis = false)
            : this(RelationalOperator.None, sql, comparison, rightColumn, useParenthesis)
        {
        }

        /// <summary>
        /// sql must not be null, because Trim would throw; a whitespace-only sql becomes an empty
        /// string.
        /// </summary>
        public SqlColumnPredicate(RelationalOperator relation, string sql, ComparisonOperator comparison, Column rightColumn, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            Sql = sql.Trim();
            Comparison = comparison;
            RightColumn = rightColumn;
        }

        /// <summary>
        /// Gets or sets the SQL.
        /// </summary>
        public string Sql { get; private set; }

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
