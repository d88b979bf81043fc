using System;
using System.Globalization;

namespace ZalreRio.Core.Slices
{
    /// <summary>
    /// Parse an album "Date added" string into a DateTime: current culture
    /// first, then invariant culture, then a fixed list of exact formats.
    /// </summary>
    public static class DateAddedParser
    {
        /// <summary>Sortable token: yyyy-MM-ddTHH:mm:ss, no offset. Ordinal string
        /// compare = chronological (fixed width).</summary>
        public const string SortableFormat = "yyyy-MM-ddTHH:mm:ss";

        private static readonly string[] Formats = new[] {
            "M/d/yyyy h:mm tt", "M/d/yyyy h:mm:ss tt", "MM/dd/yyyy HH:mm:ss",
            "d/M/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
            "MM/dd/yyyy h:mm tt", "dd/MM/yyyy h:mm tt"
        };

        public static bool TryParse(string raw, out DateTime value)
        {
            value = default(DateTime);
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Current culture goes first, so an ambiguous string such as "03/04/2020" is read in
            // the user's locale order. Invariant culture is tried only if that parse fails.
            if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)) return true;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return true;
            // This is reached only when both general parses fail. Each exact format must match the
            // whole string, and the first one that matches wins.
            if (DateTime.TryParseExact(raw, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return true;
            return false;
        }

        /// <summary>The sortable token (yyyy-MM-ddTHH:mm:ss, no offset) — empty when
        /// unparseable.</summary>
        public static string ToSortable(string raw)
        {
            DateTime d;
            // Fixed width and invariant digits keep ordinal string order the same as date order.
            // For example, "2009-12-31T23:59:59" sorts before "2010-01-01T00:00:00".
            return TryParse(raw, out d) ? d.ToString(SortableFormat, CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Numeric sort key — the parsed ticks (long.MinValue when
        /// unparseable).</summary>
        public static long Ticks(string raw)
        {
            DateTime d;
            // For an unparseable date, long.MinValue is below every real tick count, so a
            // descending sort puts it last.
            return TryParse(raw, out d) ? d.Ticks : long.MinValue;
        }
    }
}
