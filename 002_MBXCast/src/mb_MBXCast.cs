/*
 * Builds the human-readable status lines about a ZalreRio bridge inside a MusicBee instance, and
 * defines the data carriers that hold bridge state, preferred receivers, playback receipts and
 * follow requests and outcomes. The AboutInfo methods are pure string builders: each takes flags
 * and text, picks one message by checking the flags in a fixed order, and keeps no state.
 * BridgeState exposes only internal setters, so code in this assembly fills it and code outside
 * can only read it. The receipt, follow target and follow outcome types are immutable once
 * constructed, while PreferredReceiver is a plain settable pair.
 */
using System;
using System.Reflection;

namespace MBXCast
{
    /// <summary>Product, version and status text.</summary>
    public static class AboutInfo
    {
        public const string Product = "MBXCast";
        public const string Tagline = "Your music across the void. Chrome/Google Cast Control";
        public const string Author = "Dorvelor LLC";

        /// <summary>Release version from the assembly metadata.</summary>
        public static string Version
        {
            get
            {
                var assembly = typeof(AboutInfo).Assembly;
                var information = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (information != null && !string.IsNullOrWhiteSpace(information.InformationalVersion))
                    return information.InformationalVersion;
                // The null-conditional plus coalesce makes the result "unknown" rather than null
                // when the assembly name carries no version.
                return assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }

        /// <summary>
        /// A null machine is shown as "this machine", so a connected bridge always names some
        /// location.
        /// </summary>
        public static string Bridge(bool available, string machine) =>
            available ? "Bridge: connected to ZalreRio on " + (machine ?? "this machine")
                      : "Bridge: ZalreRio not detected in this MusicBee instance";

        /// <summary>
        /// instancePath is not checked; string concatenation turns a null path into an empty
        /// string, which leaves just the "MusicBee instance: " prefix.
        /// </summary>
        public static string Instance(bool available, string instancePath) =>
            available ? "MusicBee instance: " + instancePath
                      : "Enable ZalreRio in this MusicBee instance to connect.";

        public static string Engine(
            bool available,
            string address,
            string location,
            bool addressFallback) =>
            available && !string.IsNullOrWhiteSpace(address)
                ? "Cast engine: " + (location ?? "location unknown") + " " + address + " (configured)" +
                  (addressFallback ? "\nInvalid configured address; ZalreRio uses its local engine." : "") +
                  "\nAddress and pairing: ZalreRio settings > Network Status."
                : "Cast engine: connection details unavailable";

        public static string Cast(
            bool available,
            bool active,
            bool fresh,
            bool? musicBeeOwned,
            string castMode,
            string receiverName,
            string playerState)
        {
            // The checks run in order (not connected, no active Cast, then details), so the
            // ownership and mode text only appear for an active Cast on a connected bridge.
            if (!available)
            {
                return "Cast: unavailable until ZalreRio connects.";
            }
            if (!active)
            {
                return "Cast: none.";
            }
            // The nullable flag has three outcomes: true, false, and null for a payload that did
            // not report the queue source.
            string owner = musicBeeOwned == true
                ? "MusicBee queue source reported; local attachment is shown below"
                : (musicBeeOwned == false
                    ? "session queue; MusicBee ownership not reported"
                    : "queue source not reported (older ZalreRio)");
            // The match is exact and case-sensitive, so "Dedicated" or null falls to "Mode not
            // reported".
            string mode = castMode switch
            {
                "dedicated" => "Exclusive - no one else may add [dedicated]",
                "shared" => "Shared - others may add [shared]",
                _ => "Mode not reported",
            };
            // Example: owner null, mode "shared", fresh false and receiver "Kitchen" with a blank
            // player state give "Cast: queue source not reported (older ZalreRio).", "Shared -
            // others may add [shared] (last status is stale)" and "Receiver: Kitchen" on three
            // lines.
            string value = "Cast: " + owner + ".\n" + mode + (fresh ? "" : " (last status is stale)");
            // The receiver line is added only for a non-blank name, and the player state is
            // appended only when that is non-blank too.
            if (!string.IsNullOrWhiteSpace(receiverName))
                value += "\nReceiver: " + receiverName +
                    (string.IsNullOrWhiteSpace(playerState) ? "" : " - " + playerState);
            return value;
        }

        public static string Controller(BridgeState state)
        {
            // When state is null, state?.Available yields null and the check is already true, so
            // the short-circuit keeps state.Active from being read on a null object.
            if (state?.Available != true || !state.Active)
                return "Controller: no active Cast reported";
            if (string.IsNullOrWhiteSpace(state.ControllerMachine))
                return "Controller: not reported (older version or joined session)";
            // Address and port are appended independently. A machine "DESK", no address, port 8009
            // and no start source give "Controller: DESK:8009; start source: unknown", with "
            // (stale)" added when Fresh is false.
            return "Controller: " + state.ControllerMachine +
                (string.IsNullOrWhiteSpace(state.ControllerAddress) ? "" : " - " + state.ControllerAddress) +
                (state.ControllerPort.HasValue ? ":" + state.ControllerPort.Value : "") +
                "; start source: " + (state.StartSource ?? "unknown") +
                (state.Fresh ? "" : " (stale)");
        }

        /// <summary>
        /// A blank queueDriver on a connected bridge is shown as "not reported (older ZalreRio)";
        /// any other text is passed through unchanged.
        /// </summary>
        public static string Driver(bool available, string queueDriver) => !available
            ? "Driving MusicBee's queue: unknown until ZalreRio connects."
            : "Driving MusicBee's queue: " + (string.IsNullOrWhiteSpace(queueDriver)
                ? "not reported (older ZalreRio)"
                : queueDriver);
    }

