using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate with a predefined SQL and a value.
    /// </summary>
    public class SqlValuePredicate : Predicate
    {
        public SqlValuePredicate(string sql, DataType dataType, ComparisonOperator comparison, object value, string parameterName, bool useParenthesis = false)
            : this(RelationalOperator.None, sql, dataType, comparison, value, parameterName, useParenthesis)
        {
        }

        /// <summary>
        /// Both sql and parameterName are required; only the SQL is trimmed.
        /// </summary>
        public SqlValuePredicate(RelationalOperator relation, string sql, DataType dataType, ComparisonOperator comparison, object value, string parameterName, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("'sql' cannot be null or whitespace.", nameof(sql));
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentException("'parameterName' cannot be null or whitespace.", nameof(parameterName));

            Sql = sql.Trim();
            DataType = dataType;
            Comparison = comparison;
            Value = value;
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets or sets the SQL
        /// </summary>
        public string Sql { get; private set; }

        /// <summary>Gets or sets the value data type.</summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public ComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the parameter name for the value.
        /// </summary>
        public string ParameterName { get; private set; }
    }
}
