// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: the value types of segment cells and their conversions.
using System;
using System.Globalization;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// The type of a value held in a segment column, a data set info or a data set row cell.
    /// </summary>
    public enum ValueType
    {
        String,
        Int,
        Long,
        Decimal,
        DateTime,
        Bool
    }

    /// <summary>
    /// Finds the value type of a value or of a data set column's data type.
    /// </summary>
    public static class ValueTypes
    {
        /// <summary>
        /// The value type of a value; null and DBNull read as String.
        /// </summary>
        public static ValueType Of(object value)
        {
            switch (value)
            {
                case int or short or byte or sbyte or ushort:
                    return ValueType.Int;
                case long or uint or ulong:
                    return ValueType.Long;
                case decimal or double or float:
                    return ValueType.Decimal;
                case System.DateTime or DateTimeOffset:
                    return ValueType.DateTime;
                case bool:
                    return ValueType.Bool;
                default:
                    return ValueType.String;
            }
        }

        /// <summary>
        /// The value type that holds values of a data set column of this data type.
        /// </summary>
        public static ValueType Of(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Integer:
                case DataType.Int:
                case DataType.INT:
                case DataType.SmallInt:
                case DataType.TinyInt:
                    return ValueType.Int;
                case DataType.BigInt:
                case DataType.BIGINT:
                case DataType.Long:
                    return ValueType.Long;
                case DataType.Decimal:
                case DataType.Float:
                case DataType.Double:
                    return ValueType.Decimal;
                case DataType.DateTime:
                case DataType.Date:
                    return ValueType.DateTime;
                case DataType.Boolean:
                case DataType.Bool:
                case DataType.Bit:
                case DataType.BIT:
                    return ValueType.Bool;
                default:
                    return ValueType.String;
            }
        }
    }

    /// <summary>
    /// Converts values to one value type (invariant culture).
    /// </summary>
    public class ValueConverter
    {
        public ValueConverter(ValueType valueType)
        {
            ValueType = valueType;
        }

        public ValueType ValueType { get; }

        /// <summary>
        /// Converts the value to this converter's type; false for null, DBNull and values that
        /// don't convert.
        /// </summary>
        public bool TryConvertFrom(object value, out object result)
        {
            result = null;
            if (value == null || value is DBNull)
                return false;

            try
            {
                switch (ValueType)
                {
                    case ValueType.Int:
                        result = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        break;
                    case ValueType.Long:
                        result = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        break;
                    case ValueType.Decimal:
                        result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        break;
                    case ValueType.DateTime:
                        result = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        break;
                    case ValueType.Bool:
                        result = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        result = Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                result = null;
                return false;
            }
        }
    }
}
