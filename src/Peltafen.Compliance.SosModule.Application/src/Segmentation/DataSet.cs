// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: a data set with its infos, its columns, its rows and the values a stored procedure returns for it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Peltafen.Compliance.Data;
using InfoServicesDataSet = Peltafen.Compliance.Data.InfoServices.DataSet;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// A data set of infos (named values of one information) that a segment is built from.
    /// </summary>
    public class DataSet : InfoServicesDataSet
    {
        public List<DataSetInfo> Infos { get; } = new List<DataSetInfo>();

        /// <summary>
        /// The id of the information (row of [Information]) the infos belong to.
        /// </summary>
        public long? InformationId { get; set; }

        /// <summary>
        /// Resolves an Info operand through this data set: the info it names is mapped by
        /// <paramref name="map"/>. Throws ApplicationException for an info the data set doesn't hold.
        /// </summary>
        public DatabaseObject ConvertDatabaseObject(DatabaseObject databaseObject, Func<DataSetInfo, DatabaseObject> map)
        {
            var info = Infos.FirstOrDefault(i => i.Id == databaseObject.Name);
            if (info == null)
                throw new ApplicationException("Unknown info '" + databaseObject.Name + "'");
            return map(info);
        }

        /// <summary>
        /// The ids of the person's informations to read: the information this data set holds
        /// (none when it has no information id).
        /// </summary>
        public long[] GetInfoReadMany(long personId)
        {
            return InformationId.HasValue ? new[] { InformationId.Value } : Array.Empty<long>();
        }
    }

    /// <summary>
    /// A named value of a data set's information.
    /// </summary>
    public class DataSetInfo
    {
        public string Id { get; set; }

        public ValueType ValueType { get; set; }

        /// <summary>
        /// The value as the application holds it.
        /// </summary>
        public object AppValue { get; set; }

        /// <summary>
        /// The info that receives the client's information id.
        /// </summary>
        public bool IsClientDataRequired { get; set; }
    }

    /// <summary>
    /// A data set column with a display name and the data set it belongs to.
    /// </summary>
    public class DataSetColumn : Peltafen.Compliance.Data.InfoServices.DataSetColumn
    {
        public DataSetColumn(string name, string displayName, DataType dataType, bool notForRiskMatrixConcept, bool notForRuleBuilding)
            : base(name, name)
        {
            DisplayName = displayName;
            DataType = dataType;
            NotForRiskMatrixConcept = notForRiskMatrixConcept;
            NotForRuleBuilding = notForRuleBuilding;
        }

        public string DisplayName { get; set; }

        public InfoServicesDataSet DataSet { get; set; }
    }

    /// <summary>
    /// A row of a data set: its cells by name, each with its value type.
    /// </summary>
    public class DataSetRow
    {
        public DataSetRow(InfoServicesDataSet dataSet)
        {
            DataSet = dataSet;
        }

        public InfoServicesDataSet DataSet { get; }

        /// <summary>
        /// The cell values by name.
        /// </summary>
        public Dictionary<string, object> Value { get; } = new Dictionary<string, object>();

        public object this[string name] => Value[name];

        /// <summary>
        /// Sets the cell of the data set's info (or column) of that name from a string, converted
        /// to the info's (column's) value type; false when the data set has no such info or
        /// column or the string doesn't convert.
        /// </summary>
        public bool TrySetCellString(string name, string value, out object cellValue)
        {
            cellValue = null;
            ValueType valueType;

            var info = (DataSet as DataSet)?.Infos.FirstOrDefault(i => i.Id == name);
            if (info != null)
            {
                valueType = info.ValueType;
            }
            else
            {
                var column = DataSet?.Columns.FirstOrDefault(c => c.ColumnName == name);
                if (column == null)
                    return false;
                valueType = ValueTypes.Of(column.DataType);
            }

            if (!new ValueConverter(valueType).TryConvertFrom(value, out cellValue))
                return false;

            SetCellValue(name, valueType, cellValue);
            return true;
        }

        public void SetCellValue(string name, ValueType valueType, object value)
        {
            Value[name] = value;
        }
    }

    /// <summary>
    /// The columns and rows a stored procedure returned for a data set.
    /// </summary>
    public class DataSetValues
    {
        public Collection<DataSetColumn> Columns { get; } = new Collection<DataSetColumn>();

        public List<DataSetRow> Rows { get; } = new List<DataSetRow>();

        public int Length => Rows.Count;
    }
}