    /// <summary>
    /// Snapshot of one bridge status report; ReceivedUtcTicks is a long tick count in UTC, and the
    /// nullable members keep "not reported" apart from false or zero.
    /// </summary>
    public sealed class BridgeState
    {
        public bool Available { get; internal set; }
        public bool Enabled { get; internal set; }
        public bool Active { get; internal set; }
        public bool Fresh { get; internal set; }
        public bool Pending { get; internal set; }
        public string Generation { get; internal set; }
        public string InstancePath { get; internal set; }
        public string BridgeMachine { get; internal set; }
        public string ControllerMachine { get; internal set; }
        public string ControllerAddress { get; internal set; }
        public int? ControllerPort { get; internal set; }
        public string StartSource { get; internal set; }
        public bool? ReportedMusicBeeOwnership { get; internal set; }
        public string EngineAddress { get; internal set; }
        public string EngineLocation { get; internal set; }
        public bool EngineAddressFallback { get; internal set; }
        public bool ConnectionSettingsAvailable { get; internal set; }
        public string ReceiverName { get; internal set; }
        public string ReceiverAddress { get; internal set; }
        public string PlayerState { get; internal set; }
        public double? Volume { get; internal set; }
        public bool? Muted { get; internal set; }
        public string Mode { get; internal set; }
        /// <summary>Compatibility state for payloads from an older ZalreRio.</summary>
        public string CastMode { get; internal set; }
        /// <summary>
        /// Holds only an explicitly assigned ownership; it stays null until the internal setter
        /// runs.
        /// </summary>
        private bool? _musicBeeOwned;
        public bool MusicBeeOwned
        {
            // Without an explicit value, ownership is derived from CastMode, so an older payload
            // whose CastMode is "dedicated" reads as owned and any other CastMode, including null,
            // reads as not owned.
            get => _musicBeeOwned ?? CastMode == "dedicated";
            internal set => _musicBeeOwned = value;
        }

