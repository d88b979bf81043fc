/*
 * Defines named mood anchors, each a point in arousal/valence space with a label and an emoji,
 * plus a shared built-in set of twelve of them.
 */
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// A mood-tag anchor point in (arousal, valence) space.
    /// </summary>
    public class MoodChannel
    {
        public string Name { get; set; }
        public string Emoji { get; set; }
        public double Arousal { get; set; }
        public double Valence { get; set; }
        public bool GenreQuotaExempt { get; set; }

        public MoodChannel() { }

        /// <summary>
        /// Takes arousal before valence, the reverse of GenreMoodDefault. GenreQuotaExempt is not
        /// set here, so it stays false, as it does for every default channel.
        /// </summary>
        public MoodChannel(string name, string emoji, double arousal, double valence)
        {
            Name = name;
            Emoji = emoji;
            Arousal = arousal;
            Valence = valence;
        }

        private static readonly List<MoodChannel> _defaultChannels = new List<MoodChannel>
        {
            new MoodChannel("Relentless", "💀", 0.80, 0.35),
            new MoodChannel("Intense", "⚡", 0.72, 0.20),
            new MoodChannel("Energetic", "🔥", 0.80, 0.61),
            new MoodChannel("Drive", "🕺", 0.67, 0.66),
            new MoodChannel("Edge", "🤘", 0.60, 0.19),
            new MoodChannel("Upbeat", "🎉", 0.55, 0.79),
            new MoodChannel("Morning", "🌞", 0.45, 0.78),
            new MoodChannel("Emotional", "😱", 0.40, 0.25),
            new MoodChannel("Chill", "😊", 0.37, 0.70),
            new MoodChannel("Mellow", "☁️", 0.25, 0.46),
            new MoodChannel("Night", "🌙", 0.15, 0.28),
            new MoodChannel("Relax", "🧘", 0.10, 0.58),
        };

        /// <summary>
        /// Returns the same static list on every call, so adding, removing or editing a channel
        /// through it changes the defaults for all later readers.
        /// </summary>
        public static List<MoodChannel> DefaultChannels => _defaultChannels;
    }
}
