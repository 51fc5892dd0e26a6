// Part of the stand-in program (see Program.cs): how the stand-ins compare what a request asks
// with the text of a record: case and accents ignored, words split at anything that is not a
// letter, digit or '_', optional edit distance and sound-alike (Soundex) comparison.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ExternalServices
{
    public static class TextMatching
    {
        public static string Normalize(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var decomposed = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }

            return sb.ToString();
        }

        public static string[] Words(string value)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            foreach (var c in Normalize(value))
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    sb.Append(c);
                }
                else if (sb.Length > 0)
                {
                    words.Add(sb.ToString());
                    sb.Clear();
                }
            }

            if (sb.Length > 0)
            {
                words.Add(sb.ToString());
            }

            return words.ToArray();
        }

        public static bool SameText(string a, string b)
        {
            return string.Equals(string.Join(" ", Words(a)), string.Join(" ", Words(b)), StringComparison.Ordinal);
        }

        /// <summary>True when the words of <paramref name="phrase"/> stand in a row in <paramref name="text"/>.</summary>
        public static bool ContainsPhrase(string text, string phrase)
        {
            var words = Words(text);
            var wanted = Words(phrase);
            if (wanted.Length == 0)
            {
                return false;
            }

            for (var i = 0; i + wanted.Length <= words.Length; i++)
            {
                if (!wanted.Where((w, j) => words[i + j] != w).Any())
                {
                    return true;
                }
            }

            return false;
        }

        public static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (var j = 0; j <= b.Length; j++) d[0, j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[a.Length, b.Length];
        }

        public static string Soundex(string word)
        {
            const string codes = "01230120022455012623010202"; // a..z
            var letters = Normalize(word).Where(c => c >= 'a' && c <= 'z').ToArray();
            if (letters.Length == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder().Append(char.ToUpperInvariant(letters[0]));
            var last = codes[letters[0] - 'a'];
            foreach (var c in letters.Skip(1))
            {
                var code = codes[c - 'a'];
                if (code != '0' && code != last)
                {
                    sb.Append(code);
                }

                if (c != 'h' && c != 'w')
                {
                    last = code;
                }
            }

            return sb.ToString().PadRight(4, '0').Substring(0, 4);
        }
    }
}
