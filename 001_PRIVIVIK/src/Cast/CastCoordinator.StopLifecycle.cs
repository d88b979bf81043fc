/*
 * Winds down a cast and reacts to the events that can end it: preparing items before the first
 * load, stopping, leaving, tearing down, losing the connection or the receiving app, and following
 * receiver status. Shared state lives under _lock, and _gen numbers each cast so that a late
 * caller can see its cast was replaced and back off. Reports are built under _lock inside
 * _reportGate and emitted after _lock is released but while _reportGate is still held, which keeps
 * them in event order. StopCoreAsync and LeaveAsync set _stopping and publish a _stopEffects task,
 * then call TearDown, which resets the model, releases the holder and completes that task.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PRIVIVIK.Cast;

public sealed partial class CastCoordinator
{
    /// <summary>
    /// Reconciles _nativeConfirmedIds and _nativeByContent with the receiver's (item id, content)
    /// pairs. It changes both maps without locking, so the caller must hold _lock.
    /// </summary>
    private void RevokeContradictoryNativeIdsLocked(List<Tuple<int, string>> receiver,
                                                    bool completeMembership = false)
    {
        // If either input is null, nothing is revoked and no ambiguity mark changes.
        if (_nativeConfirmedIds == null || receiver == null) return;
        // Full membership only counts when every pair carries non-blank content, because one blank
        // content means the list cannot prove a content is unique.
        completeMembership = completeMembership && receiver.TrueForAll(t => !string.IsNullOrWhiteSpace(t.Item2));
        // The loop walks a snapshot, so it stays valid even if revoking changes the dictionary.
        foreach (var pair in _nativeConfirmedIds.ToArray())
        {
            // A pair contradicts a confirmation only when its content is non-null and different.
            // For example, confirmed 7→"a" and reported (7,"b") revokes 7, while (7,null) leaves
            // it alone.
            if (receiver.Exists(t => t.Item1 == pair.Key && t.Item2 != null && t.Item2 != pair.Value))
                RevokeNativeIdLocked(pair.Key);
        }
        // Only contents that have a native binding are grouped, so unknown contents cannot create
        // ambiguity marks.
        foreach (var content in receiver.Where(t => t.Item2 != null && _nativeByContent.ContainsKey(t.Item2))
                                        .GroupBy(t => t.Item2))
        {
            var binding = _nativeByContent[content.Key];
            // When one content appears under two or more receiver ids, the binding is marked
            // ambiguous and nothing else is decided for it.
            if (content.Count() > 1)
            {
                (binding.AmbiguousContents ??= new HashSet<string>(StringComparer.Ordinal)).Add(content.Key);
                continue;
            }
            // A mark is cleared only on a complete list where UniqueNativePair confirms that the
            // single id is unique. A partial list can add marks but never remove them.
            if (completeMembership && UniqueNativePair(receiver, content.First().Item1, content.Key, true))
                binding.AmbiguousContents?.Remove(content.Key);
        }
    }

    /// <summary>
    /// Writes each planned receiver id onto its item. For items with a native binding, it also
    /// records id→StreamUrl as confirmed, and a later plan entry with the same id overwrites an
    /// earlier one.
    /// </summary>
    private void ApplyIdPlanLocked(List<Tuple<CastItem, int>> plan)
    {
        foreach (var p in plan)
        {
            p.Item1.ReceiverItemId = p.Item2;
            if (NativeReceiverBindingLocked(p.Item1) != null)
                _nativeConfirmedIds[p.Item2] = p.Item1.StreamUrl;
        }
    }

    /// <summary>
    /// Returns the index of the first item to load. It converts items in order, and each one that
    /// fails conversion is skipped and the walk moves on. It returns 0 when there are no prepare
    /// hooks and -1 when the items run out. When it reaches the end of the list and a native
    /// observation was given, it reads the next window of native items and appends it to all.
    /// </summary>
    private async Task<int> PrepareAsync(List<CastItem> all, int gen, CancellationToken ct, StartClock start,
                                         NativeCastQueueObservation native = null)
    {
        // Without both hooks, nothing is converted and the first item loads as it is.
        if (_s.Prepare == null || _s.NeedsPrepare == null)
            return 0;
        // Measures the total time spent converting in this call, which is charged against
        // PrepareWait.
        var clock = Stopwatch.StartNew();
        // Records whether the Converting phase was entered, so the finally block leaves it only if
        // it was entered.
        var entered = false;
        try
        {
            // The loop has no condition. Each pass either returns, throws, or moves past an item
            // whose conversion failed.
            for (var i = 0; ; i++)
            {
                // The index has run past every item known so far.
                if (i == all.Count)
                {
                    NativeCastQueueObservation expected;
                    lock (_lock)
                    {
                        if (ct.IsCancellationRequested || !_active || _gen != gen || _stopping)
                            throw EndedWhileStarting();
                        // Returns -1 when there is no native source or no native bindings are left
                        // beyond i, because there is nothing more to load.
                        if (native == null || i >= _nativeByPhysical.Count)
                            return -1;
                    }
                    // Checks the deadline before the native read, which runs outside the lock and
                    // can take time.
                    if (start.Left <= TimeSpan.Zero)
                        throw PastTheDeadline(start, gen);
                    // The read happens without _lock, so the cast state and the source authority
                    // are checked again below before its result is used.
                    expected = _s.ReadNativeQueueObservation(native, i, CastQueueWindow);
                    lock (_lock)
                    {
                        if (ct.IsCancellationRequested || !_active || _gen != gen || _stopping)
                            throw EndedWhileStarting();
                        // If the observation is no longer current or is no longer authoritative,
                        // the window may describe a queue that has since changed, so preparation
                        // is aborted.
                        if (!ReferenceEquals(native, _nativeObservation) || !_nativeSourceAuthoritative)
                            throw new CastQueueChangedException("native startup source authority changed during preparation");
                        // The validated window is hydrated and appended under the lock, so all[i]
                        // refers to its first item on the next step.
                        var window = ValidateNativeWindow(expected, native, i, CastQueueWindow, false);
                        HydrateNativeBindingsLocked(window);
                        all.AddRange(window);
                    }
                }
                if (start.Left <= TimeSpan.Zero)
                    throw PastTheDeadline(start, gen);
                // Returns the first item that does not need converting. For example, if items 0
                // and 1 failed conversion and item 2 needs none, the result is 2.
                if (!NeedsPrepareSafe(all[i])) return i;
                // cut again here: the check reads the files, and there may be no room left for a conversion
                if (start.Left <= TimeSpan.Zero) throw PastTheDeadline(start, gen);
                // The budget is what remains of PrepareWait after the time already spent
                // converting, limited by start.Cap. For example, with 30s allowed and 12s spent,
                // at most 18s are offered.
                var budget = start.Cap(PrepareWait - clock.Elapsed);
                // Once the conversion budget is used up, the current item is loaded unconverted
                // instead of being skipped.
                if (budget <= TimeSpan.Zero)
                {
                    string where;
                    // The time into the start is reported only while gen is still current, because
                    // _phaseStart belongs to the current cast.
                    lock (_lock)
                        where = _gen == gen ? ", " + (long)(Now() - _phaseStart).TotalMilliseconds + "ms into the start" : "";
                    _log.Invoke("cast start: the conversion budget is spent; loading " + NameOf(all[i]) +
                                " as it is (" + (long)clock.Elapsed.TotalMilliseconds + "ms converting" + where + ")");
                    return i;
                }
                if (!entered)
                {
                    // The phase is entered lazily, only when a conversion actually runs, and only
                    // once per call.
                    EnterPhase("Converting", gen);
                    entered = true;
                }
                CastPrepareResult r;
                // Prepare receives a copy of the item. A cancellation through ct ends the start.
                // Any other exception loads the item as it is.
                try { r = await _s.Prepare(Copy(all[i]), budget, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw EndedWhileStarting(); }
                catch (Exception e) { _log.Invoke("cast start: preparing " + NameOf(all[i]) + " threw (" + e.Message + "); loading it as it is"); return i; }
                // a cancel that did not abort the work must still end it silently, not hand it back to be cast
                if (ct.IsCancellationRequested) throw EndedWhileStarting();
                // Any result other than Failed loads this item, whether it was converted or not.
                if (r != CastPrepareResult.Failed) return i;
                // After a failed conversion, the skip is recorded and the item's native binding is
                // consumed, and the loop then tries i+1.
                lock (_lock)
                {
                    if (!_active || _gen != gen || _stopping)
                        throw EndedWhileStarting();
                    _skipped.Add(new CastSkip { Url = all[i].Url, Title = NameOf(all[i]), Reason = "convert" });
                    if (native != null)
                        ConsumeNativeBindingLocked(_nativeByPhysical[all[i].MbIndex.Value]);
                }
                _log.Invoke("cast: skipped " + NameOf(all[i]) + ": the hub could not convert it");
                // Publishes so the new entry in the skipped list becomes visible.
                Publish(true);
            }
        }
        finally
        {
            // Leaves the phase on every exit, including throws, but only if it was entered.
            if (entered) LeavePhase("Converting", gen);
        }
    }

    /// <summary>
    /// An exception from NeedsPrepare counts as "no conversion needed", so the item loads as it is.
    /// </summary>
    private bool NeedsPrepareSafe(CastItem i)
    {
        try { return _s.NeedsPrepare != null && _s.NeedsPrepare(Copy(i)); }
        catch (Exception e)
        {
            _log.Invoke("cast start: asking whether " + NameOf(i) + " needs converting threw: " + e.Message);
            return false;
        }
    }

    // anything the start controls may touch must still be this cast's
    private void EnsureStarting(CastSession session, int gen)
    {
        // Throws the cancellation if the start has been superseded, stopped or retired since the
        // caller last checked.
        lock (_lock)
            if (!StillStartingLocked(session, gen))
                throw EndedWhileStarting();
    }

    /// <summary>
    /// True only while the same generation is still active, is not stopping, and keeps the same
    /// unretired session.
    /// </summary>
    private bool StillStartingLocked(CastSession session, int gen) =>
        _active && _gen == gen && !_stopping && ReferenceEquals(_session, session) && !session.IsRetired;

    /// <summary>
    /// Returned rather than thrown, so call sites write throw EndedWhileStarting(). Callers see an
    /// OperationCanceledException.
    /// </summary>
    private static Exception EndedWhileStarting() => new OperationCanceledException("the cast ended while it was starting");

    // ------------------------------------------------------------------ stop

    public Task StopAsync(string expectedSession = null, string expectedDestination = null) =>
        StopCoreAsync(null, false, expectedSession, expectedDestination);

    /// <summary>
    /// Close this controller but leave the chosen Cast receiving application and MusicBee
    /// untouched. No STOP, local pause, playback command, or MusicBee placement is issued.
    /// </summary>
    public async Task LeaveAsync()
    {
        // These locals are filled under the locks, and the network work runs after the locks are
        // released.
        CastSession session = null;
        CastChannel channel = null;
        int gen = 0;
        CancellationTokenSource prepare = null;
        TaskCompletionSource<bool> effects = null;
        // _reportGate is taken before _lock, the same order StopCoreAsync and OnChannelEnded use.
        lock (_reportGate)
        {
                List<CastPlayReport> reports;
                lock (_lock)
                {
                // A stop or leave that is already running owns the teardown, so this call does
                // nothing.
                if (_stopping)
                {
                    _log.Invoke("cast: disconnect is already running");
                    return;
                }
                // Without an active cast, stream access is kept until the pending resume expires,
                // and the resume is abandoned.
                if (!_active)
                {
                    if (_resume != null) _mediaAccessUntilUtc = _resume.Expires;
                    reports = AbandonResumeLocked();
                }
                else
                {
                    // Setting _stopping makes other TearDown calls and further stops stand back.
                    // The teardown below passes byStop so it can still run.
                    _stopping = true;
                    gen = _gen;
                    _leaveAskedGen = gen;
                    session = _session;
                    channel = _run?.Channel;
                    prepare = _prepareCts;
                    // Completed in the finally block once teardown is done. Anyone awaiting
                    // _stopEffects therefore learns when the leave's effects are over, and its
                    // continuations do not run inside TrySetResult.
                    effects = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _stopEffects = effects.Task;
                    // Stream access is kept until a computed deadline only if the session had
                    // dispatched media to leave. Otherwise it ends now.
                    _mediaAccessUntilUtc = session != null && session.BeginLeave()
                        ? LeaveMediaDeadlineLocked()
                        : null;
                    _log.Invoke(_mediaAccessUntilUtc.HasValue
                        ? "cast: Leave retains bounded stream access for dispatched receiver media"
                        : "cast: Leave has no dispatched receiver media to retain");
                    // Disarms the cue end so no automatic advance fires while the controller is
                    // leaving.
                    DisarmCueEndLocked();
                    reports = new List<CastPlayReport>();
                    // The current item is reported at its present position only once, guarded by
                    // _reported.
                    if (!_reported && FindLocked(_curId) != null)
                    {
                        _reported = true;
                        Add(reports, ReportLocked(_curId, false, true, PositionNowLocked(Now())));
                    }
                    Add(reports, TakeDeferredLocked());
                }
                _lastError = null;
            }
            // Emits after _lock is released but still under _reportGate, so the reports stay
            // ordered.
            Emit(reports);
        }
        // A null effects value means no cast was active, so there is nothing to close.
        if (effects == null) { Publish(true); return; }
        try
        {
            // Cancels any preparation still running. A source that has already been disposed is
            // ignored.
            try { prepare?.Cancel(); } catch (ObjectDisposedException) { }
            if (session != null)
            {
                // Runs the session's leave on the pool under _selectionDispatch, so it does not
                // interleave with other dispatches to the session.
                var leaving = Task.Run(() => { lock (_selectionDispatch) return session.LeaveAsync(); });
                // Waits at most StopGraceDeadline. A leave that finishes in time has its exception
                // surfaced here and logged by the catch below.
                if (await Task.WhenAny(leaving, Task.Delay(StopGraceDeadline)).ConfigureAwait(false) == leaving)
                    await leaving.ConfigureAwait(false);
                else
                {
                    // Observes a late fault so it is not left as an unobserved task exception.
                    leaving.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    _log.Invoke("cast: Leave did not finish within its grace; closing the connection without STOP");
                }
            }
        }
        catch (Exception e) { _log.Invoke("cast: Leave connection close failed: " + e.Message); }
        finally
        {
            // The channel is aborted and the cast is torn down even when the leave failed or timed
            // out.
            channel?.Abort();
            TearDown(gen, byStop: true);
            effects.TrySetResult(true);
            Publish(true);
        }
        _log.Invoke("cast: controller left; receiver playback continues independently");
    }

    /// <summary>
    /// Computes how long stream access lasts after a leave: 1,200,000 ms plus what is left to play
    /// from the current item onward, with the total capped at 86,400,000 ms.
    /// </summary>
    private DateTime LeaveMediaDeadlineLocked()
    {
        long delayMs = 1200000, totalCap = 86400000;
        var cur = FindLocked(_curId);
        // If the current item cannot be found, only the base delay applies.
        var start = cur == null || _items == null ? -1 : _items.IndexOf(cur);
        if (start >= 0)
        {
            // The walk stops as soon as the cap is reached.
            for (var i = start; i < _items.Count && delayMs < totalCap; i++)
            {
                var item = _items[i];
                // The current item uses its live duration, or 0 if that is unknown. Later items
                // use their stored DurationMs.
                var duration = i == start ? (CurrentDurationLocked(item) ?? 0) : item.DurationMs;
                // The position is measured from the item's cue start, so only the part still to
                // play counts.
                var position = i == start ? Math.Max(0, PositionNowLocked(Now()) - item.CueStartMs) : 0;
                // Negative remainders add nothing, and Math.Min keeps the sum at the cap. For
                // example, 1,200,000 plus 240,000−60,000 for the current item gives 1,380,000.
                delayMs += Math.Min(totalCap - delayMs, Math.Max(0, duration - position));
            }
        }
        return Now().AddMilliseconds(delayMs);
    }

    // only stops the cast it started — the safety stop armed before a load (spec §15.2)
    internal Task StopAsync(int onlyGen) => StopCoreAsync(onlyGen);

    /// <summary>
    /// Returns true only when the receiver acknowledged STOP within the grace. Early exits and
    /// timeouts return false.
    /// </summary>
    private async Task<bool> StopCoreAsync(int? onlyGen, bool nativeOutput = false,
                                           string expectedSession = null, string expectedDestination = null)
    {
        var receiverAcknowledged = false;
        CastStopPlacement placement = null;
        Task starting = null;
        CastChannel ch;
        CancellationTokenSource prepare;
        CastSession session;
        int gen;
        TimeSpan startBudget;
        TaskCompletionSource<bool> effects;
        lock (_lock)
        {
            // The session and destination checks run before anything else, so a mismatched caller
            // changes no state.
            RequireExpectedSessionLocked(expectedSession);
            if (expectedDestination != null &&
                (!_active || !string.Equals(_destinationId, expectedDestination, StringComparison.Ordinal)))
                throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The selected Cast destination changed before release.");
            // A stop limited to one generation quietly does nothing if that cast is no longer the
            // active one.
            if (onlyGen != null && (!_active || _gen != onlyGen.Value)) return false;
            if (nativeOutput) RequireNativePlaybackAuthorityLocked();
            if (!_active) throw new InvalidOperationException("no cast is active");
            // A second stop returns false instead of throwing, leaving the first stop in charge.
            if (_stopping) { _log.Invoke("cast: a stop is already running"); return false; }
            _stopping = true;
            session = _session;
            ch = _run != null ? _run.Channel : null;
            gen = _gen;
            _stopAskedGen = gen;
            effects = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopEffects = effects.Task;
            // A start still in progress is awaited below before any STOP is sent.
            if (_startDone != null && !_startDone.Task.IsCompleted) starting = _startDone.Task;
            // a start ends by its own clock, but the model must still be wound up if it does not
            startBudget = _startCeiling + StopGraceDeadline + _startStopWait;
            prepare = _prepareCts;
        }
        // Cancels preparation first, so a start that is busy converting can end sooner.
        try { prepare?.Cancel(); } catch (ObjectDisposedException) { }
        try
        {
            if (starting != null)
            {
                _log.Invoke("cast: stop while starting; waiting for the start to end the cast");
                // If the start outlasts its whole budget, the channel it is using is aborted to
                // unblock it.
                if (await Task.WhenAny(starting, Task.Delay(startBudget)).ConfigureAwait(false) != starting)
                {
                    // the start blocks everything below, so abort the channel from here
                    CastChannel dead;
                    // The channel is taken only if this same generation is still active, so a
                    // newer cast's connection is never aborted.
                    lock (_lock) dead = _active && _gen == gen && _run != null ? _run.Channel : null;
                    _log.Invoke("cast: the start failed to end within " + (long)startBudget.TotalMilliseconds + "ms of the stop; closing the connection");
                    dead?.Abort();
                }
                lock (_lock)
                {
                    // If the start already ended the cast, there is nothing left to stop.
                    if (!_active || _gen != gen) { _log.Invoke("cast: stopped while starting"); return false; }
                    // The start may have replaced the session and channel, so both are read again.
                    session = _session;
                    ch = _run != null ? _run.Channel : null;
                }
            }
            _log.Invoke("cast: stopping");
            lock (_lock)
            {
                if (_active && _gen == gen)
                {
                    var cur = FindLocked(_curId);
                    // The MusicBee placement is taken before STOP, while the position still
                    // reflects playback, and only when the controller has not joined someone
                    // else's queue.
                    if (!_joined && cur != null) placement = LeaveMusicBeeOnLocked(cur);
                }
            }
            if (session != null && session.CanStopApplication)
            {
                // A failed or unanswered STOP is logged, and the stop carries on.
                try { receiverAcknowledged = await StopReceiverAsync(session, ch).ConfigureAwait(false); }
                catch (Exception e) { _log.Invoke("cast: STOP got no answer (" + e.Message + "); stopping anyway"); }
            }
            string localPausedAt = null;
            lock (_reportGate)
            {
                var reports = new List<CastPlayReport>();
                lock (_lock)
                {
                    // Reports are made only if this cast is still current and its session has not
                    // been retired.
                    if (_active && _gen == gen && (session == null || !session.IsRetired))
                    {
                        var now = Now();
                        if (FindLocked(_curId) != null) { localPausedAt = placement?.Url; if (!_reported) { _reported = true; Add(reports, ReportLocked(_curId, false, true, PositionNowLocked(now))); } }
                        // Clears play-now anchors and pending inserts so nothing from this cast
                        // survives into the next one.
                        Add(reports, TakeDeferredLocked()); _playNow.Clear(); _pendingInserts.Clear();
                    }
                }
                Emit(reports);
            }
            // TearDown returns false when another thread has already ended this generation.
            var tornDown = TearDown(gen, byStop: true);
            Publish(true);
            // MusicBee is moved only for non-native output, after a real teardown, when a
            // placement with a URL exists and the hook is set.
            if (!nativeOutput && tornDown && localPausedAt != null && _s.LeaveMusicBeeOn != null)
            {
                bool newer;
                // The teardown released the lock, so a newer cast may have started since. That is
                // checked before MusicBee is moved.
                lock (_lock) newer = _gen != gen;
                if (newer)
                {
                    _log.Invoke("cast: a newer cast started while this one stopped; MusicBee is not moved back to " + localPausedAt);
                }
                else if (session != null && session.IsRetired)
                {
                    _log.Invoke("cast: receiver ownership ended while stopping; MusicBee is not moved");
                }
                else
                {
                    try
                    {
                        _s.LeaveMusicBeeOn(placement);
                        _log.Invoke("cast: MusicBee left on " + localPausedAt + " at " + placement.PositionMs + "ms within the song");
                    }
                    catch (Exception e) { _log.Invoke("cast: leaving MusicBee on " + localPausedAt + " failed: " + e.Message); }
                }
            }
            _log.Invoke("cast: stopped");
            return receiverAcknowledged;
        }
        finally
        {
            // Clears _stopping only if no newer cast has begun, covering exits where TearDown did
            // not clear it.
            lock (_lock)
                if (_gen == gen)
                    _stopping = false;
            // Always signals _stopEffects waiters, including on early returns and exceptions.
            effects.TrySetResult(true);
        }
    }

    // waits for the receiver's STOP, but not past the grace: a receiver that has
    // dropped the connection never answers
    private async Task<bool> StopReceiverAsync(CastSession session, CastChannel channel)
    {
        // STOP runs on the pool under _selectionDispatch, like the session's leave.
        var stop = Task.Run(() => { lock (_selectionDispatch) return session.StopAsync(); });
        // Awaiting the finished task rethrows its fault to the caller, so true means STOP
        // completed within the grace.
        if (await Task.WhenAny(stop, Task.Delay(StopGraceDeadline)).ConfigureAwait(false) == stop)
        {
            await stop.ConfigureAwait(false);
            return true;
        }
        // Observes a late fault so it is not left as an unobserved task exception.
        stop.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        _log.Invoke("cast: STOP failed: the receiver did not acknowledge it within " +
                    (long)StopGraceDeadline.TotalMilliseconds + "ms; closing the connection");
        channel?.Abort();
        return false;
    }

    /// <summary>
    /// The single authority for a MusicBee-initiated stop. A Play-now transition is
    /// destination-bound and never becomes remote UI authority; regular playback
    /// still supplies the item's original song-local position.
    /// </summary>
    private CastStopPlacement LeaveMusicBeeOnLocked(CastItem cur)
    {
        // For regular playback, MusicBee is placed at the song-local position, which is the live
        // position minus the cue start, along with the item's current duration.
        if (!_playNow.TryGetValue(cur, out var anchor))
            return new CastStopPlacement(cur, PositionNowLocked(Now()) - cur.CueStartMs, CurrentDurationLocked(cur));
        // the speaker returns to the first row after the interrupted item that was not played now
        var pos = _items.IndexOf(cur);
        // A negative pos, meaning the item is no longer in the list, skips the search and falls
        // through to the anchor.
        for (var i = pos + 1; pos >= 0 && i < _items.Count; i++)
            if (!_playNow.ContainsKey(_items[i]))
            {
                _log.Invoke("cast: stopped during an item played now; MusicBee is left on the row the speaker returns to");
                // The row the speaker returns to starts from its beginning.
                return new CastStopPlacement(_items[i], 0);
            }
        _log.Invoke("cast: stopped during an item played now, with nothing after it; MusicBee is left on the row it came after");
        // Falls back to the placement saved when the item was played now.
        return anchor.StopPlacement;
    }

    // ------------------------------------------------------------ lifecycle

    // returns false when the teardown was skipped: another thread's stop+start already
    // ended this generation, and the connection it kept is the new cast's
    private bool TearDown(int gen, bool byStop) => TearDown(gen, byStop, false, out _, false, null);

    /// <summary>
    /// Cancels the run's token and always releases the run, even if cancelling throws.
    /// </summary>
    private void CloseRun(CastRun run)
    {
        try { run.Cts.Cancel(); }
        catch (Exception e) { _log.Invoke("cast: closing the channel threw: " + e.Message); }
        finally { run.Release(); }
    }

    /// <summary>
    /// Sends STOP and closes the run only when a run exists. done is always completed, so anyone
    /// awaiting it is never left hanging.
    /// </summary>
    private async Task StopAfterFailureAsync(CastSession session, CastChannel channel, CastRun run,
                                             TaskCompletionSource<bool> done, bool idlePlay = false)
    {
        try
        {
            if (run != null)
            {
                try
                {
                    // Logs success only when the receiver acknowledged within the grace. A timeout
                    // has already been logged by StopReceiverAsync.
                    if (await StopReceiverAsync(session, channel).ConfigureAwait(false))
                        _log.Invoke(idlePlay ? "cast: STOP sent after the idle Play did not start" : "cast: STOP sent after the start ended");
                }
                catch (Exception e)
                {
                    _log.Invoke((idlePlay ? "cast: STOP after the failed idle Play got no answer: "
                                          : "cast: STOP after the start ended got no answer: ") + e.Message);
                }
            }
        }
        finally
        {
            if (run != null) CloseRun(run);
            done.TrySetResult(true);
        }
    }

    /// <summary>
    /// Release the claim and its connection. Releasing the claim only ever stops a cast this
    /// instance started: ReleaseHolder stops it, and only if we still own it (spec §15.2).
    ///
    /// The connection is how the receiver tells this app apart from another controller, and it
    /// has to be torn down for that too, not just a 'stop' from the receiver — otherwise a later
    /// cast adopts a connection that was never stopped and the receiver never starts.
    /// </summary>
    private bool TearDown(int gen, bool byStop, bool keepRun, out CastRun kept, bool ownershipLost = false,
                          CastCommandQueue expectedCommands = null)
    {
        // kept stays null unless the run is handed back to the caller.
        kept = null;
        CastRun run;
        CastHolderLease h;
        lock (_lock)
        {
            // A stale generation or an inactive cast means some other path already tore it down.
            if (!_active || _gen != gen) return false;
            // When a command queue is given, the teardown only goes ahead if that exact queue is
            // still current.
            if (expectedCommands != null && !ReferenceEquals(_commands, expectedCommands)) return false;
            if (_stopping && !byStop && !ownershipLost) return false; // the stop in progress owns the teardown
            run = _run;
            h = _holderLease;
            DisarmCueEndLocked();
            // The run and holder are moved out under the lock, so only this call cancels or
            // releases them.
            _run = null;
            _session = null;
            _holderLease = null;
            _resume = null;
            _resuming = false;
            _joined = false;
            _changedWhileStarting = false;
            // Every receiver and queue field is reset, so a later cast starts from IDLE with
            // nothing carried over.
            ClearQueueModelLocked();
            _active = false;
            _stopping = false;
            _curId = 0;
            _posMs = 0;
            _rate = 1.0;
            _state = "IDLE";
            _updated = Now();
            _receiverMediaSessionId = 0;
            _receiverItemId = 0;
            _receiverContentId = null;
            _receiverCommands = 0;
            _receiverDurationMs = null;
        }
        // With keepRun, the run is handed to the caller without being cancelled or released.
        if (run != null && keepRun) kept = run;
        else if (run != null)
        {
            try { run.Cts.Cancel(); }
            catch (Exception e) { _log.Invoke("cast: closing the channel threw: " + e.Message); }
            finally { run.Release(); }
        }
        // The holder is released outside the lock, and a failure is only logged.
        if (h != null && _s.ReleaseHolder != null)
        {
            try { _s.ReleaseHolder(h); _log.Invoke("cast: released " + h.Holder); }
            catch (Exception e) { _log.Invoke("cast: releasing " + h.Holder + " failed: " + e.Message); }
        }
        return true;
    }

    // the device closed its connection while the cast was meant to be running
    private void OnChannelEnded(CastSession session, int gen)
    {
        // True only for an active, non-stopping, current cast whose idle app is known to have
        // ended and whose peer closed the channel.
        bool LocalPausedTruth;
        CastRun closed = null;
        lock (_lock)
        {
            LocalPausedTruth = _active && !_stopping && _gen == gen && ReferenceEquals(session, _session) &&
                               _connectedIdle && _idleApplicationEnded && !_idleActivating &&
                               _run?.Channel.PeerClosed == true;
            // In that case the cast stays active, and only the dead session and run are dropped.
            if (LocalPausedTruth)
            {
                closed = _run;
                _session = null;
                _run = null;
                _updated = Now();
            }
        }
        if (LocalPausedTruth)
        {
            CloseRun(closed);
            _log.Invoke("cast: device channel closed after observed idle app expiry; next explicit Play will inspect a new connection");
            Publish(true);
            return;
        }
        // A resume that is reconnecting this same session handles the drop itself.
        lock (_lock)
            if (_active && _gen == gen && _resuming && ReferenceEquals(session, _session)) return;
        // If RetainDroppedCast keeps the cast, nothing more happens here.
        if (RetainDroppedCast(session, gen)) return;
        lock (_reportGate)
        {
            var reports = new List<CastPlayReport>();
            lock (_lock)
            {
                // Checked again under the lock because the state may have changed since the checks
                // above.
                if (!_active || _gen != gen || !ReferenceEquals(session, _session) || _stopping) return;
                if (!_reported && FindLocked(_curId) != null)
                {
                    _reported = true;
                    Add(reports, ReportLocked(_curId, false, true, PositionNowLocked(Now())));
                }
                Add(reports, TakeDeferredLocked());
            }
            Emit(reports);
        }
        _log.Invoke("cast: receiver connection lost; ending the cast (no STOP, MusicBee left as it is)");
        // If another path already ended the generation, no error is recorded.
        if (!TearDown(gen, false)) return;
        lock (_lock) { _lastError = "receiver connection lost"; _updated = Now(); }
        Publish(true);
    }

    // the receiving app has been replaced: detach without STOP and without moving MusicBee
    private void OnOwnershipLost(CastSession session, int gen, string reason)
    {
        bool starting;
        CastRun run;
        lock (_reportGate)
        {
            var reports = new List<CastPlayReport>();
            lock (_lock)
            {
                if (!_active || _gen != gen || !ReferenceEquals(session, _session)) return;
                // Records whether a start is still running, because such a start reports its own
                // outcome.
                starting = _startDone != null && !_startDone.Task.IsCompleted;
                if (!_reported && FindLocked(_curId) != null)
                {
                    _reported = true;
                    Add(reports, ReportLocked(_curId, false, true, PositionNowLocked(Now())));
                }
                Add(reports, TakeDeferredLocked());
            }
            Emit(reports);
        }
        // ownershipLost lets the teardown go ahead even while a stop is in progress.
        if (!TearDown(gen, byStop: false, false, out run, ownershipLost: true)) return;
        lock (_lock)
            if (_gen == gen && !_active)
            {
                // The reason becomes the last error only outside a start and when no stop was
                // asked for this generation.
                if (!starting) _lastError = _stopAskedGen == gen ? null : reason;
                _updated = Now();
            }
        _log.Invoke("cast: " + reason + "; controller detached without STOP or MusicBee placement");
        Publish(true);
    }
    // ---------------------------------------------------------------- events (receptor)

    // Status from the receiving app — the spec's StatusEvent (§11.2)
    private void OnStatus(CastSession from, CastMediaStatus st)
    {
        // Each flag is set under the lock and acted on after the locks are released.
        bool changed, askIds, refused, loadFailed;
        string receiverDetail = null, askReason = AskReason(st);
        CastItem refusedItem = null;
        int refusedId = 0;
        // An IDLE state with an ERROR reason counts as a failed load.
        loadFailed = st.PlayerState == "IDLE" && st.IdleReason == "ERROR";
        List<CastPlayReport> reports;
        // the same order as NextAutoAsync uses: reports must leave in the order of the events
        // that produced them, and the lock they leave under is released before each Report call
        lock (_reportGate)
        {
            lock (_lock)
            {
                // the channel is shared by all worker threads, so a packet
                // can still arrive for a cast that has already ended
                if (!ReferenceEquals(from, _session) || from.IsRetired) return;
                // With no local queue, or while resuming, only the receiver's media properties are
                // kept.
                if (_items == null || _resuming)
                {
                    // no local queue to follow: keep only the receiver's media properties
                    FoldReceiverMediaPropertiesLocked(st);
                    return;
                }
                // The failure detail is built before FoldLocked runs, so it still shows the
                // previous state, item and position.
                if (loadFailed)
                    receiverDetail = "; mediaSessionId=" + st.MediaSessionId + ", playerState=" + st.PlayerState +
                                     ", idleReason=" + st.IdleReason +
                                     ", receiverTimeSeconds=" + st.CurrentTimeSeconds.ToString("R", CultureInfo.InvariantCulture) +
                                     ", receiverDurationSeconds=" + (st.DurationSeconds.HasValue
                                       ? st.DurationSeconds.Value.ToString("R", CultureInfo.InvariantCulture) : "unknown") +
                                     ", previousState=" + _state + ", previousItemId=" + _curId + ", previousPositionMs=" + _posMs;
                // reported through Emit after the lock below is released, like every other Report call
                reports = FoldLocked(st, Now(), out changed);
                // Rearms the cue end against the state just folded in.
                ArmCueEndLocked();
                // Item ids are requested only when the controller is not joined.
                askIds = !_joined && ShouldAskForItemIdsLocked(st);
                refused = loadFailed && !_joined;
                if (refused)
                {
                    var cur = FindLocked(_curId);
                    // _refusedId stops the same item from being refused more than once across
                    // repeated error statuses.
                    if (cur != null && _curId != _refusedId) { refusedItem = Copy(cur); _refusedId = refusedId = _curId; }
                }
            }
            Emit(reports);
        }
        // Asking for ids runs on the pool after both locks are released.
        if (askIds) AskOnThePool(from, askReason);
        if (loadFailed) _log.Invoke("cast: the receiver could not play item " + st.CurrentItemId + receiverDetail);
        // the receiving app refused the load
        if (refusedItem != null) OnRefused(from, refusedId, refusedItem);
        // Publishes when the model changed or a load failed.
        Publish(changed || loadFailed);
        // §4.7 — from here the receiver drives the queue and we only mirror it, but it has no
        // UI to show that — so keep the window in step with what it says, including the
        // items it loads and advances to by itself
        if (_joined) { RefreshJoinedOnPool(from); return; }
        // a manual change mid-cast: the spec's StateObserved → MIRROR (§14.3)
        if (changed) ScheduleMirror("the receiver's current item changed");
    }
}
