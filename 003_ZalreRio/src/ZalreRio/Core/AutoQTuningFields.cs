using System;
using System.Reflection;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// The AutoQ settings a saved tuning holds (TuningStore): the picking, flow and continuity
    /// knobs plus the estimation, scoring, reaction and influence sections - not the switches,
    /// the model, the mood-tag writing or the mood channels.
    /// </summary>
    public static class AutoQTuningFields
    {
        private static readonly string[] Names =
        {
            "PickMode", "QueueThreshold", "BatchSize", "VibeListSize", "GenreQuota", "ArtistQuota", "MaxTrackLengthSeconds",
            "SlideEvery", "MinReplayMinutes", "DiversityWindowSize", "FunnelReach01", "GlideTightness",
            "ContinuityKeyWeight", "ContinuityHarmonicTextureWeight", "ContinuityDynamicsWeight", "ContinuityLevelStepWeight",
            "SlideReach", "MoodMatchWeight", "RecencyDecayLambda", "RecencyPenaltyDecay", "MinSessionEntropy",
            "ExcludeSpeechTracks", "ServeRatedTracks", "DisableEdgeTransitions", "ContinuityPreferKeyCompatible",
            "ContinuityHarmonicTextureAuto", "ContinuityDynamicsAuto", "EdgeKeyMode",
            "Estimation", "ScoringWeights", "ReactionScores", "InfluenceScores"
        };

        /// <summary>A new settings object holding a copy of the tuning fields of values (defaults when null).</summary>
        public static AutoQSettings Capture(AutoQSettings values)
        {
            var captured = new AutoQSettings();
            if (values != null) Copy(values, captured);
            return captured;
        }

        /// <summary>Copies the tuning fields from one settings object onto another; sections are copied, not shared.</summary>
        public static void Copy(AutoQSettings from, AutoQSettings to)
        {
            if (from == null || to == null) return;
            foreach (var name in Names)
            {
                PropertyInfo p = typeof(AutoQSettings).GetProperty(name);
                if (p == null) continue;
                object v = p.GetValue(from);
                if (v != null && p.PropertyType.IsClass && p.PropertyType != typeof(string))
                    v = JsonSerializer.Deserialize(JsonSerializer.Serialize(v, p.PropertyType), p.PropertyType);
                p.SetValue(to, v);
            }
        }
    }
}
