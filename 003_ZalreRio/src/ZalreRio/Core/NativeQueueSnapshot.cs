using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>What one native queue transaction came to (NativeQueueTransaction, QueueHandlers).</summary>
    public enum NativeQueueTransactionOutcome
    {
        Unknown,
        Unavailable,
        Busy,
        NotStarted,
        Changed,
        Superseded,
        Applied,
        Confirmed = Applied, // NativeQueueTransaction writes Confirmed, QueueHandlers reads Applied
        Divergent
    }

    /// <summary>
    /// One read of MusicBee's now-playing list: its files, the current row and position, the rows
    /// still to play in play order, and (when asked) each row's raw track number, which tells CUE
    /// rows of one file apart. IsCurrent re-reads the list and says whether it still matches.
    /// </summary>
    public sealed class NativeQueueSnapshot
    {
        private const string MismatchPrefix = "native queue changed: ";

        public long? QueueVersion { get; private set; }
        public int CurrentIndex { get; private set; }
        public int CurrentPosition { get; private set; }
        public IReadOnlyList<string> Files { get; private set; }
        public IReadOnlyList<string> RawTrackNumbers { get; private set; }
        public IReadOnlyList<int> PlayOrder { get; private set; }

        /// <summary>
        /// Reads the list. includeRaw adds the raw track numbers; capture (a read that a later
        /// edit will be checked against) always includes them.
        /// </summary>
        public static bool TryRead(IMusicBeeApi api, Func<long> readVersion,
            out NativeQueueSnapshot snapshot, out string reason,
            bool includeRaw = false, bool capture = false)
        {
            snapshot = null;
            reason = null;
            if (api == null) { reason = "MusicBee API unavailable"; return false; }
            try
            {
                long? before = readVersion?.Invoke();
                var files = new List<string>();
                for (string url; !string.IsNullOrEmpty(url = api.NowPlayingList_GetListFileUrl(files.Count));)
                    files.Add(url);
                List<string> raw = null;
                if (includeRaw || capture)
                {
                    raw = new List<string>(files.Count);
                    for (int i = 0; i < files.Count; i++)
                        raw.Add(api.NowPlayingList_GetFileTag(i, MetaDataType.TrackNo) ?? "");
                }
                int current = api.NowPlayingList_GetCurrentIndex();
                var order = new List<int>();
                for (int offset = 1; current >= 0 && offset < files.Count; offset++)
                {
                    int next = api.NowPlayingList_GetNextIndex(offset);
                    if (next < 0 || next >= files.Count || next == current || order.Contains(next)) break;
                    order.Add(next);
                }
                int position = api.Player_GetPosition();
                long? after = readVersion?.Invoke();
                if (before != after)
                {
                    reason = MismatchPrefix + "the list was edited while it was read";
                    return false;
                }
                snapshot = new NativeQueueSnapshot
                {
                    QueueVersion = after,
                    CurrentIndex = current < files.Count ? current : -1,
                    CurrentPosition = position,
                    Files = files,
                    RawTrackNumbers = raw,
                    PlayOrder = order
                };
                return true;
            }
            catch (Exception e)
            {
                reason = "native queue read failed: " + e.Message;
                return false;
            }
        }

        /// <summary>True when the list still has this read's version, files, raw numbers and current row.</summary>
        public bool IsCurrent(IMusicBeeApi api, Func<long> readVersion, out string reason)
        {
            if (!TryRead(api, readVersion, out NativeQueueSnapshot now, out reason, RawTrackNumbers != null))
                return false;
            if (now.QueueVersion != QueueVersion)
                reason = MismatchPrefix + "version " + QueueVersion + " is now " + now.QueueVersion;
            else if (!now.Files.SequenceEqual(Files, StringComparer.OrdinalIgnoreCase))
                reason = MismatchPrefix + "files differ";
            else if (RawTrackNumbers != null && !now.RawTrackNumbers.SequenceEqual(RawTrackNumbers))
                reason = MismatchPrefix + "track numbers differ";
            else if (now.CurrentIndex != CurrentIndex)
                reason = MismatchPrefix + "current row " + CurrentIndex + " is now " + now.CurrentIndex;
            else
                return true;
            return false;
        }

        /// <summary>True when reason is IsCurrent's "the list changed" rather than a failed read.</summary>
        public static bool IsCurrentMismatch(string reason)
        {
            return reason != null && reason.StartsWith(MismatchPrefix, StringComparison.Ordinal);
        }
    }
}
