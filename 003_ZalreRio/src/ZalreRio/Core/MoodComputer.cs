using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Mood arithmetic shared by the tagger and the model loader: the genre's typical dynamic
    /// range where a track has none measured, and the one-line mood label of a match set.
    /// </summary>
    public sealed class MoodComputer
    {
        // Typical dynamic range (DR) by genre; mastering keeps these broadly apart.
        private static readonly Dictionary<string, double> GenreDynamicRange = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Classical", 14 }, { "Jazz", 12 }, { "Blues", 11 }, { "Folk", 11 }, { "Country", 9 }, { "Soundtrack", 12 },
            { "Ambient", 11 }, { "Rock", 8 }, { "Pop", 7 }, { "Electronic", 7 }, { "Dance", 6 }, { "Hip-Hop", 7 },
            { "Rap", 7 }, { "R&B", 8 }, { "Metal", 6 }, { "Punk", 7 }, { "Hard Rock", 7 }, { "Reggae", 9 }
        };

        /// <summary>A dynamic range when none was measured: the genre's typical one (first known genre of a list), else 9.</summary>
        public static double FallbackDynamicRange(string genre)
        {
            if (!string.IsNullOrWhiteSpace(genre))
                foreach (var part in genre.Split(new[] { ';', '/', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (GenreDynamicRange.TryGetValue(part.Trim(), out double dr)) return dr;
            return 9;
        }

        /// <summary>The strongest match as "emoji name", with the other matches' emojis after it.</summary>
        public static string FormatMoodLabel(List<(MoodChannel channel, double confidence)> matches)
        {
            if (matches == null || matches.Count == 0) return "";
            var ordered = matches.Where(m => m.channel != null).OrderByDescending(m => m.confidence).ToList();
            if (ordered.Count == 0) return "";
            var top = ordered[0].channel;
            string label = string.IsNullOrWhiteSpace(top.Emoji) ? top.Name : top.Emoji + " " + top.Name;
            string rest = string.Concat(ordered.Skip(1).Select(m => m.channel.Emoji).Where(e => !string.IsNullOrWhiteSpace(e)));
            return rest.Length > 0 ? label + " " + rest : label;
        }
    }
}
