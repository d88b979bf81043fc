using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// How well one track follows another: the mood/tempo distance plus weighted terms for the
    /// key (trusted voices only), brightness, tension, rhythm and the level step at the join.
    /// Each term is 0..1; a term whose data either point lacks adds nothing. The pillars a
    /// PfsPoint carries no data for (harmonic texture, dynamics, loudness, era) add nothing either.
    /// </summary>
    public static class ContinuityScorer
    {
        /// <summary>A level jump of this many LU or more reads as far.</summary>
        public const double FarLevelStepLu = 6.0;

        public static double Distance(PfsPoint a, PfsPoint b, double keyWeight,
            double harmonicTextureWeight = 0, double dynamicsWeight = 0, double loudnessWeight = 0,
            double brightnessWeight = 0, double tensionWeight = 0, double rhythmWeight = 0,
            double eraWeight = 0, double levelStepWeight = 0)
        {
            double dv = a.Valence - b.Valence, da = a.Arousal - b.Arousal, db = a.BpmNorm - b.BpmNorm;
            double d = Math.Sqrt(dv * dv + da * da + 0.5 * db * db);

            if (keyWeight > 0 && a.CamelotCode != null && b.CamelotCode != null)
            {
                double trust = Math.Min(HarmonicTrust(a.KeyAgreement, a.KeyVotesPresent),
                    HarmonicTrust(b.KeyAgreement, b.KeyVotesPresent));
                d += keyWeight * trust * Math.Min(1.0, CamelotCode.Distance(a.CamelotCode, b.CamelotCode) / 2.0);
            }
            if (brightnessWeight > 0 && a.SpectralCentroid.HasValue && b.SpectralCentroid.HasValue)
                d += brightnessWeight * Relative(a.SpectralCentroid.Value, b.SpectralCentroid.Value);
            if (tensionWeight > 0 && a.Dissonance.HasValue && b.Dissonance.HasValue)
                d += tensionWeight * Math.Min(1.0, Math.Abs(a.Dissonance.Value - b.Dissonance.Value));
            if (rhythmWeight > 0 && a.RawBpm > 0 && b.RawBpm > 0)
                d += rhythmWeight * TempoGap(a, b);
            if (levelStepWeight > 0 && a.EdgeLevelLufs.HasValue && b.EdgeLevelLufs.HasValue)
                d += levelStepWeight * Math.Min(1.0, Math.Abs(a.EdgeLevelLufs.Value - b.EdgeLevelLufs.Value) / FarLevelStepLu);
            return d;
        }

        /// <summary>
        /// How far a key can be trusted: the share of the key estimators that agree on it, and none
        /// unless at least two voices were heard and a majority agrees.
        /// </summary>
        public static double HarmonicTrust(int agreement, int votesPresent)
        {
            if (votesPresent < 2 || agreement * 2 <= votesPresent) return 0.0;
            return Math.Min(1.0, (double)agreement / votesPresent);
        }

        /// <summary>A usable level (LUFS) or null: silence and junk readings give none.</summary>
        public static double? LevelOf(double? lufs)
        {
            if (!lufs.HasValue || double.IsNaN(lufs.Value) || double.IsInfinity(lufs.Value)) return null;
            return lufs.Value > -70.0 && lufs.Value < 10.0 ? lufs : null;
        }

        private static double Relative(double x, double y)
        {
            double m = Math.Max(Math.Abs(x), Math.Abs(y));
            return m > 0 ? Math.Min(1.0, Math.Abs(x - y) / m) : 0.0;
        }

        // Tempo ratio gap, half- and double-time counted as a match; the alternate peak counts when closer.
        private static double TempoGap(PfsPoint a, PfsPoint b)
        {
            double best = Gap(a.RawBpm.Value, b.RawBpm.Value);
            if (a.RawBpmAlt > 0) best = Math.Min(best, Gap(a.RawBpmAlt.Value, b.RawBpm.Value));
            if (b.RawBpmAlt > 0) best = Math.Min(best, Gap(a.RawBpm.Value, b.RawBpmAlt.Value));
            return best;
        }

        private static double Gap(double x, double y)
        {
            double r = Math.Max(x, y) / Math.Min(x, y);
            double gap = Math.Min(Math.Abs(r - 1), Math.Abs(r / 2 - 1));
            return Math.Min(1.0, gap * 4);
        }
    }
}
