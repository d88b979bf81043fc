/*
 * Runs the coordinator's controls against the cast receiver: seeking, Play Now, volume and mute,
 * reading a joined receiver's queue, and queue configuration. State shared with the rest of the
 * coordinator is read and changed only under _lock. Receiver round trips run outside that lock,
 * and writes that change the receiver's queue also hold the _mirror semaphore slot, so they are
 * serialized with other mirror writes. Play Now first checks and records the request under the
 * lock against the command queue, then inserts the item while holding the mirror slot. Its receipt
 * is settled through a ledger row, either straight away or later from a pool task once the
 * receiver id is learned. Queue configuration records a pending change and rotates the
 * configuration token, then runs the mode change and stores a refusal if that change fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// Seeks within the current track. The position is relative to the current item's cue start
        /// and is converted to an absolute receiver position in seconds. For example, a cue start
        /// of 120000 ms and a position of 30000 ms sends a seek to 150.0 s.
        /// </summary>
        public async Task SeekAsync(long positionMs)
        {
            if (positionMs < 0) throw new ArgumentOutOfRangeException(nameof(positionMs), "position must be >= 0");
            // Fetched before the lock is taken, so a cast that is not active throws before any
            // seek checks run.
            var s = Session();
            object l = _lock;
            bool l_taken = false;
            long from;
            try
            {
                // Passing the flag by ref means the finally block calls Exit only if the lock was
                // actually acquired.
                Monitor.Enter(l, ref l_taken);
                if (!CanSeekLocked())
                    throw new CastQueueCommandException("CAST_SEEK_UNAVAILABLE", "The speaker does not support seeking this track.");
                var c = FindLocked(_curId);
                // With no known current item the offset is 0, so the position is used as an
                // absolute position.
                from = c != null ? c.CueStartMs : 0;
                long? dur = CurrentDurationLocked(c);
                // Clamps to the known duration: a request for 400000 ms on a 300000 ms track seeks
                // to 300000 ms.
                if (dur.HasValue) positionMs = Math.Min(positionMs, dur.Value);
                // Caps the position so that from + positionMs cannot overflow a long.
                positionMs = Math.Min(positionMs, long.MaxValue - from);
            }
            finally
            {
                if (l_taken)
                {
                    Monitor.Exit(l);
                }
            }
            // Sent outside the lock. Dividing by 1000.0 gives fractional seconds rather than
            // truncated whole seconds.
            await s.SeekAsync((from + positionMs) / 1000.0).ConfigureAwait(false);
        }

        /// <summary>
        /// Plays a track right after the speaker's current item. A repeated requestId is answered
        /// from the receipt kept for it, so retrying a request does not insert the track twice.
        /// </summary>
        public async Task<CastQueueReceipt> PlayNowAsync(
            string sessionId, string requestId, CastItem item)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
                || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                throw new ArgumentException(
                    "Play Now needs a sessionId and a requestId of 1 to 128 characters.");
            if (item == null) throw new ArgumentNullException(nameof(item));
            // Only a cue track (CueTrack > 0) passes its duration into the selection match. A
            // plain file passes 0.
            long cuePlaybackDurationMs = item.CueTrack > 0 ? item.DurationMs : 0;
            // Only the selection happens under the lock; the receiver round trip runs later,
            // inside the mirror slot.
            CastSession session = Session();
            // The ledger ties this request to the command queue that recorded it, so the outcome
            // can be settled on that queue later.
            var ledger = new PlayNowLedger { SessionId = sessionId, RequestId = requestId };
            CastQueueReceipt receipt;
            lock (_lock)
            {
                // The request must name the current command queue's session, and the cast must be
                // active and not stopping.
                if (!_active || _stopping || !ReferenceEquals(session, _session)
                    || _commands == null || _commands.SessionId != sessionId)
                    throw new CastQueueCommandException("CAST_SESSION_CHANGED",
                        "The cast session changed. Refresh its queue before playing a track now.");
                ledger.Commands = _commands;
                // A non-null receipt means this request was already recorded, so it is returned
                // without writing anything to the receiver.
                receipt = _commands.FindPlayNow(
                    sessionId, requestId, item.Url, item.CueTrack, item.CueStartMs,
                    cuePlaybackDurationMs);
                if (receipt != null)
                {
                    RequireSelection(receipt);
                    _log.Invoke("cast: play now request " + requestId
                        + " answered from its retained receipt ("
                        + receipt.SelectionOutcome + ")");
                    return receipt;
                }
                // Refuses joined queues, a queue whose configuration is changing, and Dedicated
                // mode, before anything is recorded.
                RequireRemoteQueueWriteLocked();
                // When the item list is missing, cur is -1 and the request is refused below.
                int cur = _items == null ? -1 : _items.FindIndex(i => i.ReceiverItemId == _curId);
                // Without the speaker's current item in hand there is no place to write, and no
                // receipt to hold: the refusal says plainly that nothing was played.
                if (cur < 0)
                {
                    _log.Invoke("cast: play now of " + NameOf(item) + " not admitted: the speaker's"
                        + " current item is not known yet; nothing was played");
                    throw new InvalidOperationException(PlayNowNoCurrentLine);
                }
                // The insert names the item it goes before, so a successor without a receiver id
                // is a wait, not a write.
                if (cur + 1 < _items.Count
                    && !_items[cur + 1].ReceiverItemId.HasValue)
                {
                    _log.Invoke("cast: play now of " + NameOf(item) + " not admitted: the item after"
                        + " the speaker's current one has no receiver id yet; nothing was played");
                    throw new InvalidOperationException(PlayNowNoSuccessorIdLine);
                }
                // Records the new selection. The checks above run before this so that a refused
                // request leaves no receipt behind.
                receipt = _commands.SelectPlayNow(
                    sessionId, requestId, item.Url, item.CueTrack, item.CueStartMs,
                    cuePlaybackDurationMs);
                RequireSelection(receipt);
                // A Duplicate decision returns the existing receipt and sends nothing.
                if (receipt.Decision == CastQueueDecision.Duplicate) return receipt;
            }

            _log.Invoke("cast: play now request " + requestId
                + " recorded, sequence " + receipt.Sequence);
            // Awaited outside the lock. Holding the mirror slot keeps this insert from overlapping
            // other mirror writes or queue reads.
            await _mirror.WaitAsync().ConfigureAwait(false);
            try
            {
                await PlayNowHeldAsync(session, item, ledger).ConfigureAwait(false);
                int placedId;
                lock (_lock)
                {
                    // placedId stays 0 when the insert's answer carried no receiver id. In that
                    // case the pool task settles the receipt once the id is learned.
                    placedId = ledger.Sent?.ReceiverItemId ?? 0;
                    // The ledger row is kept if the item has no receiver id yet.
                    // SettlePlayNowReceiptLocked removes it only once an id is known.
                    SettlePlayNowReceiptLocked(ledger.Sent, CastSelectionOutcome.Acknowledged);
                }
                // The returned receipt reports Accepted and Acknowledged with the placed id, even
                // when that id is still 0.
                return new CastQueueReceipt(
                    CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences, null, null,
                    placedId, CastSelectionOutcome.Acknowledged);
            }
            catch (Exception ex)
            {
                // Read under the lock because ledger.Sent is set inside PlayNowHeldAsync under the
                // same lock.
                bool definitely = false;
                lock (_lock)
                {
                    // Only a write that reached the receiver can leave its outcome unknown; a
                    // refusal, or a failure before the send, settles as refused.
                    definitely = ledger.Sent != null;
                }
                // If the item was sent and the error was not a refusal, the outcome is Uncertain.
                // A refusal, or a failure before sending, is Refused. For example, a timeout after
                // the insert was sent settles as Uncertain.
                CastSelectionOutcome settled = definitely && !(ex is CastRefusedException)
                    ? CastSelectionOutcome.Uncertain
                    : CastSelectionOutcome.Refused;
                // Logged only when CompleteSelection reports true.
                if (ledger.Commands.CompleteSelection(sessionId, requestId, settled))
                    _log.Invoke("cast: play now request " + requestId + " outcome " + settled);
                // An Uncertain outcome keeps its ledger row, so a later placement can still settle
                // it.
                if (settled == CastSelectionOutcome.Refused)
                    lock (_lock)
                    {
                        // A refused write has no receipt left to settle later.
                        if (ledger.Sent != null) _playNowLedger.Remove(ledger.Sent);
                    }
                // Rethrows the original exception so callers see the receiver's own error.
                throw;
            }
            finally
            {
                // Runs on success and on failure alike: the slot is released, then the state is
                // published and a mirror pass is scheduled to reconcile the receiver's queue.
                _mirror.Release();
                Publish(true);
                ScheduleMirror("an item was played now on the receiver");
            }
        }

        // One Play Now, inside the mirror slot: insert the track as a new receiver occurrence
        // before the current item's successor, mark its anchor, and check the answer once its
        // receiver id is known. MusicBee's own list is left as it is.
        async Task PlayNowHeldAsync(CastSession session, CastItem item, PlayNowLedger ledger)
        {
            int movedFrom;
            int? before;
            CastItem sent;
            string anchorName;
            lock (_lock)
            {
                // The state is checked again because it may have changed while the caller waited
                // for the mirror slot.
                if (!_active || _stopping || !ReferenceEquals(session, _session) || _items == null)
                    throw new InvalidOperationException("no cast is active");
                RequireRemoteQueueWriteLocked();
                int cur = _items.FindIndex(i => i.ReceiverItemId == _curId);
                if (cur < 0)
                {
                    _log.Invoke("cast: play now of " + NameOf(item) + " refused: the speaker's"
                        + " current item is not known yet; nothing was played");
                    throw new InvalidOperationException(PlayNowNoCurrentLine);
                }
                // The insert must name the item it goes before.
                before = cur + 1 < _items.Count ? _items[cur + 1].ReceiverItemId : (int?)null;
                if (cur + 1 < _items.Count && before == null)
                {
                    _log.Invoke("cast: play now of " + NameOf(item) + " refused: the item after"
                        + " the speaker's current one has no receiver id yet; nothing was played");
                    throw new InvalidOperationException(PlayNowNoSuccessorIdLine);
                }
                var anchorItem = _items[cur];
                anchorName = NameOf(anchorItem);
                // A new receiver occurrence, so no earlier occurrence of the same track is
                // mistaken for it.
                sent = CopyForNewReceiverOccurrence(item);
                // The sent item has no position in the host player's list, so its index is
                // cleared.
                sent.MbIndex = null;
                // An anchor already recorded for the current item is reused. Otherwise a new
                // anchor is built from the current item, with a stop placement at offset 0.
                _playNow[sent] = PlayNowAnchorOfLocked(anchorItem) ?? new PlayNowAnchor {
                    MbIndex = anchorItem.MbIndex, Key = anchorItem.Key, Url = anchorItem.Url,
                    StopPlacement = new CastStopPlacement(anchorItem, 0) };
                // The cue-end watch is disarmed, and the item it was moved from is remembered. A
                // failed insert re-arms it only if nothing else has since changed _cueMovedFrom.
                DisarmCueEndLocked();
                _cueMovedFrom = _curId;
                movedFrom = _curId;
                // The ledger row is recorded before the send, so a failure knows the item may have
                // reached the receiver.
                RecordPlayNowLedgerLocked(sent, ledger);
            }
            _log.Invoke("cast: play now: " + NameOf(item) + " goes in after " + anchorName
                + " and plays; MusicBee's list is left as it is");
            var batch = new List<CastItem> { sent };
            // The insert runs outside the lock. The final argument 0 is passed unchanged to
            // QueueInsertAsync.
            try { await session.QueueInsertAsync(batch, before, 0).ConfigureAwait(false); }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    // Cleanup applies only if the session is still current. A replaced session's
                    // state is not touched.
                    if (ReferenceEquals(session, _session))
                    {
                        if (_cueMovedFrom == movedFrom)
                        {
                            _cueMovedFrom = 0;
                            ArmCueEndLocked();
                        }
                        if (ex is CastRefusedException)
                        {
                            // A refusal leaves nothing of ours in the receiver's list.
                            _playNow.Remove(sent);
                        }
                        else
                        {
                            // The insert may still have landed: hold it as pending until the
                            // receiver's queue tells.
                            if (_pendingInserts.Count == 0) _pendingAskFailures = 0;
                            // Kept as pending so a later queue read can decide whether the insert
                            // landed.
                            _pendingInserts.Add(sent);
                        }
                    }
                }
                _log.Invoke("cast: play now of " + NameOf(item) + " did not take: " + ex.Message
                    + (ex is CastRefusedException ? "" : "; it may still have landed, so it is "
                    + "held as a pending Play Now item until the receiver's queue says"));
                throw;
            }
            // Updates the local mirror list. The lambda places the sent item before the item with
            // id before, or at the end when before is null or not in the list.
            Sync(session, batch, l =>
            {
                int i = before == null ? -1 : l.FindIndex(x => x.ReceiverItemId == before);
                l.Insert(i < 0 ? l.Count : i, sent);
            }, null);
            bool haveId;
            // Read under the lock because the receiver id can be set by other threads.
            lock (_lock) haveId = sent.ReceiverItemId != null;
            if (!haveId)
            {
                // The insert's answer named no id: it is asked for on the pool.
                _log.Invoke("cast: play now: " + NameOf(item) + " sent; its receiver id is asked for"
                    + " on the pool");
                SettlePlayNowOnThePool(session, sent);
                return;
            }
            // Reached only when the receiver id is known. The receipt itself is settled by the
            // caller.
            CheckPlayNowRefusal(session, sent);
        }

        // Reports a refusal the receiver folded into its last status for this Play Now, or logs
        // the item as sent.
        void CheckPlayNowRefusal(CastSession session, CastItem sent)
        {
            CastItem refused = null;
            int refusedId = 0;
            lock (_lock)
            {
                // Refusals are checked against the last status only while the session is still
                // current and the item list exists.
                if (ReferenceEquals(session, _session) && _items != null)
                    refused = FoldedRefusalLocked(session.Last, out refusedId);
            }
            if (refused != null)
            {
                _log.Invoke("cast: the receiver could not play item " + refusedId
                    + " (in the answer to its play now)");
                // Called outside the lock.
                OnRefused(session, refusedId, refused);
                return;
            }
            _log.Invoke("cast: play now: " + NameOf(sent) + " sent"
                + (sent.ReceiverItemId.HasValue ? " as receiver item " + sent.ReceiverItemId.Value : ""));
        }

        // Learns a sent item's receiver id off the caller's path, holding the mirror slot like
        // every other mirror write, then checks for a refusal and settles the receipt.
        void SettlePlayNowOnThePool(CastSession session, CastItem sent)
        {
            // Fire-and-forget. The caller's Play Now returns without waiting for the id, and
            // faults are only logged by the continuation below.
            Task.Run(async () =>
                {
                    // The slot is taken before reading the queue, so the id lookup does not
                    // overlap other mirror writes.
                    await _mirror.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await LearnInsertedIdAsync(session, sent).ConfigureAwait(false);
                        CheckPlayNowRefusal(session, sent);
                        // Once the id is learned, this settle removes the ledger row. If the id is
                        // still unknown, the row is kept.
                        lock (_lock) SettlePlayNowReceiptLocked(sent, CastSelectionOutcome.Acknowledged);
                    }
                    finally { _mirror.Release(); }
                    // Publish and ScheduleMirror run after the slot is released, and only if the
                    // steps above did not throw.
                    Publish(true);
                    ScheduleMirror("a Play Now item's receiver id was asked for");
                })
                .ContinueWith(t => _log.Invoke("cast: settling a Play Now item on the pool threw: "
                    + t.Exception.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        // Records the request a sent item answers, and drops any row recorded under another
        // command queue.
        void RecordPlayNowLedgerLocked(CastItem sent, PlayNowLedger ledger)
        {
            if (_playNowLedger.Count > 0)
            {
                // Rows from an earlier command queue are removed, so a new session never settles a
                // receipt on an old queue. ToList copies the keys first so the dictionary is not
                // changed while it is being enumerated.
                foreach (var item in _playNowLedger.Where(p => !ReferenceEquals(p.Value.Commands, _commands)).Select(p => p.Key).ToList())
                    _playNowLedger.Remove(item);
            }
            ledger.Sent = sent;
            // An existing row for the same key is replaced.
            _playNowLedger[sent] = ledger;
        }

        // Settles the receipt of a recorded Play Now; the row goes once it is refused or placed
        // under a receiver id.
        void SettlePlayNowReceiptLocked(CastItem item, CastSelectionOutcome outcome)
        {
            PlayNowLedger ledger;
            // Items with no ledger row are ignored, so repeated settles are harmless once the row
            // has been removed.
            if (item == null || _playNowLedger.Count == 0 || !_playNowLedger.TryGetValue(item, out ledger)) return;
            // Only an acknowledged item with a known id reports that id. Every other case reports
            // 0.
            int receiverId = outcome == CastSelectionOutcome.Acknowledged ? (item.ReceiverItemId ?? 0) : 0;
            if (ledger.Commands.SettlePlayNow(ledger.SessionId, ledger.RequestId, outcome, receiverId))
                _log.Invoke("cast: play now request " + ledger.RequestId + " settled " + outcome
                    + (receiverId > 0 ? " as receiver item " + receiverId : ""));
            // An item acknowledged without an id keeps its row. For example, Acknowledged with a
            // null id leaves the row so the pool task can settle it later with the real id.
            if (outcome == CastSelectionOutcome.Refused || receiverId > 0)
                _playNowLedger.Remove(item);
        }

        /// <summary>Sets the receiver's master volume. The receiver's volume_update broadcast
        /// comes back as the new state.</summary>
        public async Task SetVolumeAsync(double level, string expectedSession = null) =>
            await Session(expectedSession).SetVolumeAsync(level, () =>
            {
                // The callback checks the expected session again under the lock, so the change is
                // refused if the session ended after Session() returned.
                lock (_lock) RequireExpectedSessionLocked(expectedSession);
            }).ConfigureAwait(false);
        /// <summary>
        /// Works like SetVolumeAsync, but for mute. The session check runs both before the call and
        /// inside its callback.
        /// </summary>
        public async Task SetMutedAsync(bool muted, string expectedSession = null) =>
            await Session(expectedSession).SetMutedAsync(muted, () =>
            {
                lock (_lock) RequireExpectedSessionLocked(expectedSession);
            }).ConfigureAwait(false);

        // A session's volume callback: mute without touching the level is a legal broadcast, so a level match
        // never excuses skipping the update. Dedupe is by value, and fields are swapped only under the coordinator lock.
        void OnReceiverVolume(CastSession from, double level, bool muted)
        {
            bool schedule = false;
            lock (_lock)
            {
                // Updates from a session that has been replaced are dropped.
                if (!ReferenceEquals(from, _session)) return;
                // A 1e-9 tolerance stops floating-point noise in the level from counting as a
                // change. A change in mute alone still counts.
                bool changed = !_volumeKnown
                    || Math.Abs(level - _volume) > 1e-9 || muted != _muted;
                // The fields are stored even when nothing changed, so the last broadcast always
                // wins.
                _volume = level;
                _muted = muted;
                _volumeKnown = true;
                if (changed)
                {
                    _updated = Now();
                    // Only the first change starts a delayed publish. Later changes within
                    // VolumeCoalesce share it, so several broadcasts in quick succession lead to a
                    // single Publish.
                    if (!_volumePublishPending) { _volumePublishPending = true; schedule = true; }
                }
            }
            if (schedule)
                Task.Delay(VolumeCoalesce).ContinueWith(_ =>
                {
                    // The flag is cleared before publishing, so a change arriving during Publish
                    // schedules a new one.
                    lock (_lock) { _volumePublishPending = false; }
                    Publish(true);
                }, TaskScheduler.Default);
        }

        // A control naming a session refuses once that session is no longer the current one.
        void RequireExpectedSessionLocked(string expectedSession)
        {
            // A null expectedSession skips the check.
            if (expectedSession == null) return;
            // A control is also refused while the coordinator is resuming, or when the command
            // queue's session id differs.
            if (!_active || _stopping || _resuming || _commands?.SessionId != expectedSession)
            {
                _log.Invoke("cast: control refused because its displayed session is no longer current");
                throw new CastQueueCommandException(
                    "CAST_SESSION_CHANGED",
                    "The cast session changed. Refresh its controls before trying again.");
            }
        }

        /// <summary>
        /// Used by every control to get the live session. It throws if the named session is stale
        /// or no cast is fully active.
        /// </summary>
        CastSession Session(string expectedSession = null)
        {
            lock (_lock)
            {
                RequireExpectedSessionLocked(expectedSession);
                if (!_active || _stopping || _resuming || _session == null || _items == null)
                    throw new InvalidOperationException("no cast is active");
                return _session;
            }
        }

        /// <summary>
        /// The id is used when the receiver has no name.
        /// </summary>
        static string Describe(CastReceiver r) =>
            (r.Name ?? r.Id) + " (" + r.Address + ":" + r.Port + ")";

        /// <summary>
        /// Copies every listed field into a new item. A null input returns null.
        /// </summary>
        static CastItem Copy(CastItem i)
        {
            if (i == null) return null;
            return new CastItem
            {
                Url = i.Url, CueStartMs = i.CueStartMs, CueTrack = i.CueTrack,
                Title = i.Title, Artist = i.Artist, Album = i.Album, ArtworkUrl = i.ArtworkUrl,
                ContentType = i.ContentType, DurationMs = i.DurationMs, StreamUrl = i.StreamUrl,
                ReceiverItemId = i.ReceiverItemId,
                ReceiverPlaybackDurationMs = i.ReceiverPlaybackDurationMs,
                ReceiverQueueMetadataKnown = i.ReceiverQueueMetadataKnown,
                ReceiverOccurrenceToken = i.ReceiverOccurrenceToken,
                ControllerOccurrenceId = i.ControllerOccurrenceId,
                MbIndex = i.MbIndex
            };
        }

        /// <summary>
        /// The copy has no receiver id, so it is not matched to any receiver item until the
        /// receiver assigns it one.
        /// </summary>
        static CastItem CopyForNewReceiverOccurrence(CastItem item)
        {
            var copy = Copy(item);
            copy.ReceiverItemId = null;
            copy.NewReceiverOccurrence();
            return copy;
        }

        /// <summary>
        /// Null returns null. Otherwise the three fields are copied into a new skip.
        /// </summary>
        static CastSkip CopySkip(CastSkip s) =>
            s == null ? null : new CastSkip { Url = s.Url, Title = s.Title, Reason = s.Reason };

        /// <summary>
        /// Null returns null. Otherwise every listed receiver field is copied.
        /// </summary>
        static CastReceiver Copy(CastReceiver r)
        {
            if (r == null) return null;
            return new CastReceiver
            {
                Id = r.Id, Name = r.Name, Address = r.Address, Port = r.Port, Model = r.Model,
                CastBuild = r.CastBuild, MultizoneSupported = r.MultizoneSupported
            };
        }

        /// <summary>
        /// Joins an existing receiver session by calling StartAsync with a zero TimeSpan, the
        /// default cancellation token, and fixed flags.
        /// </summary>
        public Task JoinAsync(CastReceiver receiver, TimeSpan timeout,
            string confirmation = null, string callerContext = null) =>
            StartAsync(receiver, timeout, TimeSpan.Zero, null, confirmation, callerContext,
                true, false, false, default(CancellationToken), null, null, "unknown", false);

        // Reads a joined session's queue on the pool, once per session at a time.
        void RefreshJoinedOnPool(CastSession session)
        {
            // _joinedReader ensures at most one pool read per session. A call made while a read is
            // in flight returns without starting another.
            lock (_lock)
            {
                if (!_joined || !_active || _stopping || !ReferenceEquals(session, _session)
                    || ReferenceEquals(_joinedReader, session))
                    return;
                _joinedReader = session;
            }
            Task.Run(async () =>
            {
                try
                {
                    await RefreshJoinedQueueAsync(session).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        // The error is recorded only if the coordinator is still joined to this
                        // session.
                        if (_joined && ReferenceEquals(session, _session))
                            _lastError = "The receiver queue could not be refreshed: " + ex.Message;
                    }
                    _log.Invoke("cast: joined queue read failed: " + ex.Message);
                    Publish(true);
                }
                finally
                {
                    lock (_lock)
                    {
                        // The marker is cleared only if it still names this session, so a newer
                        // session's reader is left alone.
                        if (ReferenceEquals(_joinedReader, session)) _joinedReader = null;
                    }
                }
            });
        }

        // Reads the receiver's whole queue - ids, then metadata in batches - and accepts it only
        // if the ids are unchanged afterwards; three tries.
        async Task RefreshJoinedQueueAsync(CastSession session)
        {
            // The slot is held for all attempts, so no mirror write changes the queue between
            // reads.
            await _mirror.WaitAsync().ConfigureAwait(false);
            try
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    lock (_lock)
                    {
                        // Checked on each attempt, so a session that ended during an earlier read
                        // stops the loop.
                        if (!_joined || !_active || _stopping || !ReferenceEquals(session, _session))
                            throw EndedWhileStarting();
                    }
                    var ids = (await session.QueueGetItemIdsAsync().ConfigureAwait(false)).ToList();
                    // Ids must all be positive and unique. Otherwise items could not be told
                    // apart.
                    if (ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Count)
                        throw new CastQueueChangedException("The receiver returned ambiguous queue identities.");
                    var metadata = new Dictionary<int, CastItem>();
                    // Metadata is asked for in slices of ItemsPerAsk ids, starting at at. Items
                    // without a receiver id in the answer are dropped.
                    for (int at = 0; at < ids.Count; at += ItemsPerAsk)
                    {
                        var page = await session.QueueGetMetadataAsync(ids.Skip(at).Take(ItemsPerAsk), null)
                            .ConfigureAwait(false);
                        foreach (var m in page)
                            if (m.ReceiverItemId.HasValue) metadata[m.ReceiverItemId.Value] = m;
                    }
                    var again = await session.QueueGetItemIdsAsync().ConfigureAwait(false);
                    // If the id list differs after the metadata reads, the queue changed meanwhile
                    // and the attempt is retried.
                    if (!ids.SequenceEqual(again)) continue;

                    lock (_lock)
                    {
                        // Ownership of the media session is also required before the read replaces
                        // the local list.
                        if (!_joined || !_active || _stopping || !ReferenceEquals(session, _session)
                            || !session.HasMediaOwnership)
                            throw EndedWhileStarting();
                        var items = new List<CastItem>(ids.Count);
                        CastMediaStatus last = session.Last;
                        foreach (int id in ids)
                        {
                            CastItem read;
                            // An id with no metadata becomes a bare item holding only its receiver
                            // id.
                            if (!metadata.TryGetValue(id, out read))
                                read = new CastItem { ReceiverItemId = id };
                            CastItem known = FindLocked(id);
                            // Known metadata is reused when the read lacks it. The exception is an
                            // item that is current in the last status with a content id different
                            // from the known stream.
                            if (!read.ReceiverQueueMetadataKnown && known != null && known.ReceiverQueueMetadataKnown
                                && (last == null || last.CurrentItemId != id || last.ContentId == null
                                    || last.ContentId == known.StreamUrl))
                                read = Copy(known);
                            // The host index and the occurrence markers are cleared from each
                            // item, because a joined queue's items do not come from this
                            // controller.
                            read.MbIndex = null;
                            read.ReceiverOccurrenceToken = null;
                            read.ControllerOccurrenceId = null;
                            items.Add(read);
                        }
                        // Assigned before folding, so the fold sees the list just read.
                        _items = items;
                        if (last != null)
                        {
                            bool changed;
                            FoldLocked(last, Now(), out changed);
                            // Assigned again after the fold, so the list just read stands as the
                            // mirror.
                            _items = items;
                            CastItem current = FindLocked(last.CurrentItemId);
                            CastItem media = last.MediaItem;
                            // Fills in the current item from the status's media item when the item
                            // has no stream or the same stream. A null field in the media keeps
                            // the existing value.
                            if (current != null && media != null
                                && (current.StreamUrl == null || current.StreamUrl == media.StreamUrl))
                            {
                                current.Url = current.StreamUrl = media.StreamUrl;
                                current.Title = media.Title ?? current.Title;
                                current.Artist = media.Artist ?? current.Artist;
                                current.Album = media.Album ?? current.Album;
                                current.ArtworkUrl = media.ArtworkUrl ?? current.ArtworkUrl;
                            }
                        }
                        _lastError = null;
                        _updated = Now();
                    }
                    Publish(true);
                    return;
                }
                // Reached only after three reads whose id lists did not match.
                throw new CastQueueChangedException(
                    "The receiver queue changed during its read. Its next status will refresh the view.");
            }
            finally
            {
                _mirror.Release();
            }
        }

        /// <summary>
        /// True while a configuration change is recorded as "pending".
        /// </summary>
        bool ConfigurationPendingLocked => _queueConfiguration?.Outcome == "pending";

        /// <summary>
        /// Applies a queue mode and remote policy. Requests are idempotent per requestId: a repeat
        /// with the same choice returns or rethrows its stored refusal, and a repeat with a
        /// different choice is a conflict.
        /// </summary>
        public async Task ConfigureQueueAsync(string expectedToken, string requestId, string sessionId,
            CastQueueMode mode, CastRemoteQueuePolicy policy)
        {
            if (string.IsNullOrWhiteSpace(expectedToken))
                throw new ArgumentException("A configuration token is required", nameof(expectedToken));
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                throw new ArgumentException("A request ID of 1 to 128 characters is required", nameof(requestId));
            ValidateQueueMode(mode);
            ValidateRemotePolicy(policy);
            QueueConfiguration change;
            lock (_lock)
            {
                // Only the most recent configuration is remembered, so a requestId older than the
                // last change is treated as new.
                if (_queueConfiguration?.RequestId == requestId)
                {
                    change = _queueConfiguration;
                    if (change.Token != expectedToken || change.SessionId != sessionId
                        || change.Mode != mode || change.Policy != policy)
                        throw new CastQueueCommandException("CAST_REQUEST_CONFLICT",
                            "That configuration request ID already names a different choice.");
                    if (change.Outcome == "refused")
                        throw new CastQueueCommandException(change.ErrorCode, change.Error);
                    // An applied or still-pending repeat returns without running the change again.
                    return;
                }
                if (_queueModeChanging || ConfigurationPendingLocked)
                    throw new CastQueueCommandException("CAST_MODE_CHANGING",
                        "A queue configuration change is already being checked.");
                // A stale token means the caller's view of the configuration is out of date.
                if (expectedToken != _queueConfigurationToken)
                    throw new CastQueueCommandException("CAST_CONFIGURATION_CHANGED",
                        "The controller configuration changed. Refresh MusicBee's Cast controls.");
                RequireConfigurationSessionLocked(sessionId);
                change = new QueueConfiguration
                {
                    Token = expectedToken, RequestId = requestId, SessionId = sessionId,
                    Mode = mode, Policy = policy, Outcome = "pending"
                };
                // Recorded as pending before any await, so other writes and configuration requests
                // are refused until the change finishes.
                _queueConfiguration = change;
                // The token is rotated at once, so other callers still holding the old token are
                // refused.
                _queueConfigurationToken = Guid.NewGuid().ToString("N");
                _updated = Now();
            }
            try
            {
                await SetQueueModeCoreAsync(sessionId, mode, change).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    // If the change was marked applied before the exception, it stands, and the
                    // method returns without throwing.
                    if (change.Outcome == "applied") return;
                    var refusal = ex as CastQueueCommandException;
                    change.Outcome = "refused";
                    // A failure that is not a command exception is recorded under a generic code
                    // and message.
                    change.ErrorCode = refusal?.Code ?? "CAST_MODE_NOT_READY";
                    change.Error = refusal?.Message
                        ?? "The native queue could not be verified. No configuration change was made; refresh the Cast controls.";
                    _updated = Now();
                }
                // Thrown as a command exception carrying the stored code, so it matches the
                // refusal a later repeat of this requestId receives.
                throw new CastQueueCommandException(change.ErrorCode, change.Error);
            }
            finally
            {
                // Runs whatever the outcome, so observers see pending, applied or refused.
                PublishQueueConfiguration();
            }
        }

        void RequireConfigurationSessionLocked(string sessionId)
        {
            if (_joined)
                throw new CastQueueCommandException("CAST_JOINED_QUEUE",
                    "Queue configuration belongs to the original controller. Leave this session before configuring a new cast.");
            // While active, sessionId must equal the command queue's session. While inactive, it
            // must be null. For example, an inactive coordinator refuses any non-null sessionId.
            if (_stopping || (_active ? _commands?.SessionId != sessionId : sessionId != null))
                throw new CastQueueCommandException("CAST_SESSION_CHANGED",
                    "The cast session changed. Refresh the Cast controls.");
        }

        /// <summary>
        /// Refuses joined queues, then configuration changes in progress, then Dedicated mode, so
        /// the first matching reason is the one reported.
        /// </summary>
        void RequireRemoteQueueWriteLocked()
        {
            if (_joined)
                throw new CastQueueCommandException("CAST_JOINED_QUEUE",
                    "This is a joined receiver queue. Add tracks through its original controller.");
            if (_queueModeChanging || ConfigurationPendingLocked)
                throw new CastQueueCommandException("CAST_MODE_CHANGING",
                    "Queue ownership is changing. Refresh the Cast controls before sending a new request.");
            if (_queueMode == CastQueueMode.Dedicated)
                throw new CastQueueCommandException("CAST_DEDICATED",
                    "MusicBee owns this queue in Dedicated mode. Add or change tracks in MusicBee.");
        }

        public void SetRemoteQueuePolicy(string sessionId, CastRemoteQueuePolicy policy)
        {
            ValidateRemotePolicy(policy);
            lock (_lock)
            {
                RequireConfigurationSessionLocked(sessionId);
                // A policy change is refused while a mode change is being checked.
                if (_queueModeChanging || ConfigurationPendingLocked)
                    throw new CastQueueCommandException("CAST_MODE_CHANGING",
                        "Wait for the current queue configuration change.");
                ApplyRemotePolicyLocked(sessionId, policy);
                // Rotating the token makes any configuration request built on the earlier state
                // fail its token check.
                _queueConfigurationToken = Guid.NewGuid().ToString("N");
            }
            // Logging failures are swallowed so the configuration is still published.
            try { _log.Invoke("cast controller: remote queue policy=" + policy); }
            catch { }
            PublishQueueConfiguration();
        }

        void ApplyRemotePolicyLocked(string sessionId, CastRemoteQueuePolicy policy)
        {
            // The policy is passed to the command queue only while a cast is active. The stored
            // policy is updated in every case.
            if (_commands != null && _active)
                _commands.SetRemotePolicy(sessionId, policy);
            _remoteQueuePolicy = policy;
            _updated = Now();
        }

        /// <summary>
        /// Changes the mode without a tracked request. It passes null where ConfigureQueueAsync
        /// passes its recorded change.
        /// </summary>
        public Task SetQueueModeAsync(string sessionId, CastQueueMode mode) =>
            SetQueueModeCoreAsync(sessionId, mode, null);
    }
}
