using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a column to value predicate.
    /// </summary>
    public class ValuePredicate : Predicate
    {
        /// <summary>
        /// Parameterless form; Column stays null until it is assigned.
        /// </summary>
        public ValuePredicate()
            : base(RelationalOperator.None, false)
        {
        }

        public ValuePredicate(PredicateColumn column, ComparisonOperator comparison, object value, bool caseSensitive = true, bool useParenthesis = false, bool wrapString = false, bool match = false, bool allowNull = false, bool parameterize = false)
            : this(RelationalOperator.None, column, comparison, value, caseSensitive, useParenthesis)
        {
        }

        /// <summary>
        /// A plain column compared to a value; its parameter is named after the column.
        /// </summary>
        public ValuePredicate(Column column, ComparisonOperator comparison, object value)
            : this(RelationalOperator.None, column == null ? null : column as PredicateColumn ?? new PredicateColumn(column.ColumnName, column.Type, column.DatabaseObject), comparison, value)
        {
        }

        /// <summary>
        /// Column is required, and comparisons are case-sensitive by default. parameterize (and
        /// allowNull above) name what the command builder always does: the value goes as a
        /// parameter, null as DBNull.
        /// </summary>
        public ValuePredicate(RelationalOperator relation, PredicateColumn column, ComparisonOperator comparison, object value, bool caseSensitive = true, bool useParenthesis = false, bool parameterize = false)
            : base(relation, useParenthesis)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
            Column = column;
            Comparison = comparison;
            Value = value;
            CaseSensitive = caseSensitive;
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
        /// Gets or sets the value to compare to the column.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether text comparison is case sensitive or not.
        /// </summary>
        public bool CaseSensitive { get; set; }
    }
}
