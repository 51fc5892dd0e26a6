using Abp.Extensions;

namespace Peltafen.Compliance
{
    public static class StringCaseExtensions
    {
        /// <summary>
        /// The name with its first character in lower case ("ColumnName" gives "columnName"): the
        /// property names of the capture API's JSON.
        /// </summary>
        public static string ToLowerCamelCase(this string value)
        {
            return value.ToCamelCase();
        }
    }
}
