using System.Text.RegularExpressions;

namespace ZalreRio.Core
{
    /// <summary>
    /// Recognises a live recording whose comment tag is a timestamped setlist, one song a line:
    /// <c>00:00 Intro</c>, <c>1:02:03 - Encore</c>.
    /// </summary>
    public static class SetlistDetector
    {
        /// <summary>One setlist line: optional hours <c>h</c>, minutes <c>m</c>, seconds <c>s</c>, then the <c>title</c>.</summary>
        public static readonly Regex LineRegex = new Regex(
            @"^[ \t]*[\[(]?(?:(?<h>\d{1,2}):)?(?<m>\d{1,2}):(?<s>[0-5]\d)[\])]?[ \t]*(?:[-–—.:|)][ \t]*)?(?<title>[^\r\n]*?)[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>Fewest timestamped lines a setlist has.</summary>
        private const int MinEntries = 3;

        /// <summary>
        /// True when <paramref name="comment"/> holds at least <see cref="MinEntries"/> titled lines whose
        /// times rise; with <paramref name="durationMs"/> above 0 the last must also start before the end.
        /// </summary>
        public static bool IsSetlist(string comment, int durationMs)
        {
            if (string.IsNullOrEmpty(comment)) return false;
            int count = 0, last = -1;
            foreach (Match m in LineRegex.Matches(comment))
            {
                if (m.Groups["title"].Value.Trim().Length == 0) continue;
                int h = m.Groups["h"].Success ? int.Parse(m.Groups["h"].Value) : 0;
                int ms = ((h * 60 + int.Parse(m.Groups["m"].Value)) * 60 + int.Parse(m.Groups["s"].Value)) * 1000;
                if (ms <= last) return false;
                last = ms;
                count++;
            }
            return count >= MinEntries && (durationMs <= 0 || last < durationMs);
        }
    }
}
