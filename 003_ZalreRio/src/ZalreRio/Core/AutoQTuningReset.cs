using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The Workbench Tuning tab's Reset: every knob the tab shows (Behavior Tuning, Harmonic &amp; Dynamics,
    /// Scoring Weights, Reaction &amp; Influence Scores, Normalization Ranges) back to the shipped default of a
    /// new AutoQSettings. Mood channels, filters, Send To settings and the Estimation Mixer weights stay.
    /// </summary>
    public static class AutoQTuningReset
    {
        private static readonly string[] Knobs =
        {
            "MoodMatchWeight", "RecencyDecayLambda", "RecencyPenaltyDecay", "MinReplayMinutes", "MinSessionEntropy",
            "DiversityWindowSize", "GenreQuota", "QueueThreshold", "BatchSize", "ArtistQuota", "FunnelReach01", "GlideTightness",
            "SlideEvery", "SlideReach", "MaxTrackLengthSeconds", "ExcludeSpeechTracks", "ServeRatedTracks", "DisableEdgeTransitions",
            "EdgeKeyMode", "ContinuityKeyWeight", "ContinuityPreferKeyCompatible", "ContinuityHarmonicTextureWeight",
            "ContinuityHarmonicTextureAuto", "ContinuityDynamicsWeight", "ContinuityDynamicsAuto", "ContinuityLevelStepWeight",
            "ScoringWeights", "ReactionScores", "InfluenceScores"
        };

        private static readonly string[] EstimationKnobs =
        {
            "MoodMatchMinSimilarity", "MoodComboMinScore", "MoodComboMaxResults", "ConfidenceEssentiaBase", "ConfidenceFallbackGenre",
            "ConfidenceFallbackNone", "ConfidenceMinForTag", "UsePercentileNormalization", "BpmMin", "BpmMax", "CentroidMin",
            "CentroidMax", "LoudnessMin", "LoudnessMax", "OnsetRateMax", "ZcrMax", "RmsMax", "ChordsRateMax", "MfccMin", "MfccMax",
            "ModeScoreMajor", "ModeScoreMinor"
        };

        public static void ApplyDefaults(AutoQSettings settings)
        {
            if (settings == null) return;
            var defaults = new AutoQSettings();
            Copy(typeof(AutoQSettings), Knobs, defaults, settings);
            if (settings.Estimation == null) settings.Estimation = new EstimationSettings();
            Copy(typeof(EstimationSettings), EstimationKnobs, defaults.Estimation, settings.Estimation);
        }

        private static void Copy(Type type, string[] names, object from, object to)
        {
            foreach (var name in names)
            {
                var p = type.GetProperty(name);
                p.SetValue(to, p.GetValue(from));
            }
        }
    }
}
