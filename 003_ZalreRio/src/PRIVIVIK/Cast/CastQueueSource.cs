using System;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One intended upcoming queue occurrence, independent of Chromecast protocol details.
    /// Cue values preserve exact boundaries for the native queue.
    /// </summary>
    public sealed class CastQueueSource
    {
        public string Url { get; }
        public int CueTrack { get; }
        public long CueStartMs { get; }
        public long CueDurationMs { get; }
        public string Key => CastItem.KeyOf(Url, CueStartMs);

        public CastQueueSource(string url, int cueTrack = 0, long cueStartMs = 0, long cueDurationMs = 0)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("A source URL is required", nameof(url));
            if (cueTrack < 0 || cueStartMs < 0 || cueDurationMs < 0)
                throw new ArgumentOutOfRangeException(nameof(cueTrack));
            Url = url;
            CueTrack = cueTrack;
            // Track 0 means the whole source. Cue start and duration are forced to 0 so the Key is
            // always "url|0".
            CueStartMs = cueTrack == 0 ? 0L : cueStartMs;
            CueDurationMs = cueTrack == 0 ? 0L : cueDurationMs;
        }
    }
}
