/*
 * Starts native playback on a Cast receiver that is connected but idle, turning a MusicBee queue
 * selection into a LOAD and proving the speaker took the requested row. Under _lock it captures
 * the session, a receiver copy and the generation, and publishes a completion gate that a
 * concurrent stop reads. Every awaited step runs through WithinAsync with one per-step budget and
 * the shared StartClock. Failures mark the selection uncertain, stop or defer-stop the receiver
 * once LOAD went out, and rethrow. The finally block always releases the gate and publishes state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    // The whole tab's Cast brain — connection, survival, queue-following. MusicBee
    // remains the sole queue authority; the receiver only controls playback.
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// Returns an Accepted receipt only after the receiver's current item maps back to
        /// target.PhysicalIndex and to the binding recorded at LOAD. Every other path throws,
        /// mostly a CastQueueCommandException with a code string. When a caller passes no clock, a
        /// fresh one is built from StartDeadline; passing one lets several steps share a single
        /// deadline.
        /// </summary>
        private async Task<CastQueueReceipt> ActivateIdleNativeAsync(
            string sessionId, string requestId, NativePlaybackSelection target,
            string takeoverConfirmation, string callerContext, StartClock clock = null)
        {
            clock = clock ?? new StartClock(StartDeadline, TimeSpan.Zero);
            // RunContinuationsAsynchronously keeps the TrySetResult in finally from running a
            // waiting stop's continuation inline while this method is still unwinding.
            var startDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CastSession session; CastReceiver receiver; int gen;
            lock (_lock)
            {
                RequireNativePlaybackAuthorityLocked();
                // The session id check ties this start to the command session the caller saw. A
                // stop in progress, a non-idle route or a replaced command queue refuses before
                // anything is sent.
                if (!_active || _stopping || !_connectedIdle || _commands?.SessionId != sessionId)
                    throw new CastQueueCommandException("CAST_SESSION_CHANGED",
                        "The selected Cast destination changed before Play.");
                // gen is compared by later steps to detect that the route was torn down or
                // replaced while they awaited.
                session = _session; receiver = Copy(_receiver); gen = _gen;
                _idleActivating = true;
                // An earlier error survives only if it is the very carry error object. The carry
                // slot is consumed either way.
                if (!ReferenceEquals(_lastError, _carryError)) _lastError = null;
                _carryError = null;
                // A stop arriving meanwhile waits for this start to settle, within the
                // same ceiling as this clock. Published with the gate it protects, and
                // read under _lock.
                _startDone = startDone; _startCeiling = clock.Ceiling;
                _startStopWait = TimeSpan.Zero;
            }
            // Once LOAD has gone out, a refusal has to stop the receiver, but only our
            // own application.
            // One transport budget for every bounded step of this start.
            TimeSpan stepBudget = TimeSpan.FromSeconds(5);
            // Published as _prepareCts once the session is ready. The catch block cancels it, and
            // finally disposes it.
            var cancellation = new CancellationTokenSource();
            CastCommandQueue commands = null;
            CastQueueReceipt receipt = null;
            // Decides in the catch block whether the receiver must be stopped or paused and the
            // run torn down.
            bool loadSent = false;
            try
            {
                // Reconnection is synchronous, so it runs on the thread pool to stay inside
                // WithinAsync's budget and clock.
                if (session == null || !session.IsOpen)
                {
                    CastSession reconnected = null;
                    await WithinAsync(async t => reconnected = await Task.Run(() => ReconnectIdleDestination(receiver, gen)),
                        stepBudget, clock, gen).ConfigureAwait(false);
                    session = reconnected;
                }
                EnsureStarting(session, gen);
                lock (_lock) _prepareCts = cancellation;
                RunPendingCarry(true);

                // Resolve any older provider write before capturing the baseline.
                var read = _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                NativeProjection projection;
                lock (_lock) projection = _nativeProjection;
                if (projection != null)
                {
                    bool explicitSuperseded = false;
                    // The resolver revalidated this edit through a complete MusicBee
                    // observation, or refused rather than guessing. Only an exact supersession
                    // may reread.
                    if (_s.ResolveNativeProjection != null)
                    {
                        var resolution = _s.ResolveNativeProjection(projection.Edit);
                        explicitSuperseded = resolution?.Outcome ==
                            NativeCastProjectionOutcome.Superseded;
                        if (explicitSuperseded)
                            read = resolution.Observation ??
                                _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                    }
                    // The projection is cleared only if it is still the same object and either the
                    // resolver reported Superseded or, with no resolver, the edit matches the
                    // read. Anything else refuses rather than resending the edit.
                    lock (_lock)
                    {
                        if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                        if (!ReferenceEquals(projection, _nativeProjection) ||
                            (_s.ResolveNativeProjection != null
                                ? !explicitSuperseded
                                : !projection.Edit.MatchesResult(read)))
                            throw new CastQueueCommandException("CAST_NATIVE_UNCONFIRMED",
                                "MusicBee's pending queue update is still unconfirmed; it will not be sent again.");
                        ValidateNativeWindow(read, null, 0, CastQueueWindow);
                        _nativeProjection = null;
                    }
                    _log("cast: idle Play resolved previous native write before capturing a new media baseline");
                }
                // Identity, not equality, of the observation is required, plus the same row. For
                // example, target row 4 with read.CurrentIndex 5 refuses.
                if (read == null || read.Observation != target.Observation ||
                    read.CurrentIndex != target.PhysicalIndex)
                    throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED",
                        "MusicBee's current queue entry changed before idle playback.");
                List<CastItem> retained;
                lock (_lock)
                {
                    if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                    // Dropping the old items and native bindings first means the reservation below
                    // can only refer to the fresh baseline.
                    _items = null; ClearNativeBindingsLocked();
                    retained = InstallNativeObservationLocked(read);
                    commands = _commands;
                    // The reservation is taken under the same lock as the installation. Once
                    // receipt is set, the catch block completes it as Uncertain.
                    receipt = commands.ReserveNativeSelection(sessionId, requestId, target.Observation, target.PhysicalIndex);
                    RequireSelection(receipt);
                }
                if (retained.Count == 0)
                    throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
                        "MusicBee has no current queue entry to play.");

                // Read the receiver's status, plus its inventory when exactly one default
                // media application runs there; both spend this attempt's budget and clock.
                CastReceiverObservation occupancy = null;
                await WithinAsync(async t => occupancy = await session.StartAsync(t),
                    stepBudget, clock, gen).ConfigureAwait(false);
                // The inventory is inspected only when exactly one application carries this id.
                // Zero or several skip the inspection, and the flag stays unset.
                var applications = occupancy.Applications.Where(
                    a => a.AppId == "CC1AD845").ToArray();
                if (applications.Length == 1)
                {
                    await WithinAsync(t =>
                        session.InspectTransportAsync(applications[0].SessionId, applications[0].TransportId, CastChannel.MediaNamespace, t),
                        stepBudget, clock, gen).ConfigureAwait(false);
                    occupancy.MediaInspectionConfirmed = true;
                }
                // Admission happens before any LOAD. A refusal here therefore never stops the
                // receiver, and teardown runs only if the session is closed.
                AdmitReceiverStart(receiver, occupancy, takeoverConfirmation, callerContext,
                    session, gen);
                // A receiver without a transport id has our idle application stopped first.
                if (session.TransportId == null)
                    await WithinAsync(t =>
                        session.LaunchAsync(t),
                        stepBudget, clock, gen).ConfigureAwait(false);

                EnsureStarting(session, gen);
                lock (_lock) _idleApplicationEnded = false;
                await AnnounceAsync(session, gen, clock).ConfigureAwait(false);
                // Preparing may spend only what is left of this start's clock.
                var nativePrepare = PrepareAsync(retained, gen, cancellation.Token,
                    clock, read);
                // Preparation races the start clock. Losing the race abandons nativePrepare
                // without awaiting it.
                var finished = await Task.WhenAny(nativePrepare, clock.Over).ConfigureAwait(false);
                if (!ReferenceEquals(finished, nativePrepare))
                {
                    // Observes a later fault of the abandoned task so it does not surface as an
                    // unobserved exception.
                    nativePrepare.ContinueWith(t => { var _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    throw PastTheDeadline(clock, gen);
                }
                if (await nativePrepare.ConfigureAwait(false) != 0)
                    throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
                        "MusicBee's requested entry could not be prepared for casting.");
                // Validate the copied window against the baseline before LOAD.
                var afterPrepare = _s.ReadNativeQueueObservation(read, 0, CastQueueWindow);
                // Passing the baseline as the previous observation makes any queue change during
                // preparation fail here, before LOAD.
                ValidateNativeWindow(afterPrepare, read, 0, CastQueueWindow);
                List<CastItem> items = Window(retained, 0); // local playback/position window
                // Each item gets a new receiver occurrence, so receiver ids from earlier loads do
                // not carry over.
                foreach (var item in items) item.NewReceiverOccurrence();
                // The receiver cue is the first readable bounded portion of that window.
                long chunkMax = Math.Min(RetainedBytesMax, RetainedBytesMax);
                // Only the first chunk of the byte-bounded split is loaded. From here on, items is
                // that cue subset.
                items = CastSession.Chunk(items, chunkMax)[0];
                // A missing or negative position becomes 0, and a known duration caps it. For
                // example, 250000 ms on a 200000 ms track becomes 200000, sent as 200.0 seconds.
                long position = Math.Max(0, _s.ReadMusicBeePositionMs?.Invoke(Copy(items[0])) ?? 0);
                if (items[0].DurationMs > 0) position = Math.Min(position, items[0].DurationMs);

                CastMediaStatus answer = null;
                lock (_lock)
                {
                    // The binding and content id are captured before LOAD. The confirmation later
                    // demands this exact binding object.
                    RegisterNativeLoadLocked(items);
                    target.Binding = _nativeByPhysical[target.PhysicalIndex];
                    target.ContentId = target.Binding.Metadata.StreamUrl;
                }
                // Set before awaiting, so a timeout or fault during LOAD still counts as sent and
                // triggers stop or teardown.
                loadSent = true;
                await WithinAsync(async t =>
                    answer = await session.LoadAsync(items, position / 1000.0, t),
                    stepBudget, clock, gen).ConfigureAwait(false);
                bool needIdentities;
                lock (_lock)
                {
                    // Media ownership must still be ours. Otherwise another controller took the
                    // receiver during LOAD.
                    if (!StillStartingLocked(session, gen) || !session.HasMediaOwnership)
                        throw EndedWhileStarting();
                    _items = items;
                    ValidateNativeAssignmentsLocked(items, answer?.Items);
                    // Exact opening uses the newest authoritative occurrence after mutation.
                    var opening = session.Last ?? answer;
                    RevokeContradictoryNativeIdsLocked(opening?.Items);
                    if (opening != null) FoldLocked(opening, Now(), out _);
                    ArmCueEndLocked();
                    needIdentities = items.Exists(i => !i.ReceiverItemId.HasValue);
                }
                // Items still lacking receiver ids are asked for once, within a capped clock.
                if (needIdentities)
                {
                    // The identity query gets its own clock capped at stepBudget. The main clock
                    // is checked afterwards because the sub-clock alone cannot prove the start
                    // deadline still holds.
                    var identities = new StartClock(clock.Cap(stepBudget),
                        TimeSpan.Zero);
                    AskedQueue asked = null;
                    await WithinAsync(async t =>
                        asked = await AskForItemsAsync(session, null, t),
                        stepBudget, identities, gen).ConfigureAwait(false);
                    if (clock.Left <= TimeSpan.Zero)
                        throw PastTheDeadline(clock, gen);
                    // The no-op callback means asked items are only merged, with no further action
                    // per item.
                    Sync(session, null, _ => { }, asked.Items);
                    LogFolded(asked.Items);
                }
                int current;
                lock (_lock)
                {
                    if (!StillStartingLocked(session, gen) || !session.HasMediaOwnership)
                        throw EndedWhileStarting();
                    if (clock.Left <= TimeSpan.Zero)
                        throw PastTheDeadline(clock, gen);
                    // Fold the newest answer before checking the selection.
                    var newest = session.Last;
                    RevokeContradictoryNativeIdsLocked(newest?.Items);
                    if (newest != null) FoldLocked(newest, Now(), out _);
                    current = _curId;
                    // Three checks must all pass: a positive current id, its item on the requested
                    // row, and the very binding registered before LOAD.
                    if (current <= 0 || FindLocked(current)?.MbIndex != target.PhysicalIndex ||
                        !ReferenceEquals(NativeReceiverBindingLocked(FindLocked(current)),
                            target.Binding))
                    {
                        _log("cast: idle Play could not confirm the entry; receiver current item=" +
                            current + "; row of that item=" +
                            (FindLocked(current)?.MbIndex.HasValue == true
                                ? FindLocked(current).MbIndex.ToString() : "none") +
                            "; requested row=" + target.PhysicalIndex);
                        throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED",
                            "The speaker did not confirm MusicBee's requested entry.");
                    }
                    RequireNativePlaybackBindingLocked(target, current);
                    // False means the reservation is no longer pending, so the selection cannot be
                    // bound.
                    if (!commands.BindNativeSelection(sessionId, requestId, current))
                        throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED",
                            "The speaker selection is no longer pending.");
                    commands.CompleteSelection(sessionId, requestId,
                        CastSelectionOutcome.Acknowledged);
                    // Leaving the idle state makes another idle activation refuse at its entry
                    // check.
                    _connectedIdle = false;
                }
                _log("cast: idle Play confirmed destination generation=" + gen +
                    "; command session=" + sessionId + "; item=" + current);
                // Sequence and occurrences come from the reservation. The item id is the one the
                // receiver confirmed.
                var receiptOut = new CastQueueReceipt(CastQueueDecision.Accepted,
                    receipt.Sequence, receipt.Occurrences, null, null,
                    current, CastSelectionOutcome.Acknowledged);
                return receiptOut;
            }
            catch (Exception refused)
            {
                // Cancels any preparation still running, including one abandoned after the
                // deadline race.
                cancellation.Cancel();
                if (receipt != null)
                    commands?.CompleteSelection(sessionId, requestId,
                        CastSelectionOutcome.Uncertain);
                CastChannel channel = null;
                bool live; CastSession owned;
                lock (_lock)
                {
                    // A stop is aimed only at a LOAD already sent, on a session that can stop its
                    // application, with no stop running and the same generation. The channel is
                    // taken only if that session is still the owned one.
                    live = loadSent && session != null && session.CanStopApplication && !_stopping && _gen == gen;
                    owned = _session; if (live && ReferenceEquals(owned, session)) channel = _run?.Channel;
                }
                // On a deadline failure, or with less than StopGraceDeadline left, the stop is
                // deferred to StopAfterFailureAsync instead of being sent inline.
                bool pausing = live && (refused is StartDeadlineException || clock.Left < StopGraceDeadline);
                TaskCompletionSource<bool> disposition = null;
                if (live && !pausing)
                {
                    try
                    {
                        // STOP failures are logged and swallowed, so the original exception is the
                        // one rethrown.
                        if (await StopReceiverAsync(session, channel).ConfigureAwait(false))
                            _log("cast: STOP sent after the idle Play did not start");
                    }
                    catch (Exception second)
                    {
                        _log("cast: STOP after the failed idle Play got no answer: " + second.Message);
                    }
                }
                else if (pausing)
                {
                    disposition = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (_lock)
                    {
                        // The deferred work is published for a stop to observe only if this
                        // generation is current and no stop has begun.
                        if (_gen == gen && !_stopping) _stopEffects = disposition.Task;
                    }
                }
                CastRun aborted = null;
                // Teardown runs when LOAD went out or the session is closed. A refusal before LOAD
                // on an open session keeps the connection.
                if (loadSent || session?.IsOpen != true)
                    TearDown(gen, false, pausing, out aborted, false);
                lock (_lock)
                {
                    // The error is recorded only for this generation. A still-connected idle route
                    // goes back to IDLE with an empty item list.
                    if (_gen == gen)
                    {
                        _lastError = refused.Message;
                        // A route still connected drops its items and goes back to IDLE.
                        if (_active && _connectedIdle)
                        {
                            _items = new List<CastItem>();
                            ClearNativeBindingsLocked();
                            _state = "IDLE";
                        }
                    }
                }
                _log("cast: idle Play refused/failed generation=" + gen +
                    "; " + refused.GetType().Name);
                if (disposition != null)
                    StopAfterFailureAsync(session, channel, aborted, disposition, true);
                throw;
            }
            finally
            {
                lock (_lock)
                {
                    // Both clears are guarded so a newer start's flag and cancellation source are
                    // left alone.
                    if (_gen == gen) _idleActivating = false;
                    if (ReferenceEquals(_prepareCts, cancellation)) _prepareCts = null;
                }
                cancellation.Dispose();
                // Releases any stop waiting on the gate published at entry, whether this start
                // succeeded or failed.
                startDone.TrySetResult(true);
                Publish(true);
            }
        }
    }
}
