using System;

namespace Peltafen.Compliance
{
    /// <summary>
    /// Tells what kind of value a boxed object holds (null is none of them).
    /// </summary>
    public static class ObjectTypeExtensions
    {
        public static bool IsBoolean(this object value) => value is bool;

        public static bool IsDateTime(this object value) => value is DateTime || value is DateTimeOffset;

        /// <summary>
        /// A number with a fractional part type: decimal, double or float.
        /// </summary>
        public static bool IsDecimal(this object value) => value is decimal || value is double || value is float;

        /// <summary>
        /// An integral number of any width, signed or not.
        /// </summary>
        public static bool IsInteger(this object value) =>
            value is sbyte || value is byte || value is short || value is ushort ||
            value is int || value is uint || value is long || value is ulong;

        public static bool IsNumber(this object value) => value.IsInteger() || value.IsDecimal();
    }
}
