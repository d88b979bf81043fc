/*
 * Holds the tunable parameters of the arousal/valence mood estimator: normalization mode, mood-tag
 * thresholds, per-feature weights for each axis, fixed normalization ranges, mode fallback scores,
 * per-genre weight profiles, intercepts and confidence levels. Every property has a public setter
 * and a default, so a freshly constructed instance can be used as is. Validate repairs
 * out-of-range values in place instead of throwing, then passes down into each non-null
 * GenreWeightProfile in GenreProfiles. Values assigned after Validate has run are not checked.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Estimation settings for the dual-axis arousal/valence mood model.
    /// </summary>
    public class EstimationSettings
    {
        // ── Normalization ─────────────────────────────────────────────────────
        /// <summary>
        /// true = percentile-rank normalization across library.
        /// false = fixed-range normalization using the Min/Max constants below.
        /// </summary>
        public bool UsePercentileNormalization { get; set; } = true;

        // ── Mood tag policy ───────────────────────────────────────────────────
        /// <summary>
        /// Minimum similarity (0–1) for a mood tag to be applied.
        /// Default 0.5.
        /// </summary>
        public double MoodMatchMinSimilarity { get; set; } = 0.5;

        /// <summary>Max number of combo tag results (1–5, default 2).</summary>
        public int MoodComboMaxResults { get; set; } = 2;

        /// <summary>Combo score threshold (0–1, default 0.92).</summary>
        public double MoodComboMinScore { get; set; } = 0.92;

        // ── Existing ──────────────────────────────────────────────────────────
        public int BpmMin { get; set; } = 80;
        /// <summary>
        /// BpmMin/BpmMax and YearMin/YearMax form ordered pairs: Validate clamps each end alone, to
        /// 20–300 or 1900–2100, then resets both ends of a pair to its defaults if min is not
        /// strictly below max.
        /// </summary>
        public int BpmMax { get; set; } = 170;
        /// <summary>
        /// Validate clamps RatingScale to 1–10.
        /// </summary>
        public double RatingScale { get; set; } = 5.0;
        public int YearMin { get; set; } = 1950;
        public int YearMax { get; set; } = 2030;
        /// <summary>
        /// Clamped to 0.1–20, so the divisor can never be zero or negative.
        /// </summary>
        public double PlayCountLogDivisor { get; set; } = 4.0;

        // ── Valence weights (symmetric −5 to +5) ─────────────────────────────
        public double ValenceWeightMode { get; set; } = 0.3;
        public double ValenceWeightCentroid { get; set; } = 0.1;
        /// <summary>
        /// Weights with no initializer start at 0, so the matching feature adds nothing to valence
        /// until a non-zero value is set.
        /// </summary>
        public double ValenceWeightDance { get; set; }
        public double ValenceWeightFlatness { get; set; }
        public double ValenceWeightDissonance { get; set; } = 0.1;
        public double ValenceWeightPitchSalience { get; set; }
        public double ValenceWeightChords { get; set; } = 0.1;
        public double ValenceWeightChordsStrength { get; set; } = 0.2;
        public double ValenceWeightSpectralSkewness { get; set; } = 0.2;
        public double ValenceWeightHpcpEntropy { get; set; }
        public double ValenceWeightHpcpCrest { get; set; }
        public double ValenceWeightHfc { get; set; }
        public double ValenceWeightSpectralEntropy { get; set; }
        public double ValenceWeightMfcc { get; set; }

        // ── Arousal weights (symmetric −5 to +5) ─────────────────────────────
        public double ArousalWeightBpm { get; set; } = 0.15;
        public double ArousalWeightLoudness { get; set; } = 0.15;
        public double ArousalWeightFlux { get; set; } = 0.2;
        public double ArousalWeightCentroid { get; set; } = 0.15;
        public double ArousalWeightDance { get; set; } = 0.05;
        public double ArousalWeightOnsetRate { get; set; } = 0.1;
        public double ArousalWeightZcr { get; set; } = 0.1;
        public double ArousalWeightRms { get; set; } = 0.1;
        /// <summary>
        /// Unset arousal weights likewise default to 0 and contribute nothing.
        /// </summary>
        public double ArousalWeightDynamicRange { get; set; }
        public double ArousalWeightComplexity { get; set; }
        public double ArousalWeightHfc { get; set; }
        public double ArousalWeightBeatsLoudness { get; set; }

        // ── Fixed normalization range endpoints (used when UsePercentileNormalization == false) ──
        public double CentroidMin { get; set; } = 500.0;
        /// <summary>
        /// Each Min/Max pair here is clamped end by end (centroid 0–20000, loudness −100–0, MFCC
        /// −500–500) and restored to its default pair when the order breaks, e.g. CentroidMin 3000
        /// with CentroidMax 2000 becomes 500 and 2300.
        /// </summary>
        public double CentroidMax { get; set; } = 2300.0;
        public double LoudnessMin { get; set; } = -23.0;
        public double LoudnessMax { get; set; } = -5.0;
        /// <summary>
        /// The max-only endpoints get a positive floor in Validate (between 0.001 and 0.1 depending
        /// on the field), so none of them can be zero.
        /// </summary>
        public double OnsetRateMax { get; set; } = 5.5;
        public double ZcrMax { get; set; } = 0.12;
        public double RmsMax { get; set; } = 0.008;
        public double ChordsRateMax { get; set; } = 0.2;
        public double FluxMax { get; set; } = 0.12;
        public double DanceMax { get; set; } = 1.7;
        public double MfccMin { get; set; } = 70.0;
        public double MfccMax { get; set; } = 220.0;

        // ── Mode fallback scores ──
        public double ModeScoreMajor { get; set; } = 0.65;
        /// <summary>
        /// Each mode score is clamped to 0–1 on its own; Validate does not make Major and Minor sum
        /// to 1 or keep Major above Minor.
        /// </summary>
        public double ModeScoreMinor { get; set; } = 0.35;

        // ── Per-genre weight profiles ─────────────────────────────────────────
        public bool UseGenreAdjustment { get; set; } = true;
        /// <summary>
        /// Has no initializer, so this stays null unless assigned; Validate skips a null map and
        /// null entries.
        /// </summary>
        public Dictionary<string, GenreWeightProfile> GenreProfiles { get; set; }

        // ── Intercepts (per-axis scalar offsets) ───
        public double ValenceIntercept { get; set; } = 0.0;
        /// <summary>
        /// Both intercepts are clamped to −5..+5, the same span as the weights.
        /// </summary>
        public double ArousalIntercept { get; set; } = 0.0;

        // ── Confidence parameters ─────────────────────────────────────────────
        public double ConfidenceEssentiaBase { get; set; } = 0.9;
        /// <summary>
        /// All four confidence values are clamped to 0–1 by Validate.
        /// </summary>
        public double ConfidenceFallbackGenre { get; set; } = 0.45;
        public double ConfidenceFallbackNone { get; set; } = 0.20;
        public double ConfidenceMinForTag { get; set; } = 0.3;

        /// <summary>
        /// Clamps fields into fixed ranges in place and never throws; repeated calls give the same
        /// result, since every reset value already lies inside its range and in order.
        /// </summary>
        public void Validate()
        {
            // Each clamp is Max(lo, Min(hi, v)): MoodMatchMinSimilarity 1.4 becomes 1 and −0.2
            // becomes 0; MoodComboMaxResults 0 becomes 1 and 9 becomes 5.
            MoodMatchMinSimilarity = Math.Max(0, Math.Min(1, MoodMatchMinSimilarity));
            MoodComboMaxResults = Math.Max(1, Math.Min(5, MoodComboMaxResults));
            MoodComboMinScore = Math.Max(0, Math.Min(1, MoodComboMinScore));
            RatingScale = Math.Max(1.0, Math.Min(10.0, RatingScale));
            // Each end is clamped before the order check, so BpmMin 10 with BpmMax 400 becomes 20
            // and 300 and passes, while 200 with 150 fails the check.
            BpmMin = Math.Max(20, Math.Min(300, BpmMin));
            BpmMax = Math.Max(20, Math.Min(300, BpmMax));
            // Equal ends also trigger the reset, so 120 and 120 become 80 and 170; both ends are
            // replaced, not only the one that is out of order.
            if (BpmMin >= BpmMax) { BpmMin = 80; BpmMax = 170; }
            YearMin = Math.Max(1900, Math.Min(2100, YearMin));
            YearMax = Math.Max(1900, Math.Min(2100, YearMax));
            if (YearMin >= YearMax) { YearMin = 1950; YearMax = 2030; }
            CentroidMin = Math.Max(0.0, Math.Min(20000.0, CentroidMin));
            CentroidMax = Math.Max(0.0, Math.Min(20000.0, CentroidMax));
            if (CentroidMin >= CentroidMax) { CentroidMin = 500.0; CentroidMax = 2300.0; }
            LoudnessMin = Math.Max(-100.0, Math.Min(0.0, LoudnessMin));
            LoudnessMax = Math.Max(-100.0, Math.Min(0.0, LoudnessMax));
            if (LoudnessMin >= LoudnessMax) { LoudnessMin = -23.0; LoudnessMax = -5.0; }
            MfccMin = Math.Max(-500.0, Math.Min(500.0, MfccMin));
            MfccMax = Math.Max(-500.0, Math.Min(500.0, MfccMax));
            if (MfccMin >= MfccMax) { MfccMin = 70.0; MfccMax = 220.0; }
            PlayCountLogDivisor = Math.Max(0.1, Math.Min(20.0, PlayCountLogDivisor));
            OnsetRateMax = Math.Max(0.1, Math.Min(100.0, OnsetRateMax));
            ZcrMax = Math.Max(0.001, Math.Min(10.0, ZcrMax));
            RmsMax = Math.Max(0.001, Math.Min(10.0, RmsMax));
            ChordsRateMax = Math.Max(0.01, Math.Min(50.0, ChordsRateMax));
            FluxMax = Math.Max(0.001, Math.Min(10.0, FluxMax));
            DanceMax = Math.Max(0.1, Math.Min(10.0, DanceMax));
            // Valence weights: clamp to [-5,+5]
            ValenceWeightMode = Math.Max(-5, Math.Min(5, ValenceWeightMode));
            ValenceWeightCentroid = Math.Max(-5, Math.Min(5, ValenceWeightCentroid));
            ValenceWeightDance = Math.Max(-5, Math.Min(5, ValenceWeightDance));
            ValenceWeightFlatness = Math.Max(-5, Math.Min(5, ValenceWeightFlatness));
            ValenceWeightDissonance = Math.Max(-5, Math.Min(5, ValenceWeightDissonance));
            ValenceWeightPitchSalience = Math.Max(-5, Math.Min(5, ValenceWeightPitchSalience));
            ValenceWeightChords = Math.Max(-5, Math.Min(5, ValenceWeightChords));
            ValenceWeightMfcc = Math.Max(-5, Math.Min(5, ValenceWeightMfcc));
            // Arousal weights: clamp to [-5,+5]
            ArousalWeightBpm = Math.Max(-5, Math.Min(5, ArousalWeightBpm));
            ArousalWeightLoudness = Math.Max(-5, Math.Min(5, ArousalWeightLoudness));
            ArousalWeightFlux = Math.Max(-5, Math.Min(5, ArousalWeightFlux));
            ArousalWeightCentroid = Math.Max(-5, Math.Min(5, ArousalWeightCentroid));
            ArousalWeightDance = Math.Max(-5, Math.Min(5, ArousalWeightDance));
            ArousalWeightOnsetRate = Math.Max(-5, Math.Min(5, ArousalWeightOnsetRate));
            ArousalWeightZcr = Math.Max(-5, Math.Min(5, ArousalWeightZcr));
            ArousalWeightRms = Math.Max(-5, Math.Min(5, ArousalWeightRms));
            ArousalWeightDynamicRange = Math.Max(-5, Math.Min(5, ArousalWeightDynamicRange));
            // Intercepts
            ValenceIntercept = Math.Max(-5, Math.Min(5, ValenceIntercept));
            ArousalIntercept = Math.Max(-5, Math.Min(5, ArousalIntercept));
            // Mode fallback scores
            ModeScoreMajor = Math.Max(0, Math.Min(1, ModeScoreMajor));
            ModeScoreMinor = Math.Max(0, Math.Min(1, ModeScoreMinor));
            // Confidence
            ConfidenceEssentiaBase = Math.Max(0, Math.Min(1, ConfidenceEssentiaBase));
            ConfidenceFallbackGenre = Math.Max(0, Math.Min(1, ConfidenceFallbackGenre));
            ConfidenceFallbackNone = Math.Max(0, Math.Min(1, ConfidenceFallbackNone));
            ConfidenceMinForTag = Math.Max(0, Math.Min(1, ConfidenceMinForTag));
            // Passes down into each genre profile, whose own Validate clamps its multipliers to
            // 0–5.
            if (GenreProfiles != null)
                foreach (var kvp in GenreProfiles)
                    kvp.Value?.Validate();
        }
    }
}
