using PRIVIVIK.Cast;

namespace ZalreRio.Shell.Cast;

// What the Cast host holds across its hub seams: the Listen Here holder lease
// and its check-in and recovery clocks (under Gate; OwnershipEffects orders the
// hub calls that change ownership), the conversion memory of the current cast,
// and the status publication hooks the seams install.
internal sealed class CastHubState
{
    public readonly object Gate = new();
    public readonly SemaphoreSlim OwnershipEffects = new(1, 1);
    public int LatestAttempt;
    public CastHolderLease? StartLease;
    public string? Id;
    public string? Token;
    public string? WantedId;
    public DateTime LastCheckInUtc = DateTime.MinValue;
    public DateTime LastCheckInLog = DateTime.MinValue;
    public DateTime LastRecoveryUtc = DateTime.MinValue;
    public bool Recovering;
    public volatile bool Exiting;
    public readonly CastConversionState Conversion = new();
    public Func<Task> FlushStatus = () => Task.CompletedTask;
    public Func<Func<CastStatusSnapshot>, Task> StatusHeartbeat = _ => Task.CompletedTask;
}

// The hub's conversion as the last queue read saw it (/system/features), the
// codec class MusicBee reported per source, and which log lines this cast has
// already said.
internal sealed class CastConversionState
{
    readonly object _gate = new();
    readonly Dictionary<string, string> _kinds = new(StringComparer.Ordinal);
    bool _transcodeReady;
    string? _format;
    bool _unknownFormatSaid;
    (bool Ready, string? Format, int SpeakerFiles)? _lastLine;

    // The hub converts, to a format the Shell has a content type for.
    public bool Ready
    {
        get { lock (_gate) return _transcodeReady && CastHubSeams.ConvertedContentType(_format) != null; }
    }

    // A new cast says its conversion lines afresh.
    public void NewCast()
    {
        lock (_gate) { _unknownFormatSaid = false; _lastLine = null; }
    }

    // True once per cast: the first time an unknown conversion format is met.
    public bool FirstUnknownFormatThisCast()
    {
        lock (_gate)
        {
            if (_unknownFormatSaid) return false;
            _unknownFormatSaid = true;
            return true;
        }
    }

    // Keeps what a read learned; the line is said at Info the first time in a
    // cast, at Debug when it changes, and not at all when it repeats.
    public ConversionLine Remember(bool transcodeReady, string format,
        IDictionary<string, string> kinds, int speakerFiles)
    {
        lock (_gate)
        {
            _transcodeReady = transcodeReady;
            _format = format;
            foreach (var kind in kinds) _kinds[kind.Key] = kind.Value;
            var line = (transcodeReady, format, speakerFiles);
            var said = _lastLine;
            _lastLine = line;
            return said is null ? ConversionLine.Info
                : said.Value != line ? ConversionLine.Debug : ConversionLine.None;
        }
    }

    public void RememberSourceKind(string url, string kind)
    {
        if (url == null) return;
        lock (_gate) _kinds[url] = kind;
    }

    // The converted form the speaker gets when it refuses the original, or null.
    public CastItem? ConvertedForm(CastItem item)
    {
        lock (_gate)
            return CastHubSeams.ConvertedForm(item, KindOf(item), _transcodeReady, _format);
    }

    // Whether the hub would convert the item when its conversion is on.
    public bool WouldConvert(CastItem item)
    {
        if (item == null) return false;
        lock (_gate) return CastHubSeams.NeedsConversion(item.Url, KindOf(item));
    }

    string? KindOf(CastItem? item) =>
        item?.Url != null && _kinds.TryGetValue(item.Url, out var kind) ? kind : null;
}

// The preferred speaker as the plugin asks for it (POST /meta/cast/preferred).
// Source is the caller context the request came from.
internal sealed record PreferredSpeakerRequest(string Lifetime, long Revision, bool Enabled,
    string ReceiverId, string ReceiverName, bool Suppressed, CastQueueMode Mode,
    CastRemoteQueuePolicy Policy, string? Source, bool ConnectRequested,
    CastControllerIdentity? Controller);

// Refuses switching the SMTC target to another hub while a cast plays from
// the current one: the speaker fetches its tracks from that hub.
internal sealed class CastSwitchGuard
{
    readonly Func<CastHost?> _cast;
    readonly Func<Smtc.BridgeHost> _bridge;
    readonly ShellConfig _config;

    CastSwitchGuard(Func<CastHost?> cast, Func<Smtc.BridgeHost> bridge, ShellConfig config)
    {
        _cast = cast;
        _bridge = bridge;
        _config = config;
    }

    public static CastSwitchGuard Over(Func<CastHost?> cast, Func<Smtc.BridgeHost> bridge, ShellConfig config) =>
        new(cast, bridge, config);

    public bool Refuses(string host, int port, out string castSpeaker)
    {
        castSpeaker = "";
        var cast = _cast();
        if (cast is null || !cast.IsActive) return false;
        var current = _bridge()?.CurrentTarget ?? _config.Host + ":" + _config.Port;
        var colon = current.LastIndexOf(':');
        if (colon > 0 && int.TryParse(current.Substring(colon + 1), out var currentPort)
            && currentPort == port
            && Sac.SacIdentity.NormalizeHost(current.Substring(0, colon)) == Sac.SacIdentity.NormalizeHost(host))
            return false;
        var receiver = cast.Status.Receiver;
        castSpeaker = receiver?.Name ?? receiver?.Address ?? "a speaker";
        return true;
    }
}

internal static class CastSwitchRules
{
    public static string RefusalMessage(string speaker) =>
        "Casting to " + speaker + " plays from the current hub; stop casting before switching the target.";
}
