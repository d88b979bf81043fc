using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// Shared reaction scoring configuration.
    /// Each value is the weight used when computing reaction influence.
    /// </summary>
    public class ReactionScores
    {
        /// <summary>
        /// &quot;Fire&quot; reaction weight (high enthusiasm).
        /// Default: 3
        /// </summary>
        public int Fire { get; set; } = 3;

        /// <summary>
        /// &quot;Heart&quot; reaction weight (strong affection).
        /// Default: 2
        /// </summary>
        public int Heart { get; set; } = 2;

        /// <summary>
        /// &quot;Like&quot; reaction weight (positive feedback).
        /// Default: 1
        /// </summary>
        public int Like { get; set; } = 1;

        /// <summary>
        /// &quot;Dislike&quot; reaction weight (negative feedback). Usually negative.
        /// Default: -1
        /// </summary>
        public int Dislike { get; set; } = -1;

        /// <summary>
        /// &quot;Ban&quot; reaction weight (strong negative feedback). Usually most negative.
        /// Default: -100
        /// </summary>
        public int Ban { get; set; } = -100;

        /// <summary>
        /// Clamps all reaction scores to reasonable ranges.
        /// Fire, Heart, Like, Dislike: -1000 to 1000
        /// Ban: -1000 to -1
        /// </summary>
        public void Validate()
        {
            // Only the range is enforced. These may be negative or zero, and no ordering such as
            // Fire above Heart is kept.
            Fire     = Math.Max(-1000, Math.Min(1000, Fire));
            Heart    = Math.Max(-1000, Math.Min(1000, Heart));
            Like     = Math.Max(-1000, Math.Min(1000, Like));
            Dislike  = Math.Max(-1000, Math.Min(1000, Dislike));
            // Capping at 0 and then replacing 0 with -1 keeps Ban in -1000..-1, so a ban always
            // counts against a track. For example, 5 becomes 0 and then -1.
            Ban      = Math.Max(-1000, Math.Min(0, Ban)); // Ban must be negative
            if (Ban == 0) Ban = -1;
        }
    }

    /// <summary>
    /// AutoQ scoring weights for song selection algorithm.
    /// </summary>
    [SettingsSection]
    public class ScoringWeights
    {
        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Weight for session taste matching",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double FeatureSimilarity { get; set; } = 0.5;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Weight for direct track reactions",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double TrackSentiment { get; set; } = 0.25;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Weight for artist-level sentiment",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double ArtistSentiment { get; set; } = 0.15;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Penalty for recent plays",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double RecencyPenalty { get; set; } = 0.3;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Penalty for genre repetition",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double DiversityPenalty { get; set; } = 0.6;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Bonus for rarely played tracks",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double ExplorationBonus { get; set; } = 0.1;

        [ConfigSetting(Category = "AutoQ", Tier = SettingTier.Advanced, Description = "Scale factor for influence scores",
                       Min = 0.0, Max = 1.0, Step = 0.05)]
        public double InfluenceWeight { get; set; } = 0.3;

        /// <summary>
        /// Clamps each weight to 0..2.0, a wider bound than the attribute's Max of 1.0, so 1.5 is
        /// kept. The weights are not normalised to any sum.
        /// </summary>
        public void Validate()
        {
            // NaN is not clamped. Math.Min and Math.Max return NaN when an argument is NaN, so it
            // passes through unchanged.
            FeatureSimilarity = Math.Max(0.0, Math.Min(2.0, FeatureSimilarity));
            TrackSentiment = Math.Max(0.0, Math.Min(2.0, TrackSentiment));
            ArtistSentiment = Math.Max(0.0, Math.Min(2.0, ArtistSentiment));
            RecencyPenalty = Math.Max(0.0, Math.Min(2.0, RecencyPenalty));
            DiversityPenalty = Math.Max(0.0, Math.Min(2.0, DiversityPenalty));
            ExplorationBonus = Math.Max(0.0, Math.Min(2.0, ExplorationBonus));
            InfluenceWeight = Math.Max(0.0, Math.Min(2.0, InfluenceWeight));
        }
    }

    /// <summary>
    /// Influence scores applied to tracks based on playback and skip behavior.
    /// </summary>
    public class InfluenceScores
    {
        /// <summary>
        /// Positive influence for an artist.
        /// Default: 4
        /// </summary>
        public int PositiveArtist { get; set; } = 4;

        /// <summary>
        /// Positive influence for a genre.
        /// Default: 3
        /// </summary>
        public int PositiveGenre { get; set; } = 3;

        /// <summary>
        /// Negative influence for an artist.
        /// Default: -10
        /// </summary>
        public int NegativeArtist { get; set; } = -10;

        /// <summary>
        /// Negative influence for a genre.
        /// Default: -8
        /// </summary>
        public int NegativeGenre { get; set; } = -8;

        /// <summary>
        /// Validates all influence scores are within reasonable ranges.
        /// Positive: 0-100
        /// Negative: -100 to 0
        /// </summary>
        public void Validate()
        {
            // A value with the wrong sign is zeroed, not flipped. PositiveArtist -5 becomes 0, and
            // NegativeArtist 7 becomes 0.
            PositiveArtist = Math.Max(0, Math.Min(100, PositiveArtist));
            PositiveGenre = Math.Max(0, Math.Min(100, PositiveGenre));
            NegativeArtist = Math.Max(-100, Math.Min(0, NegativeArtist));
            NegativeGenre = Math.Max(-100, Math.Min(0, NegativeGenre));
        }
    }
}
