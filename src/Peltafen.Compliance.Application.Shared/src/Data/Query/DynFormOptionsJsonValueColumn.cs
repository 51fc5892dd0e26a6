/*
 * Extends the JSON value column with a list of form options and a risk-level flag. The main
 * constructor forwards naming, path and type to the base column, then requires a non-null options
 * list. The second constructor maps its arguments onto the first; it does not forward nullability,
 * so IsNullable keeps its default of false.
 */
using System;
using System.Collections.Generic;
using Peltafen.Compliance.Data.DynamicForms.Configuration;

namespace Peltafen.Compliance.Data.Query
{
    public class DynFormOptionsJsonValueColumn : DynFormJsonValueColumn
    {
        private List<DynFormOption> _options;

        public DynFormOptionsJsonValueColumn(
            string name,
            string columnName,
            string path,
            List<DynFormOption> options,
            DatabaseObject databaseObject = null,
            DataType type = DataType.NText,
            bool isNullable = false,
            bool operateOnRiskLevel = false) : base(name, columnName, path, databaseObject, type, isNullable)
        {
            // This check runs after the base constructor, so a blank column name throws
            // ArgumentException before the options list is examined.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            Options = options;
            OperateOnRiskLevel = operateOnRiskLevel;
        }

        /// <summary>
        /// The same column under the dynamic form helpers' names: isEncoded is the risk-level flag.
        /// </summary>
        public DynFormOptionsJsonValueColumn(string jsonColumnName, string jsonPath, List<DynFormOption> options, string columnAlias,
            DatabaseObject databaseObject, DataType dataType, bool inherited, bool isEncoded)
            : this(columnAlias, jsonColumnName, jsonPath, options, databaseObject, dataType, operateOnRiskLevel: isEncoded)
        {
        }

        public bool OperateOnRiskLevel { get; set; }

        public List<DynFormOption> Options
        {
            get
            {
                // Options can be set to null through the setter; this getter then stores a new
                // empty list, so readers never get null.
                if (_options == null)
                {
                    _options = new List<DynFormOption>();
                }
                return _options;
            }
            set { _options = value; }
        }
    }
}
