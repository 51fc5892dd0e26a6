using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a loose data model.
    /// </summary>
    public class LooseDataModel : IDataModel
    {
        /// <summary>
        /// Holds any column name with no schema behind it.
        /// </summary>
        private readonly Dictionary<string, object> _dictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="LooseDataModel" /> class.
        /// </summary>
        public LooseDataModel()
        {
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
            // True only for names that have been set, matched by exact, case-sensitive key.
            return _dictionary.ContainsKey(columnName);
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
                // An unknown name reads as null and never throws.
                return !HasColumn(columnName) ? null : _dictionary[columnName];
            }
            set
            {
                // Same argument rule.
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                // Any name is accepted and added on first set.
                _dictionary[columnName] = value;
            }
        }
    }
}
