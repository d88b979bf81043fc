using System;
using System.Globalization;

namespace ZalreRio.Core
{
    /// <summary>
    /// The score behind the "at most one track fresher than N days" lens,
    /// kept apart so the comparison can be pinned by a test.
    /// </summary>
    public static class FreshnessScore
    {
        /// <summary>
        /// Worse than any track that has a date: a large number places a
        /// never-played track last.
        /// </summary>
        public const double NeverPlayed = 1000000;

        /// <summary>
        /// Days between <paramref name="lastPlayed"/> and <paramref name="nowUtc"/>,
        /// never below zero.
        ///
        /// <para>An empty value, or one that cannot be read as a date, is scored
        /// <see cref="NeverPlayed"/> rather than zero, so junk is never taken for
        /// the freshest track.</para>
        ///
        /// <para>Both values are expected in UTC, already normalised by the caller.</para>
        /// </summary>
        public static double DaysSincePlayed(string lastPlayed, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(lastPlayed)) return NeverPlayed;
            // Invariant culture is tried first so ISO-style strings read the same on every
            // machine. Current culture is only a fallback for locally formatted dates.
            if (!DateTime.TryParse(lastPlayed, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var when)
             && !DateTime.TryParse(lastPlayed, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out when))
                return NeverPlayed;
            var days = (nowUtc - when).TotalDays;
            // A date after nowUtc clamps to 0, the freshest score. A play 36 hours before nowUtc
            // gives 1.5.
            return days < 0 ? 0 : days;
        }
    }
}
