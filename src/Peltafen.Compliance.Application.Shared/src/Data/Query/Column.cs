using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a column.
    /// </summary>
    public class Column : IColumn
    {
        /// <summary>
        /// Stores only an explicit alias; the Name getter falls back to ColumnName.
        /// </summary>
        private string _name;

        /// <summary>
        /// Leaves ColumnName unset; callers must assign it before use.
        /// </summary>
        public Column()
        {
        }

        public Column(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                throw new ArgumentException("'columnName' cannot be null or whitespace.", nameof(columnName));
            }
            ColumnName = columnName;
        }

        /// <summary>
        /// A column of a table or view, selected under its own name (the Sos segment builders).
        /// </summary>
        public Column(string columnName, DatabaseObject databaseObject)
            : this(null, columnName, databaseObject)
        {
        }

        /// <summary>
        /// Takes schema, table or view name and alias from the repository, and type and nullability
        /// from the repository column.
        /// </summary>
        public Column(string name, Repository repository, RepositoryColumn repositoryColumn)
        {
            if (repository == null) throw new ArgumentNullException(nameof(repository));
            if (repositoryColumn == null) throw new ArgumentNullException(nameof(repositoryColumn));
            DatabaseObject = new DatabaseObject(repository.Schema, repository.TableOrViewName, repository.Alias);
            ColumnName = repositoryColumn.ColumnName;
            Name = name;
            Type = repositoryColumn.DataType;
            IsNullable = repositoryColumn.IsNullable;
        }

        /// <summary>
        /// Defaults to NText and non-nullable; a null databaseObject leaves the column unqualified.
        /// </summary>
        public Column(string name, string columnName, DatabaseObject databaseObject = null, DataType type = DataType.NText, bool isNullable = false)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                throw new ArgumentException("'columnName' cannot be null or whitespace.", nameof(columnName));
            }
            DatabaseObject = databaseObject;
            ColumnName = columnName;
            Name = name;
            Type = type;
            IsNullable = isNullable;
        }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        public string Name
        {
            // A blank alias yields ColumnName, so an alias-less column is selected under its own
            // name.
            get { return string.IsNullOrWhiteSpace(_name) ? ColumnName : _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the column name.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the database object.
        /// </summary>
        public DatabaseObject DatabaseObject { get; set; }

        /// <summary>
        /// Gets or sets the column type.
        /// </summary>
        public DataType Type { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the column is nullable or not.
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Returns a <see cref="String" /> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="String" /> that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Example output: {[t].[Age] as [Age]}. Alias already falls back to Name, so the
            // right-hand operand only matters when DatabaseObject is null, and then the table part
            // is empty.
            return "{[" + (DatabaseObject?.Alias ?? DatabaseObject?.Name) + "].[" + ColumnName + "] as [" + Name + "]}";
        }
    }
}
