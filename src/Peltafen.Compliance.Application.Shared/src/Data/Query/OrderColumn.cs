using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a column to be included in an order section.
    /// </summary>
    public class OrderColumn
    {
        /// <summary>
        /// A column name is required; sorting is ascending by default, and a null databaseObject
        /// leaves the column unqualified.
        /// </summary>
        public OrderColumn(string columnName, DatabaseObject databaseObject = null, SortDirection direction = SortDirection.Ascending)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                throw new ArgumentException("'columnName' cannot be null or whitespace.", nameof(columnName));
            }
            DatabaseObject = databaseObject;
            ColumnName = columnName;
            Direction = direction;
        }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the database object.
        /// </summary>
        public DatabaseObject DatabaseObject { get; set; }

        /// <summary>
        /// Gets or sets the sort direction.
        /// </summary>
        public SortDirection Direction { get; set; }
    }
}
