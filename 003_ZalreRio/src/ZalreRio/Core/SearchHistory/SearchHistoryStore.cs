using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.Core.SearchHistory
{
    /// <summary>
    /// QoL-5: ring buffer of the last N search queries the client made through the Hub. Persisted to
    /// <c>search-history.json</c> in the Hub data folder.
    ///
    /// Cap = 200 entries. Oldest dropped first when full. Append is "dedupe-by-query": if the last entry
    /// has the same query string (case-insensitive match), the duplicate is dropped — the last entry
    /// just refreshes <c>At</c> in place. This filters out the common case of the user paging through
    /// or refining a query without spamming the log.
    ///
    /// In-memory <see cref="List{T}"/> updated under a single lock; the JSON file is rewritten on every
    /// append. Reads after <see cref="Clear"/> return an empty list. <see cref="GetRecent"/> returns
    /// snapshots — safe to iterate outside the lock.
    ///
    /// Disk failures are logged but not propagated.
    /// </summary>
    public class SearchHistoryStore
    {
        private static readonly Logger _logger = HubLogger.GetLogger("SearchHistory");

        /// <summary>Hard cap — well past the point of useful recall and well under any disk-space concern.</summary>
        private const int MaxEntries = 200;
        private const string FileName = "search-history.json";

        private readonly string _filePath;
        /// <summary>
        /// Null until EnsureLoaded runs, and accessed only under _lock. Clear replaces it with an
        /// empty list, so the file is not re-read after a clear.
        /// </summary>
        private List<SearchHistoryEntry> _entries;
        private readonly object _lock = new object();

        /// <param name="dataFolder">Hub data folder; the JSON file lands here. Falls back to the
        /// current directory when null or empty.</param>
        public SearchHistoryStore(string dataFolder)
        {
            // A relative folder resolves against the process's current directory.
            if (string.IsNullOrEmpty(dataFolder)) dataFolder = ".";
            _filePath = Path.Combine(dataFolder, FileName);
        }

        /// <summary>
        /// Lazy-load from disk on first use. Load failures (truncated file, manual edit gone wrong)
        /// start an empty buffer with a log line.
        /// </summary>
        private void EnsureLoaded()
        {
            // Must be called under _lock; the null check is the only guard against loading twice.
            if (_entries != null) return;
            try
            {
                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    // A file holding the JSON literal null deserialises to null, hence the
                    // fallback. After a failed load the next Save overwrites the file with only
                    // the new entries.
                    _entries = System.Text.Json.JsonSerializer.Deserialize<List<SearchHistoryEntry>>(json, JsonOptions.Read)
                               ?? new List<SearchHistoryEntry>();
                }
                else _entries = new List<SearchHistoryEntry>();
            }
            catch (Exception ex)
            {
                _logger.Warn("Search history load failed, starting empty: {Msg}", ex.Message);
                _entries = new List<SearchHistoryEntry>();
            }
        }

        /// <summary>
        /// Newest <paramref name="limit"/> entries (insertion order reversed — newest first). Empty list
        /// when the buffer is empty. Limit &lt;= 0 returns empty.
        /// </summary>
        public IReadOnlyList<SearchHistoryEntry> GetRecent(int limit)
        {
            // The returned list is a new copy, but it holds the stored entry objects. Append can
            // later update At and Source on the newest one.
            if (limit <= 0) return Array.Empty<SearchHistoryEntry>();
            lock (_lock)
            {
                EnsureLoaded();
                int take = Math.Min(limit, _entries.Count);
                var result = new List<SearchHistoryEntry>(take);
                for (int i = _entries.Count - 1; i >= 0 && result.Count < take; i--)
                {
                    result.Add(_entries[i]);
                }
                return result;
            }
        }

        /// <summary>
        /// Append a new entry. Dedupe-by-last: if the most recent entry has the same <see cref="SearchHistoryEntry.Query"/>,
        /// the previously-stored entry's <see cref="SearchHistoryEntry.At"/> is refreshed in place rather than
        /// adding a duplicate. Cap-evict oldest after the append. Always persists; failure is logged
        /// and swallowed so a transient disk error never blocks the calling endpoint.
        /// </summary>
        public void Append(SearchHistoryEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Query)) return;
            // The caller's entry is trimmed in place and, unless deduped, stored by reference.
            entry.Query = entry.Query.Trim();
            // default(DateTime) is treated as unset.
            if (entry.At == default) entry.At = DateTime.UtcNow;

            lock (_lock)
            {
                EnsureLoaded();

                // Dedupe only against the most recent entry — blocking equal-but-non-adjacent queries
                // would lose the chronological signal (the user searched Q, then B, then Q again; the
                // history should show three entries, not two).
                if (_entries.Count > 0)
                {
                    var last = _entries[_entries.Count - 1];
                    // Dedupe keeps the stored casing. For example, "Beatles" followed by "beatles"
                    // leaves "Beatles" with the newer timestamp.
                    if (string.Equals(last.Query, entry.Query, StringComparison.OrdinalIgnoreCase))
                    {
                        last.At = entry.At;
                        // An empty Source on the new entry keeps the previous source.
                        if (!string.IsNullOrEmpty(entry.Source)) last.Source = entry.Source;
                        Save();
                        return;
                    }
                }

                _entries.Add(entry);
                // Normally this removes at most one entry. A loaded file with more than 200
                // entries is trimmed all at once on the next non-duplicate append.
                while (_entries.Count > MaxEntries)
                {
                    _entries.RemoveAt(0);
                }
                Save();
            }
        }

        /// <summary>
        /// Wipe the buffer. Persists an empty list rather than deleting the file.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _entries = new List<SearchHistoryEntry>();
                // Writes an empty JSON array rather than deleting the file.
                Save();
            }
        }

        /// <summary>
        /// Called only under _lock, so writes are serialised. On failure the in-memory list keeps
        /// its changes, and the file catches up at the next successful save.
        /// </summary>
        private void Save()
        {
            try
            {
                string json = System.Text.Json.JsonSerializer.Serialize(_entries, JsonOptions.Default);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception ex)
            {
                _logger.Warn("Search history save failed: {Msg}", ex.Message);
            }
        }
    }
}
