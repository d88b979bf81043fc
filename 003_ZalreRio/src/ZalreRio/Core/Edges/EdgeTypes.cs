/*
 * Plain data holders for one track's edge analysis. An EdgeRow carries the duration plus head and
 * tail windows, and each window bundles optional key, tempo, loudness, RMS, texture and divergence
 * parts. Fields are public and not validated, so consumers must check nulls themselves.
 */
namespace ZalreRio.Core.Edges
{
    public sealed class EdgeKey
    {
        public string Name;
        public string Code;        // Camelot
        public string Scale;
        public double Strength;
        public int Agreement;
        public int VotesPresent;
    }

    public sealed class EdgeBpm
    {
        /// <summary>
        /// EdgePoint.Apply takes this tempo only when it is above zero.
        /// </summary>
        public double Value;
        public int Beats;
        public double Regularity;
    }

    public sealed class EdgeLoudness
    {
        public double? StartLufs;
        public double? EndLufs;
        public double? MeanLufs;
        public int? FadeMs;
        public int SilenceMs;
        public string SilenceSource;
    }

    public sealed class EdgeRms
    {
        public double CrestDb;
        public int TransitionMs;
    }

    public sealed class EdgeTexture
    {
        public double[] MfccMean;
        public double[] MfccSpread;
        /// <summary>
        /// Follows the file header's feature order. EdgePoint.Apply finds the spectralCentroid and
        /// dissonance positions by name.
        /// </summary>
        public double[] SpectralMean;
        public double[] SpectralSpread;
    }

    public sealed class EdgeDivergence
    {
        public double Loudness;
        public double Texture;
        public double Harmony;
    }

    public sealed class EdgeWindow
    {
        public EdgeStatus Status;
        public int StartMs;
        public int EndMs;
        public EdgeKey Key;
        public EdgeBpm Bpm;
        public EdgeLoudness Loudness;
        public EdgeRms Rms;
        public EdgeTexture Texture;
        public EdgeDivergence Divergence;
        /// <summary>
        /// EdgePoint.Apply reads these only when Texture.SpectralMean or the header is missing.
        /// </summary>
        public double? Centroid;
        public double? Dissonance;

        /// <summary>Usable windows are the only ones that feed scoring.</summary>
        public bool Usable { get { return Status == EdgeStatus.Ok || Status == EdgeStatus.ShortContext; } }
    }

    public sealed class EdgeRow
    {
        public int DurationMs;
        public EdgeWindow Head;
        public EdgeWindow Tail;
        public EdgeDivergence Divergence;
    }
}
