using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>One queue-provenance record: the placing driver, a short
    /// human reason, and when it was recorded.</summary>
    public struct ProvenanceEntry
    {
        public ProvenanceDriver Driver;
        public string Reason;
        public DateTime WhenUtc;

        public ProvenanceEntry(ProvenanceDriver driver, string reason, DateTime whenUtc)
        {
            Driver = driver;
            Reason = reason;
            WhenUtc = whenUtc;
        }
    }

    /// <summary>
    /// The queue-provenance ledger: url to the driver that placed it.
    /// Bounded at five thousand entries with oldest-record eviction, ordered
    /// by recording time so a re-placed track refreshes. Thread-safe.
    /// </summary>
    public sealed class QueueProvenance
    {
        public const int Cap = 5000;

        private readonly object _lock = new object();
        private readonly Dictionary<string, ProvenanceEntry> _entries =
            new Dictionary<string, ProvenanceEntry>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { lock (_lock) return _entries.Count; } }

        public void Record(string url, ProvenanceDriver driver, string reason, DateTime nowUtc)
        {
            // A null or empty url is ignored here, and Lookup returns null for it.
            if (string.IsNullOrEmpty(url)) return;
            lock (_lock)
            {
                // Overwriting replaces the timestamp, which makes a re-placed url the newest
                // entry.
                _entries[url] = new ProvenanceEntry(driver, reason, nowUtc);
                // The count can exceed Cap by at most one, so a single eviction brings it back to
                // 5000.
                if (_entries.Count > Cap) EvictOldest();
            }
        }

        public ProvenanceEntry? Lookup(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            lock (_lock)
            {
                return _entries.TryGetValue(url, out var entry) ? entry : (ProvenanceEntry?)null;
            }
        }

        private void EvictOldest()
        {
            // O(n), but only when a record past the cap arrives - never per
            // read.
            string oldestKey = null;
            var oldest = DateTime.MaxValue;
            foreach (var pair in _entries)
            {
                // The comparison is strict, so among equal timestamps the first one met is
                // evicted, and Dictionary enumeration order is not defined. A record whose nowUtc
                // is older than every stored entry is itself the one evicted.
                if (pair.Value.WhenUtc < oldest)
                {
                    oldest = pair.Value.WhenUtc;
                    oldestKey = pair.Key;
                }
            }
            if (oldestKey != null) _entries.Remove(oldestKey);
        }
    }
}
