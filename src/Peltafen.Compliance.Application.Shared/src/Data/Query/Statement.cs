using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents the base for a T-SQL query statement.
    /// </summary>
    public abstract class Statement : IColumn
    {
        private readonly List<SearchCondition> _whereConditions;
        private string _name;

        /// <summary>
        /// A database object is required; without a name the statement reports "Unnamed".
        /// </summary>
        protected Statement(DatabaseObject databaseObject, string name = null, bool useAlias = false)
        {
            if (databaseObject == null) throw new ArgumentNullException(nameof(databaseObject));
            _whereConditions = new List<SearchCondition>(16);
            DatabaseObject = databaseObject;
            Name = name;
            UseAlias = useAlias;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get { return !_name.IsPresent() ? "Unnamed" : _name; } set { _name = value; } }
        /// <summary>
        /// Gets the database object.
        /// </summary>
        public DatabaseObject DatabaseObject { get; private set; }
        /// <summary>
        /// Gets or sets a boolean value
        /// </summary>
        public bool UseAlias { get; set; }
        /// <summary>
        /// Gets the WHERE conditions.
        /// </summary>
        public virtual List<SearchCondition> WhereConditions => _whereConditions;
    }
}
