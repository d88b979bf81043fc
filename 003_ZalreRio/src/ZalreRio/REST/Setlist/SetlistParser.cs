/*
 * Extracts a setlist from a track comment by running SetlistDetector.LineRegex over it. Each match
 * becomes an entry with a start time, a title and a CUE timestamp, and any text after the last
 * match becomes the trailing notes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZalreRio.Core;

namespace ZalreRio.REST.Setlist
{
    public static class SetlistParser
    {
        public static Setlist Parse(string sourceFileUrl, string comment)
        {
            var entries = new List<SetlistEntry>();
            string trailing = string.Empty;

            if (string.IsNullOrEmpty(comment))
                return new Setlist(sourceFileUrl, entries, trailing, DateTime.UtcNow);

            int lastMatchEnd = 0;
            int indexCounter = 1;

            foreach (Match m in SetlistDetector.LineRegex.Matches(comment))
            {
                var hGroup = m.Groups["h"];
                var mGroup = m.Groups["m"];
                var sGroup = m.Groups["s"];

                int hours = hGroup.Success ? int.Parse(hGroup.Value) : 0;
                int minutes = int.Parse(mGroup.Value);
                int seconds = int.Parse(sGroup.Value);
                // For example, h=1, m=02, s=03 gives (3600 + 120 + 3) * 1000 = 3,723,000 ms.
                // Without an hour group, hours is 0.
                int startMs = ((hours * 3600) + (minutes * 60) + seconds) * 1000;

                string title = m.Groups["title"].Value.Trim();
                string rawHms = hGroup.Success
                    ? hGroup.Value + ":" + mGroup.Value + ":" + sGroup.Value
                    : mGroup.Value + ":" + sGroup.Value;
                string cueTime = MsToCueTime(startMs);

                // Entries are numbered 1, 2, 3 and so on in match order; they are not sorted by
                // time.
                entries.Add(new SetlistEntry(indexCounter++, startMs, title, rawHms, cueTime));
                lastMatchEnd = m.Index + m.Length;
            }

            // Fewer than three matches is treated as no setlist, and both the entries and the
            // trailing notes are discarded.
            if (entries.Count < 3)
                return new Setlist(sourceFileUrl, new List<SetlistEntry>(), string.Empty, DateTime.UtcNow);

            // Line breaks, spaces and tabs at the start of the notes are trimmed, while those at
            // the end are kept.
            if (lastMatchEnd < comment.Length)
                trailing = comment.Substring(lastMatchEnd).TrimStart('\r', '\n', ' ', '\t');

            return new Setlist(sourceFileUrl, entries, trailing, DateTime.UtcNow);
        }

        /// <summary>
        /// Same conversion as CueWriter.MsToCueIndex. For example, 3,723,000 ms gives 62 minutes,
        /// written "62:03:00".
        /// </summary>
        internal static string MsToCueTime(int totalMs)
        {
            if (totalMs < 0) totalMs = 0;
            int totalSeconds = totalMs / 1000;
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            int remainderMs = totalMs % 1000;
            // CUE frames are 1/75 second; range 0..74.
            int frames = (int)((long)remainderMs * 75 / 1000);
            return string.Format("{0:D2}:{1:D2}:{2:D2}", minutes, seconds, frames);
        }
    }
}
