using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace PRIVIVIK.Cast
{
    /// <summary>Identity of the machine controlling the cast.</summary>
    public sealed class CastControllerIdentity
    {
        public string MachineName { get; }
        public string DisplayName { get; }
        public string Address { get; }
        public int Port { get; }
        private CastControllerIdentity(string name, string address, int port, string displayName)
        { MachineName = name; Address = address; Port = port; DisplayName = displayName; }

        /// <summary>Closed queue-origin vocabulary; anything else is unknown.</summary>
        public static string Source(string source)
        { return source == "musicbee" || source == "web" || source == "preferred" ? source : "unknown"; }

        public Dictionary<string, object> ToPayload()
        {
            return new Dictionary<string, object> {
                ["machineName"] = MachineName, ["displayName"] = DisplayName,
                ["address"] = Address, ["port"] = Port
            };
        }
    }

    /// <summary>Where a stopped item is placed when playback resumes.</summary>
    public sealed class CastStopPlacement
    {
        public const int PositionToleranceMs = 250;
        public CastStopPlacement(CastItem item, long positionMs) : this(item, positionMs, null) { }
        public CastStopPlacement(CastItem item, long positionMs, long? durationMs)
        {
            Url = item.Url;
            CueTrack = item.CueTrack;
            CueStartMs = item.CueStartMs;
            // A passed duration overrides the item's own duration.
            long duration = durationMs.HasValue ? durationMs.Value : item.DurationMs;
            DurationMs = duration;
            // Explicit durations always clamp, even when zero. Item durations clamp only when
            // positive, since zero or less means unknown. The result never goes below 0. For
            // example, 5000 with a duration of 3000 gives 3000, and -20 gives 0.
            PositionMs = Math.Max(0L, durationMs.HasValue || duration > 0
                ? Math.Min(positionMs, duration) : positionMs);
        }
        public string Url { get; }
        public int CueTrack { get; }
        public long CueStartMs { get; }
        public long DurationMs { get; }
        /// <summary>Position when Stop was pressed, clamped to the duration when one is known.</summary>
        public long PositionMs { get; }
    }

    /// <summary>Lease identity of the current cast holder.</summary>
    public sealed class CastHolderLease
    {
        public CastHolderLease(string holder, string ownershipToken, int generation)
        { Holder = holder; OwnershipToken = ownershipToken; Generation = generation; }
        public string Holder { get; }
        public string OwnershipToken { get; }
        public int Generation { get; }
    }

    /// <summary>One track-play observation.</summary>
    public sealed class CastPlayReport
    {
        public string Url { get; set; }
        /// <summary>How far the track got.</summary>
        public long PositionMs { get; set; }
        /// <summary>The observed length of the track.</summary>
        public long DurationMs { get; set; }
        /// <summary>Start offset when the item is a CUE track.</summary>
        public long CueStartMs { get; set; }
        /// <summary>True for a CUE track.</summary>
        public bool IsCueTrack { get; set; }
        /// <summary>True when the play was abandoned without being observed.</summary>
        public bool Abandoned { get; set; }
    }

    public sealed class CastStatusSnapshot
    {
        public CastControllerIdentity Controller { get; set; }
        public string DestinationId { get; set; }
        public bool IdlePlaybackAvailable { get; set; }
        /// <summary>
        /// Starts as "unknown", the same fallback that Source returns for unrecognised origins.
        /// </summary>
        public string StartSource { get; set; } = "unknown";
        public CastQueueMode QueueMode { get; set; }
        public CastRemoteQueuePolicy RemoteQueuePolicy { get; set; }
        public bool QueueModeChanging { get; set; }
        public string QueueConfigurationToken { get; set; }
        public string QueueConfigurationRequestId { get; set; }
        public string QueueConfigurationOutcome { get; set; }
        public string QueueConfigurationErrorCode { get; set; }
        public string QueueConfigurationError { get; set; }
        public int ConnectedIdleVersion { get; set; } = 1;
        public string SessionId { get; set; }
        public long AdmissionSequence { get; set; }
        /// <summary>Monotonic sequence of published snapshots.</summary>
        public long PublishSequence { get; set; }
        public bool Active { get; set; }
        public bool MusicBeeOwned { get; set; }
        public bool Joined { get; set; }
        public DateTime? ResumeUntilUtc { get; set; }
        public DateTime? MediaAccessUntilUtc { get; set; }
        public CastReceiver Receiver { get; set; }
        public string PlayerState { get; set; }
        public CastItem CurrentItem { get; set; }
        public long PositionMs { get; set; }
        public long DurationMs { get; set; }
        public List<CastItem> Items { get; set; }
        public bool CanSeek { get; set; }
        public double? Volume { get; set; }
        public bool? Muted { get; set; }
        public string LastError { get; set; }
        public string MirrorNote { get; set; }
        /// <summary>When this snapshot was last updated.</summary>
        public DateTime UpdatedUtc { get; set; }
        public string Phase { get; set; }
        public List<CastSkip> Skipped { get; set; }
    }

    public sealed class CastSkip
    {
        public string Url;
        public string Title;
        public string Reason;
    }

    /// <summary>The four pre-start phases, in the order they occur.</summary>
    public static class CastStartPhase
    {
        public const string Preparing = "Preparing"; public const string Converting = "Converting";
        public const string Connecting = "Connecting"; public const string Sending = "Sending";
        internal static readonly string[] Order =
            { Preparing, Converting, Connecting, Sending };
    }

    /// <summary>Row arithmetic for matching the queue against the speaker's list.</summary>
    internal static class SpeakerRow
    {
        public const int AnchorContext = 3;
        /// <summary>Among rows showing the current track, picks the one whose following rows
        /// agree longest with the upcoming tracks. On a tie, the row at MusicBee's index wins;
        /// otherwise the first such row is kept. Returns -1 when no row matches.</summary>
        public static int Locate(IList<string> rowKeys, IList<int?> rowMbIndexes, string currentKey,
            IList<string> upcomingKeys, int? currentMbIndex)
        {
            // bestLen starts at -1 so the first row showing the current track is taken even when
            // no following rows agree.
            int anchor = -1, bestLen = -1; bool atIndex = false;
            for (int i = 0; i < rowKeys.Count; i++)
            {
                if (rowKeys[i] != currentKey) continue;
                int len = CommonPrefix(rowKeys, i + 1, upcomingKeys);
                // The index list may be null or shorter than the key list. Rows with no index
                // entry, or a null entry, never count as at MusicBee's index.
                bool ix = currentMbIndex.HasValue && rowMbIndexes != null && i < rowMbIndexes.Count
                          && rowMbIndexes[i] == currentMbIndex.Value;
                // A tie replaces the kept row only when the kept row is not at the index. So the
                // first at-index row among equal prefixes wins. For rows [A,B,C,A,B,D], current A
                // and upcoming [B,C], row 0 scores 2 and row 3 scores 1, so 0 is returned.
                if (len > bestLen || (len == bestLen && ix && !atIndex))
                { anchor = i; bestLen = len; atIndex = ix; }
            }
            return anchor;
        }
        /// <summary>True when the rows after the given row agree with the upcoming tracks
        /// for at least the anchor context.</summary>
        public static bool ContextMatches(IList<string> rowKeys, int row, IList<string> upcomingKeys)
        {
            // With fewer upcoming tracks than AnchorContext, all of them must match. With none
            // upcoming, this is always true. For example, 2 upcoming need 2 matching rows, and 5
            // upcoming need 3.
            return CommonPrefix(rowKeys, row + 1, upcomingKeys)
                    >= Math.Min(AnchorContext, upcomingKeys.Count);
        }
        public static int CommonPrefix(IList<string> rowKeys, int start, IList<string> upcomingKeys)
        {
            // Counting stops at the end of either list or at the first mismatch. A start at or
            // past the row count yields 0.
            int n = 0; while (start + n < rowKeys.Count && n < upcomingKeys.Count
                              && rowKeys[start + n] == upcomingKeys[n]) n++; return n;
        }
    }
}
