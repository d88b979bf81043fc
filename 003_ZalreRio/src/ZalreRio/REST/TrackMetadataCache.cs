using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ZalreRio.REST
{
    /// <summary>
    /// Short-lived cache of the track dictionaries TrackInfoBuilder builds, so a queue or
    /// playlist page does not re-read every tag; entries expire so tag edits show up.
    /// </summary>
    public sealed class TrackMetadataCache
    {
        private const int MaxEntries = 5000;
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
        private readonly ConcurrentDictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>> _entries =
            new ConcurrentDictionary<string, KeyValuePair<DateTime, Dictionary<string, object>>>(StringComparer.Ordinal);

        public bool TryGet(string key, out Dictionary<string, object> value)
        {
            value = null;
            if (!_entries.TryGetValue(key, out var entry)) return false;
            if (DateTime.UtcNow - entry.Key > Lifetime) { _entries.TryRemove(key, out _); return false; }
            value = new Dictionary<string, object>(entry.Value);
            return true;
        }

        public void Set(string key, Dictionary<string, object> value)
        {
            if (_entries.Count >= MaxEntries) _entries.Clear();
            _entries[key] = new KeyValuePair<DateTime, Dictionary<string, object>>(DateTime.UtcNow,
                new Dictionary<string, object>(value));
        }
    }
}
