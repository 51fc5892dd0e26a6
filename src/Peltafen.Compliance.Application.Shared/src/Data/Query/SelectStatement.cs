using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a data query.
    /// </summary>
    public class SelectStatement : Statement
    {
        private readonly List<Column> _columns;
        private readonly List<Modifier> _modifiers;
        private readonly List<Relation> _relations;
        private readonly List<Column> _groupColumns;
        private readonly List<OrderColumn> _orderColumns;

        /// <summary>
        /// All lists start empty and are read-only references; callers mutate them in place.
        /// </summary>
        public SelectStatement(DatabaseObject databaseObject)
            : base(databaseObject)
        {
            _columns = new List<Column>(32);
            _modifiers = new List<Modifier>();
            _relations = new List<Relation>(16);
            _groupColumns = new List<Column>();
            _orderColumns = new List<OrderColumn>();
        }

        /// <summary>
        /// Gets the column list.
        /// </summary>
        public List<Column> Columns => _columns;

        /// <summary>
        /// Gets the modifiers.
        /// </summary>
        public List<Modifier> Modifiers => _modifiers;

        /// <summary>
        /// Gets the relations.
        /// </summary>
        public List<Relation> Relations => _relations;

        /// <summary>
        /// Gets the group columns.
        /// </summary>
        public List<Column> GroupColumns => _groupColumns;

        /// <summary>
        /// Gets the order columns.
        /// </summary>
        public List<OrderColumn> OrderColumns => _orderColumns;

        /// <summary>
        /// Gets the parameters that SQL text given to the statement names (by name, with its @).
        /// </summary>
        public Dictionary<string, (DataType Type, object Value)> Parameters { get; } = new Dictionary<string, (DataType Type, object Value)>();
    }
}
