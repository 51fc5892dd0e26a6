using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a data insert statement.
    /// </summary>
    public class InsertStatement : Statement
    {
        /// <summary>
        /// Initial capacity of 32; the list grows beyond that as needed.
        /// </summary>
        private readonly List<SetColumn> _columns = new List<SetColumn>(32);

        public InsertStatement(DatabaseObject databaseObject)
            : base(databaseObject)
        {
        }

        /// <summary>
        /// Gets the column list.
        /// </summary>
        public List<SetColumn> Columns => _columns;

        /// <summary>
        /// Gets the WHERE conditions.
        /// </summary>
        public override List<SearchCondition> WhereConditions => throw new InvalidOperationException("where condition in an INSERT, seriously.");
    }
}
