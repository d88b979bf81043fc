/*
 * Tracks one preferred speaker request and drives connection attempts toward it. ApplyAsync checks
 * each incoming request, stores it, renews the lease and picks any old destination to release.
 * TickAsync runs every two seconds, from the timer or from a caller. It adopts an owned connection
 * it finds, or calls the connect delegate and schedules backoff retries on failure. All fields are
 * guarded by _gate, and the connect and stop delegates are awaited outside it. A result is
 * accepted only if the same request object is still current. While _releaseDestination is set, no
 * new attempt starts until ReleasePendingAsync confirms through status that it is gone.
 */
using PRIVIVIK.Cast;

namespace ZalreRio.Shell.Cast;

// Keeps MusicBee connected to its preferred Cast speaker while MusicBee keeps
// renewing its lease, retrying on a timer and releasing outputs it no longer
// wants. Tests call it with fakes.
internal sealed class PreferredSpeakerController : IDisposable
{
    /// <summary>
    /// Read synchronously, sometimes while holding _gate (ApplyAsync and TickAsync), so it must
    /// return quickly and must not call back into this object.
    /// </summary>
    private readonly Func<CastStatusSnapshot> _status;
    private readonly Func<PreferredSpeakerRequest, CancellationToken, Task<string>> _connect;
    private readonly Func<string, Task> _stop;
    private readonly Action<string, string> _log;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Null when automaticTimer is false; the caller must then invoke TickAsync itself.
    /// </summary>
    private readonly System.Threading.Timer? _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Lifetimes replaced by a different lifetime from the same source; ApplyAsync rejects them
    /// from then on.
    /// </summary>
    private readonly HashSet<string> _retiredLifetimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest request per Source, used to order revisions; a request with no Source is compared
    /// with _request instead.
    /// </summary>
    private readonly Dictionary<string, PreferredSpeakerRequest> _lastBySource = new(StringComparer.Ordinal);
    private PreferredSpeakerRequest? _request;
    /// <summary>
    /// The in-flight connect's cancellation source, set together with _running.
    /// </summary>
    private CancellationTokenSource? _attempt;
    private DateTime _leaseUntil;
    private DateTime _nextAttempt;
    /// <summary>
    /// _ownedDestination is what this controller connected or adopted; _releaseDestination is a
    /// destination queued to be stopped.
    /// </summary>
    private string? _ownedDestination;
    private string? _releaseDestination;
    private string _state = "off";
    private string _message = "Automatic connection is off.";
    private bool _suppressed;
    private bool _closed;
    private bool _running;
    private bool _releasing;
    /// <summary>
    /// No attempt starts until Play (ConnectRequested) or an observed owned connection sets this.
    /// </summary>
    private bool _activated;
    private int _failures;
    private DateTime _wakeWindowUntil;
    /// <summary>
    /// With _attemptNowSeen, keeps each NoteAttemptNow sequence from being used twice within a
    /// lifetime.
    /// </summary>
    private string? _attemptNowLifetime;
    private long _attemptNowSeen;

    internal string State { get { lock (_gate) return _state; } }
    internal string Message { get { lock (_gate) return _message; } }
    internal bool Suppressed { get { lock (_gate) return _suppressed; } }
    internal (string State, string Message, bool Suppressed) Snapshot()
    {
        lock (_gate) return (_state, _message, _suppressed);
    }

