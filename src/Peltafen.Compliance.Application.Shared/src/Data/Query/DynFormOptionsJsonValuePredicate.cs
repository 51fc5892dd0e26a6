using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Predicate over an options column. There is no parameterless constructor, and the column is
    /// not null-checked.
    /// </summary>
    public class DynFormOptionsJsonValuePredicate : Predicate
    {
        public DynFormOptionsJsonValuePredicate(DynFormOptionsJsonValueColumn column, ComparisonOperator comparison, object value, string parameterName = null, bool useParenthesis = false)
                : this(RelationalOperator.None, column, comparison, value, parameterName, useParenthesis)
        {
        }

        public DynFormOptionsJsonValuePredicate(RelationalOperator relation, DynFormOptionsJsonValueColumn column, ComparisonOperator comparison, object value, string parameterName = null, bool useParenthesis = false)
            : base(relation, useParenthesis)
        {
            Column = column;
            Comparison = comparison;
            Value = value;
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        public DynFormOptionsJsonValueColumn Column { get; set; }

        /// <summary>
        /// Gets or sets the comparison operator.
        /// </summary>
        public ComparisonOperator Comparison { get; set; }

        /// <summary>
        /// Gets or sets the value to compare to the column.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the paramater name for the column.
        /// </summary>
        public string ParameterName { get; set; }
    }
}
