using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a predicate written as SQL text. The text names its values as parameters
    /// (e.g. @PersonId); the predicate carries them, so no value is written into the text.
    /// </summary>
    public class SqlTextPredicate : Predicate
    {
        public SqlTextPredicate(RelationalOperator relation, string sql, bool useParenthesis = true)
            : base(relation, useParenthesis)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("'sql' cannot be null or whitespace.", nameof(sql));

            Sql = sql.Trim();
        }

        /// <summary>
        /// Gets the SQL text.
        /// </summary>
        public string Sql { get; private set; }

        /// <summary>
        /// Gets the parameters the text names, by parameter name (with its @).
        /// </summary>
        public Dictionary<string, (DataType Type, object Value)> Parameters { get; } = new Dictionary<string, (DataType Type, object Value)>();
    }
}
