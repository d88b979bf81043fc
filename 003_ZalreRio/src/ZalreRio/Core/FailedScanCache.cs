using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using MediaBrowser.Model.Logging;

namespace ZalreRio.Core
{
    /// <summary>
    /// Plugin-side mirror of MetaServer's set of files whose feature extraction
    /// failed. Used to skip extraction for paths we know will fail.
    ///
    /// The snapshot is fetched from MetaServer's /scan/failures endpoint.
    /// Cache is a single immutable HashSet swap; reads are lock-free.
    ///
    /// This cache is writeable locally (MarkFailed) but the canonical truth
    /// remains server-side; a refresh resyncs from server.
    /// </summary>
    public static class FailedScanCache
    {
        private static readonly Logger _logger = HubLogger.GetLogger("FailedScans");

        /// <summary>Immutable snapshot — reads are race-free without locks.</summary>
        private static volatile HashSet<string> _snapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Timestamp of the most recent successful refresh.</summary>
        private static DateTime _lastRefreshUtc = DateTime.MinValue;
        private static readonly object _refreshLock = new object();

        /// <summary>True if the given path is in the cached failed set. Safe to call from any thread.</summary>
        public static bool IsFailed(string path)
        {
            // Null or empty paths are never reported as failed.
            if (string.IsNullOrEmpty(path)) return false;
            return _snapshot.Contains(path);
        }

        /// <summary>Current count of paths in the cache — for diagnostics.</summary>
        public static int Count => _snapshot.Count;

        /// <summary>UTC timestamp of last successful refresh, or MinValue if never populated.</summary>
        public static DateTime LastRefreshUtc
        {
            get { lock (_refreshLock) return _lastRefreshUtc; }
        }

        /// <summary>
        /// Pull the failed-scan set from MetaServer into a fresh HashSet and swap
        /// it atomically. Any failure is logged and the previous cache is kept —
        /// never clears the snapshot on a transient network error.
        /// </summary>
        public static void Refresh(string metaHost, int metaPort)
        {
            // A missing host or a non-positive port makes Refresh a no-op, so both the snapshot
            // and the timestamp stay as they were.
            if (string.IsNullOrEmpty(metaHost) || metaPort <= 0) return;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(
                    string.Format("http://{0}:{1}/scan/failures", metaHost, metaPort));
                req.Method = "GET";
                // 3000 ms limits on the request and on reading the body bound how long a stalled
                // server holds the caller.
                req.Timeout = 3000;
                req.ReadWriteTimeout = 3000;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rs = resp.GetResponseStream())
                using (var sr = new StreamReader(rs))
                using (var doc = JsonDocument.Parse(sr.ReadToEnd()))
                {
                    JsonElement pathsEl;
                    if (!doc.RootElement.TryGetProperty("paths", out pathsEl) ||
                        pathsEl.ValueKind != JsonValueKind.Array)
                    {
                        // A reply without a "paths" array keeps the old snapshot and does not
                        // advance LastRefreshUtc.
                        return;
                    }
                    var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var el in pathsEl.EnumerateArray())
                    {
                        // Non-string and empty entries are dropped rather than failing the whole
                        // refresh.
                        if (el.ValueKind != JsonValueKind.String) continue;
                        var p = el.GetString();
                        if (!string.IsNullOrEmpty(p)) next.Add(p);
                    }
                    // Atomic swap — hot-path readers see either old or new, never partial.
                    _snapshot = next;
                    // The timestamp advances only after the swap, so it never reports a refresh
                    // whose set is not yet visible.
                    lock (_refreshLock) { _lastRefreshUtc = DateTime.UtcNow; }
                    _logger.Debug("FailedScanCache refreshed: {Count} paths", next.Count);
                }
            }
            catch (Exception ex)
            {
                // Leave existing snapshot untouched on any error path.
                _logger.Debug(ex, "FailedScanCache refresh failed — keeping stale snapshot");
            }
        }

        /// <summary>
        /// Add a path to the cache so the same file isn't retried right away.
        /// </summary>
        public static void MarkFailed(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Copy-on-write: a new set is built and published, and the one readers hold is never
            // mutated. A later Refresh replaces it wholesale, dropping local marks the server did
            // not list.
            lock (_refreshLock)
            {
                // Rebuild snapshot with the added path.
                if (_snapshot.Contains(path)) return;
                var next = new HashSet<string>(_snapshot, StringComparer.OrdinalIgnoreCase);
                next.Add(path);
                _snapshot = next;
            }
        }
    }
}
