/*
 * Supplies fixed per-genre valence and arousal pairs used as fallback anchors. CreateDefaults
 * builds a fresh case-insensitive dictionary from a hard-coded table of GenreMoodDefault entries,
 * each holding one valence and one arousal value.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Per-genre (arousal, valence) anchor for fallback mode.
    /// Values are built as a dictionary keyed by genre name (case-insensitive).
    /// </summary>
    public class GenreMoodDefault
    {
        /// <summary>
        /// Every shown default lies between 0.15 and 0.90 on both axes; the type itself neither
        /// clamps nor checks values.
        /// </summary>
        public double Valence { get; set; }
        public double Arousal { get; set; }

        public GenreMoodDefault() { }

        /// <summary>
        /// Argument order is valence first, then arousal, the reverse of MoodChannel's constructor;
        /// swapping them moves the anchor without any error, e.g. Ambient's (0.50, 0.15) read the
        /// other way would sit at arousal 0.50 instead of 0.15.
        /// </summary>
        public GenreMoodDefault(double valence, double arousal)
        {
            Valence = valence;
            Arousal = arousal;
        }

        /// <summary>Builds the default dictionary of per-genre fallback anchors.</summary>
        public static Dictionary<string, GenreMoodDefault> CreateDefaults()
        {
            // Each call returns a new dictionary, so callers may edit it without affecting later
            // calls. The OrdinalIgnoreCase comparer lets "rock" or "ROCK" find Rock, but matching
            // is whole-key only, so "Hard Rock" is a separate entry and "Rock music" finds
            // nothing. The initializer calls Add, so two keys differing only in case would throw
            // ArgumentException when this runs.
            return new Dictionary<string, GenreMoodDefault>(StringComparer.OrdinalIgnoreCase)
            {
                { "Punk",        new GenreMoodDefault(0.55, 0.85) },
                { "Metal",       new GenreMoodDefault(0.35, 0.90) },
                { "Hard Rock",    new GenreMoodDefault(0.50, 0.80) },
                { "Hardcore",     new GenreMoodDefault(0.30, 0.90) },
                { "Rock",         new GenreMoodDefault(0.60, 0.70) },
                { "Pop",          new GenreMoodDefault(0.75, 0.65) },
                { "Funk",         new GenreMoodDefault(0.70, 0.75) },
                { "Ska",          new GenreMoodDefault(0.70, 0.75) },
                { "Disco",        new GenreMoodDefault(0.75, 0.80) },
                { "Electronic",   new GenreMoodDefault(0.60, 0.75) },
                { "Dance",        new GenreMoodDefault(0.70, 0.80) },
                { "House",        new GenreMoodDefault(0.65, 0.80) },
                { "Techno",       new GenreMoodDefault(0.50, 0.85) },
                { "EDM",          new GenreMoodDefault(0.65, 0.80) },
                { "Alternative",  new GenreMoodDefault(0.55, 0.60) },
                { "Indie",        new GenreMoodDefault(0.55, 0.55) },
                { "R&B",          new GenreMoodDefault(0.60, 0.50) },
                { "Soul",         new GenreMoodDefault(0.60, 0.45) },
                { "Hip-Hop",      new GenreMoodDefault(0.55, 0.65) },
                { "Rap",          new GenreMoodDefault(0.50, 0.70) },
                { "Reggae",       new GenreMoodDefault(0.65, 0.45) },
                { "Country",      new GenreMoodDefault(0.65, 0.50) },
                { "Folk",         new GenreMoodDefault(0.60, 0.35) },
                { "Jazz",         new GenreMoodDefault(0.55, 0.35) },
                { "Blues",        new GenreMoodDefault(0.40, 0.40) },
                { "Classical",    new GenreMoodDefault(0.55, 0.30) },
                { "Ambient",      new GenreMoodDefault(0.50, 0.15) },
                { "New Age",      new GenreMoodDefault(0.60, 0.20) },
                { "Lounge",       new GenreMoodDefault(0.60, 0.30) },
                { "Emo",          new GenreMoodDefault(0.30, 0.55) },
                { "Goth",         new GenreMoodDefault(0.25, 0.50) },
                { "Doom",         new GenreMoodDefault(0.25, 0.45) },
                { "Darkwave",     new GenreMoodDefault(0.30, 0.55) },
                { "Live",         new GenreMoodDefault(0.60, 0.65) },
            };
        }
    }
}
