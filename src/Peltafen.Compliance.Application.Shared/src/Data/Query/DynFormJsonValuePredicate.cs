using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate with a JSON value from a dynamic form stored in a database column as JSON.
    /// </summary>
    public class DynFormJsonValuePredicate : Predicate
    {
        /// <summary>
        /// Parameterless form; Column stays null until it is assigned.
        /// </summary>
        public DynFormJsonValuePredicate()
            : base(RelationalOperator.None, false)
        {
        }

        public DynFormJsonValuePredicate(DynFormJsonValueColumn column, ComparisonOperator comparison, object value, string parameterName = null, bool caseSensitive = true, bool useParenthesis = false)
            : this(RelationalOperator.None, column, comparison, value, parameterName, caseSensitive, useParenthesis)
        {
        }

        /// <summary>
        /// Column is required; a null parameterName is allowed, and comparison is case-sensitive by
        /// default.
        /// </summary>
        public DynFormJsonValuePredicate(RelationalOperator relation, DynFormJsonValueColumn column, ComparisonOperator comparison, object value, string parameterName = null, bool caseSensitive = true, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
            Column = column;
            Comparison = comparison;
            Value = value;
            ParameterName = parameterName;
            CaseSensitive = caseSensitive;
        }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        public DynFormJsonValueColumn Column { get; set; }

        /// <summary>
        /// Gets or sets the parameter name.
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public ComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the value to compare to the column.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether text comparison is case sensitive or not.
        /// </summary>
        public bool CaseSensitive { get; set; }
    }
}
