using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a dictionary based data model.
    /// </summary>
    public class DictionaryDataModel : IDataModel
    {
        /// <summary>
        /// Schema that decides which column names are allowed.
        /// </summary>
        private readonly Repository _repository;
        /// <summary>
        /// Values stored by exact column name.
        /// </summary>
        private readonly Dictionary<string, object> _dictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryDataModel" /> class.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <exception cref="ArgumentNullException">repository</exception>
        public DictionaryDataModel(Repository repository)
        {
            // A repository is required because every lookup checks the name against its columns.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _dictionary = new Dictionary<string, object>();
        }

        /// <summary>
        /// Determines whether the specified column exists in the data model.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>
        /// true if the column exists; otherwise false.
        /// </returns>
        public bool HasColumn(string columnName)
        {
            // Same argument rule as the other data models.
            if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
            // Finds the column with an exact, case-sensitive match.
            RepositoryColumn repositoryColumn = _repository?.Columns?.FirstOrDefault(x => x.ColumnName == columnName);
            // True only when the column is both declared and has been given a value, so a declared
            // but unset column returns false.
            return ((repositoryColumn != null) && _dictionary.ContainsKey(repositoryColumn.ColumnName));
        }

        /// <summary>
        /// Gets or sets the value for the specified column name.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>
        /// The value associated with the specified column name.
        /// </returns>
        public object this[string columnName]
        {
            get
            {
                // Same argument rule.
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                RepositoryColumn repositoryColumn = _repository?.Columns?.FirstOrDefault(x => x.ColumnName == columnName);
                // A name the repository does not declare throws.
                if (repositoryColumn == null) throw new NotSupportedException($"Property '{columnName}' not supported!");
                // A declared column that was never set reads as null.
                return !_dictionary.ContainsKey(repositoryColumn.ColumnName) ? null : _dictionary[repositoryColumn.ColumnName];
            }
            set
            {
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                RepositoryColumn repositoryColumn = _repository?.Columns?.FirstOrDefault(x => x.ColumnName == columnName);
                if (repositoryColumn == null) throw new NotSupportedException($"Property '{columnName}' not supported!");
                // Adds the value or overwrites an existing one.
                _dictionary[repositoryColumn.ColumnName] = value;
            }
        }
    }
}
