/*
 * Runs one cast start for generation gen in the phases Preparing, Connecting and Sending. It waits
 * for the previous stop and, in follow mode, asks the host player whether it is playing to decide
 * connect-only. For a fresh load it snapshots the player's queue. It then opens the channel and
 * session, publishes them under _lock and inspects the receiver. From there it joins an existing
 * session, reattaches a retained one, or launches and optionally loads. Last, under
 * _startupEffects, it pauses the player and claims the holder. After each await it re-checks
 * _active, _gen and _stopping under _lock. The catch chooses between an immediate stop, a deferred
 * stop, retaining the resume and teardown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// Starts a cast of MusicBee's queue to a chosen receiver: asks MusicBee for (a window of) its
        /// queue through the injected reader, connects, launches, loads and pauses MusicBee.
        /// <paramref name="timeout"/> bounds each step of the sequence and <paramref name="clock"/> the
        /// whole of it; when it expires the run aborts. <paramref name="takeoverConfirmation"/> goes to
        /// the receiver admission check.
        /// </summary>
        private async Task StartAsync(CastReceiver receiver, int gen, RetainedCast resume, bool connectOnly,
            bool followMusicBeePlayback, bool joinExisting, string takeoverConfirmation,
            string callerContext, TimeSpan timeout, StartClock clock, Task waitFor)
        {
            _log("cast: " + (connectOnly
                ? "connecting without playback on " + Describe(receiver)
                : "starting on " + Describe(receiver)));

            // These stay null until the run is published under _lock at connect, so the catch can
            // only stop a receiver through a session and channel that this run installed as
            // current.
            CastSession session = null;
            CastChannel ownedChannel = null;
            // Declared outside the inner try so the catch can cancel and observe the conversion
            // task, and the outer finally can unregister and dispose the token source on every
            // exit path.
            CancellationTokenSource preparation = null;
            Task<int> preparing = null;
            try
            {
                try
                {
                    // The next cast's connect may race the previous one's channel close and grab the
                    // MusicBee holder the old run still owns — so a cast waits for the previous stop to
                    // finish before touching MusicBee. Bounded by the start's clock.
                    EnterPhase("Preparing", gen);
                    // An already completed waitFor skips the wait and its log lines entirely.
                    if (!waitFor.IsCompleted)
                    {
                        _log("cast start: waiting for the previous cast's stop to finish with MusicBee");
                        var waitedFor = clock.Cap(StopEffectsWait);
                        var completed = await Task.WhenAny(waitFor, Task.Delay(waitedFor)).ConfigureAwait(false);
                        // A capped wait shorter than StopEffectsWait means the start's clock, not
                        // the stop, set the limit, so running out is a deadline failure. After the
                        // full StopEffectsWait has elapsed, the start goes on and only logs.
                        if (!ReferenceEquals(completed, waitFor) && waitedFor < StopEffectsWait) throw PastTheDeadline(clock, gen);
                        if (!ReferenceEquals(completed, waitFor)) _log("cast start: the previous stop did not finish within " +
                            (long)StopEffectsWait.TotalMilliseconds + "ms; starting anyway");
                    }
                    lock (_lock)
                    {
                        // This is the re-check that follows every await: a stop in progress, a
                        // cleared _active or a newer start (another gen) ends this run before it
                        // touches anything else.
                        if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                    }
                    if (followMusicBeePlayback)
                    {
                        var playing = false;
                        // A missing IsMusicBeePlaying hook leaves playing false, so follow mode
                        // then always connects without playback. The probe runs on the pool,
                        // bounded by both the step timeout and the start clock.
                        await WithinAsync(t => Task.Run(() => playing = _s.IsMusicBeePlaying != null && _s.IsMusicBeePlaying()), timeout, clock, gen)
                            .ConfigureAwait(false);
                        lock (_lock)
                        {
                            if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                        }
                        // In follow mode the caller's connectOnly is overridden: a playing host
                        // gets a load and an idle one gets a bare connection.
                        connectOnly = !playing;
                        _log("cast native connection: receiver=" + receiver.Id + "; playing=" + playing +
                            "; connectOnly=" + connectOnly);
                        // A retained cast offered to an idle host is not resumed. Its state is put
                        // back into _resume and abandoned, and the player is marked as owned. The
                        // reports are gathered under _lock but emitted after _lock is released
                        // while _reportGate is still held, the same nesting the catch uses.
                        if (connectOnly && resume != null)
                        {
                            lock (_reportGate)
                            {
                                List<CastPlayReport> reports;
                                lock (_lock)
                                {
                                    if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                                    _resume = resume;
                                    reports = AbandonResumeLocked();
                                    _resuming = false;
                                    _joined = false;
                                    _musicBeeOwned = true;
                                    ResetFreshStartLocked();
                                }
                                Emit(reports);
                            }
                            // Clearing resume makes every later branch, and the catch's freshStart
                            // test, treat this run as a fresh start.
                            resume = null;
                        }
                    }
                    // What the load would send, taken once up front so it ships the same list it loaded.
                    NativeCastQueueObservation nativeIds = null;
                    List<CastItem> queue = null;
                    // Only a fresh load snapshots the queue. Join, resume and connect-only runs
                    // leave queue null; the later uses of queue.Count are reached only behind
                    // !connectOnly or connectOnly being false.
                    if (resume == null && !joinExisting && !connectOnly)
                    {
                        if (_s.ReadNativeQueueObservation != null)
                        {
                            // _mirror serializes this read with other holders of that semaphore,
                            // and the wait is bounded by the clock's remaining time. The finally
                            // below releases it on every path, including the EndedWhileStarting
                            // throws.
                            if (!await _mirror.WaitAsync(clock.Left).ConfigureAwait(false)) throw PastTheDeadline(clock, gen);
                            try
                            {
                                lock (_lock)
                                {
                                    if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                                }
                                // The observation covers the window from index 0, at most
                                // CastQueueWindow items.
                                nativeIds = _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                                NativeProjection projection;
                                // The pending projection is copied under _lock, and the resolver
                                // is then called outside it. The second lock block below checks
                                // that the same object is still pending.
                                lock (_lock) projection = _nativeProjection;
                                var supersededByFence = false;
                                // A pending edit that the resolver reports as Superseded is
                                // replaced by the resolver's observation, or by a fresh read when
                                // it gave none. That window is then validated the same way as the
                                // first read.
                                if (projection != null && _s.ResolveNativeProjection != null)
                                {
                                    var projected = _s.ResolveNativeProjection(projection.Edit);
                                    supersededByFence =
                                        projected?.Outcome == NativeCastProjectionOutcome.Superseded;
                                    if (supersededByFence)
                                    {
                                        nativeIds = projected.Observation ??
                                            _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                                        ValidateNativeWindow(nativeIds, null, 0, CastQueueWindow);
                                    }
                                }
                                lock (_lock)
                                {
                                    if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                                    if (_nativeProjection != null)
                                    {
                                        // With a resolver, a still pending edit blocks the start
                                        // unless it was superseded and is still the same
                                        // projection object. Without a resolver, it blocks unless
                                        // the edit matches the observed ids. Only after passing is
                                        // the pending edit dropped.
                                        if (_s.ResolveNativeProjection != null
                                            ? !supersededByFence || !ReferenceEquals(projection, _nativeProjection)
                                            : !_nativeProjection.Edit.MatchesResult(nativeIds))
                                            throw new CastQueueCommandException("CAST_NATIVE_UNCONFIRMED",
                                                "MusicBee's previous queue update is still unconfirmed. Start again after the native recovery check can finish; the edit will not be resent.");
                                        if (supersededByFence)
                                            _log("cast native mirror: previous unconfirmed write superseded by a host fence; adopting the current MusicBee queue without replay");
                                        _nativeProjection = null;
                                    }
                                    // Installing the observation and producing the queue list
                                    // happen in the same locked step as the checks above, so the
                                    // loaded list is the one just recorded.
                                    queue = InstallNativeObservationLocked(nativeIds);
                                }
                            }
                            finally
                            {
                                _mirror.Release();
                            }
                        }
                        else queue = _s.ReadMusicBeeQueue(null, CastQueueWindow)?.Select(Copy).ToList() ?? new List<CastItem>();
                    }
                    lock (_lock)
                    {
                        if (!_active || _gen != gen || _stopping) throw EndedWhileStarting();
                    }
                    // The deadline is checked at the phase boundary even when nothing above
                    // awaited.
                    if (clock.Left <= TimeSpan.Zero) throw PastTheDeadline(clock, gen);
                    LeavePhase("Preparing", gen);

                    EnterPhase("Connecting", gen);
                    if (clock.Left <= TimeSpan.Zero) throw PastTheDeadline(clock, gen);
                    // The channel runs with no heartbeat. Its reader loop starts only after the
                    // run has been published.
                    Stream stream = _s.OpenStream(receiver);
                    var channel = new CastChannel(stream, SenderId, _log, heartbeat: null, peer: receiver.Name);

                    var run = new CastRun(channel);
                    var runToken = run.Cts.Token;
                    var created = new CastSession(channel, _log);
                    // Each handler receives the created session, and most also get gen, so the
                    // handler can tell events of this run from those of a retired one.
                    created.StatusChanged += status => OnStatus(created, status);
                    created.OwnershipLost += reason => OnOwnershipLost(created, gen, reason);
                    created.MediaEnded += () => OnMediaEnded(created, gen);
                    created.ApplicationEnded += () => OnIdleApplicationEnded(created, gen);
                    // A volume the receiver tells of — a change commanded by its own buttons or by another
                    // controller — is passed on as the speaker's level.
                    created.ReceiverVolume += (level, muted) => OnReceiverVolume(created, level, muted);
                    bool runAborted;
                    // The run, session and channel become current only if this generation is still
                    // starting. session and ownedChannel are set in the same step, which is what
                    // lets the catch stop the receiver.
                    lock (_lock)
                    {
                        runAborted = !_active || _gen != gen || _stopping;
                        if (!runAborted)
                        {
                            _run = run;
                            _session = created;
                            session = created;
                            ownedChannel = channel;
                        }
                    }
                    if (runAborted)
                    {
                        // Stop landed during connect: this run disposes what it connected.
                        run.Cts.Dispose();
                        try { stream.Dispose(); } catch { }
                        throw EndedWhileStarting();
                    }
                    // The channel loop is not awaited. A fault is only logged, and the run's token
                    // ends the loop at teardown.
                    _ = channel.RunAsync(runToken).ContinueWith(t =>
                    {
                        if (t.Exception != null)
                            _log("cast: receiver link error: " + (t.Exception.GetBaseException().Message));
                    }, TaskScheduler.Default);

                    CastReceiverObservation observed = null;
                    try
                    {
                        // The session's start returns the receiver's observation (its running
                        // applications), which every branch below reads.
                        await WithinAsync(async t => observed = await session.StartAsync(t).ConfigureAwait(false), timeout, clock, gen)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is StartDeadlineException))
                    {
                        // If a stop was asked for this generation, the original failure propagates
                        // so the catch sees it as stop-induced. Otherwise any non-cancel,
                        // non-deadline failure becomes CAST_INSPECTION_FAILED. For a resume that
                        // code is later treated as retainable.
                        lock (_lock)
                        {
                            if (_stopAskedGen == gen) throw;
                        }
                        _log("cast: receiver inspection failed (" + ex.GetType().Name + "); no launch sent");
                        throw new CastTakeoverException("CAST_INSPECTION_FAILED",
                            "The speaker's current session could not be checked. Retry the speaker check.");
                    }
                    if (joinExisting)
                    {
                        // Exactly one application with the fixed app id is required. Zero or
                        // several matches both refuse the join.
                        var applications = observed.Applications.Where(a => a.AppId == "CC1AD845").ToArray();
                        if (applications.Length != 1)
                            throw new CastTakeoverException("CAST_JOIN_UNAVAILABLE",
                                "This speaker has no Default Media Receiver session to join.");
                        var application = applications[0];
                        // The admission check returns the media that the transport attach expects
                        // to find.
                        var expectedMedia = AdmitReceiverJoin(receiver, observed, takeoverConfirmation,
                            callerContext, session, gen);
                        try
                        {
                            // Join attaches only to the exact transport inspected for that application.
                            await WithinAsync(t => session.TransportAsync(application.SessionId, application.TransportId, expectedMedia, t), timeout, clock, gen)
                                .ConfigureAwait(false);
                        }
                        catch (CastRefusedException)
                        {
                            // A refused transport means the inspected session is gone, so it is
                            // reported the same way as no session at all.
                            throw new CastTakeoverException("CAST_JOIN_UNAVAILABLE",
                                "The speaker no longer has the live session from that check. Select it again.");
                        }
                        lock (_lock)
                        {
                            // A joined cast holds no loaded items of its own, so _items starts
                            // empty. Media ownership must already hold after the attach.
                            if (!StillStartingLocked(session, gen) || !session.HasMediaOwnership) throw EndedWhileStarting();
                            _items = new List<CastItem>();
                        }
                        await WithinAsync(t => session.JoinMediaAsync(t), timeout, clock, gen).ConfigureAwait(false);
                        LeavePhase("Connecting", gen);
                        _log("cast: joined receiver playback; queue authorship stays with its original controller");
                    }
                    else if (resume != null)
                    {
                        // The retained session is resumable only if some running application
                        // matches it.
                        var matched = observed.Applications.Any(a => MatchesResume(resume, a));
                        if (!matched)
                        {
                            // The channel is up and can stop OUR application id even now — but by then the
                            // receiver may already hold a different cast, and stopping from that snapshot would
                            // end somebody's playback on the strength of the persisted id alone.
                            AdmitReceiverStart(receiver, observed, null, callerContext, session, gen);
                            throw new CastTakeoverException("CAST_RESUME_CHANGED",
                                "The retained speaker session ended. Select the speaker again to start a new cast.");
                        }
                        // Reattach re-reads the receiver status; its identity must match the remembered one.
                        try
                        {
                            await WithinAsync(t => session.ReattachAsync(resume, t), timeout, clock, gen).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is CastRefusedException || session.IsRetired)
                        {
                            _log("cast: resume identity could not be confirmed: " + ex.Message);
                            throw new CastTakeoverException("CAST_RESUME_CHANGED",
                                "The speaker's retained media session could not be confirmed. Select it again before deciding whether to replace its queue.");
                        }
                        // AnnounceAsync is skipped when _joined is set.
                        if (!_joined)
                        {
                            await AnnounceAsync(session, gen, clock).ConfigureAwait(false);
                        }
                        lock (_lock)
                        {
                            if (!StillStartingLocked(session, gen) || !session.HasMediaOwnership) throw EndedWhileStarting();
                            // A reattached run starts with a clean ids-ask ledger: no outstanding
                            // ask, no partial retry and zero re-asks.
                            _resuming = false;
                            _idsAsked = false;
                            _partialRetried = false;
                            _idsReasks = 0;
                        }
                        // The status read during reattach is fed through the normal status path so
                        // the coordinator's state matches the receiver before polling starts.
                        OnStatus(session, session.Last);
                        LeavePhase("Connecting", gen);
                        _log("cast: resumed the retained application/media session and controller ledger; no queue load");
                    }
                    else
                    {
                        // Without a confirmation and with exactly one candidate session, its media
                        // transport is inspected before admission. Failures are only logged so the
                        // start continues, while cancellation and the deadline still end it.
                        if (takeoverConfirmation == null)
                        {
                            var candidates = observed.Applications.Where(a => a.AppId == "CC1AD845").ToArray();
                            if (candidates.Length == 1)
                            {
                                try
                                {
                                    await WithinAsync(t => session.InspectTransportAsync(candidates[0].SessionId, candidates[0].TransportId, CastChannel.MediaNamespace, t),
                                        timeout, clock, gen).ConfigureAwait(false);
                                }
                                catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is StartDeadlineException))
                                {
                                    _log("cast: existing playback could not be confirmed for Join: " + ex.Message);
                                }
                            }
                        }
                        AdmitReceiverStart(receiver, observed, takeoverConfirmation, callerContext, session, gen);
                        lock (_lock)
                        {
                            // An empty snapshot ends a playing start before launch unless the
                            // player was marked as owned. For example, with connectOnly false,
                            // zero items and _musicBeeOwned false, this throws and nothing is
                            // launched.
                            if (!connectOnly && queue.Count == 0 && !_musicBeeOwned)
                                throw new InvalidOperationException("MusicBee's queue is empty; nothing to cast");
                        }
                        lock (_lock)
                        {
                            // The media access deadline is cleared only if this generation is
                            // still the current one.
                            if (_gen == gen) _mediaAccessUntilUtc = null;
                        }
                        await WithinAsync(t => session.LaunchAsync(t), timeout, clock, gen).ConfigureAwait(false);
                        // A connect-only run, or an owned player with an empty queue, is left
                        // launched and announced but idle, with no load.
                        if (connectOnly || queue.Count == 0)
                        {
                            await AnnounceAsync(session, gen, clock).ConfigureAwait(false);
                            lock (_lock)
                            {
                                if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                                ResetConnectedIdleLocked(false);
                            }
                            LeavePhase("Connecting", gen);
                            _log("cast: " + (connectOnly ? "connection-only request" : "empty queue") +
                                "; destination selected without a media load");
                        }
                        else
                        {
                            // The token source is registered as _prepareCts only while this
                            // generation is current. The outer finally clears it only if it is
                            // still this one.
                            preparation = new CancellationTokenSource();
                            lock (_lock)
                            {
                                if (_gen != gen) throw EndedWhileStarting();
                                _prepareCts = preparation;
                            }
                            // Conversion starts before the announce so the two overlap, and its
                            // result is awaited against the clock below.
                            preparing = PrepareAsync(queue, gen, preparation.Token, clock, nativeIds);
                            await AnnounceAsync(session, gen, clock).ConfigureAwait(false);
                            LeavePhase("Connecting", gen);
                            // If clock.Over wins the race, the run fails on the deadline. The
                            // catch then cancels preparation and observes the abandoned task.
                            var winner = await Task.WhenAny(preparing, clock.Over).ConfigureAwait(false);
                            if (!ReferenceEquals(winner, preparing)) throw PastTheDeadline(clock, gen);
                            int firstConvertible = await preparing.ConfigureAwait(false);
                            EnsureStarting(session, gen);
                            // A negative result means no track at the head converted. The message
                            // counts the items marked as tried for this generation.
                            if (firstConvertible < 0)
                                throw new InvalidOperationException($"No track at the start of MusicBee's queue could be converted ({queue.Count(item => WasTried(item, gen))} tried).");
                            // Leading items that did not convert are counted as trimmed and
                            // dropped. For example, with firstConvertible 2 and 10 items, 2 are
                            // counted and the queue keeps the 8 starting at index 2.
                            if (firstConvertible > 0)
                            {
                                lock (_lock) CountTrimmedLocked(queue.GetRange(0, firstConvertible));
                                queue = queue.GetRange(firstConvertible, queue.Count - firstConvertible);
                            }
                            var items = Window(queue, 0);
                            // Each loaded item gets a new receiver occurrence before the load.
                            foreach (var it in items) it.NewReceiverOccurrence();
                            if (items.Count < queue.Count)
                                _log("cast: MusicBee's queue has " + queue.Count + " items; the receiver gets the first " + items.Count +
                                    " and the mirror tops it up as it plays");
                            // The smaller of the two byte limits applies. When the window splits
                            // into several chunks, only the first is loaded and the rest wait for
                            // the mirror.
                            var limit = Math.Min(CastSession.RetainedBytesMax, RetainedBytesMax);
                            var chunks = CastSession.Chunk(items, limit);
                            if (chunks.Count > 1)
                            {
                                _log("cast: the first " + items.Count + " item(s) are past " + limit +
                                    " bytes; the load carries " + chunks[0].Count + ", the most the receiver is left holding");
                                items = chunks[0];
                            }
                            bool stillStarting;
                            lock (_lock)
                            {
                                stillStarting = StillStartingLocked(session, gen);
                                // On the native path the exact items about to be loaded are
                                // registered in the same locked step as the still-starting check.
                                if (stillStarting && nativeIds != null) RegisterNativeLoadLocked(items);
                            }
                            if (!stillStarting) throw EndedWhileStarting();
                            long startPositionMs = 0;
                            // The player's position is read only when no head item was trimmed,
                            // since otherwise items[0] is not the track the player is on.
                            if (firstConvertible == 0 && _s.ReadMusicBeePositionMs != null)
                            {
                                await WithinAsync(t => Task.Run(() => startPositionMs = _s.ReadMusicBeePositionMs(Copy(items[0]))), timeout, clock, gen)
                                    .ConfigureAwait(false);
                            }
                            EnsureStarting(session, gen);
                            // The position is clamped to at least 0, and to at most the duration
                            // when one is known; a duration of 0 leaves no upper bound. The cue
                            // start is then added. For example, a cue start of 60000 ms and a
                            // position of 12500 ms give 72.5 s.
                            startPositionMs = Math.Max(0, startPositionMs);
                            if (items[0].DurationMs > 0) startPositionMs = Math.Min(startPositionMs, items[0].DurationMs);
                            double startSeconds = items[0].CueStartMs / 1000.0 + startPositionMs / 1000.0;
                            _log("cast: starting at MusicBee position " + startPositionMs + " ms within the song; file position " +
                                startSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s");
                            _log("cast: loading " + items.Count + " item(s) from MusicBee's queue");
                            EnterPhase("Sending", gen);
                            CastMediaStatus answer = null;
                            // The load's answer is kept for folding and for the native id checks
                            // below.
                            await WithinAsync(async t => answer = await session.LoadAsync(items, startSeconds, t).ConfigureAwait(false), timeout, clock, gen)
                                .ConfigureAwait(false);
                            LeavePhase("Sending", gen);
                            bool idsAsk;
                            string askReason;
                            CastItem refusal;
                            int refusalOrder;
                            lock (_lock)
                            {
                                if (!StillStartingLocked(session, gen) || !session.HasMediaOwnership) throw EndedWhileStarting();
                                _items = items;
                                _idsAsked = false;
                                _partialRetried = false;
                                // The session's latest status is preferred over the load's answer
                                // when both exist.
                                var folded = session.Last ?? answer;
                                if (nativeIds != null)
                                {
                                    // On the native path, contradictory ids are revoked from both
                                    // the answer and the folded status, with the assignment check
                                    // on the answer in between.
                                    RevokeContradictoryNativeIdsLocked(answer?.Items);
                                    ValidateNativeAssignmentsLocked(items, answer?.Items);
                                    RevokeContradictoryNativeIdsLocked(folded?.Items);
                                }
                                if (folded != null) FoldLocked(folded, Now(), out _);
                                ArmCueEndLocked();
                                idsAsk = ShouldAskForItemIdsLocked(folded);
                                askReason = AskReason(folded);
                                refusal = FoldedRefusalLocked(folded, out refusalOrder);
                            }
                            // The item-id request is sent after _lock is released.
                            if (idsAsk) AskOnThePool(session, askReason);
                            // A queue change recorded during the start is cleared and answered
                            // with one mirror pass.
                            if (_changedWhileStarting)
                            {
                                _changedWhileStarting = false;
                                ScheduleMirror("MusicBee's queue changed during the start");
                            }
                            // A refusal found in the folded status is reported with its order in
                            // the load.
                            if (refusal != null)
                            {
                                _log("cast: the receiver could not play item " + refusalOrder + " (in the answer to its load)");
                                OnRefused(session, refusalOrder, refusal);
                            }
                        }
                    }
                    // This name identifies the started connection both to the holder claim and in
                    // the logs.
                    var startedConnection = string.Concat("cast:", receiver.Id);
                    // _startupEffects serializes the player side effects below, and the wait is
                    // cancelled with the run's token.
                    await _startupEffects.WaitAsync(runToken).ConfigureAwait(false);
                    try
                    {
                        EnsureStarting(session, gen);
                        // Only a fresh load pauses the player. The EnsureStarting calls around
                        // each player call let a stop that lands between them end the run.
                        bool pause = !connectOnly && resume == null && !joinExisting && _s.IsMusicBeePlaying != null && _s.IsMusicBeePlaying();
                        EnsureStarting(session, gen);
                        if (pause)
                        {
                            _log("cast: pausing MusicBee");
                            _s.PauseMusicBee?.Invoke();
                            EnsureStarting(session, gen);
                        }
                        // Claim MusicBee's holder last, after any destructive start. Joining an existing
                        // receiver session claims nothing here.
                        if (!_joined && _s.ClaimHolder != null)
                        {
                            var lease = _s.ClaimHolder(startedConnection, gen);
                            var installed = false;
                            lock (_lock)
                            {
                                // The lease is kept and activated only if the run is still
                                // starting. Otherwise it is released and the run ends, so a
                                // retired run leaves no holder claimed.
                                if (StillStartingLocked(session, gen))
                                {
                                    _holderLease = lease;
                                    _s.ActivateHolder?.Invoke(lease);
                                    installed = true;
                                }
                            }
                            if (!installed)
                            {
                                if (lease != null && _s.ReleaseHolder != null)
                                {
                                    try { _s.ReleaseHolder(lease); }
                                    catch (Exception ex) { _log("cast: releasing retired " + startedConnection + " failed: " + ex.Message); }
                                }
                                throw EndedWhileStarting();
                            }
                        }
                    }
                    finally
                    {
                        // The semaphore is released on every path, including EnsureStarting
                        // failures.
                        _startupEffects.Release();
                    }
                    _log("cast: started on " + Describe(receiver) + " as " + startedConnection);
                    lock (_lock)
                    {
                        // The summary is logged only for the current generation, and any failure
                        // while building it is swallowed so it cannot fail a started cast.
                        if (_active && _gen == gen)
                        {
                            try
                            {
                                _log("cast origin accepted: session=" + _commands?.SessionId + "; destination=" + _destinationId +
                                    "; controller=" + (_controller?.MachineName ?? "not reported") +
                                    "; displayName=" + _controller?.DisplayName + "; address=" + _controller?.Address +
                                    "; port=" + _controller?.Port + "; source=" + _startSource + "; retained=" + (resume != null) +
                                    "; musicBeeOwned=" + _musicBeeOwned + "; mode=" + _queueMode);
                            }
                            catch {}
                        }
                    }
                    // Status polling is not awaited and ends with the run's token.
                    PollStatusAsync(session, runToken);
                }
                catch (Exception failure)
                {
                    string phase;
                    string steps = null;
                    lock (_lock)
                    {
                        // Phase and step breakdown are read before _phases is cleared further
                        // down, and only while this generation is current.
                        phase = _gen == gen ? PhaseLocked() : null;
                        // Which step a late failure landed on, captured while the phase still reads.
                        if (_gen == gen) steps = BreakdownLocked();
                    }
                    try
                    {
                        // A preparation already disposed in a finally elsewhere is ignored.
                        preparation?.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    if (preparing != null)
                    {
                        // The abandoned conversion's fault is read so it is observed and not left
                        // unobserved.
                        preparing.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                    bool aborted; bool startAborted; bool leaveAborted;
                    lock (_lock)
                    {
                        // aborted means a stop is in progress for the still active generation.
                        // startAborted means a stop was asked for this generation. leaveAborted
                        // means the controller left during it.
                        aborted = _active && _gen == gen && _stopping;
                        startAborted = _stopAskedGen == gen;
                        leaveAborted = _leaveAskedGen == gen;
                    }
                    if (leaveAborted)
                    {
                        // The controller left while the cast was still starting; playback it never brought
                        // up is not its to stop.
                        _log("cast: left while starting; playback is not stopped");
                        // A leave skips stop, resume handling and teardown, and surfaces as a
                        // cancellation wrapping the failure.
                        throw new OperationCanceledException("Cast controller left while starting", failure);
                    }
                    // The step breakdown rides on the exception's Data so callers and the
                    // rewrapped cancellation below keep it.
                    if (steps != null) failure.Data[StartStepsKey] = steps;
                    var message = failure.Message + (steps == null ? "" : " " + steps);
                    var timedOut = failure is StartDeadlineException;
                    var stepsNote = steps == null ? "" : " " + steps;
                    // The phase is left out when it is unknown or the failure was the deadline.
                    _log(aborted ? "cast: stopped while starting; the start stops the receiver and ends the cast" + stepsNote
                        : startAborted ? "cast: stopped while starting; the stop has ended the cast" + stepsNote
                        : "cast: start failed" + (phase == null | timedOut ? "" : " while " + phase) + ": " + message);
                    // The receiver is stopped after a fresh start, or after any stop-induced
                    // abort, and only when a session was published. Fresh or connect-only runs
                    // need CanStopApplication. A joined or resumed run aborted by a stop needs
                    // media ownership and a known status.
                    var freshStart = resume == null && !joinExisting;
                    var stopReceiver = (freshStart | aborted | startAborted) && session != null &&
                        (connectOnly | freshStart ? session.CanStopApplication : session.HasMediaOwnership && session.Last != null);
                    // A deadline failure with no stop involved defers the stop until after
                    // teardown. Its task becomes _stopEffects if this generation is current and
                    // not stopping.
                    var deferStop = stopReceiver & timedOut && !aborted && !startAborted;
                    TaskCompletionSource<bool> stopDone = null;
                    if (stopReceiver && !deferStop)
                    {
                        try
                        {
                            if (await StopReceiverAsync(session, ownedChannel).ConfigureAwait(false))
                                _log("cast: STOP sent after the start ended");
                        }
                        catch (Exception stopError)
                        {
                            _log("cast: STOP after the start ended got no answer: " + stopError.Message);
                        }
                    }
                    else if (deferStop)
                    {
                        stopDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        lock (_lock)
                        {
                            if (_gen == gen && !_stopping) _stopEffects = stopDone.Task;
                        }
                    }
                    lock (_lock)
                    {
                        if (_gen == gen)
                        {
                            _phases.Clear();
                            _phaseSince.Clear();
                        }
                    }
                    // A resume that failed for a non-takeover reason, or on inspection, may be
                    // retained. When RetainFailedResume accepts it, the state is published and the
                    // original failure rethrown without teardown.
                    if (resume != null && !aborted && !startAborted)
                    {
                        var takeover = failure as CastTakeoverException;
                        if (takeover == null || takeover.Code == "CAST_INSPECTION_FAILED")
                        {
                            if (RetainFailedResume(session, gen, resume, message))
                            {
                                Publish(true);
                                throw;
                            }
                        }
                    }
                    // Otherwise the retained state is put back and abandoned for the current
                    // generation. A newer generation gets no reports.
                    if (resume != null)
                    {
                        lock (_reportGate)
                        {
                            List<CastPlayReport> reports;
                            lock (_lock)
                            {
                                if (_active && _gen == gen)
                                {
                                    _resume = resume;
                                    reports = AbandonResumeLocked();
                                }
                                else reports = new List<CastPlayReport>();
                            }
                            Emit(reports);
                        }
                    }
                    // TearDown reports whether it tore anything down and hands back the retired
                    // run for the deferred stop.
                    var tornDown = TearDown(gen, aborted, deferStop, out var retiredRun);
                    lock (_lock)
                    {
                        // _lastError is recorded only for a plain failure that left this
                        // generation inactive.
                        if (_gen == gen && !_active && !aborted && !startAborted) _lastError = message;
                    }
                    if (tornDown) Publish(true);
                    // The deferred stop runs after teardown and is not awaited. It completes
                    // stopDone.
                    if (stopDone != null) _ = StopAfterFailureAsync(session, ownedChannel, retiredRun, stopDone);
                    // Stop-induced failures surface as cancellations carrying the step breakdown.
                    // A failure that is already a cancellation is rethrown as it is.
                    if ((aborted | startAborted) && !(failure is OperationCanceledException))
                    {
                        var ended = new OperationCanceledException("the cast ended while it was starting", failure);
                        if (failure.Data[StartStepsKey] != null) ended.Data[StartStepsKey] = failure.Data[StartStepsKey];
                        throw ended;
                    }
                    throw;
                }
            }
            finally
            {
                // _prepareCts is cleared only if it still holds this run's source, so a newer
                // start's source is left in place.
                if (preparation != null)
                {
                    lock (_lock)
                    {
                        if (ReferenceEquals(_prepareCts, preparation)) _prepareCts = null;
                    }
                    preparation.Dispose();
                }
            }
            // Reached only after a successful start, since every failure path rethrows.
            Publish(true);
        }
    }
}