    internal PreferredSpeakerController(
        Func<CastStatusSnapshot> status,
        Func<PreferredSpeakerRequest, CancellationToken, Task<string>> connect,
        Func<string, Task> stop,
        Action<string, string> log,
        Func<DateTime>? now = null,
        bool automaticTimer = true)
    {
        _status = status;
        _connect = connect;
        _stop = stop;
        _log = log;
        _now = now ?? (() => DateTime.UtcNow);
        // The task is discarded, so the timer keeps firing every two seconds even while a tick is
        // still awaiting; _running keeps attempts from overlapping.
        if (automaticTimer) _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, 2000, 2000);
    }

    internal async Task ApplyAsync(PreferredSpeakerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Lifetime) ||
            request.Lifetime.Length > 128 ||
            request.Revision < 0 ||
            request.ReceiverId.Length > 512 || request.ReceiverName.Length > 256 ||
            request.Enabled && string.IsNullOrWhiteSpace(request.ReceiverId))
            throw new ArgumentException("Invalid preferred speaker configuration.");

        CancellationTokenSource? cancelled = null;
        string? releaseOld = null;
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(nameof(PreferredSpeakerController));
            if (_retiredLifetimes.Contains(request.Lifetime))
                throw new InvalidOperationException("This MusicBee lifetime has ended.");
            var previous = request.Source is null ? _request :
                _lastBySource.GetValueOrDefault(request.Source);
            // Revisions must not go backward within one lifetime; a new lifetime starts its own
            // numbering.
            if (previous?.Lifetime == request.Lifetime && request.Revision < previous.Revision)
                throw new InvalidOperationException("This preferred speaker revision has expired.");
            // A revision may be retransmitted after timeout, but its
            // configuration cannot change. Accepting a different payload
            // could let an older reply acknowledge a newer UI state.
            if (previous?.Lifetime == request.Lifetime && request.Revision == previous.Revision &&
                !SameConfiguration(request, previous))
                throw new InvalidOperationException("A preferred speaker revision cannot name two configurations.");
            if (request.Source is not null) _lastBySource[request.Source] = request;
            // A repeat of the current configuration (ignoring Source and Controller) skips this
            // block and only renews the lease, so retransmits don't reset the backoff or
            // activation.
            if (!SameConfiguration(request, _request))
            {
                if (previous is not null && previous.Lifetime != request.Lifetime)
                    _retiredLifetimes.Add(previous.Lifetime);
                cancelled = _attempt;
                _suppressed = request.Suppressed; _failures = 0;
                _nextAttempt = DateTime.MinValue;
                // For example, with the same lifetime and receiver, both enabled and already
                // activated, a request without ConnectRequested keeps the activation; a new
                // receiver needs a new Play.
                var sameEnabledDestination = _request?.Enabled == true && request.Enabled &&
                    _request.Lifetime == request.Lifetime && _request.ReceiverId == request.ReceiverId;
                _activated = request.Enabled && (request.ConnectRequested ||
                    (sameEnabledDestination && _activated));
                if (_request is null || _request.Lifetime != request.Lifetime ||
                    _request.ReceiverId != request.ReceiverId)
                    _wakeWindowUntil = DateTime.MinValue;
                // The status is read once here and used for both adoption and release below.
                var current = _status();
                // After a relaunch MusicBee may still own an active
                // destination on this receiver; adopt it instead of
                // connecting again.
                var adoptExisting = request.Enabled && !request.Suppressed && !_running &&
                    _releaseDestination is null &&
                    (_request is null || _request.Lifetime == request.Lifetime) &&
                    current.Active && current.MusicBeeOwned && !string.IsNullOrWhiteSpace(current.DestinationId) &&
                    string.Equals(current.Receiver?.Id, request.ReceiverId, StringComparison.OrdinalIgnoreCase);
                // Releases the owned destination when the request is disabled or the receiver or
                // lifetime changes.
                if (_request is not null && (!request.Enabled || request.ReceiverId != _request.ReceiverId ||
                    request.Lifetime != _request.Lifetime)) releaseOld = _ownedDestination;
                if (_request is not null)
                {
                    // Also releases whatever MusicBee-owned destination is active when turning
                    // off, enabling, switching receiver or lifting suppression; this overrides the
                    // choice above.
                    if (_request.Enabled && !request.Enabled ||
                        request.Enabled && (!_request.Enabled || request.ReceiverId != _request.ReceiverId ||
                            _request.Suppressed && !request.Suppressed))
                    {
                        if (current.Active && current.MusicBeeOwned) releaseOld = current.DestinationId;
                    }
                }
                // Adoption wins over any release chosen above, since the active destination is the
                // one wanted.
                if (adoptExisting)
                {
                    _activated = true;
                    releaseOld = null;
                    _ownedDestination = current.DestinationId;
                    Say("Trace", $"adopted existing destination={current.DestinationId}; session={current.SessionId}; receiver={request.ReceiverId}; revision={request.Revision}");
                }
                _request = request;
                // With nothing to release, an already queued release is kept.
                if (releaseOld is not null) _releaseDestination = releaseOld;
                if (adoptExisting) SetStateLocked("connected", $"Connected to {request.ReceiverName}.");
                else SetRequestStateLocked();
            }
            // Renewed on every accepted call, including exact repeats.
            _leaseUntil = _now().Add(PreferredSpeakerLease.Duration);
        }
        // Cancelling and releasing run after the lock is left, because both call out to other
        // code.
        Cancel(cancelled);
        await ReleasePendingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stays paused until ApplyAsync receives a changed configuration, which copies its Suppressed
    /// value.
    /// </summary>
    internal void Suppress(string reason)
    {
        CancellationTokenSource? cancelled;
        lock (_gate)
        {
            if (_closed || _request?.Enabled != true) return;
            _suppressed = true; cancelled = _attempt;
            SetStateLocked("suppressed", $"{reason}. Automatic connection is paused. Press Play to resume.");
        }
        Cancel(cancelled);
    }

    // During a wake window the next attempt is at most five seconds away.
    internal void NoteWakeWindow(DateTime untilUtc)
    {
        lock (_gate)
        {
            if (_request?.Enabled != true || _suppressed) return;
            if (untilUtc <= _wakeWindowUntil) return;
            _wakeWindowUntil = untilUtc;
            // For example, at 10:00:00 with the next attempt due at 10:00:30, it moves to
            // 10:00:05; an earlier due time is kept.
            if (_now() + TimeSpan.FromSeconds(5) < _nextAttempt) _nextAttempt = _now() + TimeSpan.FromSeconds(5);
            Say("Info", $"wake window until {untilUtc:o}");
        }
    }

    // Moves a pending retry to now. A suppression is respected and no
    // activation is forced; each sequence number is taken once per lifetime.
    internal void NoteAttemptNow(string lifetime, long sequence)
    {
        lock (_gate)
        {
            // The sequence is recorded even when the request is ignored below; a different
            // lifetime starts counting again.
            if (sequence <= 0 ||
                (_attemptNowLifetime == lifetime && sequence <= _attemptNowSeen)) return;
            _attemptNowLifetime = lifetime; _attemptNowSeen = sequence;
            if (_closed || _request?.Enabled != true || _suppressed ||
                _request.Lifetime != lifetime) return;
            // Only pulls a future retry forward; a running or already-due attempt is left alone.
            if (_running || _nextAttempt <= _now()) return;
            _nextAttempt = DateTime.MinValue;
            Say("Info", $"attempt now: Play asked for {_request.ReceiverName} (request {sequence})");
        }
    }

    internal async Task TickAsync()
    {
        PreferredSpeakerRequest? request = null;
        CancellationTokenSource? attempt = null;
        CancellationTokenSource? expired = null;
        try
        {
            // A pending release is tried first, and while it remains the tick returns without
            // attempting.
            await ReleasePendingAsync().ConfigureAwait(false);
            lock (_gate)
            {
                if (_closed || _releaseDestination is not null) return;
                // Once the lease has passed, the in-flight attempt is cancelled and nothing new
                // starts until ApplyAsync renews it.
                if (_request?.Enabled == true && !_suppressed && _now() > _leaseUntil)
                {
                    expired = _attempt;
                    SetStateLocked("waiting", "Waiting for MusicBee.");
                }
                else if (!_running && _request?.Enabled == true && !_suppressed && _now() >= _nextAttempt)
                {
                    var status = _status();
                    // Never connects over an active destination: an owned one on our receiver (ID
                    // compared case-insensitively) counts as connected and activates; any other
                    // means waiting.
                    if (status.Active)
                    {
                        if (status.MusicBeeOwned &&
                            string.Equals(status.Receiver?.Id, _request.ReceiverId, StringComparison.OrdinalIgnoreCase))
                        {
                            _activated = true;
                            SetStateLocked("connected", $"Connected to {_request.ReceiverName}.");
                        }
                        else SetStateLocked("waiting", "Another Cast destination is active.");
                        return;
                    }
                    if (!_activated)
                    {
                        SetRequestStateLocked();
                        return;
                    }
                    // Set under the lock before connecting, so later ticks and adoption in
                    // ApplyAsync see the attempt.
                    _running = true;
                    _attempt = attempt = new CancellationTokenSource();
                    SetStateLocked("connecting", $"Connecting to {_request.ReceiverName}…");
                }
                request = _request;
            }
            Cancel(expired);
            if (attempt is null || request is null) return;

            Say("Trace", $"attempt lifetime={request.Lifetime}; revision={request.Revision}; receiver={request.ReceiverId}");
            var destination = await _connect(request, attempt.Token).ConfigureAwait(false);
            bool accepted;
            lock (_gate)
            {
                // Accepted only if this exact request object is still current (any changed
                // configuration replaces it), the attempt wasn't cancelled and the lease holds.
                accepted = !_closed && !_suppressed && !attempt.IsCancellationRequested &&
                    ReferenceEquals(_request, request) && _now() <= _leaseUntil;
                if (accepted)
                {
                    _ownedDestination = destination;
                    _failures = 0;
                    SetStateLocked("connected", $"Connected to {request.ReceiverName}.");
                }
            }
            if (accepted) return;

            // A rejected result is stopped at once if disposed, because ReleasePendingAsync
            // returns when closed; otherwise it is queued unless another release is already
            // queued.
            bool closed;
            lock (_gate)
            {
                closed = _closed;
                if (!closed)
                {
                    _releaseDestination ??= destination;
                    SetRequestStateLocked();
                }
            }
            if (closed) await StopOwnedAsync(destination).ConfigureAwait(false);
            else await ReleasePendingAsync().ConfigureAwait(false);
        }
        catch (CastTakeoverException ex) when (ex.Code == "CAST_TAKEOVER_REQUIRED")
        {
            lock (_gate)
            {
                // Failures from stale or cancelled attempts don't change the schedule.
                if (!_closed && !_suppressed && ReferenceEquals(_request, request) &&
                    attempt is not null && !attempt.IsCancellationRequested)
                {
                    _nextAttempt = _now().AddSeconds(60);
                    SetStateLocked("occupied", "The speaker is holding another session. Choose it in Cast Control to replace it.");
                    Say("Trace", $"attempt ended: occupied; code={ex.Code}; retrySeconds=60");
                }
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                if (!_closed && !_suppressed && ReferenceEquals(_request, request) &&
                    attempt is not null && !attempt.IsCancellationRequested)
                {
                    _failures = Math.Min(_failures + 1, 6);
                    // Backoff from 2 << (failures − 1): 2, 4, 8, 16 and 32 seconds, then 64 capped
                    // to 60; during a wake window at most 5.
                    var retrySeconds = Math.Min(60, 2 << (_failures - 1));
                    if (_now() < _wakeWindowUntil) retrySeconds = Math.Min(retrySeconds, 5);
                    _nextAttempt = _now().AddSeconds(retrySeconds);
                    SetStateLocked("waiting", $"Waiting for {_request?.ReceiverName ?? "the preferred speaker"}.");
                    Say("Trace", $"attempt ended; retrySeconds={retrySeconds}; {ex}");
                }
            }
        }
        finally
        {
            if (attempt is not null)
            {
                lock (_gate)
                {
                    // Cleared only if it still names this attempt.
                    if (ReferenceEquals(_attempt, attempt)) _attempt = null;
                    _running = false;
                    // "releasing" can come from an attempt running while disabled; the state is
                    // recomputed once it ends.
                    if (!_closed && _state == "releasing") SetRequestStateLocked();
                }
                attempt.Dispose();
            }
        }
    }

    /// <summary>
    /// Stop errors are only logged, and ownership is cleared either way.
    /// </summary>
    private async Task StopOwnedAsync(string destination)
    {
        try { await _stop(destination).ConfigureAwait(false); }
        catch (Exception ex) { Say("Trace", $"retired destination cleanup {destination}: {ex}"); }
        lock (_gate) if (_ownedDestination == destination) _ownedDestination = null;
    }

    private async Task ReleasePendingAsync()
    {
        string? destination;
        lock (_gate)
        {
            // _releasing keeps overlapping ticks and ApplyAsync calls from stopping the same
            // destination twice.
            if (_closed || _releasing || _releaseDestination is null) return;
            _releasing = true;
            destination = _releaseDestination;
        }
        try
        {
            var status = _status();
            // Stops only if status shows this destination active, then reads status again to
            // confirm.
            if (status.Active && status.DestinationId == destination)
                await _stop(destination).ConfigureAwait(false);
            status = _status();
            lock (_gate)
            {
                // Cleared only if the queued destination is unchanged and status confirms it is
                // gone; otherwise the next tick tries again.
                if (_releaseDestination == destination)
                {
                    if (!status.Active || status.DestinationId != destination)
                    {
                        _releaseDestination = null;
                        if (_ownedDestination == destination) _ownedDestination = null;
                        SetRequestStateLocked();
                    }
                }
            }
        }
        catch (Exception ex) { Say("Trace", $"destination release still unconfirmed {destination}: {ex}"); }
        finally { lock (_gate) _releasing = false; }
    }

    private void SetRequestStateLocked()
    {
        // Precedence: releasing, then off, suppressed, configured (waiting for Play) and waiting.
        if (_releaseDestination is not null || _running && _request?.Enabled != true) SetStateLocked("releasing", "Waiting for the Cast engine to release the previous connection.");
        else SetStateLocked(
            _request?.Enabled != true ? "off" : _suppressed ? "suppressed" :
            !_activated ? "configured" : "waiting",
            _request?.Enabled != true ? "Automatic connection is off." :
            _suppressed ? "Automatic connection is paused. Press Play to resume." :
            !_activated ? $"Press Play to connect to {_request!.ReceiverName}." :
            $"Waiting for {_request!.ReceiverName}.");
    }

    private void SetStateLocked(string state, string message)
    {
        // An unchanged state is neither logged nor stored.
        if (_state == state && _message == message) return;
        Say(state == "occupied" ? "Debug" :
            state is "off" or "suppressed" or "connected" ? "Info" : "Trace", _state + " -> " + state + "; " + message);
        _state = state; _message = message;
    }

    /// <summary>
    /// The with-expression copies Source and Controller from current so they don't count in the
    /// record comparison; a null current never matches, so the first request takes the full path.
    /// </summary>
    private static bool SameConfiguration(PreferredSpeakerRequest request, PreferredSpeakerRequest? current) =>
        current is not null && request with { Source = current.Source, Controller = current.Controller } == current;

    /// <summary>
    /// Logging failures are swallowed so they can't break state changes made under the lock.
    /// </summary>
    private void Say(string level, string message) { try { _log(level, "PPS: " + message); } catch { } }
    /// <summary>
    /// Tolerates a source that TickAsync's finally has already disposed.
    /// </summary>
    private static void Cancel(CancellationTokenSource? source) { try { source?.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>
    /// Idempotent; it cancels any attempt but doesn't wait, and an attempt finishing afterwards
    /// stops its own destination.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? attempt;
        lock (_gate) { if (_closed) return; _closed = true; attempt = _attempt; }
        _timer?.Dispose();
        Cancel(attempt);
    }
}
