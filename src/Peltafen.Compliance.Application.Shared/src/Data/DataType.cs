/*
 * Defines the column types that code uses to decide how to handle each value, serialized by name
 * through the JSON string-enum converter. Members 0 to 12 are the core types, and every later
 * member is a separate name numbered from 100 upward. No two members share a value, so a switch or
 * equality test on one name never matches another.
 */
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
        /// <summary>
        /// Values 13 to 99 are unused, which keeps the core range apart from the names that start
        /// at 100.
        /// </summary>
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

        TinyInt = 12,

        // The other names the callers use for column types (no two share a value, so each branch
        // written for a name stays its own); numbered from 100 in the order they were added.
        AnsiChar = 100,
        AnsiString = 101,
        /// <summary>
        /// BIGINT is 102 and BigInt is 0, so a test for one never matches the other; code that
        /// should treat both alike must list both.
        /// </summary>
        BIGINT = 102,
        BIT = 103,
        Binary = 104,
        Bit = 105,
        Bool = 106,
        Byte = 107,
        Counter = 108,
        Custom = 109,
        Date = 110,
        Double = 111,
        INT = 112,
        Int16 = 113,
        Int32 = 114,
        Int64 = 115,
        Interval = 116,
        Json = 117,
        NVARCHAR = 118,
        Single = 119,
        String = 120,
        Int = 121,
        Long = 122,
        LargeString = 123,
        AnsiText = 124,
        SignedInteger64Bit = 125,
        Integer32Bit = 126,
        LongString = 127,
        SignedInteger16Bit = 128,
        UnicodeString = 129,
        UnsignedInteger8Bit = 130,
        SbyteOrShort = 131,
        ShortOrIntOrLong = 132,
        Short = 133,
        NChar = 134,
        NVarChar = 135,
        NVarCharMax = 136,
        VarChar = 137,
        Numeric = 138,
        Money = 139,
        SmallInteger = 140,
        Number = 141,
        Currency = 142,
        Char = 143,
        Guid = 144,
        MultilineText = 145,
        MultipleCategoresSelector = 146,
        ULongInteger = 147,
        Id = 148,
        DateTime2 = 149,
        /// <summary>
        /// This integer is 150, distinct from Integer (7) and INT (112), just as boolean, BOOLEAN,
        /// Bool and Boolean are four separate values.
        /// </summary>
        integer = 150,
        boolean = 151,
        Options = 152,
        ByteType = 153,
        FullText = 154,
        Key = 155,
        Unknown = 156,
        none = 157,
        text = 158,
        Amount = 159,
        Autoincrement = 160,
        BOOLEAN = 161,
        BooleanAsInt = 162,
        ByteBool = 163,
        Bytes = 164,
        DATETIME = 165,
        DECIMAL = 166,
        DateTimeType = 167,
        DblText = 168,
        Document = 169,
        DynamicText = 170,
        FLOAT = 171,
        Float64 = 172,
        ForeignKeyId = 173,
        Identifier = 174,
        LongText = 175,
        MoneyAmount = 176,
        N = 177,
        N64CharFixedLength = 178,
        NUMERIC = 179,
        NVARCHARMAX = 180,
        O = 181,
        Object = 182,
        P = 183,
        Q = 184,
        RowIdentifier = 185,
        STRING = 186,
        Scale18 = 187,
        String16 = 188,
        String8 = 189,
        TINYINT = 190,
        UInt8 = 191,
        VariableString = 192,
        YesNo = 193,
        DropDownList = 194,
        /// <summary>
        /// A new member should take 196. Reusing a taken number would merge two names into one
        /// value, and the JSON writer could then write only one of those names.
        /// </summary>
        Memo = 195
    }
}
