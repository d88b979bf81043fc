using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MBXU.Search
{
    /// <summary>
    /// Diacritic- and case-insensitive text folding for the search post-filter, and the
    /// accented spellings tried when a plain query finds nothing in the library.
    /// </summary>
    public static class Normalizer
    {
        // Letters that carry no combining mark in Unicode decomposition.
        private static readonly Dictionary<char, string> Folds = new Dictionary<char, string>
        {
            ['ß'] = "ss", ['æ'] = "ae", ['œ'] = "oe", ['ø'] = "o", ['đ'] = "d", ['ð'] = "d",
            ['ł'] = "l", ['þ'] = "th", ['ı'] = "i"
        };

        // Accented forms tried for each plain letter.
        private static readonly Dictionary<char, string> Variants = new Dictionary<char, string>
        {
            ['a'] = "áàâäãåā", ['c'] = "çćč", ['e'] = "éèêëē", ['i'] = "íìîïī", ['n'] = "ñń",
            ['o'] = "óòôöõøō", ['s'] = "šś", ['u'] = "úùûüū", ['y'] = "ýÿ", ['z'] = "žźż"
        };

        private const int MaxVariants = 64;

        /// <summary>Lower-cases, strips combining marks and collapses whitespace.</summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var decomposed = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            bool space = false;
            foreach (var ch in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(ch)) { space = sb.Length > 0; continue; }
                if (space) { sb.Append(' '); space = false; }
                var lower = char.ToLowerInvariant(ch);
                if (Folds.TryGetValue(lower, out var fold)) sb.Append(fold);
                else sb.Append(lower);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Spellings of <paramref name="word"/> with one letter accented (e.g. "beyonce" →
        /// "beyoncé"); a word that already carries marks yields its plain form first.
        /// </summary>
        public static IReadOnlyList<string> ExpandToDiacriticVariants(string word)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(word)) return result;
            var plain = Normalize(word);
            if (!string.Equals(plain, word.ToLowerInvariant(), System.StringComparison.Ordinal)) result.Add(plain);
            for (int i = 0; i < plain.Length && result.Count < MaxVariants; i++)
            {
                if (!Variants.TryGetValue(plain[i], out var forms)) continue;
                foreach (var f in forms)
                {
                    if (result.Count >= MaxVariants) break;
                    result.Add(plain.Substring(0, i) + f + plain.Substring(i + 1));
                }
            }
            return result;
        }
    }
}
