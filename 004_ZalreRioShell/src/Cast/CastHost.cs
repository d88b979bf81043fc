/*
 * Wraps a cast coordinator for the Shell. It finds Cast receivers with an mDNS scan, enriches each
 * one with an eureka_info probe, caches the list under _scanLock, and turns user or
 * preferred-speaker requests into coordinator starts, stops and queue commands. A one-second timer
 * runs from each start until nothing is active or starting; it sends status heartbeats and hub
 * check-ins. While that timer runs, a hub event socket forwards QueueChanged events so the queue
 * can be mirrored. Two counters mark a running start, which defers check-ins, and an automatic
 * start, whose log lines drop to Trace. Dispose cancels scans and probes and detaches a live or
 * resumable session rather than stopping it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVIK.Cast;
using SsdpCore;
using Timer = System.Threading.Timer;

namespace ZalreRio.Shell.Cast;

// The Shell-side cast host: discovers Cast receivers via mDNS
// (SsdpCore.MdnsScanner), starts/stops a cast, and runs the cast check-in timer.
internal sealed class CastHost : IDisposable
{
    // _googlecast._tcp is the service; name it once for the scan.
    const string ServiceType = "_googlecast._tcp";
    /// <summary>
    /// Millisecond value handed to MdnsScanner.ScanAsync on every discovery, along with the service
    /// type and the disposal token.
    /// </summary>
    const int ScanMs = 3000;
    static readonly Logger _log = ShellLog.GetLogger("Cast");

    /// <summary>
    /// Both properties read straight through to the coordinator; Status is the snapshot that
    /// StartAsync, StopAsync and the preferred-speaker controller compare against.
    /// </summary>
    public bool IsActive => _coordinator.IsActive;
    public CastStatusSnapshot Status => _coordinator.Status;
    // How fresh the receivers cache is: when the last scan finished, in UTC
    // (DateTime.MinValue while nothing is cached).
    public DateTime ScannedAtUtc { get { lock (_scanLock) return _scannedAtUtc; } }

    // One scan at a time: callers share a scan in progress, and a successful
    // scan is reused for CacheFor unless a rescan is forced.
    public Task<IReadOnlyList<CastReceiver>> ReceiversAsync(bool rescan)
    {
        lock (_scanLock)
        {
            // A scan still running is returned to every caller, so a forced rescan that arrives
            // mid-scan gets that scan's result instead of a second scan.
            if (_scan is { IsCompleted: false })
            {
                _log.Debug("Cast discovery: sharing the scan already in progress");
                return _scan; // everyone awaits the same scan — forced or not
            }
            // A cache hit needs all three conditions: the call is not forced, the last scan
            // succeeded (a faulted or cancelled task is never reused), and it finished under
            // CacheFor ago. A scan done 45 s ago is reused; one done 61 s ago starts a new scan.
            if (!rescan && _scan is { Status: TaskStatus.RanToCompletion }
                        && DateTime.UtcNow - _scannedAtUtc < CacheFor)
                return _scan;
            _log.Debug("Cast discovery: starting scan; forced={0}", rescan);
            // The assignment happens inside _scanLock, so the next caller sees the new task at
            // once; Task.Run moves discovery off the caller's thread.
            return _scan = Task.Run(ScanAsync);
        }
    }

    /// <summary>
    /// Publishes the list and its time together under _scanLock, so StartAsync never pairs a list
    /// with another scan's time. If discovery throws, neither is updated and the returned task
    /// faults.
    /// </summary>
    async Task<IReadOnlyList<CastReceiver>> ScanAsync()
    {
        IReadOnlyList<CastReceiver> found = await _discoverReceivers().ConfigureAwait(false);
        lock (_scanLock)
        {
            _receivers = found;
            _scannedAtUtc = DateTime.UtcNow;
        }
        // While an automatic start is running, the result line goes to Trace.
        string message = "Cast receivers: " + found.Count + " found ("
            + string.Join(", ", found.Select(r => r.Name + " " + r.Address)) + ")";
        // Automatic starts can repeat, so their scan summary stays out of the Info log.
        if (Volatile.Read(ref _automaticStarting) != 0)
            _log.Trace(message);
        else
            _log.Info(message);
        return found;
    }

    // One mDNS scan for the Cast service type; receivers are de-duplicated by id.
    async Task<IReadOnlyList<CastReceiver>> DiscoverReceiversAsync()
    {
        // The scanner is disposed when the method returns, and its log lines go through LogMdns.
        using var scanner = new MdnsScanner(LogMdns);
        // The disposal token lets Dispose cut a scan short; the cancellation then surfaces from
        // the shared scan task.
        List<MdnsService> services = await scanner.ScanAsync(ServiceType, ScanMs, _disposing.Token).ConfigureAwait(false);
        var found = new List<CastReceiver>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in services)
        {
            // A service without an address can be neither probed nor connected to, so it is
            // dropped.
            if (string.IsNullOrEmpty(s.IPAddress)) continue;
            var receiver = CastReceiverParser.FromMdns(s.Name, s.IPAddress, s.Port, s.Properties);
            // HashSet.Add returns false for an id already seen (ignoring case), so the first
            // service with a given id wins and later announcements of it are skipped.
            if (seen.Add(receiver.Id))
                found.Add(receiver);
        }
        // The eureka_info probes run in parallel, each bounded by the short
        // EurekaTimeout, before the list is sorted by name.
        await Task.WhenAll(found.Select(ApplyEurekaAsync)).ConfigureAwait(false);
        // The sort comes after the probes because ApplyEurekaInfo may replace the mDNS name the
        // list is ordered by.
        found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return found;
    }

    /// <summary>
    /// Errors and warnings always surface. Info is kept only while no automatic start runs;
    /// everything else, including Info during an automatic start, goes to Trace.
    /// </summary>
    void LogMdns(TraceLevel level, string message)
    {
        if (level == TraceLevel.Error) _log.Error("mdns: " + message);
        else if (level == TraceLevel.Warning) _log.Warn("mdns: " + message);
        else if (level == TraceLevel.Info && Volatile.Read(ref _automaticStarting) == 0) _log.Info("mdns: " + message);
        else _log.Trace("mdns: " + message);
    }

    async Task ApplyEurekaAsync(CastReceiver r)
    {
        // An IPv6 literal contains colons and must be wrapped in brackets inside a URL, or the
        // :8008 suffix would not parse as the port. IPv4 addresses pass through unchanged.
        string host = r.Address.Contains(':') ? "[" + r.Address + "]" : r.Address;
        // Eureka is a shared static HttpClient whose one-second Timeout bounds each probe. A
        // timeout surfaces as TaskCanceledException and is caught below, so a slow receiver holds
        // up the list by about that second.
        try
        {
            // One bounded GET, cancelled with the host's disposal.
            string json = await Eureka.GetStringAsync(
                "http://" + host + ":8008/setup/eureka_info?options=detail",
                _disposing.Token).ConfigureAwait(false);
            // Reached only after a successful read; the parser updates the receiver object in
            // place, the same object already in the list.
            CastReceiverParser.ApplyEurekaInfo(r, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Expected when the port :8008 listener isn't eureka_info or the
            // scan is cancelled: keep the mDNS name.
            _log.Debug("Cast receiver {0} ({1}): eureka_info unread ({2}); keeping the mDNS name",
                r.Name, r.Address, ex.Message);
        }
    }
    /// <summary>
    /// A factory rather than a client: it is called again at each check-in and each Play Now.
    /// </summary>
    readonly Func<HubClient> _hub;
    /// <summary>
    /// Can be replaced through the constructor; it defaults to DiscoverReceiversAsync.
    /// </summary>
    readonly Func<Task<IReadOnlyList<CastReceiver>>> _discoverReceivers;
    readonly PRIVIVIK.Cast.CastCoordinator _coordinator;
    /// <summary>
    /// Shared hub state: the same instance goes to CastHubSeams.Build, is read under its Gate by
    /// the tick, is flushed by LeaveAsync and is marked Exiting by Dispose.
    /// </summary>
    readonly CastHubState _state = new();
    readonly PreferredSpeakerController _preferred;
    readonly HubEventSocket _events;
    /// <summary>
    /// Non-null exactly while check-ins run; it is read and written only under _timerLock.
    /// </summary>
    Timer? _checkIns;
    readonly object _timerLock = new();
    static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);
    static readonly TimeSpan EurekaTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// One static client for every probe across all instances, with EurekaTimeout as its
    /// per-request limit.
    /// </summary>
    static readonly HttpClient Eureka = new() { Timeout = EurekaTimeout };
    static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long Dispose blocks on LeaveAsync before it gives up and returns.
    /// </summary>
    static readonly TimeSpan LeaveOnExitWait = TimeSpan.FromSeconds(9);
    static readonly TimeSpan CheckInTick = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Cancelled once by Dispose, which stops scans and eureka probes in flight.
    /// </summary>
    readonly CancellationTokenSource _disposing = new();
    readonly object _scanLock = new();
    IReadOnlyList<CastReceiver> _receivers = Array.Empty<CastReceiver>();
    // When the receivers cache was filled; MinValue means never by a real
    // scan. Like _receivers, only _scanLock-guarded code touches it.
    DateTime _scannedAtUtc = DateTime.MinValue;
    /// <summary>
    /// The last scan task, kept so a scan in progress can be shared or a recent result reused.
    /// </summary>
    Task<IReadOnlyList<CastReceiver>>? _scan;
    /// <summary>
    /// Set to 1 once, by Dispose through Interlocked.Exchange; the timer paths and OnHubEvent read
    /// it to bail out.
    /// </summary>
    int _disposed;
    // Non-zero while a preferred-speaker (automatic) start runs; its log
    // lines are routed to Trace meanwhile.
    int _automaticStarting;
    /// <summary>
    /// Counts StartAsync calls that have reached the coordinator start. While it is non-zero, the
    /// tick skips hub check-ins and keeps the timer even if nothing is active yet.
    /// </summary>
    int _starting;

    /// <summary>
    /// Wires three collaborators around the same hub factory and Route logger: the event socket for
    /// QueueChanged, the coordinator built by CastHubSeams over the shared _state, and the
    /// preferred-speaker controller. The controller's callbacks read Status, make a connect-only
    /// start, stop a destination and log.
    /// </summary>
    public CastHost(
        Func<HubClient> hub,
        Func<Task<IReadOnlyList<CastReceiver>>>? discoverReceivers = null)
    {
        _hub = hub;
        _discoverReceivers = discoverReceivers ?? DiscoverReceiversAsync;
        _events = new HubEventSocket(hub, OnHubEvent, "QueueChanged");
        _coordinator = new PRIVIVIK.Cast.CastCoordinator(
            CastHubSeams.Build(hub, Route, _state, null),
            Route);
        _preferred = new PreferredSpeakerController(
            () => Status,
            async (request, token) =>
            {
                // A counter rather than a flag, so overlapping automatic starts keep the Trace
                // routing until the last one ends.
                Interlocked.Increment(ref _automaticStarting);
                try
                {
                    string? destination = null;
                    // connectOnly keeps StartAsync from suppressing the controller itself.
                    // destinationReserved captures the destination that the coordinator reserves.
                    await StartAsync(request.ReceiverId, request.Mode, request.Policy,
                        Status.QueueConfigurationToken, callerContext: null,
                        joinExisting: false, musicBeeOwned: true, connectOnly: true,
                        cancellationToken: token, destinationReserved: id => destination = id,
                        controller: request.Controller, startSource: "preferred",
                        resumeExisting: true).ConfigureAwait(false);
                    var status = Status;
                    // StartAsync can return without reserving a destination, for example when it
                    // finds its receiver already active. So the outcome is rechecked, and an
                    // inactive, non-owned or different-receiver session, or a missing destination,
                    // counts as failure.
                    if (!status.Active || !status.MusicBeeOwned ||
                        status.Receiver?.Id != request.ReceiverId || string.IsNullOrWhiteSpace(destination))
                        throw new InvalidOperationException(
                            "The preferred Cast destination changed during connection.");
                    return destination;
                }
                finally { Interlocked.Decrement(ref _automaticStarting); }
            },
            async destination =>
            {
                // Stops only that destination. Even if the stop throws, the timer is shut down
                // afterwards unless a cast is still active.
                try { await _coordinator.StopAsync(null, destination).ConfigureAwait(false); }
                finally { if (!_coordinator.IsActive) StopCheckIns(); }
            },
            (level, message) =>
            {
                // Maps the controller's string levels; any level other than Info or Debug goes to
                // Trace.
                if (level == "Info") _log.Info(message);
                else if (level == "Debug") _log.Debug(message);
                else _log.Trace(message);
            },
            null,
            true);
    }

    /// <summary>
    /// Lets the controller act on the request, then reports its resulting state in an envelope. The
    /// envelope echoes the request's lifetime and revision and gives the lease length in whole
    /// seconds.
    /// </summary>
    internal async Task<Dictionary<string, object?>> ApplyPreferredAsync(PreferredSpeakerRequest request)
    {
        await _preferred.ApplyAsync(request).ConfigureAwait(false);
        var (state, message, suppressed) = _preferred.Snapshot();
        var envelope = new Dictionary<string, object?>
        {
            ["lifetime"] = request.Lifetime,
            ["revision"] = request.Revision,
            ["state"] = state,
            ["message"] = message,
            ["suppressed"] = suppressed,
            ["leaseSeconds"] =
                (int)PRIVIVIK.Cast.PreferredSpeakerLease.Duration.TotalSeconds
        };
        // The address comes from the live status and is added only for the connected state; it is
        // null if the session ended in between.
        if (state == "connected") envelope["receiverAddress"] = Status.Receiver?.Address;
        return envelope;
    }

    internal void NotePreferredWakeWindow(DateTime untilUtc) => _preferred.NoteWakeWindow(untilUtc);

    internal void NotePreferredAttemptNow(string lifetime, long sequence)
    {
        _preferred.NoteAttemptNow(lifetime, sequence);
    }

    // Start a cast to one discovered receiver. destinationReserved is passed
    // to the coordinator, which reports the reserved destination through it.
    public async Task StartAsync(string receiverId, PRIVIVIK.Cast.CastQueueMode? mode = null,
        PRIVIVIK.Cast.CastRemoteQueuePolicy? policy = null, string? configurationToken = null,
        string? takeoverConfirmation = null, string? callerContext = null, bool joinExisting = false,
        bool musicBeeOwned = false, bool connectOnly = false,
        CancellationToken cancellationToken = default, Action<string>? destinationReserved = null,
        PRIVIVIK.Cast.CastControllerIdentity? controller = null, string startSource = "unknown",
        bool resumeExisting = false)
    {
        // A user-initiated start (anything not connect-only) suppresses automatic
        // preferred-speaker starts.
        if (!connectOnly) _preferred.Suppress("You chose a speaker");
        cancellationToken.ThrowIfCancellationRequested();
        var since = Stopwatch.StartNew();
        PRIVIVIK.Cast.CastStatusSnapshot activeStatus = _coordinator.Status;
        // TOCTOU guard: the board snapshot may be stale by the time an operator
        // clicks, and another client may have begun casting meanwhile.
        // Never let that stale click replace an active session.
        if (activeStatus.Active)
        {
            // A connect-only request succeeds without starting again when an owned, idle-capable
            // session already uses that receiver; it just reports the existing destination.
            if (connectOnly && activeStatus.MusicBeeOwned && activeStatus.IdlePlaybackAvailable
                && string.Equals(activeStatus.Receiver?.Id, receiverId, StringComparison.OrdinalIgnoreCase))
            {
                destinationReserved?.Invoke(activeStatus.DestinationId);
                return;
            }
            // Otherwise, an active session on another receiver refuses the start, and one already
            // on this receiver makes the call a silent no-op.
            if (!_coordinator.OwnsReceiver(receiverId))
                throw new InvalidOperationException("a cast is already active");
            return;
        }
        string? startToken = null;
        // Nothing is configured when joining, or when mode or policy is missing, so startToken
        // stays null in those cases.
        if (!joinExisting && mode != null && policy != null)
        {
            // An unchanged queue configuration keeps its token; otherwise the
            // configuration is applied first and must come back as applied.
            if (configurationToken == activeStatus.QueueConfigurationToken
                && mode == activeStatus.QueueMode
                && policy == activeStatus.RemoteQueuePolicy)
            {
                startToken = configurationToken;
                _log.Debug("Cast start keeps the confirmed queue configuration");
            }
            else
            {
                // A fresh request id ties the outcome in the status to this call. If another
                // configuration landed last, the id differs and the start is refused.
                string requestId = Guid.NewGuid().ToString("N");
                await _coordinator.ConfigureQueueAsync(configurationToken, requestId,
                    null, mode.Value, policy.Value).ConfigureAwait(false);
                activeStatus = _coordinator.Status;
                if (activeStatus.QueueConfigurationRequestId != requestId
                    || activeStatus.QueueConfigurationOutcome != "applied")
                    throw new PRIVIVIK.Cast.CastQueueCommandException("CAST_CONFIGURATION_CHANGED",
                        "Queue ownership changed before this cast could start. Refresh and try again.");
                startToken = activeStatus.QueueConfigurationToken;
            }
        }
        IReadOnlyList<CastReceiver> receivers;
        // Read under the lock to pair with ScanAsync's publication; ScanAsync replaces the
        // reference rather than changing this list.
        lock (_scanLock) receivers = _receivers;
        var connectRequested = connectOnly;
        bool receiverMissing = connectRequested
            && !receivers.Any(r => string.Equals(r.Id, receiverId, StringComparison.OrdinalIgnoreCase));
        if (receiverMissing)
            _log.Debug("PPS discovery: receiver {0} missing from {1} cached receiver(s); requesting fresh discovery",
                receiverId, receivers.Count);
        // A rescan is forced when the cache is empty or a connect-only request names an unknown
        // receiver; otherwise a scan under 60 s old is reused. A scan already running is shared
        // either way.
        receivers = await ReceiversAsync(receivers.Count == 0 || receiverMissing).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var receiver = receivers.FirstOrDefault(
            r => string.Equals(r.Id, receiverId, StringComparison.OrdinalIgnoreCase));
        if (connectRequested)
            _log.Debug("PPS discovery: receiver {0}; found={1}; address={2}",
                receiverId, receiver is not null, receiver?.Address ?? "none");
        // A receiver still missing after discovery is a hard failure.
        if (receiver is null)
            throw new KeyNotFoundException(
                "no Cast receiver with id '" + receiverId + "' (rescan the receivers to refresh the list)");
        if (connectRequested) _log.Trace("PPS connection requested: {0} ({1}:{2})",
            receiver.Name, receiver.Address, receiver.Port);
        else _log.Info("Cast {0} requested: {1} ({2}:{3})",
            joinExisting ? "join" : "start", receiver.Name, receiver.Address, receiver.Port);
        // Task.Run runs the synchronous part of the coordinator call off the caller's thread;
        // start keeps the task that call returns, and it is awaited next.
        Task start = Task.CompletedTask;
        // Incremented before the timer starts, so the first tick cannot find an inactive
        // coordinator with no start running and stop the timer.
        Interlocked.Increment(ref _starting);
        try
        {
            StartCheckIns();
            await Task.Run(() => { start = _coordinator.StartAsync(receiver, StartTimeout, since.Elapsed, startToken,
                takeoverConfirmation, callerContext, joinExisting, musicBeeOwned, connectOnly, cancellationToken,
                destinationReserved, controller, startSource, resumeExisting); }).ConfigureAwait(false);
            await start.ConfigureAwait(false);
            // StartCheckIns does nothing if the timer already runs; the second call restores it if
            // another path stopped it while the start ran.
            StartCheckIns();
        }
        finally
        {
            // After a failed or cancelled start nothing is active, so the timer and the event
            // socket shut down.
            Interlocked.Decrement(ref _starting);
            if (!_coordinator.IsActive) StopCheckIns();
        }
    }

    // Stop the active cast session, guarded by the session or destination id
    // the caller's status snapshot carried.
    public async Task StopAsync(string? expectedSession = null, string? expectedDestination = null)
    {
        // Suppression applies only when the caller's guard matches the live session: the
        // destination id if one is given, else the session id. A stop with no guard or a stale one
        // does not suppress, and the coordinator receives both guards.
        var before = Status;
        if (before.Active && (expectedDestination is not null
                ? before.DestinationId == expectedDestination
                : expectedSession is not null && before.SessionId == expectedSession))
            _preferred.Suppress("Casting stopped");
        try { await _coordinator.StopAsync(expectedSession, expectedDestination).ConfigureAwait(false); }
        finally
        {
            if (!_coordinator.IsActive) StopCheckIns();
        }
    }

    // The Shell is closing: detach, then wait (bounded by the announce
    // timeout) for the final status publication.
    public async Task LeaveAsync()
    {
        try
        {
            await _coordinator.LeaveAsync().ConfigureAwait(false);
            // The publication task is raced against AnnounceTimeout so Leave cannot hang on a
            // silent hub. It is awaited only when it wins, so its exception still propagates.
            var published = _state.FlushStatus();
            if (await Task.WhenAny(published, Task.Delay(PRIVIVIK.Cast.CastCoordinator.AnnounceTimeout)).ConfigureAwait(false) == published)
                await published.ConfigureAwait(false);
            else _log.Warn("Leave completed, but the hub did not confirm the final media-access publication before its deadline");
        }
        finally
        {
            if (!_coordinator.IsActive) StopCheckIns();
        }
    }

    // ---- check-in tick -------------------------------------------------------

    void StartCheckIns()
    {
        lock (_timerLock)
        {
            // Does nothing when the timer already exists, and refuses after dispose, so a start
            // that finishes after Dispose cannot revive the timer.
            if (Volatile.Read(ref _disposed) != 0 || _checkIns is not null) return;
            // The first tick fires after one CheckInTick, then once per tick; the event socket
            // runs for the same span.
            _checkIns = new Timer(_ => CheckInTickNow(), null, CheckInTick, CheckInTick);
            _events.Start();
        }
    }

    void StopCheckIns()
    {
        lock (_timerLock)
        {
            // Can be called repeatedly. Timer.Dispose does not wait for a running callback, so a
            // tick already in progress may finish afterwards.
            _checkIns?.Dispose();
            _checkIns = null;
            _events.Stop();
        }
    }

    // Stops itself once no cast is active or starting; otherwise sends the
    // status heartbeat and, when due and no start is running, a hub check-in.
    void CheckInTickNow()
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            var active = _coordinator.IsActive;
            if (!active)
            {
                // During a start the coordinator may not be active yet, so the timer is kept.
                if (Volatile.Read(ref _starting) == 0) StopCheckIns();
                return;
            }
            // The heartbeat goes out on every active tick, even during a start; the hub check-in
            // below does not.
            _state.StatusHeartbeat(() => _coordinator.Status);
            if (Volatile.Read(ref _starting) != 0) return;
            DateTime last;
            // LastCheckInUtc is read under _state.Gate, the lock the shared state exposes for it.
            lock (_state.Gate) last = _state.LastCheckInUtc;
            // CheckInDue decides from the last check-in time, the current time and activity
            // whether this tick checks in.
            if (!CastHubSeams.CheckInDue(last, DateTime.UtcNow, active)) return;
            // The hub factory is called fresh for each check-in.
            CastHubSeams.CheckIn(_hub(), _coordinator.Status, _state, Route);
        }
        catch (Exception ex)
        {
            // The timer callback must never throw.
            _log.Debug("Cast check-in tick threw: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Thin forwards to the coordinator; none of them touches the timer or the suppression state.
    /// </summary>
    public Task PlayAsync(string? takeoverConfirmation = null, string? callerContext = null,
        string? expectedSession = null)
    { return _coordinator.PlayAsync(takeoverConfirmation, callerContext, expectedSession); }
    public Task PauseAsync()
    { return _coordinator.PauseAsync(); }

    public Task NextAsync() => _coordinator.NextAsync();

    public Task<PRIVIVIK.Cast.CastQueueReceipt> JumpAsync(string sessionId, string requestId, int itemId)
    {
        return _coordinator.JumpAsync(sessionId, requestId, itemId);
    }

    public Task<PRIVIVIK.Cast.CastQueueReceipt> PlayNativeAsync(
        string sessionId, string requestId, string observation, int physicalIndex)
    {
        return _coordinator.PlayNativeAsync(sessionId, requestId, observation, physicalIndex);
    }

    public Task<PRIVIVIK.Cast.CastNativePlaybackObservation> ObserveNativePlaybackAsync(string sessionId, int itemId)
    {
        return _coordinator.ObserveNativePlaybackAsync(sessionId, itemId);
    }

    public Task<PRIVIVIK.Cast.CastQueueReceipt> ControlNativeAsync(
        string sessionId, string requestId, string action, long positionMs, int expectedItemId = 0)
    {
        return _coordinator.ControlNativeAsync(sessionId, requestId, action, positionMs,
            expectedItemId);
    }

    /// <summary>
    /// The one synchronous forward; it returns the coordinator's receipt directly.
    /// </summary>
    public PRIVIVIK.Cast.CastQueueReceipt Enqueue(
        string sessionId, string requestId, PRIVIVIK.Cast.CastQueuePosition position,
        IReadOnlyList<PRIVIVIK.Cast.CastQueueSource> sources)
    {
        return _coordinator.Enqueue(sessionId, requestId, position, sources);
    }

    public Task ConfigureQueueAsync(string? token, string requestId, string? sessionId,
        PRIVIVIK.Cast.CastQueueMode mode, PRIVIVIK.Cast.CastRemoteQueuePolicy policy)
    { return _coordinator.ConfigureQueueAsync(token, requestId, sessionId, mode, policy); }
    public Task PreviousAsync()
    { return _coordinator.PreviousAsync(); }
    public Task SeekAsync(long positionMs)
    { return _coordinator.SeekAsync(positionMs); }
    public Task SetVolumeAsync(double level, string? expectedSession = null)
    { return _coordinator.SetVolumeAsync(level, expectedSession); }
    public Task SetMutedAsync(bool muted, string? expectedSession = null)
    { return _coordinator.SetMutedAsync(muted, expectedSession); }

    // ---- play-now ----------------------------------------------------------

    // Resolve `url` into one cast item (with optional CUE track range) and
    // play it now on the active, non-joined cast session under the caller's
    // session id and request id. Returns the receipt and that identity.
    public async Task<(PRIVIVIK.Cast.CastQueueReceipt Receipt, string SessionId, string RequestId)>
        PlayNowAsync(string url, int cueTrack, long cueStartMs, long cueDurMs,
            string? sessionId = null, string? requestId = null)
    {
        // Play Now needs an owned session; a joined queue belongs to its other controller.
        if (!_coordinator.IsActive)
            throw new InvalidOperationException("no cast is active");
        if (_coordinator.Status.Joined)
            throw new PRIVIVIK.Cast.CastQueueCommandException("CAST_JOINED_QUEUE",
                "This is a joined receiver queue. Add tracks through its original controller.");
        // The CUE range suffix is logged only when cueTrack is positive.
        _log.Info("Cast Play Now requested: {0}{1}", url,
            cueTrack > 0
                ? " (CUE track " + cueTrack + " at " + cueStartMs + " ms for " + cueDurMs + " ms)"
                : "");
        // Resolving the url through the hub runs on the thread pool, passing _state.Conversion.
        var item = await Task.Run(() => CastHubSeams.ReadOneItem(
            _hub(), Route, url, cueTrack, cueStartMs, cueDurMs, _state.Conversion)).ConfigureAwait(false);
        // Throws ArgumentException before anything is sent if the caller's ids are missing or
        // malformed.
        var identity = PlayNowIdentity(sessionId, requestId, _coordinator.Status.SessionId);
        var receipt = await Task.Run(() =>
            _coordinator.PlayNowAsync(identity.SessionId, identity.RequestId, item)).ConfigureAwait(false);
        return (receipt, identity.SessionId, identity.RequestId);
    }

    // Play Now needs the observed session id and a request id that carries
    // an admission sequence.
    internal static (string SessionId, string RequestId) PlayNowIdentity(
        string? sessionId, string? requestId, string? activeSessionId)
    {
        // Both checks must pass: a blank session id, or a request id whose sequence CastRequestId
        // cannot read, throws. Otherwise the caller's own values are returned unchanged.
        if (string.IsNullOrWhiteSpace(sessionId) || !PRIVIVIK.Cast.CastRequestId.TryReadSequence(requestId, out _))
            throw new ArgumentException("Play Now needs the observed session and an admissionSequence request identity.");
        return (sessionId, requestId!);
    }

    // On the hub's QueueChanged event, mirror MusicBee's queue to the
    // receiver while an owned (non-joined) cast is active, off the caller's
    // thread.
    public void OnHubEvent(string name, JsonNode? data)
    {
        // Ignores other event names, events after dispose, and inactive or joined sessions; the
        // status is read when the event arrives.
        if (name != "QueueChanged" || Volatile.Read(ref _disposed) != 0 || !_coordinator.IsActive
            || _coordinator.Status.Joined) return;
        _log.Debug("Cast: MusicBee's queue changed; mirroring it to the receiver");
        // Fire-and-forget, so the socket callback returns at once; nothing awaits the task, so
        // failures are only logged as warnings.
        _ = Task.Run(async () =>
        {
            try { await _coordinator.OnMusicBeeQueueChangedAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn("Cast mirror threw: {0}", ex.Message); }
        });
    }

    // ---- diagnostics --------------------------------------------------------

    void Route(string message)
    {
        // During an automatic start every coordinator line goes to Trace.
        if (Volatile.Read(ref _automaticStarting) != 0) { _log.Trace("PPS attempt: " + message); return; }
        // Tests run in order and the first match wins: a native-connection line containing "
        // failed" still goes to Trace, because this prefix test comes before the keyword test.
        if (message.StartsWith("cast native connection:", StringComparison.Ordinal))
        {
            _log.Trace(message);
            return;
        }
        // Timing lines are logged by speed. A lifecycle or poll line ending " [SLOW]" goes to
        // Info; other lifecycle lines go to Debug and other poll lines to Trace.
        var lifecycle = message.StartsWith("cast timing: ", StringComparison.Ordinal);
        if (lifecycle || message.StartsWith("cast poll timing: ", StringComparison.Ordinal))
        {
            if (message.EndsWith(" [SLOW]", StringComparison.Ordinal)) _log.Info(message);
            else if (lifecycle) _log.Debug(message);
            else _log.Trace(message);
            return;
        }
        // Case-sensitive substring matches anywhere in the message, so a "cast hub:" line
        // containing " refused" is a warning, not Debug.
        if (message.Contains(" failed") || message.Contains(" threw") || message.Contains(" refused"))
            _log.Warn(message);
        else if (message.StartsWith("cast is playing without Listen Here ownership: ", StringComparison.Ordinal))
            _log.Warn(message);
        else if (message.StartsWith("cast hub: Listen Here ownership lost (", StringComparison.Ordinal)
            || message.StartsWith("cast hub: Listen Here ownership recovered as ", StringComparison.Ordinal))
            _log.Info(message);
        else if (message.StartsWith("cast mirror:", StringComparison.Ordinal)
            || message.StartsWith("cast hub:", StringComparison.Ordinal)
            || message.StartsWith("cast tls", StringComparison.Ordinal)) _log.Debug(message);
        else _log.Info(message);
    }

    public void Dispose()
    {
        // Exchange lets Dispose run only once; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _preferred.Dispose();
        // Cancelling aborts scans and eureka probes in flight.
        try { _disposing.Cancel(); } catch (ObjectDisposedException) { }
        // The timer stops before Leave, so no tick checks in while the session detaches.
        StopCheckIns();
        // Leave the cast running on close instead of stopping it. The blocking
        // Leave runs off the caller's synchronization context, bounded by
        // LeaveOnExitWait.
        if (_coordinator.IsActive || _coordinator.Status.ResumeUntilUtc.HasValue)
        {
            // Exiting is set on the shared state before Leave starts.
            _state.Exiting = true;
            _log.Info("Shell exiting; leaving Cast playback running independently");
            try
            {
                // Task.Run keeps LeaveAsync off the caller's synchronization context, so the
                // blocking Wait cannot deadlock on it. After LeaveOnExitWait, Dispose returns and
                // the Leave continues unobserved; a faulted Leave arrives as an
                // AggregateException, unwrapped below.
                if (!Task.Run(LeaveAsync).Wait(LeaveOnExitWait))
                    _log.Warn("Cast Leave did not finish within {0} s of the Shell's exit", (int)LeaveOnExitWait.TotalSeconds);
            }
            catch (Exception ex)
            {
                // The Shell is exiting anyway; just log the failed Leave.
                _log.Warn("Cast Leave on exit failed: {0}", ex.GetBaseException().Message);
            }
        }
    }
}
