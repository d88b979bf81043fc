using System;

namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// Folds a resolved edge window onto the whole track point. Under "blended" the whole-track
    /// key is kept alongside as the whole-track companion.
    /// </summary>
    public static class EdgePoint
    {
        public static EdgeKeyMode ParseMode(string word)
        {
            // Only the exact, case-sensitive word "blended" selects Blended; null or any other
            // word falls to Strict.
            return word == "blended" ? EdgeKeyMode.Blended : EdgeKeyMode.Strict;
        }

        /// <summary>
        /// A row with no edge at all comes back unchanged, whatever the mode.
        /// Strict means a row with no edge value leaves blank; it never falls back to the whole.
        /// </summary>
        public static PfsPoint Apply(PfsPoint whole, EdgeWindow window, EdgeKeyMode mode, EdgeFileHeader header, double bpmMin, double bpmMax)
        {
            if (window == null || !window.Usable) return whole;
            var p = whole;
            // A usable window without a key code blanks the key instead of inheriting the
            // whole-track key.
            if (window.Key == null || string.IsNullOrEmpty(window.Key.Code))
            {
                p.CamelotCode = null;
                p.KeyAgreement = 0;
                p.KeyVotesPresent = 0;
            }
            else
            {
                p.CamelotCode = window.Key.Code;
                p.KeyAgreement = window.Key.Agreement;
                p.KeyVotesPresent = window.Key.VotesPresent;
            }
            if (mode == EdgeKeyMode.Blended)
            {
                p.WholeCamelotCode = whole.CamelotCode;
                p.WholeKeyAgreement = whole.KeyAgreement;
                p.WholeKeyVotesPresent = whole.KeyVotesPresent;
            }
            else
            {
                p.WholeCamelotCode = null;
                p.WholeKeyAgreement = 0;
                p.WholeKeyVotesPresent = 0;
            }
            // A positive edge tempo replaces the tempo and drops the alternate and histogram. A
            // zero or missing tempo keeps the whole-track tempo fields.
            if (window.Bpm != null && window.Bpm.Value > 0)
            {
                p.RawBpm = window.Bpm.Value;
                p.RawBpmAlt = null;
                p.RawBpmAltWeight = null;
                p.BpmHistogram = null;
                if (bpmMax > bpmMin)
                {
                    // Clamped to 0..1, e.g. min 60, max 180, tempo 120 gives 0.5. An empty or
                    // inverted range leaves BpmNorm as it was on the whole point.
                    p.BpmNorm = Math.Max(0, Math.Min(1, (window.Bpm.Value - bpmMin) / (bpmMax - bpmMin)));
                }
            }
            // Spectral values are looked up by header column name. A missing column or a short
            // array leaves the whole value, and the scalar fallback runs only when there is no
            // texture or header.
            if (window.Texture?.SpectralMean != null && header != null)
            {
                int centroidIndex = header.IndexOf("spectralCentroid");
                int dissonanceIndex = header.IndexOf("dissonance");
                if (centroidIndex >= 0 && centroidIndex < window.Texture.SpectralMean.Length) p.SpectralCentroid = window.Texture.SpectralMean[centroidIndex];
                if (dissonanceIndex >= 0 && dissonanceIndex < window.Texture.SpectralMean.Length) p.Dissonance = window.Texture.SpectralMean[dissonanceIndex];
            }
            else
            {
                if (window.Centroid.HasValue) p.SpectralCentroid = window.Centroid.Value;
                if (window.Dissonance.HasValue) p.Dissonance = window.Dissonance.Value;
            }
            // This is set on every usable window, even when loudness is absent, in which case
            // LevelOf receives null.
            p.EdgeLevelLufs = ContinuityScorer.LevelOf(window.Loudness?.MeanLufs);
            return p;
        }
    }
}
