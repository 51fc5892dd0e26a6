using System;
using System.Linq;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a repository.
    /// </summary>
    public sealed class Repository
    {
        /// <summary>
        /// Backing field; blank falls back to Name when read.
        /// </summary>
        private string _displayName;
        /// <summary>
        /// Backing field; blank is filled from TableOrViewName on first read.
        /// </summary>
        private string _alias;
        /// <summary>
        /// Backing field, created on first read.
        /// </summary>
        private RepositoryColumnCollection _columns;

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository" /> class.
        /// </summary>
        public Repository()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <exception cref="ArgumentNullException">source</exception>
        public Repository(Repository source)
        {
            // A null source throws.
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Scalar values are copied; strings are shared references, which is harmless because
            // strings are immutable.
            Name = source.Name;
            // Reads through the getter, so a blank source display name is stored as the source
            // Name.
            DisplayName = source.DisplayName;
            Categories = source.Categories;
            CanBeImported = source.CanBeImported;
            Schema = source.Schema;
            TableOrViewName = source.TableOrViewName;
            // Reads through the getter, which can fill the source's own alias from its table name
            // as a side effect.
            Alias = source.Alias;
            // Each column is copied deeply, so changes to the copy do not reach the source.
            for (int i = 0; i < source.Columns.Count; i++) Columns.Add(new RepositoryColumn(source.Columns[i]));
        }

        /// <summary>
        /// Gets or sets the name of the repository.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name of the repository.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // A blank display name shows Name instead.
                return !string.IsNullOrWhiteSpace(_displayName) ? _displayName : Name;
            }
            set
            {
                _displayName = value;
            }
        }

        /// <summary>
        /// Gets or sets the categories of the repository.
        /// </summary>
        public string Categories { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this repository can be imported.
        /// </summary>
        public bool CanBeImported { get; set; }

        /// <summary>
        /// Gets or sets the schema of the repository.
        /// </summary>
        public string Schema { get; set; }

        /// <summary>
        /// Gets or sets the table or view name of the repository.
        /// </summary>
        public string TableOrViewName { get; set; }

        /// <summary>
        /// Gets or sets the alias of the repository.
        /// </summary>
        public string Alias
        {
            get
            {
                // The fallback is saved, so a later change to TableOrViewName does not change an
                // alias already read.
                if (string.IsNullOrWhiteSpace(_alias)) _alias = TableOrViewName;
                // Can still be null if TableOrViewName is null.
                return _alias;
            }
            set
            {
                _alias = value;
            }
        }

        /// <summary>
        /// Gets or sets the collection of columns from the repository.
        /// </summary>
        public RepositoryColumnCollection Columns
        {
            get
            {
                // Never returns null; a collection is created on first read.
                if (_columns == null) _columns = new RepositoryColumnCollection();
                return _columns;
            }
            set
            {
                // Assigning null resets the collection; the next read returns a new empty one.
                _columns = value;
            }
        }

        /// <summary>
        /// Returns the value corresponding to the specific repository column with the specified column name.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>Returns the value corresponding to the repository column.</returns>
        public RepositoryColumn this[string columnName]
        {
            get
            {
                // Same argument rule as the data models.
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                // Exact, case-sensitive match; returns null when the column is absent.
                return Columns.FirstOrDefault(x => x.ColumnName == columnName);
            }
        }

        /// <summary>
        /// Returns a string representation of the repository.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Gives [schema].[table] [alias], for example [dbo].[Users] [Users] when no alias is
            // set.
            return "[" + Schema + "].[" + TableOrViewName + "] [" + Alias + "]";
        }
    }
}
