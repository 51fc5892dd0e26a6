namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a column, as a predicate.
    /// </summary>
    public class PredicateColumn : Column
    {
        private string _parameterName;

        /// <summary>
        /// The alias is set equal to the column name, and the default type and nullability are
        /// overridden by the type argument.
        /// </summary>
        public PredicateColumn(string columnName)
            : base(columnName)
        {
        }

        public PredicateColumn(string columnName, DataType type, DatabaseObject databaseObject = null, string parameterName = null)
            : base(columnName, columnName, databaseObject, type)
        {
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets or sets the parameter name.
        /// </summary>
        public string ParameterName
        {
            // A blank parameter name falls back to ColumnName, so two predicates on the same
            // column share one parameter name unless one is given explicitly.
            get { return string.IsNullOrWhiteSpace(_parameterName) ? ColumnName : _parameterName; }
            set { _parameterName = value; }
        }
    }
}
