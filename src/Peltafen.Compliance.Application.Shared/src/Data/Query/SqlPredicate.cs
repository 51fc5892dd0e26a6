using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate with a predefined SQL.
    /// </summary>
    public class SqlPredicate : Predicate
    {
        public SqlPredicate(PredicateColumn column, ComparisonOperator comparison, string sql, bool useParenthesis = false)
            : this(RelationalOperator.None, column, comparison, sql, useParenthesis)
        {
        }

        /// <summary>
        /// sql must not be blank and is trimmed; the column is not null-checked.
        /// </summary>
        public SqlPredicate(RelationalOperator relation, PredicateColumn column, ComparisonOperator comparison, string sql, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("'sql' cannot be null or whitespace.", nameof(sql));

            Column = column;
            Comparison = comparison;
            Sql = sql.Trim();
        }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        public PredicateColumn Column { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public ComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the SQL.
        /// </summary>
        public string Sql { get; set; }
    }
}
