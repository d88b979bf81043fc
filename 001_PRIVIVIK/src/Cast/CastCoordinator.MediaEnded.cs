/*
 * Handles the end of receiver media and the connected-but-idle state that follows it, plus native
 * attachment, Play and control requests from MusicBee. When media ends on a cast MusicBee owns and
 * has not joined, the pending play reports are collected and the coordinator drops to
 * connected-idle. In native queue mode, accepted additions not yet in MusicBee's queue are carried
 * into it under the _mirror semaphore, and the end report is held until that carry settles or
 * NativePlayDeadline passes, whichever comes first. _lock guards the shared fields, _reportGate
 * serialises report emission, and _mirror serialises queue synchronisation. Each step re-checks
 * the generation and command session so work from an older session is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast;

public sealed partial class CastCoordinator
{
    /// <summary>
    /// Receiver event handler. gen is the generation captured when the handlers were wired, so
    /// comparing it with _gen tells whether this session is still the current one. The handler
    /// takes one of four paths: a stop in progress, our own requested stop, a lost session, or an
    /// end that produces reports and may carry additions.
    /// </summary>
    private void OnMediaEnded(CastSession session, int gen)
    {
        // Both flags are read under one lock, so the branch below rests on one consistent view;
        // the slower work runs after the lock is released.
        bool carryable, stoppingThis;
        lock (_lock)
        {
            // A carry only applies when MusicBee owns playback and the cast did not join an
            // existing receiver session.
            carryable = _musicBeeOwned && !_joined;
            stoppingThis = _stopping && _gen == gen;
        }
        // Only a stop of this same generation takes over the teardown. A stop of an older
        // generation does not match, so the end is handled here.
        if (stoppingThis)
        {
            _log("cast: media ended during a stop; the stop finishes the teardown");
            return;
        }
        if (!carryable)
        {
            // The media ended because this coordinator asked it to stop. The cast moves to IDLE
            // and keeps its controller rather than losing ownership.
            if (session.MediaEndWasRequested)
            {
                bool idled = false;
                lock (_lock)
                {
                    // The IDLE check makes a repeated end a no-op, so Publish runs once. The
                    // position is frozen at one instant so that _posMs and _posAt agree.
                    if (StillStartingLocked(session, gen) && _state != "IDLE")
                    {
                        DateTime now = Now();
                        _posMs = PositionNowLocked(now);
                        _posAt = now;
                        _state = "IDLE";
                        _updated = now;
                        idled = true;
                    }
                }
                if (idled)
                {
                    _log("cast: our own media stop ended the media; IDLE, controller retained until Stop casting");
                    Publish(true);
                }
                return;
            }
            // Any other end on a non-carryable cast is treated as the receiver giving up the
            // session.
            OnOwnershipLost(session, gen, "receiver media session ended");
            return;
        }
        // _reportGate stays held while reports are built and emitted, so these reports cannot
        // interleave with ReportHeldEnd or other emitters that use the gate.
        lock (_reportGate)
        {
            var reports = new List<CastPlayReport>();
            CarriedAdditions carry = null;
            List<CastQueueSource> undelivered;
            lock (_lock)
            {
                // A stale session, or a cast already in connected-idle, means this end was already
                // handled. A duplicate MediaEnded therefore returns without reporting.
                if (!StillStartingLocked(session, gen) || _connectedIdle)
                {
                    return;
                }
                // The current item is reported once, and only if it is unreported and still in the
                // queue.
                if (!_reported && FindLocked(_curId) != null)
                {
                    Add(reports, ReportLocked(_curId, false, true, PositionNowLocked(Now())));
                }
                // The undelivered additions are gathered before ResetConnectedIdleLocked runs,
                // while the command state still describes the media that ended.
                undelivered = UndeliveredAdditionsLocked();
                // A carry needs at least one addition, the Native queue mode and a projection
                // callback. Without those, the additions are logged below and dropped with the
                // media.
                bool carries = undelivered.Count != 0 && _queueMode == CastQueueMode.Native && _s.ProjectNativeQueue != null;
                Add(reports, TakeDeferredLocked());
                ResetConnectedIdleLocked(true);
                if (carries)
                {
                    // IdleCommands is read after the reset, so it names the idle command session.
                    // Later steps compare it to confirm the cast is still at the same idle
                    // destination. HeldEnd takes this report list instead of emitting it now.
                    carry = new CarriedAdditions { Sources = undelivered, Gen = gen, IdleCommands = _commands.SessionId, HeldEnd = reports };
                    // _carry is claimed by whichever runs CarryAdditions first: the background
                    // settle or RunPendingCarry. _heldEnd is what HoldingEndLocked checks.
                    _carry = _heldEnd = carry;
                }
            }
            if (undelivered.Count != 0 && carry == null)
            {
                _log("cast: media ended with " + undelivered.Count + " accepted addition(s) not yet delivered; this queue mode does not project them into MusicBee, so they end with the media");
            }
            if (carry != null)
            {
                _log("cast: media ended with " + undelivered.Count + " accepted addition(s) not yet delivered; carrying them into MusicBee's queue before the end is reported");
                // The wait for _mirror starts here but is awaited on a pool thread, so this
                // handler does not block while the mirror is busy.
                Task gate = _mirror.WaitAsync();
                // Failures of the background carry are only logged. The timer below still reports
                // the held end.
                Task.Run(() => SettleCarriedAdditionsAsync(gate, carry)).ContinueWith(t =>
                {
                    try
                    {
                        _log("cast: carrying accepted additions failed: " + t.Exception.GetBaseException().GetType().Name);
                    }
                    catch
                    {
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
                // Bounded fallback: after NativePlayDeadline the held end is reported even if the
                // carry is still running. The once-flag in ReportHeldEnd makes the later of the
                // two calls a no-op.
                Task.Delay(NativePlayDeadline).ContinueWith(_ => ReportHeldEnd(carry, true), TaskScheduler.Default);
                // Returning here skips the Publish below, because ReportHeldEnd publishes when it
                // runs.
                return;
            }
            Emit(reports);
        }
        _log("cast: media authority ended; destination generation=" + gen + " retained for explicit Play");
        Publish(true);
    }

    /// <summary>
    /// Reports a carry's held end exactly once, whether the call comes from the deadline timer
    /// (bounded true) or from CarryAdditions finishing (bounded false).
    /// </summary>
    private void ReportHeldEnd(CarriedAdditions carry, bool bounded)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues;
        // every later caller returns at once.
        if (Interlocked.Exchange(ref carry.Reported, 1) != 0)
        {
            return;
        }
        lock (_reportGate)
        {
            Emit(carry.HeldEnd);
        }
        // On the deadline path the user is told that the additions may sit in MusicBee's queue
        // without playing.
        if (bounded)
        {
            string message = carry.Sources.Count + " accepted addition(s) were still being added to MusicBee's queue when the end of the media was reported after " + (long)NativePlayDeadline.TotalMilliseconds + " ms; they are kept in MusicBee's queue but will not play automatically";
            _log("cast: " + message);
            lock (_lock)
            {
                // The message is kept as _lastError only while the cast is still at the same idle
                // generation and command session and Play has not taken the carry.
                if (_active && _gen == carry.Gen && _connectedIdle && _commands?.SessionId == carry.IdleCommands && !carry.TakenByPlay)
                {
                    _lastError = message;
                    _updated = Now();
                }
            }
        }
        lock (_lock)
        {
            // The field is cleared only if it still points at this carry, so a newer held end is
            // left in place.
            if (ReferenceEquals(_heldEnd, carry))
            {
                _heldEnd = null;
            }
        }
        _log("cast: media authority ended; destination generation=" + carry.Gen + " retained for explicit Play");
        Publish(true);
    }

    /// <summary>
    /// Lists the remote sources of upcoming occurrences that MusicBee does not yet hold. A source
    /// qualifies when it has a remote source but no MusicBee source, is bound to no physical row,
    /// and is not in the pending projection's Added set. For example, with three such upcoming
    /// items where one is bound at a row and one is in Added, one source is returned. The result is
    /// an empty list when there are no commands or bindings.
    /// </summary>
    private List<CastQueueSource> UndeliveredAdditionsLocked()
    {
        var undelivered = new List<CastQueueSource>();
        if (_commands == null || _queueBindings == null)
        {
            return undelivered;
        }
        // The bindings currently mapped to physical rows go into a set, so each occurrence below
        // is checked with one lookup.
        HashSet<NativeBinding> bound = _nativeByPhysical == null ? new HashSet<NativeBinding>() : new HashSet<NativeBinding>(_nativeByPhysical.Values);
        foreach (CastQueueOccurrence occurrence in _commands.Upcoming)
        {
            if (_queueBindings.TryGetValue(occurrence.Id, out NativeBinding binding) && binding.RemoteSource != null && binding.Source == null && !bound.Contains(binding))
            {
                if (_nativeProjection == null || !_nativeProjection.Added.Contains(binding))
                {
                    undelivered.Add(binding.RemoteSource);
                }
            }
        }
        return undelivered;
    }

    /// <summary>
    /// True while a held end still belongs to the live, non-stopping, connected-idle cast of the
    /// same generation and idle command session.
    /// </summary>
    private bool HoldingEndLocked()
    {
        if (_heldEnd != null && _active && !_stopping && _gen == _heldEnd.Gen && _connectedIdle)
        {
            return _commands?.SessionId == _heldEnd.IdleCommands;
        }
        return false;
    }

    /// <summary>
    /// Runs the carry once _mirror is held. If awaiting the gate throws, the semaphore was not
    /// taken, so Release is only reached after a successful wait.
    /// </summary>
    private async Task SettleCarriedAdditionsAsync(Task gate, CarriedAdditions carry)
    {
        await gate.ConfigureAwait(false);
        try
        {
            CarryAdditions(carry, false, false);
        }
        finally
        {
            _mirror.Release();
        }
    }

    /// <summary>
    /// Lets a Play or an activation run a carry that is still pending. A non-activating caller is
    /// counted as taken by Play.
    /// </summary>
    private void RunPendingCarry(bool activating)
    {
        CarriedAdditions carry;
        lock (_lock)
        {
            carry = _carry;
        }
        if (carry != null)
        {
            CarryAdditions(carry, activating, !activating);
        }
    }

    /// <summary>
    /// Tries to append the carried sources to MusicBee's queue. Claiming _carry under the lock lets
    /// exactly one caller proceed. Every exit after the claim passes through finally, which records
    /// any failure and reports the held end.
    /// </summary>
    private void CarryAdditions(CarriedAdditions carry, bool activating, bool byPlay)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_carry, carry))
            {
                // Another caller already claimed this carry; that caller reports the held end.
                return;
            }
            _carry = null;
            carry.TakenByPlay = byPlay;
        }
        List<CastQueueSource> carried = carry.Sources;
        int gen = carry.Gen;
        string idleCommands = carry.IdleCommands;
        string failure = null;
        try
        {
            // Any CUE sub-track among the carried sources stops the whole carry before anything is
            // written.
            if (carried.Exists(s => s.CueTrack > 0))
            {
                failure = "a virtual CUE track cannot be appended through MusicBee's file-only queue API";
                return;
            }
            // Only a Changed outcome retries, and at most three attempts run. For example, Changed
            // on attempts 1 and 2 retries; Changed on attempt 3 becomes a failure.
            for (int attempt = 1; ; attempt++)
            {
                lock (_lock)
                {
                    // The checks run again on each attempt. While an idle activation is running,
                    // only the activating caller may continue.
                    if (!_active || _stopping || _gen != gen || !_connectedIdle || (_idleActivating && !activating) || _commands?.SessionId != idleCommands)
                    {
                        failure = "the cast left its idle destination before they reached MusicBee";
                        return;
                    }
                    // At most one MusicBee write may be unconfirmed at a time.
                    if (_nativeProjection != null)
                    {
                        failure = "an earlier MusicBee queue update is still unconfirmed, and no second write is sent while it is";
                        return;
                    }
                }
                // ReadNativeQueueUpdate is used when it is supplied; otherwise a full observation
                // of the queue window is read.
                NativeCastQueueObservation observed = _s.ReadNativeQueueUpdate != null
                    ? _s.ReadNativeQueueUpdate(CastQueueWindow)
                    : _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                if (observed == null)
                {
                    failure = "MusicBee's queue could not be read";
                    return;
                }
                // The first edit appends by URL only, so that the host can resolve source rows for
                // it. The real edit is built from those verified sources.
                NativeCastQueueProjection edit = NativeCastQueueProjection.AppendFiles(observed, carried.Select(s => s.Url).ToArray());
                IReadOnlyList<NativeCastQueueSource> sources = _s.ReadNativeAppendSources?.Invoke(edit);
                // The sources must match the carried list one for one, in order, by raw URL. For
                // example, carried URLs a,b against returned a,c fail at index 1, and nothing is
                // written.
                if (sources == null || sources.Count != carried.Count || sources.Where((row, i) => row == null || row.RawUrl != carried[i].Url).Any())
                {
                    failure = "their source identity could not be verified; no MusicBee write was sent";
                    return;
                }
                edit = NativeCastQueueProjection.Append(observed, sources);
                // Recording the projection marks the write as pending. UndeliveredAdditionsLocked
                // then excludes these bindings through Added, and other writers see that a write
                // is unconfirmed.
                var projection = new NativeProjection
                {
                    Edit = edit,
                    Before = new Dictionary<int, NativeBinding>(),
                    Added = carried.Select(s => new NativeBinding { RemoteSource = s }).ToArray()
                };
                lock (_lock)
                {
                    // The lock was released during the read, so the destination and projection
                    // checks run again just before the projection is installed.
                    if (!_active || _stopping || _gen != gen || !_connectedIdle || (_idleActivating && !activating) || _commands?.SessionId != idleCommands || _nativeProjection != null)
                    {
                        failure = "the cast left its idle destination before they reached MusicBee";
                        return;
                    }
                    _nativeProjection = projection;
                }
                NativeCastQueueProjectionResult result;
                try
                {
                    // The write runs outside the lock. An exception is treated like a missing
                    // reply.
                    result = _s.ProjectNativeQueue(edit);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _log("cast: carried additions' MusicBee write reply unavailable: " + ex.GetType().Name);
                    }
                    catch
                    {
                    }
                    result = null;
                }
                bool retry = false;
                lock (_lock)
                {
                    // Another path resolved or replaced this projection meanwhile, so that path
                    // owns its outcome and no failure is recorded here.
                    if (!ReferenceEquals(projection, _nativeProjection))
                    {
                        return;
                    }
                    // The write is confirmed only when the returned observation matches the edit.
                    if (result != null && edit.MatchesResult(result.Observation))
                    {
                        _nativeProjection = null;
                        _log("cast: " + carried.Count + " carried addition(s) reached MusicBee's queue");
                        return;
                    }
                    // A definite outcome clears the projection, so a later write is allowed.
                    if (result != null && (result.Outcome == NativeCastProjectionOutcome.Changed || result.Outcome == NativeCastProjectionOutcome.Unavailable || result.Outcome == NativeCastProjectionOutcome.Refused))
                    {
                        _nativeProjection = null;
                        if (result.Outcome == NativeCastProjectionOutcome.Changed && attempt < 3)
                        {
                            retry = true;
                        }
                        else
                        {
                            failure = result.Outcome == NativeCastProjectionOutcome.Changed
                                ? "MusicBee's queue kept changing before the write"
                                : "MusicBee's queue refused or could not take the write";
                        }
                    }
                    else
                    {
                        // With no reply, or an outcome not listed above, the projection is left in
                        // place for the next Play to resolve, and it is not written again.
                        failure = "MusicBee has not confirmed the write; it is not sent again, and the next Play resolves it";
                    }
                }
                if (!retry)
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from the read or edit steps becomes the failure text, and finally then
            // reports it.
            failure = "MusicBee's queue could not be read (" + ex.GetType().Name + ")";
            return;
        }
        finally
        {
            // The error is published only if the cast still has the same generation and command
            // session. It is also kept as _carryError when a Play took the carry.
            if (failure != null)
            {
                string message = carried.Count + " accepted addition(s) carried past the end of the media did not reach MusicBee's queue: " + failure;
                _log("cast: " + message);
                bool current;
                lock (_lock)
                {
                    current = _active && _gen == gen && _commands?.SessionId == idleCommands;
                    if (current)
                    {
                        _lastError = message;
                        if (carry.TakenByPlay)
                        {
                            _carryError = message;
                        }
                        _updated = Now();
                    }
                }
                if (current)
                {
                    Publish(true);
                }
            }
            // Runs on success and on failure, so the held end is reported as soon as the carry
            // settles instead of waiting for the deadline.
            ReportHeldEnd(carry, false);
        }
    }

    /// <summary>
    /// The receiver app closed while the cast was connected-idle. The destination is kept, but the
    /// flag makes the next Play go through admission again.
    /// </summary>
    private void OnIdleApplicationEnded(CastSession session, int gen)
    {
        lock (_lock)
        {
            if (!StillStartingLocked(session, gen) || !_connectedIdle)
            {
                return;
            }
            _idleApplicationEnded = true;
            _updated = Now();
        }
        _log("cast: idle application ended; destination generation=" + gen + " retained; next Play requires admission");
        Publish(true);
    }

    /// <summary>
    /// Runs after _mirror is released following an idle Play. A mirror pass is scheduled only if
    /// activation succeeded and the queue changed meanwhile; the starting flag is cleared either
    /// way.
    /// </summary>
    private void AfterIdleActivationReleased(bool activated)
    {
        if (!_changedWhileStarting && !_dirty)
        {
            return;
        }
        _changedWhileStarting = false;
        if (activated)
        {
            ScheduleMirror("MusicBee's queue changed during the idle activation");
        }
    }

    /// <summary>
    /// Opens a new channel to the receiver for the same generation and installs it as the current
    /// session. Each handler captures gen, so later events can be recognised as stale.
    /// </summary>
    private CastSession ReconnectIdleDestination(CastReceiver receiver, int gen)
    {
        lock (_lock)
        {
            if (!_active || _stopping || _gen != gen)
            {
                throw EndedWhileStarting();
            }
        }
        Stream stream = _s.OpenStream(receiver);
        var channel = new CastChannel(stream, SenderId, _log, null, null, receiver.Name, null);
        var run = new CastRun(channel);
        var session = new CastSession(channel, _log);
        session.StatusChanged += status => OnStatus(session, status);
        session.MediaEnded += () => OnMediaEnded(session, gen);
        session.ApplicationEnded += () => OnIdleApplicationEnded(session, gen);
        session.OwnershipLost += reason => OnOwnershipLost(session, gen, reason);
        session.ReceiverVolume += (level, muted) => OnReceiverVolume(session, level, muted);
        // OpenStream ran without the lock, so the generation is checked again. If it no longer
        // matches, the unused stream and token source are disposed before the throw.
        lock (_lock)
        {
            if (!_active || _stopping || _gen != gen)
            {
                stream.Dispose();
                run.Cts.Dispose();
                throw EndedWhileStarting();
            }
            _session = session;
            _run = run;
        }
        CancellationToken token = run.Cts.Token;
        // When the channel's run loop ends, the channel end is handled and the run is released,
        // even if the handler throws.
        channel.RunAsync(token).ContinueWith(_ =>
        {
            try
            {
                OnChannelEnded(session, gen);
            }
            finally
            {
                run.Release();
            }
        }, TaskScheduler.Default);
        // Status polling is started and not awaited.
        PollStatusAsync(session, token);
        return session;
    }

    /// <summary>
    /// Confirms that the receiver item is playing an exact row of the current MusicBee queue, and
    /// returns that row with its observation and URL. Waits for _mirror within NativePlayDeadline
    /// and releases it on every exit.
    /// </summary>
    public async Task<CastNativePlaybackObservation> ObserveNativePlaybackAsync(string sessionId, int itemId)
    {
        // The session id must be non-blank and at most 128 characters, and the item id must be
        // positive.
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 || itemId <= 0)
        {
            throw new ArgumentException("Native attachment needs its session and receiver item.");
        }
        // The session is captured before the wait and checked again under the lock, because it may
        // be replaced while waiting.
        CastSession session = Session(null);
        if (!await _mirror.WaitAsync(NativePlayDeadline).ConfigureAwait(false))
        {
            throw new StartDeadlineException("Native attachment timed out waiting for the queue to finish synchronizing.");
        }
        try
        {
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                RequireNativeSourceLocked();
            }
            await session.GetStatusAsync().ConfigureAwait(false);
            NativeCastQueueObservation observed = ReadNativeForPlayback(session, out bool readable);
            // The window is validated only when MusicBee's queue was read successfully.
            List<CastItem> window = readable && observed != null ? ValidateNativeWindow(observed, null, 0, CastQueueWindow, false) : null;
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                RequireNativeSourceLocked();
                ConfirmPendingEditForPlaybackLocked(observed, window);
                RequireNativePlaybackModeLocked();
                if (_commands.SessionId != sessionId || _curId != itemId)
                {
                    throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker changed before native attachment.");
                }
                // A newer observation is adopted when its rows, current index and play order are
                // the same as the saved ones, and no write or deferred import is pending. If
                // adoption fails, it is logged and the check below rejects the request.
                if (observed != null && _nativeObservation != null && observed.Observation != _nativeObservation.Observation && _nativeProjection == null && !_nativeImportDeferred && SameRows(_nativeObservation, observed))
                {
                    _log("cast mirror: native attachment adopts a newer observation of the same rows; saved=" + _nativeObservation.Observation + "; read=" + observed.Observation);
                    try
                    {
                        ApplyNativeObservationLocked(observed);
                    }
                    catch (CastQueueChangedException ex)
                    {
                        _log("cast mirror: native attachment could not adopt the newer observation: " + ex.Message);
                    }
                }
                // Any remaining gap between the saved and read observations rejects the
                // attachment. The log records which condition caused it.
                if (_nativeImportDeferred || observed == null || _nativeObservation == null || observed.Observation != _nativeObservation.Observation)
                {
                    _log("cast mirror: native attachment waits for synchronization; session=" + sessionId + "; item=" + itemId + "; comparison=" + _nativeComparisonId + "; saved=" + _nativeObservation?.Observation + "; read=" + observed?.Observation + "; projection=" + (_nativeProjection != null) + "; "
                        + (_nativeImportDeferred ? "native import deferred"
                            : observed == null ? "no native read"
                            : _nativeObservation == null ? "no saved observation"
                            : _nativeProjection != null ? "projection unresolved; saved=" + _nativeObservation.Observation + "; read=" + observed.Observation
                            : "rows differ; saved=" + _nativeObservation.Observation + "; read=" + observed.Observation));
                    throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED", "Wait for MusicBee's queue to finish synchronizing before attachment.");
                }
                CastItem item = FindLocked(itemId);
                NativeBinding binding = NativeReceiverBindingLocked(item);
                RequireNativePlaybackBindingLocked(new NativePlaybackSelection(null, 0) { Binding = binding, ContentId = item?.StreamUrl }, itemId);
                int row = binding.Source?.PhysicalIndex ?? -1;
                // The binding must be the one mapped at an in-range row of this observation, with
                // the same raw URL and track number, and the item must have a URL.
                if (row < 0 || row >= observed.Rows.Count || !_nativeByPhysical.TryGetValue(row, out NativeBinding atRow) || !ReferenceEquals(atRow, binding)
                    || binding.Source.Observation != observed.Observation
                    || binding.Source.Source.RawUrl != observed.Rows[row].RawUrl
                    || binding.Source.Source.RawTrackNo != observed.Rows[row].RawTrackNo
                    || string.IsNullOrWhiteSpace(item.Url))
                {
                    throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The playing occurrence has no exact MusicBee row.");
                }
                _log("cast mirror: native attachment observation; session=" + sessionId + "; item=" + itemId + "; row=" + row + "; observation=" + observed.Observation);
                return new CastNativePlaybackObservation(sessionId, itemId, observed.Observation, row, item.Url);
            }
        }
        finally
        {
            _mirror.Release();
        }
    }

    /// <summary>
    /// Compares two observations ordinally: row count, current index, each row's raw URL and track
    /// number, then play order. For example, identical rows with current index 2 versus 3 return
    /// false.
    /// </summary>
    private static bool SameRows(NativeCastQueueObservation saved, NativeCastQueueObservation read)
    {
        if (saved.Rows.Count != read.Rows.Count || saved.CurrentIndex != read.CurrentIndex)
        {
            return false;
        }
        for (int i = 0; i < saved.Rows.Count; i++)
        {
            if (!string.Equals(saved.Rows[i].RawUrl, read.Rows[i].RawUrl, StringComparison.Ordinal)
                || !string.Equals(saved.Rows[i].RawTrackNo, read.Rows[i].RawTrackNo, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return saved.PlayOrder.SequenceEqual(read.PlayOrder);
    }

    /// <summary>
    /// Starts playback of a MusicBee row. Arguments are validated, then _mirror is awaited within
    /// the deadline clock. An idle cast is activated while the mirror is held; otherwise the mirror
    /// is released and the receiver selection runs with the remaining time.
    /// </summary>
    public async Task<CastQueueReceipt> PlayNativeAsync(string sessionId, string requestId, string observation, int physicalIndex)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
            || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128
            || string.IsNullOrWhiteSpace(observation) || observation.Length > 128
            || physicalIndex < 0)
        {
            throw new ArgumentException("Native playback needs a complete observation and its nonnegative current row.");
        }
        var target = new NativePlaybackSelection(observation, physicalIndex);
        var clock = new StartClock(NativePlayDeadline, TimeSpan.Zero);
        if (!await _mirror.WaitAsync(clock.Left).ConfigureAwait(false))
        {
            throw new StartDeadlineException("Native Play timed out waiting for the queue to finish synchronizing.");
        }
        bool idle = false;
        bool activated = false;
        try
        {
            lock (_lock)
            {
                idle = _connectedIdle;
                try
                {
                    _log("cast Play requested: actionSource=musicbee; originalSource=" + _startSource + "; session=" + sessionId + "; request=" + requestId + "; destination=" + _destinationId + "; connectedIdle=" + idle);
                }
                catch
                {
                }
            }
            if (idle)
            {
                CastQueueReceipt receipt = await ActivateIdleNativeAsync(sessionId, requestId, target, null, null, clock).ConfigureAwait(false);
                activated = true;
                return receipt;
            }
        }
        finally
        {
            // The mirror is released before the idle follow-up, so a scheduled mirror pass can
            // take it.
            _mirror.Release();
            if (idle)
            {
                AfterIdleActivationReleased(activated);
            }
        }
        // Only reached when the cast was not connected-idle.
        return await SelectReceiverAsync(sessionId, requestId, 0, target, clock).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards a native control action to the receiver. A seek must name the item it expects;
    /// other actions must pass 0. For example, pause with expectedItemId 5 is refused with
    /// CAST_ITEM_REQUIRED.
    /// </summary>
    public async Task<CastQueueReceipt> ControlNativeAsync(string sessionId, string requestId, string action, long positionMs, int expectedItemId = 0)
    {
        if ((action == "seek" && expectedItemId <= 0) || (action != "seek" && expectedItemId != 0))
        {
            throw new CastQueueCommandException("CAST_ITEM_REQUIRED", "Native seek requires the receiver item originally selected.");
        }
        // A repeated request is answered from the stop-time command record before anything else
        // runs, so replays return the receipt already recorded.
        lock (_lock)
        {
            if (_nativeStopCommands != null && _nativeStopCommands.SessionId == sessionId)
            {
                CastQueueReceipt recorded = _nativeStopCommands.FindNativeControl(sessionId, requestId, action, positionMs, expectedItemId);
                if (recorded != null)
                {
                    RequireSelection(recorded);
                    return recorded;
                }
            }
        }
        // Stop goes to its own path without waiting for the mirror.
        if (action == "stop")
        {
            return await StopNativeAsync(sessionId, requestId, positionMs).ConfigureAwait(false);
        }
        CastSession session = Session(null);
        if (!await _mirror.WaitAsync(NativePlayDeadline).ConfigureAwait(false))
        {
            throw new StartDeadlineException("Native control timed out waiting for the queue to finish synchronizing.");
        }
        CastCommandQueue commands = null;
        CastQueueReceipt receipt = null;
        try
        {
            int item;
            NativePlaybackSelection target;
            long cueStart;
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                commands = _commands;
                // A request already selected in the current command queue returns its stored
                // receipt.
                receipt = commands.FindNativeControl(sessionId, requestId, action, positionMs, expectedItemId);
                if (receipt != null)
                {
                    RequireSelection(receipt);
                    return receipt;
                }
                RequireNativePlaybackModeLocked();
                item = _curId;
                _log("cast: native " + action + "; session=" + sessionId + "; request=" + requestId + "; expectedItem=" + expectedItemId + "; observedItem=" + item);
                if (action == "seek" && item != expectedItemId)
                {
                    throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker advanced before the native seek was admitted.");
                }
                CastItem current = FindLocked(item);
                if (current == null)
                {
                    throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The speaker's current track is not confirmed.");
                }
                target = new NativePlaybackSelection(null, 0) { Binding = NativeReceiverBindingLocked(current), ContentId = current.StreamUrl };
                RequireNativePlaybackBindingLocked(target, item);
                cueStart = current.CueStartMs;
                // cueStart plus positionMs must fit in a long. For example, with cueStart 1000,
                // any positionMs above long.MaxValue minus 1000 is rejected.
                if (positionMs > long.MaxValue - cueStart)
                {
                    throw new ArgumentOutOfRangeException(nameof(positionMs));
                }
                // The selection is recorded under the lock before the send, so a replay during the
                // send finds it.
                receipt = commands.SelectNativeControl(sessionId, requestId, action, positionMs, item, expectedItemId);
                RequireSelection(receipt);
            }
            // The send runs on a pool thread, outside the lock, and the selection is marked
            // acknowledged once it completes.
            await Task.Run(() => SendNativeControlAsync(session, action, target, item, cueStart, positionMs)).ConfigureAwait(false);
            commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Acknowledged);
            return new CastQueueReceipt(CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences, null, null, receipt.SelectedItemId, CastSelectionOutcome.Acknowledged);
        }
        catch (Exception ex)
        {
            // Only an accepted selection is completed. A refusal and other failures are recorded
            // differently, and the exception is rethrown.
            if (receipt?.Decision == CastQueueDecision.Accepted)
            {
                commands?.CompleteSelection(sessionId, requestId, ex is CastRefusedException ? CastSelectionOutcome.Refused : CastSelectionOutcome.Failed);
            }
            throw;
        }
        finally
        {
            // The mirror is released and state is published whether the control succeeded,
            // replayed or failed.
            _mirror.Release();
            Publish(true);
        }
    }
}
