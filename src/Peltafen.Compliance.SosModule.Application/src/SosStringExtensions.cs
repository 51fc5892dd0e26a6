using System.Text.RegularExpressions;

namespace Peltafen.Compliance.SosModule
{
    public static class SosStringExtensions
    {
        private static readonly Regex WhiteSpaceRun = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Folds the line breaks and indentation of a multi-line SQL text into single spaces, so the
        /// accumulator subqueries are embedded in the statement on one line.
        /// </summary>
        public static string RemoveSpaces(this string value)
        {
            return value == null ? null : WhiteSpaceRun.Replace(value, " ").Trim();
        }
    }
}
