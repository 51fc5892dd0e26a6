/*
 * Describes one data set column: its display and column names, data type and information kind, two
 * exclusion flags, build steps, rule comparison operators and whether it has value options.
 */
using System;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class DataSetColumn
    {
        private DataSetColumnBuildStep[] _buildSteps;
        private RuleComparisonOperator[] _operators;

        public DataSetColumn()
        { }

        /// <summary>
        /// Copies the name, column name, data type and information kind from a repository column.
        /// Flags, build steps and operators keep their defaults, and a null argument throws.
        /// </summary>
        public DataSetColumn(RepositoryColumn repositoryColumn)
        {
            if (repositoryColumn == null)
            {
                throw new ArgumentNullException(nameof(repositoryColumn));
            }

            Name = repositoryColumn.Name;
            ColumnName = repositoryColumn.ColumnName;
            DataType = repositoryColumn.DataType;
            InformationKind = repositoryColumn.InformationKind;
        }

        /// <summary>
        /// Takes the column name first and the display name second, the reverse of the property
        /// order.
        /// </summary>
        public DataSetColumn(string columnName, string name)
        {
            ColumnName = columnName;
            Name = name;
        }

        public string Name { get; set; }

        public string ColumnName { get; set; }

        public DataType DataType { get; set; }

        public string InformationKind { get; set; }

        public bool NotForRiskMatrixConcept { get; set; }

        public bool NotForRuleBuilding { get; set; }

        /// <summary>
        /// Both arrays read as the shared empty array when unset, so they are never null when read.
        /// </summary>
        public DataSetColumnBuildStep[] BuildSteps
        {
            get { return _buildSteps ?? (_buildSteps = Array.Empty<DataSetColumnBuildStep>()); }
            set { _buildSteps = value; }
        }

        public RuleComparisonOperator[] Operators
        {
            get { return _operators ?? (_operators = Array.Empty<RuleComparisonOperator>()); }
            set { _operators = value; }
        }

        public bool HasValueOptions { get; set; }
        /// <summary>
        /// Shows only the column name, for example 'ColumnName = AMOUNT'.
        /// </summary>
        public override string ToString()
        {
            return $"ColumnName = {ColumnName}";
        }
    }
}
