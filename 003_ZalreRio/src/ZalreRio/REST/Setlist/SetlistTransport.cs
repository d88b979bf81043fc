/*
 * Lets Next and Previous move between timestamped entries inside one long file whose comment holds
 * a setlist. Both Try methods read the now-playing URL and position, look up entries through a
 * short-lived static cache, seek the player and return true with the entry's number. False means
 * the caller should perform its normal file-level action. A disabled setting, no entries or any
 * exception also gives false.
 */
using System;
using System.Collections.Generic;
using ZalreRio.Core;

namespace ZalreRio.REST.Setlist
{
    public static class SetlistTransport
    {
        private static readonly Logger _log = HubLogger.GetLogger("SetlistTransport");

        /// <summary>
        /// Guards the single cached URL and its entries. The cache holds one file at a time and
        /// also remembers a null result, so a file with no setlist is not re-parsed within the TTL.
        /// </summary>
        private static readonly object _cacheLock = new object();
        private static string _cacheFileUrl;
        private static List<SetlistEntry> _cacheEntries;
        private static DateTime _cacheStampUtc;
        private const int CacheTtlMs = 2000;
        // If we've been in the current entry this long, restart it instead of
        // jumping to the previous one (user pressed Previous mid-track, not
        // during the boundary window — typical music-player semantics).
        private const int RestartGraceMs = 2000;

        /// <summary>
        /// On true the seek has already been done, and entryIndex holds the entry's IndexNumber,
        /// which is 1-based.
        /// </summary>
        public static bool TryNext(IMusicBeeApi api, HubSettings settings, out int entryIndex)
        {
            entryIndex = 0;
            if (settings != null && settings.DisableSetlistAwareTransport) return false;

            try
            {
                string fileUrl = api.NowPlaying_GetFileUrl();
                var entries = GetEntries(api, fileUrl);
                if (entries == null || entries.Count == 0) return false;

                int pos = api.Player_GetPosition();
                int current = FindCurrentEntryIndex(entries, pos);
                if (current < 0)
                {
                    // Pre-roll region (before first timestamp). Jump forward to first.
                    api.Player_SetPosition(entries[0].StartTimeMs);
                    entryIndex = entries[0].IndexNumber;
                    return true;
                }
                if (current < entries.Count - 1)
                {
                    api.Player_SetPosition(entries[current + 1].StartTimeMs);
                    entryIndex = entries[current + 1].IndexNumber;
                    return true;
                }
                // Already on last entry — defer to default Next (which advances to next library track).
                return false;
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "Setlist-aware Next probe failed; falling through to file-level next");
                return false;
            }
        }

        public static bool TryPrevious(IMusicBeeApi api, HubSettings settings, out int entryIndex)
        {
            entryIndex = 0;
            if (settings != null && settings.DisableSetlistAwareTransport) return false;

            try
            {
                string fileUrl = api.NowPlaying_GetFileUrl();
                var entries = GetEntries(api, fileUrl);
                if (entries == null || entries.Count == 0) return false;

                int pos = api.Player_GetPosition();
                int current = FindCurrentEntryIndex(entries, pos);
                if (current < 0) return false; // pre-roll — let it pass to file-level Previous

                // For example, with entries at 0, 180,000 and 400,000 ms: at 181,500 ms the
                // elapsed time is 1,500, under the grace period, so playback jumps back to 0. At
                // 250,000 ms it restarts the current entry at 180,000.
                int elapsedInEntryMs = pos - entries[current].StartTimeMs;
                if (elapsedInEntryMs >= RestartGraceMs)
                {
                    // Restart current entry from its start (user pressed mid-track).
                    api.Player_SetPosition(entries[current].StartTimeMs);
                    entryIndex = entries[current].IndexNumber;
                    return true;
                }
                if (current > 0)
                {
                    api.Player_SetPosition(entries[current - 1].StartTimeMs);
                    entryIndex = entries[current - 1].IndexNumber;
                    return true;
                }
                return false; // already on first entry — let it be a (no-op or replay) at file level
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "Setlist-aware Previous probe failed; falling through to file-level previous");
                return false;
            }
        }

        /// <summary>
        /// Returns the last entry whose start is at or before the position, or -1 if the position
        /// precedes the first entry. The scan stops at the first later start, so it relies on
        /// ascending start times.
        /// </summary>
        private static int FindCurrentEntryIndex(List<SetlistEntry> entries, int positionMs)
        {
            int resolved = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].StartTimeMs <= positionMs) resolved = i;
                else break;
            }
            return resolved;
        }

        /// <summary>
        /// The lock is not held while tags are read and parsed, so two callers may both parse the
        /// same file; the last one to store wins, with identical results.
        /// </summary>
        private static List<SetlistEntry> GetEntries(IMusicBeeApi api, string fileUrl)
        {
            if (string.IsNullOrEmpty(fileUrl)) return null;

            lock (_cacheLock)
            {
                // A hit needs the same URL and an entry younger than CacheTtlMs, for example a
                // second Next press within 2 seconds.
                if (_cacheFileUrl == fileUrl && (DateTime.UtcNow - _cacheStampUtc).TotalMilliseconds < CacheTtlMs)
                    return _cacheEntries;
            }

            List<SetlistEntry> result = null;
            try
            {
                string comment = api.NowPlaying_GetFileTag(MetaDataType.Comment) ?? string.Empty;
                // Parsing runs only when SetlistDetector accepts the comment. A parse that yields
                // no entries leaves result null.
                if (SetlistDetector.IsSetlist(comment, 0))
                {
                    var setlist = SetlistParser.Parse(fileUrl, comment);
                    if (setlist != null && setlist.Entries != null && setlist.Entries.Count > 0)
                        result = setlist.Entries;
                }
            }
            catch { /* swallow — caller treats null as "not a setlist" */ }

            lock (_cacheLock)
            {
                _cacheFileUrl = fileUrl;
                _cacheEntries = result;
                _cacheStampUtc = DateTime.UtcNow;
            }

            return result;
        }
    }
}
