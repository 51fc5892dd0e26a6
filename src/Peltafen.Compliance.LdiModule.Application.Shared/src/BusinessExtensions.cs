/*
 * Converts label arrays to and from one space-separated string, and reduces identifications and
 * names to upper-case ASCII for search. Labels may hold spaces, so serializing stores each one as
 * '~' and deserializing turns it back. For identifications, punctuation, slashes and whitespace
 * are deleted, so "12.345.678-9" and "12345678 9" both give "123456789". For names they become
 * single spaces, and digits are dropped too.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Peltafen.Compliance.Extensions;

namespace Peltafen.Compliance.LdiModule
{
    public static partial class BusinessExtensions
    {
        /// <summary>
        /// Null or blank input gives an empty array, never null; "high~risk pep" gives ["high
        /// risk", "pep"].
        /// </summary>
        public static string[] DeserializeLabels(this string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Split(" ", StringSplitOptions.RemoveEmptyEntries).Select(l => l.Replace("~", " ")).ToArray();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Null or empty input gives null; blank labels are dropped and the rest trimmed, so [" a b
        /// ", ""] gives "a~b".
        /// </summary>
        public static string SerializeLabels(this string[] labels)
        {
            if (labels is null || labels.Length == 0)
            {
                return null;
            }

            var l2 = labels.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim().Replace(" ", "~"));
            return string.Join(" ", l2);
        }

        public static string NormalizeIdentificationForSearch(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = value.RemoveAccent().ToUpperInvariant();
            value = Regex.Replace(value, @"[-_.,]", "", RegexOptions.Compiled);
            value = Regex.Replace(value, @"[/\\]", "", RegexOptions.Compiled);

            // Ignorar caracteres inválidos
            value = Regex.Replace(value, @"[^a-zA-Z0-9\s-]", "", RegexOptions.Compiled);

            // Ignorar espacios
            value = Regex.Replace(value, @"\s+", "", RegexOptions.Compiled).Trim();

            return value;
        }

        public static string NormalizeNameForSearch(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            name = name.RemoveAccent().ToUpperInvariant();
            name = Regex.Replace(name, @"[-_.,]", " ", RegexOptions.Compiled);
            name = Regex.Replace(name, @"[/\\]", " ", RegexOptions.Compiled);

            // Ignorar caracteres inválidos
            name = Regex.Replace(name, @"[^a-zA-Z\s-]", " ", RegexOptions.Compiled);

            // Ignorar espacios
            name = Regex.Replace(name, @"\s+", " ", RegexOptions.Compiled).Trim();

            return name;
        }
    }
}
