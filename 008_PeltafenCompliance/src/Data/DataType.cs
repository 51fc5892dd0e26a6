using System.Text.Json.Serialization;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Members are alphabetical and numbered in that order. JSON carries the names, not the
    /// numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DataType
    {
        BigInt = 0,

        Blob = 1,

        Boolean = 2,

        Clob = 3,

        DateTime = 4,

        Decimal = 5,

        Float = 6,

        Integer = 7,

        NClob = 8,

        NText = 9,

        SmallInt = 10,

        Text = 11,

        TinyInt = 12
    }
}
