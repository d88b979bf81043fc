/*
 * Holds the data that moves through casting: where playback stopped, who holds a session, reports
 * of what played, the full status snapshot, skipped items and the start phases. SpeakerRow finds
 * which row in a list of keys matches the current track, using the keys that follow it to choose
 * among repeats. Two exception types report failed or interrupted queue commands, one of them
 * carrying a separate code.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PRIVIVIK.Cast;

public sealed class CastStopPlacement
{
    public const int PositionToleranceMs = 250;
    public string Url { get; }
    public int CueTrack { get; }
    public long CueStartMs { get; }
    public long DurationMs { get; }
    public long PositionMs { get; }
    public CastStopPlacement(CastItem item, long positionMs) : this(item, positionMs, null) { }
    /// <summary>
    /// Uses the explicit duration when one is given, otherwise the item's own. The position is
    /// capped at that duration only if a duration was passed in or the duration is positive, then
    /// floored at zero. With item duration 0 and no override, 5000 stays 5000. With an override of
    /// 0, 5000 becomes 0. With -40, it becomes 0.
    /// </summary>
    public CastStopPlacement(CastItem item, long positionMs, long? durationMs)
    {
        Url = item.Url; CueTrack = item.CueTrack; CueStartMs = item.CueStartMs;
        DurationMs = durationMs ?? item.DurationMs;
        PositionMs = Math.Max(0, (durationMs.HasValue || DurationMs > 0)
            ? Math.Min(positionMs, DurationMs) : positionMs);
    }
}

public sealed class CastHolderLease
{
    public string Holder { get; }
    public string OwnershipToken { get; }
    public int Generation { get; }
    public CastHolderLease(string holder, string ownershipToken, int generation)
    { Holder = holder; OwnershipToken = ownershipToken; Generation = generation; }
}

public sealed class CastPlayReport
{
    public string? Url { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public long CueStartMs { get; set; }
    public bool IsCueTrack { get; set; }
    public bool Abandoned { get; set; }
}

public sealed class CastStatusSnapshot
{
    public CastControllerIdentity? Controller { get; set; }
    public string? DestinationId { get; set; }
    public bool IdlePlaybackAvailable { get; set; }
    public CastQueueMode QueueMode { get; set; }
    public CastRemoteQueuePolicy RemoteQueuePolicy { get; set; }
    public bool QueueModeChanging { get; set; }
    public string? QueueConfigurationToken { get; set; }
    public string? QueueConfigurationRequestId { get; set; }
    public string? QueueConfigurationOutcome { get; set; }
    public string? QueueConfigurationErrorCode { get; set; }
    public string? QueueConfigurationError { get; set; }
    public string? SessionId { get; set; }
    public long AdmissionSequence { get; set; }
    public long PublishSequence { get; set; }
    public bool Active { get; set; }
    public bool MusicBeeOwned { get; set; }
    public bool Joined { get; set; }
    public DateTime? ResumeUntilUtc { get; set; }
    public DateTime? MediaAccessUntilUtc { get; set; }
    public CastReceiver? Receiver { get; set; }
    public string? PlayerState { get; set; }
    public CastItem? CurrentItem { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public List<CastItem>? Items { get; set; }
    public bool CanSeek { get; set; }
    public double? Volume { get; set; }
    public bool? Muted { get; set; }
    public string? LastError { get; set; }
    public string? MirrorNote { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? Phase { get; set; }
    public List<CastSkip>? Skipped { get; set; }
    public string StartSource { get; set; } = "unknown";
    public int ConnectedIdleVersion { get; set; } = 1;
}

public sealed class CastSkip { public string? Url; public string? Title; public string? Reason; }

public static class CastStartPhase
{
    public const string Preparing = "Preparing";
    public const string Converting = "Converting";
    public const string Connecting = "Connecting";
    public const string Sending = "Sending";
    internal static readonly string[] Order = { Preparing, Converting, Connecting, Sending };
}

internal static class SpeakerRow
{
    /// <summary>
    /// This many following keys must match for ContextMatches to succeed, fewer when the upcoming
    /// list is shorter.
    /// </summary>
    public const int AnchorContext = 3;
    /// <summary>
    /// Returns -1 when no row carries currentKey. Among matching rows, the one whose following keys
    /// agree longest with upcomingKeys wins. Example: rows [a,b,a,c] with current a and upcoming
    /// [c] give row 0 a prefix of 0 and row 2 a prefix of 1, so 2 is returned.
    /// </summary>
    public static int Locate(IList<string> rowKeys, IList<int?>? rowMbIndexes,
        string currentKey, IList<string> upcomingKeys, int? currentMbIndex)
    {
        int anchored = -1, anchoredPrefix = -1; bool anchoredIndex = false;
        for (int r = 0; r < rowKeys.Count; r++)
        {
            if (rowKeys[r] != currentKey) continue;
            int prefix = CommonPrefix(rowKeys, r + 1, upcomingKeys);
            // Counts only when both indexes are present and the row lies inside rowMbIndexes.
            bool indexed = currentMbIndex != null && rowMbIndexes != null && r < rowMbIndexes.Count
                && rowMbIndexes[r] == currentMbIndex;
            // Because the best score starts at -1, the first matching row is taken even with no
            // context. A later row replaces it only with a longer prefix, or with an equal prefix
            // plus an index match the current best lacks. Other ties keep the earlier row.
            if (prefix > anchoredPrefix || (prefix == anchoredPrefix && indexed && !anchoredIndex))
            { anchored = r; anchoredPrefix = prefix; anchoredIndex = indexed; }
        }
        return anchored;
    }
    public static bool ContextMatches(IList<string> rowKeys, int row, IList<string> upcomingKeys)
        => CommonPrefix(rowKeys, row + 1, upcomingKeys) >= Math.Min(AnchorContext, upcomingKeys.Count);
    public static int CommonPrefix(IList<string> rowKeys, int start, IList<string> upcomingKeys)
    {
        int n = 0;
        while (start + n < rowKeys.Count && n < upcomingKeys.Count && rowKeys[start + n] == upcomingKeys[n]) n++;
        return n;
    }
}

public sealed class CastQueueCommandException : InvalidOperationException
{
    public string Code { get; }
    public CastQueueCommandException(string code, string message) : base(message) { Code = code; }
}

public sealed class CastQueueChangedException : InvalidOperationException
{
    public CastQueueChangedException(string message) : base(message) { }
}