        /// <summary>
        /// Lets callers tell an explicitly set ownership from one inferred from CastMode, since
        /// MusicBeeOwned alone looks the same in both cases.
        /// </summary>
        public bool MusicBeeOwnedKnown => _musicBeeOwned.HasValue;
        public string Policy { get; internal set; }
        public string QueueDriver { get; internal set; }
        public string Message { get; internal set; }
        public bool MessageIsError { get; internal set; }
        public long ReceivedUtcTicks { get; internal set; }
        public bool ControlConfirmed { get; internal set; }
        public bool PlaybackCapable { get; internal set; }
        public bool PlaybackAvailable { get; internal set; }
        public bool IdlePlaybackAvailable { get; internal set; }
        public string DestinationId { get; internal set; }
        public bool AttachmentCapable { get; internal set; }
        public bool FollowCapable { get; internal set; }
        public bool AutoHandoff { get; internal set; }
        public bool PreferredCapable { get; internal set; }
        public bool PreferredAvailable { get; internal set; }
        public bool PreferredEnabled { get; internal set; }
        public bool PreferredSuppressed { get; internal set; }
        public bool PreferredKeepOutput { get; internal set; }
        /// <summary>
        /// Starts as an empty array so readers can enumerate it without a null check, unless
        /// internal code assigns null.
        /// </summary>
        public PreferredReceiver[] PreferredReceivers { get; internal set; } = Array.Empty<PreferredReceiver>();
        public string PreferredReceiverId { get; internal set; }
        public string PreferredReceiverName { get; internal set; }
        public string PreferredLifetime { get; internal set; }
        public long PreferredRevision { get; internal set; }
        public string PreferredDefaultRequest { get; internal set; }
        public string PreferredDefaultPrevious { get; internal set; }
        public bool PreferredReleasePending { get; internal set; }
        public bool? PreferredConnectRequested { get; internal set; }
        public string PreferredFailure { get; internal set; }
        public bool PreferredFailureAffectsConnection { get; internal set; }
        public bool PreferredWakeCapable { get; internal set; }
        public bool PreferredWake { get; internal set; }
        public bool PreferredKeepAwake { get; internal set; }
        public bool PreferredWakeBlocked { get; internal set; }
        public string PreferredState { get; internal set; }
        public string PreferredMessage { get; internal set; }
        public string SessionId { get; internal set; }
        public long? AdmissionSequence { get; internal set; }
        public int? ItemId { get; internal set; }
        public int? NativeIndex { get; internal set; }
        public long? PositionMs { get; internal set; }
        public long? EstimatedPositionMs { get; internal set; }
        public long? DurationMs { get; internal set; }
        public long? CueStartMs { get; internal set; }

        /// <summary>
        /// Every other member keeps its default, so Available and Active are false; Controller then
        /// reports "no active Cast" and Cast reports "unavailable".
        /// </summary>
        internal static BridgeState Unavailable(string message) => new BridgeState { Message = message };
    }

    public sealed class PreferredReceiver
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Display text falls back to the id when the name is blank, so a receiver is still listed
        /// by its id.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(name) ? id : name;
    }

    /// <summary>
    /// Immutable reply to a native playback request; the item id and refusal code are optional and
    /// default to null when the constructor omits them.
    /// </summary>
    public sealed class NativePlaybackReceipt
    {
        public bool Acknowledged { get; }
        public string Generation { get; }
        public string SessionId { get; }
        public string RequestId { get; }
        public int? ItemId { get; }
        public string RefusalCode { get; }

        public NativePlaybackReceipt(
            bool acknowledged,
            string generation,
            string sessionId,
            string requestId,
            int? itemId = null,
            string refusalCode = null)
        {
            Acknowledged = acknowledged;
            Generation = generation;
            SessionId = sessionId;
            RequestId = requestId;
            ItemId = itemId;
            RefusalCode = refusalCode;
        }
    }

    /// <summary>
    /// Immutable description of an item to follow. Unlike BridgeState, its index, cue start and
    /// duration are non-nullable, so a caller must supply concrete values.
    /// </summary>
    public sealed class FollowTarget
    {
        public int ItemId { get; }
        public int PhysicalIndex { get; }
        public string RawSourceUrl { get; }
        public string SourceUrl { get; }
        public int CueTrack { get; }
        public long CueStartMs { get; }
        public long DurationMs { get; }
        public FollowTarget(
            int itemId,
            int physicalIndex,
            string rawSourceUrl,
            string sourceUrl,
            int cueTrack,
            long cueStartMs,
            long durationMs)
        {
            ItemId = itemId;
            PhysicalIndex = physicalIndex;
            RawSourceUrl = rawSourceUrl;
            SourceUrl = sourceUrl;
            CueTrack = cueTrack;
            CueStartMs = cueStartMs;
            DurationMs = durationMs;
        }
    }
    /// <summary>
    /// The physical index is nullable here, unlike in FollowTarget, so an outcome can carry no
    /// index while still giving the acknowledgment and outcome text.
    /// </summary>
    public sealed class FollowOutcome
    {
        public bool Acknowledged { get; }
        public string Outcome { get; }
        public int? PhysicalIndex { get; }
        public FollowOutcome(bool acknowledged, string outcome, int? physicalIndex)
        {
            Acknowledged = acknowledged;
            Outcome = outcome;
            PhysicalIndex = physicalIndex;
        }
    }
}
