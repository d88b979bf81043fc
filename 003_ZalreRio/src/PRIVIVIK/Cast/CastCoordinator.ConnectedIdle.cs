/*
 * Handles queue-ownership mode changes and the connected-idle state a cast enters after its
 * receiver media ends. A mode change is checked under _lock, kept apart from mirror writes by the
 * _mirror semaphore, and verified against a fresh native queue observation before it commits. When
 * media ends on an owned, never-joined cast, the controller reports the track that ended and
 * resets to an empty idle model with a new command session. It may then carry accepted additions
 * that were not yet delivered into the native queue before the held end is reported.
 * ReconnectIdleDestination reopens a session whose event handlers are tied to the generation it
 * was opened for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// Takes one of two paths. If the mode is unchanged, it commits and publishes at once.
        /// Otherwise _queueModeChanging blocks other changes while the mirror semaphore is taken
        /// and the native queue is observed again. Any refusal leaves the mode as it was and
        /// rethrows to the caller.
        /// </summary>
        async Task SetQueueModeCoreAsync(string sessionId, CastQueueMode mode, QueueConfiguration change)
        {
            ValidateQueueMode(mode);
            bool noMusicBeeWrite;
            CastSession session;
            lock (_lock)
            {
                RequireConfigurationSessionLocked(sessionId);
                // Refuses a second change while one is being checked. While a configuration is
                // pending, it also refuses any change object other than the pending
                // _queueConfiguration; passing that same object lets it through.
                if (_queueModeChanging || (ConfigurationPendingLocked && !ReferenceEquals(change, _queueConfiguration)))
                    throw new CastQueueCommandException("CAST_MODE_CHANGING", "A queue ownership change is already being checked.");
                // With the same mode, nothing in the native queue has to move, so the
                // configuration is committed inside this lock.
                noMusicBeeWrite = _queueMode == mode;
                // An active cast can switch modes only after native observations are authoritative
                // and the item list exists.
                if (!noMusicBeeWrite && _active && (!_nativeSourceAuthoritative || _items == null))
                    throw ModeNotReady("Wait for the native queue and receiver to finish connecting.");
                // Captured under the lock so the later observation is checked against this
                // session. Null means there is no receiver session to verify.
                session = _active ? _session : null;

                if (noMusicBeeWrite) CommitConfigurationLocked(sessionId, mode, change);
                else _queueModeChanging = true;
                _updated = Now();
            }
            if (noMusicBeeWrite)
            {
                PublishQueueConfiguration();
                return;
            }
            bool held = false;
            try
            {
                PublishQueueConfiguration();
                // Waits at most five seconds so no mirror write runs during the check. held
                // records whether finally must release the semaphore.
                held = await _mirror.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (!held)
                    throw ModeNotReady("A queue operation is still in progress. No ownership change was made.");
                // The configuration session may have changed while this call waited for the
                // semaphore.
                lock (_lock) RequireConfigurationSessionLocked(sessionId);
                if (session != null)
                {
                    // Uses ReadNativeQueueUpdate when it is provided; otherwise reads the window
                    // from row 0.
                    var observation = _s.ReadNativeQueueUpdate != null ? _s.ReadNativeQueueUpdate(CastQueueWindow) : _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                    var physical = ValidateNativeWindow(observation, null, 0, CastQueueWindow, false);
                    lock (_lock)
                    {
                        RequireConfigurationSessionLocked(sessionId);
                        RequireNativeSessionLocked(session);
                        // An earlier write that is still unconfirmed must be confirmed by this
                        // observation. With no pending write, the observation is applied directly.
                        if (_nativeProjection != null)
                        {
                            if (!ConfirmNativeProjectionLocked(observation))
                                throw ModeNotReady("MusicBee has not confirmed a previous queue write. No ownership change was made.");
                        }
                        else
                        {
                            ApplyNativeObservationLocked(observation);
                        }
                        // Rebinds the physical rows to occurrences and marks the mirror dirty so
                        // the finally-scheduled pass redoes it.
                        HydrateNativeBindingsLocked(physical);
                        _dirty = true;
                    }
                }
                lock (_lock)
                {
                    RequireConfigurationSessionLocked(sessionId);
                    // Checked again because confirmation above may leave a projection pending, and
                    // another write may have started between the locks.
                    if (_nativeProjection != null)
                        throw ModeNotReady("MusicBee has not confirmed a previous queue write. No ownership change was made.");
                    // A live session can go Dedicated only if the native queue already holds every
                    // accepted upcoming track in order.
                    if (session != null && mode == CastQueueMode.Dedicated) RequireNativeTransferLocked();
                    CommitConfigurationLocked(sessionId, mode, change);
                }
                try { _log($"cast controller: queue mode={mode}; playback and accepted occurrences retained"); } catch { }
            }
            catch (Exception ex)
            {
                // Only the exception type is logged. The rethrow keeps the original exception for
                // the caller.
                try { _log("cast controller: mode change refused: " + ex.GetType().Name); } catch { }
                throw;
            }
            finally
            {
                // Runs after both commit and refusal. It clears the flag, releases the semaphore
                // only if it was acquired, publishes, and schedules a mirror pass.
                lock (_lock) { _queueModeChanging = false; _updated = Now(); }
                if (held) _mirror.Release();
                PublishQueueConfiguration();
                ScheduleMirror("queue ownership was checked");
            }
        }

        /// <summary>
        /// Caller holds _lock. A remote change applies its policy and records the outcome
        /// "applied". A local change instead rotates _queueConfigurationToken to a new 32-hex-digit
        /// GUID.
        /// </summary>
        void CommitConfigurationLocked(string sessionId, CastQueueMode mode, QueueConfiguration change)
        {
            _queueMode = mode;
            // An already-active Shared session becomes Dedicated only after the observed transfer
            // and projection. A never-joined active cast can instead enroll while holding _mirror,
            // and every successful observation there passes through HydrateNativeBindingsLocked.
            if (_active && !_joined && mode == CastQueueMode.Dedicated) _musicBeeOwned = true;
            if (change != null) { ApplyRemotePolicyLocked(sessionId, change.Policy); change.Outcome = "applied"; }
            else _queueConfigurationToken = Guid.NewGuid().ToString("N");
            _updated = Now();
        }

        /// <summary>
        /// Publish failures are swallowed so they cannot turn a committed change or a refusal into
        /// a different error.
        /// </summary>
        void PublishQueueConfiguration() { try { Publish(true); } catch { } }

        static void ValidateQueueMode(CastQueueMode mode)
        {
            // An enum parameter can hold any integer cast to it, so values outside the named modes
            // are rejected.
            if (mode != CastQueueMode.Shared && mode != CastQueueMode.Dedicated)
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        static void ValidateRemotePolicy(CastRemoteQueuePolicy policy)
        {
            // Same guard for the remote policy: only the three named values pass.
            if (policy != CastRemoteQueuePolicy.Lifo && policy != CastRemoteQueuePolicy.Fifo &&
                policy != CastRemoteQueuePolicy.AlwaysTail)
                throw new ArgumentOutOfRangeException(nameof(policy));
        }

        /// <summary>
        /// Collects the pending ids in upcoming order. It then walks the native play order,
        /// skipping the current row, and keeps the occurrence ids of bound rows that are pending;
        /// the two sequences must be equal. For example, pending [7,9] with rows bound to 7, a user
        /// row, then 9 gives [7,9] and passes, but rows bound to 9 then 7 give [9,7] and refuse.
        /// The receiver's current item must also have a native row.
        /// </summary>
        void RequireNativeTransferLocked()
        {
            // Enqueued commands can coalesce later, so pending occurrence ids are
            // not a MusicBee row correspondence. Use only exactly bound upcoming physical rows; an
            // additional physical track is a user row and can safely appear after them.
            var pending = _commands.Upcoming.Select(i => i.Id).ToArray();
            // The set filters out bindings whose occurrence is no longer pending, so stale bound
            // rows do not break the sequence match.
            var set = new HashSet<long>(pending);
            var bound = _nativeObservation.PlayOrder.Where(i => i != _nativeObservation.CurrentIndex && _nativeByPhysical.ContainsKey(i))
                .Select(i => _nativeByPhysical[i].OccurrenceId).Where(i => i.HasValue && set.Contains(i.Value)).Select(i => i.Value).ToArray();
            var receiver = NativeReceiverBindingLocked(FindLocked(_curId));
            if (!pending.SequenceEqual(bound) || receiver == null || !_nativeByPhysical.Values.Contains(receiver))
                throw ModeNotReady("MusicBee's upcoming queue does not yet represent every accepted Cast track in order. Keep Shared mode until the mirror is confirmed.");
        }

        /// <summary>
        /// The code "CAST_MODE_NOT_READY" separates readiness refusals from "CAST_MODE_CHANGING".
        /// </summary>
        static CastQueueCommandException ModeNotReady(string message) => new CastQueueCommandException("CAST_MODE_NOT_READY", message);

        /// <summary>
        /// Returns the controller to an empty IDLE model while the destination stays connected.
        /// With rotateCommands, the new command queue gets a fresh session id, so later checks on
        /// IdleCommands can tell this idle state from earlier ones. Otherwise the existing id is
        /// kept, or a new one is made if no queue exists.
        /// </summary>
        void ResetConnectedIdleLocked(bool rotateCommands)
        {
            string commandSession = rotateCommands ? Guid.NewGuid().ToString("N") : _commands?.SessionId;
            DisarmCueEndLocked();
            ClearQueueModelLocked();
            // The new command queue starts with no items and uses the current remote policy.
            _commands = new CastCommandQueue(commandSession ?? Guid.NewGuid().ToString("N"), Array.Empty<string>(), 4096, QueuePageCap, null, _remoteQueuePolicy);
            _items = new List<CastItem>();
            _curId = 0;
            _curContentId = null;
            _lastCurrent = null;
            _reported = false;
            _receiverMediaSessionId = 0;
            _receiverItemId = 0;
            _receiverContentId = null;
            _receiverCommands = 0;
            _receiverDurationMs = null;
            _posMs = 0;
            // Position restarts at 0 from now at rate 1.0, so extrapolated position stays at 0
            // while IDLE.
            _posAt = Now();
            _rate = 1.0;
            _state = "IDLE";
            _connectedIdle = true;
            _updated = Now();
            _trimmedCount = 0;
            _trimmed.Clear();
            _trimOff = false;
            _trimUnknown = null;
            _floorGivesWay = false;
            _idsError = null;
            _idsAsked = false;
            _idsAskInFlight = false;
            _idsReasks = 0;
            _partialRetried = false;
            _cueMovedFrom = 0;
            _playError = null;
            _refusedId = 0;
            _retriedUrls.Clear();
            _retryTarget = null;
            // Clears _lastError only when it is the mirror's error, so other errors stay visible
            // after the reset.
            if (_mirrorError != null && ReferenceEquals(_lastError, _mirrorError)) _lastError = null;
            _mirrorError = null;
        }

        void OnMediaEnded(CastSession session, int gen)
        {
            bool takeOwnership, startupEnd;
            // Both flags come from one snapshot under the lock, so ownership and stop state agree.
            lock (_lock) { takeOwnership = _musicBeeOwned && !_joined; startupEnd = _stopping && _gen == gen; }
            // An end that arrives during a stop of this same generation is left to the stop's
            // teardown.
            if (startupEnd) { _log("cast: media ended during a stop; the stop finishes the teardown"); return; }
            if (!takeOwnership)
            {
                // Shared mode leaves playback owned by MusicBee's merged queue.
                // Our own bounded stop is expected, but it still delivers MediaEnded and must settle
                // the receiver RUNNING->IDLE race to IDLE without becoming an owned end.
                if (session.MediaEndWasRequested)
                {
                    bool applied = false;
                    lock (_lock)
                    {
                        // Applies only while the session and generation are still current and not
                        // yet IDLE. The position is frozen at the moment of the end.
                        if (StillStartingLocked(session, gen) && _state != "IDLE")
                        {
                            DateTime now = Now(); _posMs = PositionNowLocked(now); _posAt = now;
                            _state = "IDLE"; _updated = now; applied = true;
                        }
                    }
                    if (applied) { _log("cast: our own media stop ended the media; IDLE, controller retained until Stop casting"); Publish(true); }
                    return;
                }
                // An end that was not requested, while not owning playback, is treated as the
                // receiver taking the media away.
                OnOwnershipLost(session, gen, "receiver media session ended");
                return;
            }
            // _reportGate orders these reports against ReportHeldEnd, so a held end cannot be
            // emitted in the middle of another batch.
            lock (_reportGate)
            {
                var deferred = new List<CastPlayReport>();
                CarriedAdditions carry = null;
                List<CastQueueSource> carried;
                lock (_lock)
                {
                    // A stale session, or a second MediaEnded after the reset, finds nothing to
                    // report.
                    if (!StillStartingLocked(session, gen) || _connectedIdle) return;
                    // The receiver is authoritative even when the controller's
                    // last observation lagged it. Report a track the event
                    // says ended without a PLAYING pulse in between; otherwise clearing the
                    // window would make an owned end count as lost.
                    if (!_reported && FindLocked(_curId) != null)
                        Add(deferred, ReportLocked(_curId, false, true, PositionNowLocked(Now())));
                    // Read before the reset, because the reset replaces _commands and the upcoming
                    // occurrences would be gone.
                    carried = UndeliveredAdditionsLocked();
                    // A carry happens only in Shared mode with a projection callback. In any other
                    // case, the additions are logged and end with the media.
                    bool synchronousCarry = carried.Count != 0 && _queueMode == CastQueueMode.Shared && _s.ProjectNativeQueue != null;
                    Add(deferred, TakeDeferredLocked());
                    // The rotated command session id becomes the carry's IdleCommands, tying the
                    // carry to this exact idle state.
                    ResetConnectedIdleLocked(true);
                    if (synchronousCarry)
                    {
                        // The carry is both pending (_carry) and holding the end (_heldEnd). The
                        // deferred reports move into it instead of being emitted now.
                        _carry = _heldEnd = carry = new CarriedAdditions
                        {
                            Sources = carried, Gen = gen, IdleCommands = _commands.SessionId, HeldEnd = deferred,
                        };
                    }
                }
                if (carried.Count != 0 && carry == null)
                    _log("cast: media ended with " + carried.Count + " accepted addition(s) not yet delivered; this queue mode does not project them into MusicBee, so they end with the media");
                if (carry != null)
                {
                    _log("cast: media ended with " + carried.Count + " accepted addition(s) not yet delivered; carrying them into MusicBee's queue before the end is reported");
                    // The semaphore wait starts before the task, and SettleCarriedAdditionsAsync
                    // releases it after the carry.
                    var gate = _mirror.WaitAsync();
                    Task.Run(() => SettleCarriedAdditionsAsync(gate, carry)).ContinueWith(t =>
                    {
                        try { _log("cast: carrying accepted additions failed: " + t.Exception.GetBaseException().GetType().Name); } catch { }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                    // The deadline path reports the held end even if the carry is still running.
                    // ReportHeldEnd lets only the first caller emit it.
                    Task.Delay(NativePlayDeadline).ContinueWith(_ => ReportHeldEnd(carry, true), TaskScheduler.Default);
                    return;
                }
                // With no carry, the reports are emitted here while the gate is still held.
                Emit(deferred);
            }
            _log("cast: media authority ended; destination generation=" + gen + " retained for explicit Play");
            Publish(true);
        }

        /// <summary>
        /// The end held back for carried additions is reported once: by the carry when it finishes, or by the
        /// deadline if that comes first. <see cref="Interlocked.Exchange"/> makes the handoff a single exit.
        /// </summary>
        void ReportHeldEnd(CarriedAdditions carry, bool bounded)
        {
            // Exchange returns the old value, so only the first caller sees 0 and continues.
            if (Interlocked.Exchange(ref carry.Reported, 1) != 0) return;
            lock (_reportGate) Emit(carry.HeldEnd);
            // bounded marks the deadline path. The error is shown only if the same idle
            // destination still holds it and Play has not taken the carry.
            if (bounded)
            {
                var message = carry.Sources.Count + " accepted addition(s) were still being added to MusicBee's queue when the end of the media was reported after " + (long)NativePlayDeadline.TotalMilliseconds + " ms; they are kept in MusicBee's queue but will not play automatically";
                _log("cast: " + message);
                lock (_lock)
                    if (_active && _gen == carry.Gen && _connectedIdle && _commands?.SessionId == carry.IdleCommands && !carry.TakenByPlay)
                    { _lastError = message; _updated = Now(); }
            }
            // Cleared only if no newer carry has replaced this one.
            lock (_lock) if (ReferenceEquals(_heldEnd, carry)) _heldEnd = null;
            _log("cast: media authority ended; destination generation=" + carry.Gen + " retained for explicit Play");
            Publish(true);
        }

        /// <summary>
        /// The accepted additions that MusicBee's queue has not received.
        ///
        /// Only remote-receiver sources that no binding claims and that a pending MusicBee queue write
        /// does not already carry.
        /// </summary>
        List<CastQueueSource> UndeliveredAdditionsLocked()
        {
            // Results follow upcoming order. The list is empty when there is no command queue or
            // no binding map.
            var result = new List<CastQueueSource>();
            if (_commands == null || _queueBindings == null) return result;
            var claimed = _nativeByPhysical == null ? new HashSet<NativeBinding>() : new HashSet<NativeBinding>(_nativeByPhysical.Values);
            foreach (var occurrence in _commands.Upcoming)
            {
                if (!_queueBindings.TryGetValue(occurrence.Id, out var binding)) continue;
                // Skips occurrences without a remote source, those already backed by a native
                // source, and those a physical row already claims.
                if (binding.RemoteSource == null || binding.Source != null || claimed.Contains(binding)) continue;
                // Also skips additions that the pending native write already includes, so they are
                // not appended twice.
                if (_nativeProjection == null || !_nativeProjection.Added.Contains(binding)) result.Add(binding.RemoteSource);
            }
            return result;
        }

        /// <summary>
        /// True while the end of the current media is held back for carried additions and the cast is still
        /// the same connected-idle destination that held it.
        /// </summary>
        bool HoldingEndLocked()
        {
            // The field is read once so every test uses the same carry.
            var held = _heldEnd;
            return held != null && _active && !_stopping && _gen == held.Gen && _connectedIdle &&
                _commands?.SessionId == held.IdleCommands;
        }

        async Task SettleCarriedAdditionsAsync(Task gate, CarriedAdditions carry)
        {
            // gate is the semaphore wait started in OnMediaEnded. finally releases it even when
            // CarryAdditions throws or returns early.
            await gate.ConfigureAwait(false);
            // Play may take this exact operation before ownership is released;
            // then the carry is no longer pending and no second write is sent.
            try { CarryAdditions(carry, false, false); }
            finally { _mirror.Release(); }
        }

        /// <summary>
        /// activating true runs the carry during idle activation and bypasses the _idleActivating
        /// check; otherwise the carry counts as taken by Play.
        /// </summary>
        void RunPendingCarry(bool activating)
        {
            CarriedAdditions carry;
            lock (_lock) carry = _carry;
            if (carry != null) CarryAdditions(carry, activating, !activating);
        }

        void CarryAdditions(CarriedAdditions carry, bool activating, bool byPlay)
        {
            // The reference check claims the carry once; any later caller finds _carry changed and
            // returns.
            lock (_lock) { if (!ReferenceEquals(_carry, carry)) return; _carry = null; carry.TakenByPlay = byPlay; }
            var carried = carry.Sources;
            var gen = carry.Gen;
            var commands = carry.IdleCommands;
            string refusal = null;
            try
            {
                // A single CUE track refuses the whole batch, and nothing is written.
                if (carried.Exists(s => s.CueTrack > 0))
                {
                    refusal = "a virtual CUE track cannot be appended through MusicBee's file-only queue API";
                    return;
                }
                // Loops only on a Changed outcome, up to three attempts.
                for (int attempt = 1; ; attempt++)
                {
                    NativeCastQueueObservation observation;
                    lock (_lock)
                    {
                        // Checked before each read: same generation, still connected-idle, same
                        // command session, and no other write pending.
                        if (!_active || _stopping || _gen != gen || !_connectedIdle || (_idleActivating && !activating) || _commands?.SessionId != commands)
                        { refusal = "the cast left its idle destination before they reached MusicBee"; return; }
                        if (_nativeProjection != null) { refusal = "an earlier MusicBee queue update is still unconfirmed, and no second write is sent while it is"; return; }
                    }
                    observation = _s.ReadNativeQueueUpdate != null ? _s.ReadNativeQueueUpdate(CastQueueWindow) : _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                    if (observation == null) { refusal = "MusicBee's queue could not be read"; return; }
                    // This first edit only asks which raw rows the append would add. Sources must
                    // match position by position; carried [a,b] against sources [a,c] refuses.
                    var edit = NativeCastQueueProjection.AppendFiles(observation, carried.Select(s => s.Url).ToArray());
                    // Identity is MusicBee's own raw row; the requested string is not
                    // state. A row-count match cannot name it.
                    var sources = _s.ReadNativeAppendSources?.Invoke(edit);
                    if (sources == null || sources.Count != carried.Count || sources.Where((row, i) => row == null || row.RawUrl != carried[i].Url).Any())
                    { refusal = "their source identity could not be verified; no MusicBee write was sent"; return; }
                    // The edit is rebuilt from the verified rows, so the write uses the raw
                    // sources the native queue reported.
                    edit = NativeCastQueueProjection.Append(observation, sources);
                    var projection = new NativeProjection { Edit = edit, Before = new Dictionary<int, NativeBinding>(),
                        Added = carried.Select(s => new NativeBinding { RemoteSource = s }).ToArray() };
                    lock (_lock)
                    {
                        // The same checks are repeated after the reads outside the lock. Setting
                        // _nativeProjection marks the write pending, which blocks mode changes and
                        // other carries.
                        if (!_active || _stopping || _gen != gen || !_connectedIdle || (_idleActivating && !activating) || _commands?.SessionId != commands || _nativeProjection != null)
                        { refusal = "the cast left its idle destination before they reached MusicBee"; return; }
                        _nativeProjection = projection;
                    }
                    NativeCastQueueProjectionResult result;
                    // A write that throws is treated as having no reply.
                    try { result = _s.ProjectNativeQueue(edit); }
                    catch (Exception ex) { try { _log("cast: carried additions' MusicBee write reply unavailable: " + ex.GetType().Name); } catch { } result = null; }
                    bool retry = false;
                    lock (_lock)
                    {
                        // If another path has settled or replaced this projection, the carry stops
                        // without overriding it.
                        if (!ReferenceEquals(projection, _nativeProjection)) return;
                        // Confirmed only when the reported observation matches the edit.
                        if (result != null && edit.MatchesResult(result.Observation))
                        {
                            _nativeProjection = null;
                            _log("cast: " + carried.Count + " carried addition(s) reached MusicBee's queue");
                            return;
                        }
                        // Definite failures clear the pending write. Changed on attempts 1 and 2
                        // retries; on attempt 3 it refuses.
                        if (result != null && (result.Outcome == NativeCastProjectionOutcome.Changed ||
                            result.Outcome == NativeCastProjectionOutcome.Unavailable ||
                            result.Outcome == NativeCastProjectionOutcome.Refused))
                        {
                            _nativeProjection = null;
                            if (result.Outcome == NativeCastProjectionOutcome.Changed && attempt < 3) retry = true;
                            else refusal = result.Outcome == NativeCastProjectionOutcome.Changed ? "MusicBee's queue kept changing before the write" : "MusicBee's queue refused or could not take the write";
                        }
                        else refusal = "MusicBee has not confirmed the write; it is not sent again, and the next Play resolves it";
                    }
                    if (!retry) return;
                }
            }
            catch (Exception e) { refusal = "MusicBee's queue could not be read (" + e.GetType().Name + ")"; }
            finally
            {
                // Runs on every exit. The refusal is surfaced only while the same generation and
                // command session remain; Play's carry also keeps it in _carryError.
                if (refusal != null)
                {
                    var message = carried.Count + " accepted addition(s) carried past the end of the media did not reach MusicBee's queue: " + refusal;
                    _log("cast: " + message);
                    bool stillHeld;
                    lock (_lock)
                    {
                        stillHeld = _active && _gen == gen && _commands?.SessionId == commands;
                        if (stillHeld)
                        {
                            _lastError = message;
                            if (carry.TakenByPlay) _carryError = message;
                            _updated = Now();
                        }
                    }
                    if (stillHeld) Publish(true);
                }
                // The held end is reported after the carry, whatever the outcome, unless the
                // deadline already reported it.
                ReportHeldEnd(carry, false);
            }
        }

        void OnIdleApplicationEnded(CastSession session, int gen)
        {
            lock (_lock)
            {
                // Only a current session that is already connected-idle records the ended
                // application.
                if (!StillStartingLocked(session, gen) || !_connectedIdle) return;
                _idleApplicationEnded = true;
                _updated = Now();
            }
            _log("cast: idle application ended; destination generation=" + gen + " retained; next Play requires admission");
            Publish(true);
        }

        void AfterIdleActivationReleased(bool activated)
        {
            // Returns early unless something changed. Only _changedWhileStarting is cleared, and a
            // mirror pass is scheduled only after a successful activation.
            if (!_changedWhileStarting && !_dirty) return;
            _changedWhileStarting = false;
            if (activated) ScheduleMirror("MusicBee's queue changed during the idle activation");
        }

        /// <summary>
        /// Opens a new channel and session to the same receiver for the idle destination and binds its
        /// events to the cast generation it was opened for.
        /// </summary>
        CastSession ReconnectIdleDestination(CastReceiver receiver, int gen)
        {
            // Checked before opening a stream, so none is opened for a generation that has already
            // ended.
            lock (_lock) { if (!_active || _stopping || _gen != gen) throw EndedWhileStarting(); }
            var stream = _s.OpenStream(receiver);
            var channel = new CastChannel(stream, SenderId, _log, null, null, receiver.Name);
            var run = new CastRun(channel);
            var session = new CastSession(channel, _log);
            session.StatusChanged += s => OnStatus(session, s);
            // Each handler captures gen, so events from this session are matched against the
            // generation it was opened for.
            session.MediaEnded += () => OnMediaEnded(session, gen);
            session.ApplicationEnded += () => OnIdleApplicationEnded(session, gen);
            session.OwnershipLost += r => OnOwnershipLost(session, gen, r);
            session.ReceiverVolume += (v, m) => OnReceiverVolume(session, v, m);
            lock (_lock)
            {
                // Checked again after opening. If the generation moved on, the stream and token
                // source are disposed instead of installed.
                if (!_active || _stopping || _gen != gen) { stream.Dispose(); run.Cts.Dispose(); throw EndedWhileStarting(); }
                _session = session; _run = run;
            }
            var token = run.Cts.Token;
            // When the channel ends, OnChannelEnded runs first, and the run is released afterwards
            // even if that call throws.
            channel.RunAsync(token).ContinueWith(_ => { try { OnChannelEnded(session, gen); } finally { run.Release(); } }, TaskScheduler.Default);
            PollStatusAsync(session, token);
            return session;
        }
    }
}
