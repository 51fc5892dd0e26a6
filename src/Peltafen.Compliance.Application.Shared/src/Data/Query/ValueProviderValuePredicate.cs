/*
 * Extends a column-to-value predicate with a value provider name and a value name. Both
 * constructors that take arguments pass the column, comparison, value and flags to the base
 * ValuePredicate, which rejects a null column. They then require both names to be non-blank.
 */
using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate for a value from a value provider.
    /// </summary>
    public class ValueProviderValuePredicate : ValuePredicate
    {
        /// <summary>
        /// Leaves ProviderName, ValueName and Column null, and takes RelationalOperator.None with
        /// no parenthesis from the base parameterless constructor.
        /// </summary>
        public ValueProviderValuePredicate()
        {
        }

        /// <summary>
        /// Delegates to the overload below with RelationalOperator.None, so the same name checks
        /// apply.
        /// </summary>
        public ValueProviderValuePredicate(string providerName, string valueName, PredicateColumn column, ComparisonOperator comparison, object value, bool caseSensitive = true, bool useParenthesis = false)
            : this(RelationalOperator.None, providerName, valueName, column, comparison, value, caseSensitive, useParenthesis)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
        }

        public ValueProviderValuePredicate(RelationalOperator relation, string providerName, string valueName, PredicateColumn column, ComparisonOperator comparison, object value, bool caseSensitive = true, bool useParenthesis = false)
            : base(relation, column, comparison, value, caseSensitive, useParenthesis)
        {
            // Names are checked only after the base constructor has run. A null column is
            // therefore reported first, then a blank provider name, then a blank value name.
            if (string.IsNullOrWhiteSpace(providerName))
            {
                throw new ArgumentException("'providerName' cannot be null or whitespace.", nameof(providerName));
            }
            if (string.IsNullOrWhiteSpace(valueName))
            {
                throw new ArgumentException("'valueName' cannot be null or whitespace.", nameof(valueName));
            }
            ProviderName = providerName;
            ValueName = valueName;
        }

        /// <summary>
        /// Gets or sets the value provider name.
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// Gets or sets the value name.
        /// </summary>
        public string ValueName { get; set; }
    }
}
