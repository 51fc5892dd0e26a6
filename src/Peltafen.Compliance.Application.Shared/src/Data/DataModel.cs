using System;
using System.Reflection;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Base class for data models.
    /// </summary>
    public abstract class DataModel : IDataModel
    {
        /// <summary>
        /// Determines whether the specified column exists in the data model.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>
        /// true if the column exists; otherwise false.
        /// </returns>
        public virtual bool HasColumn(string columnName)
        {
            // A null, empty or whitespace name throws instead of returning false.
            if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
            // Reflection lookup on the runtime type; property names are matched case-sensitively,
            // so "name" does not find Name.
            return (GetType().GetProperty(columnName) != null);
        }

        /// <summary>
        /// Gets or sets the value for the specified column name.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>
        /// The value associated with the specified column name.
        /// </returns>
        public virtual object this[string columnName]
        {
            // Gets a property value by its column name through reflection.
            get
            {
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                PropertyInfo propertyInfo = GetType().GetProperty(columnName);
                // An unknown name throws, unlike the dictionary-based models, which return null
                // for a known column that has no value.
                if (propertyInfo == null) throw new NotSupportedException($"Property '{columnName}' not supported!");
                // Throws if the property has no getter.
                return propertyInfo.GetValue(this, null);
            }
            // Sets a property through reflection.
            set
            {
                if (string.IsNullOrWhiteSpace(columnName)) throw new ArgumentException("Argument columnName is null or empty!");
                PropertyInfo propertyInfo = GetType().GetProperty(columnName);
                if (propertyInfo == null) throw new NotSupportedException($"Property '{columnName}' not supported!");
                // A value of the wrong type, or a property with no setter, throws from reflection.
                propertyInfo.SetValue(this, value, null);
            }
        }
    }
}
