namespace ZalreRio.Core
{
    /// <summary>One AutoQ candidate with its score (SelectionQuotaState counts Artist and Genre).</summary>
    public sealed class ScoredTrack
    {
        public string Url;
        public string Artist;
        public string Title;
        public string Genre;
        public double Score;
        public PfsPoint Point;
    }
}
