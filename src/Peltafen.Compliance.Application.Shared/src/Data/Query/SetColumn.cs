using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a column, as a predicate.
    /// </summary>
    public class SetColumn : Column
    {
        /// <summary>
        /// Stores only an explicit parameter name; the getter falls back to ColumnName.
        /// </summary>
        private string _parameterName;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="type">The column type.</param>
        public SetColumn(string columnName, DataType type)
            : this(columnName, type, null, null)
        {
        }

        /// <summary>
        /// The same column with its value named model, as the data services write it.
        /// </summary>
        public SetColumn(string columnName, DataType type, object model)
            : this(columnName, type, model, null)
        {
        }

        /// <summary>
        /// Type is set after the base constructor, which leaves it at its default; a null value is
        /// allowed.
        /// </summary>
        public SetColumn(string columnName, DataType type, object value, string parameterName = null)
            : base(columnName)
        {
            Type = type;
            Value = value;
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets or sets the parameter name.
        /// </summary>
        public string ParameterName
        {
            // A blank parameter name yields ColumnName.
            get { return string.IsNullOrWhiteSpace(_parameterName) ? ColumnName : _parameterName; }
            set { _parameterName = value; }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public object Value { get; set; }
    }
}
