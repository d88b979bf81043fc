namespace ZalreRio.REST
{
    /// <summary>A single track extracted from a CUE sheet.</summary>
    public class CueTrackInfo
    {
        public int TrackNumber { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        /// <summary>
        /// Both times are integer milliseconds; int holds about 596 hours.
        /// </summary>
        public int DurationMs { get; set; }
        public int StartMs { get; set; }
    }
}
