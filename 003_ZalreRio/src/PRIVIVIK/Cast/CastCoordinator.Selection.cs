/*
 * Selects a track on the cast receiver and starts a cast session, both under shared coordinator
 * state guarded by _lock. SelectReceiverAsync holds the _mirror gate for the whole selection. It
 * replays any receipt already stored for the request and can resolve a native MusicBee entry on a
 * background task. It then re-checks the session under _lock, admits the selection through the
 * command queue, and dispatches a stop and then a play to the receiver. Its finally block re-arms
 * cue-end tracking, releases the gate, publishes, and schedules a follow-up. StartCastAsync checks
 * flag combinations and resets state for a new generation under _reportGate and then _lock,
 * decides whether a retained cast is resumed, and hands off to StartAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        private async Task<CastQueueReceipt> SelectReceiverAsync(string sessionId, string requestId, int itemId, NativePlaybackSelection native, StartClock clock)
        {
            // Because && binds tighter than ||, the last clause is (native == null && itemId <=
            // 0): a native selection may pass itemId 0 because the id comes from resolution or
            // insertion.
            if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128 || native == null && itemId <= 0)
                throw new ArgumentException("Selection needs sessionId, requestId and a positive itemId.");
            // The session captured here is compared against _session in every later locked check
            // to detect that the cast changed meanwhile.
            var session = Session(null);
            // Both waits happen before the try, so a wait that times out throws without reaching
            // the finally that releases _mirror.
            if (clock == null)
            {
                await _mirror.WaitAsync().ConfigureAwait(false);
            }
            else if (!await _mirror.WaitAsync(clock.Left).ConfigureAwait(false))
            {
                throw new StartDeadlineException("Native Play timed out waiting for the queue to finish synchronizing.");
            }

            // These locals carry state into the finally: the disarmed cue item, whether admission
            // happened, whether the outcome must be read back, and a resolution left running past
            // the deadline.
            CastCommandQueue commands = null;
            int movedFrom = 0;
            bool selectionStarted = false;
            bool resyncAfter = false;
            Task strandedResolution = null;
            try
            {
                bool keepPlaying = false;
                CastQueueReceipt receipt;
                lock (_lock)
                {
                    // A selection is refused unless the same active, non-stopping session still
                    // owns the command queue.
                    if (!_active || _stopping || session != _session || _commands == null || _commands.SessionId != sessionId)
                        throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast session changed. Refresh its queue before choosing a track.");
                    commands = _commands;
                    receipt = native == null
                        ? commands.FindSelection(sessionId, requestId, itemId)
                        : commands.FindNativeSelection(sessionId, requestId, native.Observation, native.PhysicalIndex);
                    // A receipt already recorded for this requestId is returned without
                    // dispatching again, so a retried request replays its stored result.
                    if (receipt != null)
                    {
                        RequireSelection(receipt);
                        return receipt;
                    }
                }

                if (native != null)
                {
                    // Native resolution runs on the thread pool, with the NativeResolutionBegin
                    // and NativeResolutionEnded hooks around it.
                    Task<int> resolution = Task.Run(() =>
                    {
                        Action step = NativeResolutionBegin;
                        if (step != null)
                            step();
                        try
                        {
                            return ResolveNativePlayback(session, native);
                        }
                        finally
                        {
                            Action completed = NativeResolutionEnded;
                            if (completed != null)
                                completed();
                        }
                    });
                    // Resolution is raced against clock.Over. If the deadline wins, the task keeps
                    // running and is kept in strandedResolution so the finally releases _mirror
                    // only when it ends.
                    bool expired = clock != null && await Task.WhenAny(resolution, clock.Over).ConfigureAwait(false) != resolution;
                    if (expired)
                    {
                        strandedResolution = resolution;
                        throw NativePlayExpired("resolving MusicBee's entry", null);
                    }
                    itemId = await resolution.ConfigureAwait(false);
                    NativeResolutionEnded?.Invoke();
                }

                // _lock was released across the awaits, so session, queue identity and the
                // deadline are checked again before admission.
                lock (_lock)
                {
                    if (!_active || _stopping || session != _session || commands != _commands)
                        throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast changed while selecting the track.");
                    if (NativePlayExpiredLocked(clock))
                        throw NativePlayExpired("admitting the selection", null);
                    if (native != null)
                        RequireNativePlaybackModeLocked();
                    if (receipt == null)
                    {
                        // The queue counts as confirmed only when items exist, the current item is
                        // present, and receiver ids are unique. For example, ids [5, 7, 7] give 2
                        // distinct against 3 assigned, so CAST_NOT_READY is thrown.
                        if (_items == null || FindLocked(_curId) == null
                            || _items.Where(i => i.ReceiverItemId.HasValue).Select(i => i.ReceiverItemId).Distinct().Count() != _items.Count(i => i.ReceiverItemId.HasValue))
                            throw new CastQueueCommandException("CAST_NOT_READY", "The speaker's queue is still being confirmed. Try again when it updates.");
                        // A native entry that needs insertion is not in the queue yet, so only the
                        // other paths require the item to exist.
                        if (FindLocked(itemId) == null && native?.NeedsInsertion != true)
                            throw new CastQueueCommandException("CAST_ITEM_CHANGED", "That item is no longer in the speaker's queue. Refresh the queue.");
                        receipt = native == null
                            ? commands.SelectExisting(sessionId, requestId, itemId)
                            : native.NeedsInsertion
                                ? commands.ReserveNativeSelection(sessionId, requestId, native.Observation, native.PhysicalIndex)
                                : commands.SelectNativeExisting(sessionId, requestId, native.Observation, native.PhysicalIndex, itemId);
                    }
                    RequireSelection(receipt);
                    // A duplicate returns before selectionStarted is set, so the finally neither
                    // re-arms cue tracking nor publishes.
                    if (receipt.Decision == CastQueueDecision.Duplicate)
                        return receipt;
                    selectionStarted = true;
                    // A native play of the item already playing, buffering or paused keeps
                    // playback running and skips the stop.
                    keepPlaying = native != null && itemId == _curId && (_state == "PLAYING" || _state == "BUFFERING" || _state == "PAUSED");
                    if (!keepPlaying)
                    {
                        // movedFrom and _cueMovedFrom hold the item whose cue end is disarmed. The
                        // finally re-arms only if _cueMovedFrom still equals movedFrom, meaning no
                        // later selection replaced it.
                        movedFrom = _curId;
                        _cueMovedFrom = movedFrom;
                        DisarmCueEndLocked();
                    }
                }
                _log("cast: selection accepted session=" + sessionId + " sequence=" + receipt.Sequence + " itemId=" + itemId);

                bool stoppedFirst = false;
                try
                {
                    if (native != null && native.NeedsInsertion)
                    {
                        // The inserted item's id is bound to the reserved receipt; a failed bind
                        // means the session's queue ended.
                        itemId = await InsertNativePlaybackAsync(session, native, clock).ConfigureAwait(false);
                        if (!commands.BindNativeSelection(sessionId, requestId, itemId))
                            throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The native insertion's cast session ended.");
                    }
                    else
                    {
                        if (!keepPlaying)
                        {
                            // The first dispatch (false) runs before the play dispatch (true), and
                            // the play dispatch is told whether the stop was sent.
                            await DispatchSelectionAsync(session, itemId, false, native, clock, false).ConfigureAwait(false);
                            stoppedFirst = true;
                        }
                        await DispatchSelectionAsync(session, itemId, true, native, clock, stoppedFirst).ConfigureAwait(false);
                    }
                    commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Acknowledged);
                }
                catch (Exception ex)
                {
                    // A missing Data key yields null, which fails the bool test. A withheld flag
                    // counts as Refused only if no stop was sent. For example, a play failure
                    // after the stop with the flag true gives Uncertain, so resyncAfter is set.
                    object withheldValue = ex.Data[NativePlayWithheldKey];
                    bool withheld = withheldValue is bool && (bool)withheldValue && !stoppedFirst;
                    CastSelectionOutcome outcome = ex is CastRefusedException || withheld ? CastSelectionOutcome.Refused : CastSelectionOutcome.Uncertain;
                    resyncAfter = outcome == CastSelectionOutcome.Uncertain;
                    commands.CompleteSelection(sessionId, requestId, outcome);
                    _log("cast: selection sequence=" + receipt.Sequence + " outcome=" + outcome);
                    throw;
                }

                lock (_lock)
                {
                    // The acknowledged receipt is only returned if the queue still belongs to the
                    // same cast; it carries the possibly resolved or inserted itemId.
                    if (commands != _commands)
                        throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast ended while selecting the track. Refresh the queue.");
                    _log("cast: selection sequence=" + receipt.Sequence + " acknowledged; playback follows receiver status");
                    return new CastQueueReceipt(CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences, null, null, itemId, CastSelectionOutcome.Acknowledged);
                }
            }
            finally
            {
                lock (_lock)
                {
                    // Re-arming requires a started selection that moved off a real item within the
                    // same session.
                    if (selectionStarted && movedFrom != 0 && session == _session && _cueMovedFrom == movedFrom)
                    {
                        _cueMovedFrom = 0;
                        ArmCueEndLocked();
                    }
                }
                if (strandedResolution == null)
                {
                    _mirror.Release();
                }
                else
                {
                    // Reading finished.Exception observes any fault of the stranded task. Its late
                    // result is not trusted, so an error is recorded and a resynchronization is
                    // scheduled.
                    strandedResolution.ContinueWith(finished =>
                    {
                        _mirror.Release();
                        Exception ignoredFailure = finished.Exception;
                        lock (_lock)
                            _lastError = "native playback queue recovery needs resynchronization";
                        ScheduleMirror("stranded native playback recovery");
                    }, TaskScheduler.Default);
                }
                // An uncertain outcome reads the receiver's actual state back; any other started
                // selection schedules a normal mirror pass.
                if (selectionStarted)
                {
                    Publish(true);
                    if (resyncAfter)
                        Task.Run(() => ReadSelectionOutcomeAsync(session));
                    else
                        ScheduleMirror("receiver selection finished");
                }
            }
        }

        private async Task StartCastAsync(CastReceiver receiver, TimeSpan timeout, string callerContext, bool connectOnly, bool musicBeeOwned, bool joinExisting, string takeoverConfirmation, bool resumeExisting, string expectedConfigurationToken, CastControllerIdentity controller, string startSource, TimeSpan spent, Action<string> destinationReserved, CancellationToken cancellationToken)
        {
            if (receiver == null)
                throw new ArgumentNullException("receiver");
            // Connection-only requests must be MusicBee-owned and can neither join another sender
            // nor carry a takeover confirmation; recovery (resumeExisting) is allowed only on such
            // requests.
            if (connectOnly && (!musicBeeOwned || joinExisting || takeoverConfirmation != null))
                throw new ArgumentException("Connection-only requires MusicBee ownership and cannot join or replace another sender.", "connectOnly");
            if (resumeExisting && (!connectOnly || !musicBeeOwned))
                throw new ArgumentException("Preferred recovery requires a MusicBee-owned connection-only request.", "resumeExisting");

            int gen;
            string destinationId;
            Task stopEffects;
            StartClock clock;
            RetainedCast resume;
            TaskCompletionSource<bool> startDone;
            // _reportGate is taken before _lock, and Emit runs after _lock is released but still
            // inside _reportGate, so reports leave in order without holding _lock.
            lock (_reportGate)
            {
                List<CastPlayReport> reports;
                lock (_lock)
                {
                    // Cancellation and the already-active check happen under _lock, so two starts
                    // cannot both set _active.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_active)
                        throw new InvalidOperationException("a cast is already active");
                    if (expectedConfigurationToken != null && expectedConfigurationToken != _queueConfigurationToken)
                        throw new CastQueueCommandException("CAST_CONFIGURATION_CHANGED", "Queue ownership changed before this cast could start. Refresh and try again.");
                    if (_queueModeChanging || ConfigurationPendingLocked)
                        throw new CastQueueCommandException("CAST_MODE_CHANGING", "Wait for the queue ownership check before starting a cast.");
                    // Owned or dedicated starts need a native queue observation reader; joining
                    // another sender does not.
                    if (!joinExisting && (musicBeeOwned || _queueMode == CastQueueMode.Dedicated) && _s.ReadNativeQueueObservation == null)
                        throw ModeNotReady("Dedicated mode requires a complete MusicBee queue observation.");

                    // With && binding tighter, the first clause is (!connectOnly || resumeExisting
                    // && _musicBeeOwned && !_joined). The retained cast is reused only if that
                    // holds, the start is not a join, and CanResumeLocked agrees.
                    resume = (!connectOnly || resumeExisting && _musicBeeOwned && !_joined) && !joinExisting && CanResumeLocked(receiver, takeoverConfirmation) ? _resume : null;
                    if (resumeExisting)
                        _log("cast PPS resume: receiver=" + receiver.Id + "; retained=" + (_resume != null) + "; musicBeeOwned=" + _musicBeeOwned + "; joined=" + _joined + "; eligible=" + (resume != null) + "; inspecting before any ownership claim");

                    // Without a resume, the retained cast is abandoned and its reports are
                    // emitted; _resume is cleared either way.
                    reports = resume == null ? AbandonResumeLocked() : new List<CastPlayReport>();
                    _resume = null;
                    _resuming = resume != null;
                    // A resumed cast keeps its joined flag, ownership, controller and start
                    // source; a fresh start recomputes them from the arguments.
                    _joined = resume != null ? resume.Joined : joinExisting;
                    if (resume == null)
                        _musicBeeOwned = !joinExisting && (musicBeeOwned || _queueMode == CastQueueMode.Dedicated);
                    if (resume == null)
                    {
                        _controller = joinExisting ? null : controller;
                        _startSource = joinExisting ? "unknown" : CastControllerIdentity.Source(startSource);
                    }
                    // Logging is wrapped so that a failure while formatting the controller details
                    // cannot abort the start.
                    try
                    {
                        _log("cast origin: controller=" + (_controller?.MachineName ?? "not reported")
                            + "; displayName=" + _controller?.DisplayName
                            + "; address=" + _controller?.Address
                            + "; port=" + _controller?.Port
                            + "; source=" + _startSource
                            + "; actionSource=" + CastControllerIdentity.Source(startSource)
                            + "; retained=" + (resume != null)
                            + "; joined=" + _joined
                            + "; mode=" + _queueMode
                            + "; musicBeeOwned=" + _musicBeeOwned);
                    }
                    catch
                    {
                    }

                    // Media access expiry is cleared whenever the receiver's id, address or port
                    // differs from the previous one.
                    if (_receiver == null || _receiver.Id != receiver.Id || _receiver.Address != receiver.Address || _receiver.Port != receiver.Port)
                        _mediaAccessUntilUtc = null;
                    _active = true;
                    _stopping = false;
                    _receiver = Copy(receiver);
                    _state = "CONNECTING";
                    _lastError = null;
                    _idsError = null;
                    _connectedIdle = false;
                    _idleApplicationEnded = false;
                    _idleActivating = false;
                    destinationId = _destinationId = Guid.NewGuid().ToString("N");
                    if (resume == null)
                        ResetFreshStartLocked();
                    _updated = _posAt;
                    // Incrementing _gen gives this start its own generation, which CancelStart
                    // receives when the token fires.
                    gen = ++_gen;
                    stopEffects = _stopEffects;
                    // The start waits on the previous stop's effects only if they are still
                    // running.
                    _startStopWait = stopEffects.IsCompleted ? TimeSpan.Zero : StopEffectsWait;
                    _phases.Clear();
                    _phaseSince.Clear();
                    _phaseStart = Now();
                    _skipped = new List<CastSkip>();
                    _phaseEnteredAt.Clear();
                    _phaseTook.Clear();
                    _startWatch = Stopwatch.StartNew();
                    _scanSpent = spent;
                    // RunContinuationsAsynchronously keeps waiters on _startDone from running
                    // inline inside the finally that completes it.
                    startDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _startDone = startDone;
                    _startCeiling = StartDeadline;
                    // The clock is built from StartDeadline and the time already spent scanning,
                    // so the scan counts against the start deadline.
                    clock = new StartClock(StartDeadline, spent);
                }
                Emit(reports);
            }

            using (cancellationToken.Register(() => CancelStart(gen)))
            {
                try
                {
                    destinationReserved?.Invoke(destinationId);
                    // Ownership passed to StartAsync is limited to owned starts that neither join
                    // nor only connect.
                    await StartAsync(receiver, gen, resume, connectOnly, musicBeeOwned && !joinExisting && !connectOnly, joinExisting, takeoverConfirmation, callerContext, timeout, clock, stopEffects).ConfigureAwait(false);
                }
                finally
                {
                    // _startDone is completed whether StartAsync succeeds, fails or is cancelled.
                    startDone.TrySetResult(true);
                }
            }
        }
    }
}
