using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalreRio.Core.SearchDsl
{
    public static class DslDates
    {

        /// <summary>
        /// The supplier is called again on every CurrentAliases call, so changes to the aliases it
        /// returns show up at once.
        /// </summary>
        public static System.Func<IDictionary<string, string>> Aliases;

        /// Global date aliases: trimmed phrase → expansion; falls back to the
        /// built-in defaults when none are supplied or the supplier fails.
        public static IDictionary<string, string> CurrentAliases()
        {
            try
            {
                IDictionary<string, string> live = Aliases == null ? null : Aliases();
                return live ?? BuiltIn;
            }
            catch { return BuiltIn; }
        }

        /// <summary>
        /// Read once, when the type is first initialised, from a default settings object.
        /// </summary>
        static readonly IDictionary<string, string> BuiltIn
            = new MBXU.Search.SearchDslSettings().DateAliases;

        /// True for keys whose vocabulary type is Date.
        public static bool IsDateKey(string key)
        {
            QualifierEntry e;
            return QualifierVocabulary.TryGet(key, out e) && e.Type == QualifierType.Date;
        }

        /// Convert a possibly-relative date literal into
        /// an absolute "yyyy-MM-dd" string to hand to MusicBee, or the input
        /// unchanged if it's already absolute / not a date key. Supports:
        ///   • "now-30d"          → 30 days before today
        ///   • a configured alias → its expansion (which may itself be "now-Nd")
        /// Alias matching is case-insensitive; anything else is returned unchanged.
        public static string Resolve(string key, string text, DateTime now)
        {
            return Resolve(key, text, now, CurrentAliases());
        }

        /// <summary>
        /// Takes one to five digits only; a sign, a space or any unit other than d fails the match.
        /// </summary>
        static readonly Regex RelativeDays = new Regex(@"^now-(\d{1,5})d$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// Aliases injectable for tests (null → no aliases).
        public static string Resolve(string key, string text, DateTime now,
            IDictionary<string, string> aliases)
        {
            // Non-date keys and empty text pass through untouched, including any surrounding
            // whitespace.
            if (string.IsNullOrEmpty(text) || !IsDateKey(key)) return text;
            string t = text.Trim();
            bool wasAlias = false;

            // The first key that matches after trimming wins, in the dictionary's enumeration
            // order.
            if (aliases != null)
                foreach (var kv in aliases)
                {
                    if (kv.Key == null) continue;
                    if (!string.Equals(kv.Key.Trim(), t, StringComparison.OrdinalIgnoreCase)) continue;
                    t = (kv.Value ?? string.Empty).Trim();
                    wasAlias = true;
                    break;
                }

            // Applied after alias expansion, so an alias may expand to now-Nd. Example: now-7d
            // drops the time of day and gives the date seven days before today.
            var m = RelativeDays.Match(t);
            if (m.Success
                && int.TryParse(m.Groups[1].Value, NumberStyles.None,
                                CultureInfo.InvariantCulture, out int back))
                return now.Date.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // A matched alias returns its trimmed expansion; otherwise the original text is
            // returned untrimmed.
            return wasAlias ? t : text;
        }

        /// True when a date qualifier token resolves to something readable.
        /// Always true for non-date keys and for "played:never".
        public static bool IsReadable(string key, string text, DateTime now)
        {
            if (!IsDateKey(key)) return true;
            // The key comparison is case-sensitive, so the never exemption applies only to the
            // exact key "played".
            if (key == "played" && string.Equals(
                    (text ?? string.Empty).Trim(), "never", StringComparison.OrdinalIgnoreCase))
                return true;
            string r = Resolve(key, text, now);
            DateTime _;
            return !string.IsNullOrWhiteSpace(r)
                && DateTime.TryParse(r, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out _);
        }

        /// Short dynamic hint for the search box: fixed format + the
        /// configured aliases (empty list → nothing configured).
        public static string Hint()
        {
            // Blank alias keys are left out of the hint.
            var aliases = CurrentAliases()?.Keys
                .Where(k => !string.IsNullOrWhiteSpace(k)).ToList() ?? new List<string>();
            return "use a date such as 2026-09-11, or now-30d"
                + (aliases.Count > 0 ? ", or " + string.Join(", ", aliases) : string.Empty);
        }
    }
}
