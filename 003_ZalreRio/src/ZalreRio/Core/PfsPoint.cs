namespace ZalreRio.Core
{
    /// <summary>
    /// One track's point for flow ordering (PfsOrderer): valence/arousal, tempo normalised to the
    /// library's range, the key as a Camelot code with its vote trust, and the texture and level
    /// features continuity compares. A struct: EdgePoint copies a whole-track point and edits it.
    /// </summary>
    public struct PfsPoint
    {
        public double Valence;
        public double Arousal;
        public double BpmNorm;
        public bool HasData;

        public string CamelotCode;
        public int KeyAgreement;
        public int KeyVotesPresent;

        // The whole-track key kept beside an edge key under "blended".
        public string WholeCamelotCode;
        public int WholeKeyAgreement;
        public int WholeKeyVotesPresent;

        public double? RawBpm;
        public double? RawBpmAlt;
        public double? RawBpmAltWeight;
        public double[] BpmHistogram;

        public double? SpectralCentroid;
        public double? Dissonance;

        /// <summary>The level (LUFS) at the edge, when an edge window gave one.</summary>
        public double? EdgeLevelLufs;
    }
}
