using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a data update statement.
    /// </summary>
    public class UpdateStatement : Statement
    {
        private readonly List<SetColumn> _columns = new List<SetColumn>(32);

        /// <summary>
        /// Starts with no set columns; they are added through Columns.
        /// </summary>
        public UpdateStatement(DatabaseObject databaseObject)
            : base(databaseObject)
        {
        }

        /// <summary>
        /// Gets the column list.
        /// </summary>
        public List<SetColumn> Columns => _columns;
    }
}
