/*
 * Joins checked filter conditions into one predicate string, keeping the values out of the text as
 * numbered parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// Builds the System.Linq.Dynamic.Core predicate of a list of dynamic filters, their values
    /// passed as parameters (@0, @1, ...): "Status == @0 &amp;&amp; Title != @1".
    /// </summary>
    public static class DynamicQueryBuilder
    {
        /// <summary>
        /// The only operators accepted; any other raises an ArgumentException.
        /// </summary>
        private static readonly string[] Operators = { "==", "!=", ">", ">=", "<", "<=" };
        /// <summary>
        /// A member name or a dotted path of names, such as Owner.Name; spaces, symbols or a
        /// leading digit fail the match.
        /// </summary>
        private static readonly Regex Member = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$");

        public static string BuildQueryString(IEnumerable<DynamicFilter> filters)
        {
            // Null input gives null, while a list with no usable filter gives an empty string.
            if (filters == null)
            {
                return null;
            }

            var parts = new List<string>();
            foreach (var filter in filters)
            {
                // Entries without a field are skipped rather than rejected.
                if (filter == null || string.IsNullOrWhiteSpace(filter.Field))
                {
                    continue;
                }

                // A blank operator means equality: field Status, no operator, index 0 gives
                // "Status == @0".
                var op = string.IsNullOrWhiteSpace(filter.Operator) ? "==" : filter.Operator.Trim();
                if (!Member.IsMatch(filter.Field) || !Operators.Contains(op) || filter.ParameterIndex < 0)
                {
                    throw new ArgumentException($"Invalid dynamic filter: {filter.Field} {filter.Operator}.");
                }

                parts.Add($"{filter.Field} {op} @{filter.ParameterIndex}");
            }

            return string.Join(" && ", parts);
        }
    }
}
