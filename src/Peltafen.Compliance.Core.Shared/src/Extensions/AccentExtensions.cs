/*
 * Strips diacritics by decomposing to FormD, dropping the combining marks and recomposing to
 * FormC.
 */
using System.Globalization;
using System.Text;

namespace Peltafen.Compliance.Extensions
{
    public static class AccentExtensions
    {
        /// <summary>
        /// The text without its diacritics ("Peña" gives "Pena").
        /// </summary>
        public static string RemoveAccent(this string value)
        {
            if (value == null)
            {
                // Null in gives null out, and an empty string returns empty.
                return null;
            }

            var builder = new StringBuilder(value.Length);
            // FormD splits "ñ" into "n" plus a combining tilde, a NonSpacingMark, so only the base
            // letter is kept.
            foreach (var c in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
