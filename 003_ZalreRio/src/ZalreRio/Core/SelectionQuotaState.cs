using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>Artist/genre quota as class semantics both branches share: seeded from the
    /// listener's already-queued tails (busy streams), counting every commit as it happens
    /// (always-on stations), capped locally on both. A quota of 0 disables that dimension.
    /// Empty keys are never capped — an unknown artist/genre cannot be an offender.</summary>
    internal sealed class SelectionQuotaState
    {
        /// <summary>
        /// queueAhead holds (artist, genre) pairs of tracks already queued. They count toward the
        /// caps before any selection.
        /// </summary>
        internal SelectionQuotaState(int artistQuota, int genreQuota,
            IEnumerable<(string, string)> queueAhead = null,
            Action<ScoredTrack, string, string, int, int> onDrop = null)
        {
            _artistQuota = artistQuota;
            _genreQuota = genreQuota;
            _onDrop = onDrop;
            if (queueAhead != null)
                foreach (var pair in queueAhead)
                {
                    Add(_artists, pair.Item1);
                    Add(_genres, pair.Item2);
                }
        }

        internal SelectionQuotaState Copy()
        {
            // The copy carries the counts but not onDrop, so rejections on the copy are never
            // reported.
            var c = new SelectionQuotaState(_artistQuota, _genreQuota);
            foreach (var pair in _artists) c._artists[pair.Key] = pair.Value;
            foreach (var pair in _genres) c._genres[pair.Key] = pair.Value;
            return c;
        }

        /// <summary>True when the track may still be taken; a false answer reports the
        /// rejection through onDrop exactly once.</summary>
        internal bool Allows(ScoredTrack track)
        {
            // Artist is checked first, so a track over both caps is reported once, as an artist
            // drop.
            if (AtCap(_artists, track.Artist, _artistQuota, out var artistCount))
            {
                _onDrop?.Invoke(track, "artist", track.Artist, artistCount, _artistQuota);
                return false;
            }
            if (AtCap(_genres, track.Genre, _genreQuota, out var genreCount))
            {
                _onDrop?.Invoke(track, "genre", track.Genre, genreCount, _genreQuota);
                return false;
            }
            return true;
        }

        internal void Take(ScoredTrack track)
        {
            Add(_artists, track.Artist);
            Add(_genres, track.Genre);
        }

        private static bool AtCap(Dictionary<string, int> counts, string key, int quota, out int count)
        {
            count = 0;
            if (quota <= 0 || string.IsNullOrEmpty(key)) return false;
            counts.TryGetValue(key, out count);
            // Example: with artist quota 2 and two tracks by that artist already counted, 2 >= 2,
            // so a third is rejected.
            return count >= quota;
        }

        private static void Add(Dictionary<string, int> counts, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            counts.TryGetValue(key, out var count);
            counts[key] = count + 1;
        }

        private readonly int _artistQuota;
        private readonly int _genreQuota;
        private readonly Action<ScoredTrack, string, string, int, int> _onDrop;
        /// <summary>
        /// Keys compare case-insensitively, so "Abba" and "ABBA" share one count.
        /// </summary>
        private readonly Dictionary<string, int> _artists = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _genres = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
