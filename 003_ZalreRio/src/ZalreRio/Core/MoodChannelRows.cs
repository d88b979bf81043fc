using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    // Parses editable channel rows into MoodChannel values.
    public static class MoodChannelRows
    {
        // One editable channel row, string-typed like a grid row (GenreFree marks the channel exempt from genre quotas).
        public sealed class Row
        {
            public string Emoji, Name, Arousal, Valence;
            public bool GenreFree;
        }

        /// <summary>
        /// Parse editable channel rows into value records: blank names skipped, numbers clamped to
        /// 0-1 (invalid text -> 0).
        /// </summary>
        public static List<MoodChannel> Parse(IEnumerable<Row> rows)
        {
            var channels = new List<MoodChannel>();
            if (rows == null) return channels;
            foreach (Row row in rows)
            {
                if (row == null) continue;
                string name = (row.Name ?? "").Trim();
                // Rows whose name is null or only whitespace are dropped, and the kept name is
                // trimmed.
                if (name.Length == 0) continue;
                double arousal, valence;
                // TryParse follows the current culture and leaves 0 on failure, so bad text
                // becomes 0 before clamping.
                double.TryParse(row.Arousal, out arousal); // invalid -> 0
                double.TryParse(row.Valence, out valence);
                channels.Add(new MoodChannel(name, row.Emoji ?? "", Clamp01(arousal), Clamp01(valence)) { GenreQuotaExempt = row.GenreFree });
            }
            return channels;
        }

        /// <summary>
        /// Example: 1.4 becomes 1 and -0.2 becomes 0.
        /// </summary>
        private static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;
    }
}
