using System;
using System.Collections.Generic;

namespace ZalreRio.REST
{
    /// <summary>
    /// CUE virtual tracks at play time: track start lookups for now-playing, and the seeks that
    /// must be applied when MusicBee reports the track change for a file started or queued at a
    /// CUE track. A pending seek belongs to the very next track change; a queued seek waits until
    /// its file comes up.
    /// </summary>
    public class CueTrackResolver
    {
        private readonly object _lock = new object();
        private string _pendingUrl;
        private int _pendingMs;
        private readonly List<KeyValuePair<string, int>> _queued = new List<KeyValuePair<string, int>>();

        /// <summary>Start of CUE track <paramref name="trackNo"/> in <paramref name="fileUrl"/>; -1 when the file has no such CUE track.</summary>
        public int GetTrackStartMs(string fileUrl, int trackNo)
        {
            var cue = CueParser.FindCueForAudioFile(fileUrl);
            var track = cue == null ? null : CueParser.Parse(cue)?.Tracks.Find(t => t.TrackNumber == trackNo);
            return track == null || !track.HasValidIndex01 ? -1 : track.StartTimeMs;
        }

        /// <summary>The file was just started: seek to <paramref name="positionMs"/> on the next track change.</summary>
        public void RegisterPendingSeek(string url, int positionMs)
        {
            lock (_lock)
            {
                _pendingUrl = Key(url);
                _pendingMs = positionMs;
            }
        }

        /// <summary>The file was queued next or last: seek when it starts playing.</summary>
        public void RegisterQueuedSeek(string url, int positionMs, bool next)
        {
            var entry = new KeyValuePair<string, int>(Key(url), positionMs);
            lock (_lock)
            {
                if (next) _queued.Insert(0, entry);
                else _queued.Add(entry);
            }
        }

        public bool HasPendingSeekFor(string url)
        {
            var key = Key(url);
            lock (_lock)
                return string.Equals(_pendingUrl, key, StringComparison.OrdinalIgnoreCase)
                    || _queued.Exists(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Called on MusicBee's track change: the position to seek <paramref name="url"/> to, or -1.
        /// A pending seek for another file is dropped; a queued one is taken when its file comes up.
        /// </summary>
        public int TakeSeekOnTrackChanged(string url)
        {
            var key = Key(url);
            lock (_lock)
            {
                var pending = _pendingUrl;
                _pendingUrl = null;
                if (string.Equals(pending, key, StringComparison.OrdinalIgnoreCase)) return _pendingMs;
                int i = _queued.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return -1;
                int ms = _queued[i].Value;
                _queued.RemoveAt(i);
                return ms;
            }
        }

        private static string Key(string url)
        {
            if (url == null) return null;
            return CueParser.GetTrackIndexFromUrl(url) > 0 ? url.Substring(0, url.LastIndexOf('#')) : url;
        }
    }
}
