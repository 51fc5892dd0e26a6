/*
 * Describes one column of an accumulator through a Bizz value, a Kind, a DataType, a column name
 * and a display name. The four-argument constructor forwards to the five-argument one with Kind
 * set to "fld". The parameterless constructor leaves every property unset, for use with object
 * initializers.
 */
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAcumulatorColumn
    {
        public SosAcumulatorColumn() { }

        public SosAcumulatorColumn(string bizz, DataType dataType, string columnName, string displayName)
            : this(bizz, "fld", dataType, columnName, displayName)
        {
        }

        public SosAcumulatorColumn(string bizz, string kind, DataType dataType, string columnName, string displayName)
        {
            Bizz = bizz;
            Kind = kind;
            DataType = dataType;
            ColumnName = columnName;
            DisplayName = displayName;
        }

        public string Bizz { get; set; }
        public string Kind { get; set; }
        public DataType DataType { get; set; }
        public string ColumnName { get; set; }
        public string DisplayName { get; set; }
    }
}
