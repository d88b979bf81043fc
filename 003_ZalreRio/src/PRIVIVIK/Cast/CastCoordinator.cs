/*
 * Keeps a cast receiver's queue in step with MusicBee's play queue. OwnMirrorAsync runs debounced
 * passes while the shared _dirty flag reports MusicBee edits. Each pass, MirrorAsync, first
 * settles a trim whose answer was lost and any unanswered inserts. It then reads MusicBee's rows,
 * either from the speaker's current row or from the queue's start, and hands them to
 * reconciliation, with Compute, ReaskForIds, Converged and TakeRowIndexes supporting that step.
 * SyncLocked rebuilds the local mirror (_items) from the receiver's listed ids, from its last
 * status, or from a local edit; shared fields are read and written under _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// Runs passes until there is nothing left to do, and expects its caller to hold the
        /// _mirror gate already. Every exit through the try, including the early return when
        /// mirroring should not run, reaches the finally that releases the gate. After the release,
        /// a set _dirty together with a gate retaken without waiting loops back for another
        /// debounced run.
        /// </summary>
        private async Task OwnMirrorAsync()
        {
            // One pass per debounce window: edits arriving while it runs re-check dirty and run the pass again.
            while (true)
            {
                // The cast the pass belongs to.
                CastSession session = null;
                try
                {
                    // Waiting first lets a burst of MusicBee edits collapse into a single pass.
                    await Task.Delay(MirrorDebounce).ConfigureAwait(false);
                    // The flag is cleared as the pass begins, so an edit landing during the pass is seen after it.
                    bool sent = false;
                    do
                    {
                        _dirty = false;
                        lock (_lock)
                        {
                            // Any of these states means nothing should be mirrored now; returning
                            // here still runs the finally, so the gate is released.
                            if (!_active || _stopping || _resuming || _items == null || _connectedIdle)
                                return;
                            session = _session;
                        }
                        // MirrorAsync returns true when it sent or changed something, and one true
                        // across the repeated passes is enough to publish once.
                        if (await MirrorAsync(session).ConfigureAwait(false))
                            sent = true;
                        if (_dirty)
                            _log("cast mirror: MusicBee's queue changed during the pass; another pass");
                    } while (_dirty);
                    if (sent)
                        Publish(true);
                }
                catch (Exception e)
                {
                    // A failure after a requested media end, once this session no longer owns the
                    // media, counts as media gone rather than as a mirror fault if
                    // MediaGoneFailure recognises it.
                    bool mediaEnded = session != null && session.MediaEndWasRequested &&
                        !session.HasMediaOwnership && MediaGoneFailure(e);
                    bool current;
                    bool clean;
                    lock (_lock)
                    {
                        // A failure from a session that is no longer the current one is only
                        // logged, so it cannot overwrite a newer cast's error; && binds tighter
                        // than || below, so clean means connected-idle, or media ended while the
                        // state is IDLE.
                        current = _active && ReferenceEquals(session, _session);
                        // Media that ended after a requested stop, or a connected-idle cast, leaves nothing to mirror.
                        clean = current && (_connectedIdle || mediaEnded && _state == "IDLE");
                        // A real failure sets _mirrorError and _lastError to the same text, which
                        // lets Converged later clear _lastError only while it still shows this
                        // error.
                        if (current && !clean)
                        {
                            _mirrorError = _lastError = "queue mirror failed: " + e.Message;
                            _updated = Now();
                        }
                    }
                    _log(clean
                        ? "cast mirror: the pass ended because media ended; nothing left to mirror"
                        : "cast mirror: failed: " + e.Message + (current ? "" : " (the cast had ended)"));
                    if (current && !clean)
                        Publish(true);
                }
                finally
                {
                    // The hook, when set, is invoked while the gate is still held.
                    MirrorBeforeRelease?.Invoke();
                    _mirror.Release();
                }

                // An edit that set the flag as the gate was released gets another pass when the gate is free.
                if (!_dirty || !await _mirror.WaitAsync(0).ConfigureAwait(false))
                    return;
                // Reaching here means the gate was retaken without waiting, so this loop owns the
                // next pass; when WaitAsync(0) fails, the current holder is left to see the flag.
                _log("cast mirror: MusicBee's queue changed as the mirror let go; another pass");
            }
        }

        /// <summary>
        /// True only for an InvalidOperationException that is not a CastQueueCommandException and
        /// whose message is exactly one of the two texts below; any other wording counts as a
        /// genuine failure.
        /// </summary>
        private static bool MediaGoneFailure(Exception e)
        {
            return e is InvalidOperationException &&
                !(e is CastQueueCommandException) &&
                (e.Message == "nothing is loaded" ||
                 e.Message == "Cast media ownership ended or changed");
        }

        /// <summary>
        /// One pass: settle an unconfirmed trim and unanswered inserts, read MusicBee's queue around
        /// the speaker's row and reconcile the receiver's queue with it.
        /// </summary>
        private async Task<bool> MirrorAsync(CastSession session)
        {
            // A trim whose answer was lost is read back from the receiver first.
            List<CastItem> trim;
            // The trim is read under the lock, but the read-back runs outside it because it awaits
            // the receiver.
            lock (_lock)
                trim = _trimUnknown;
            if (trim != null)
                await ReadBackTrimAsync(session, trim).ConfigureAwait(false);
            await ResolvePendingInsertsAsync(session).ConfigureAwait(false);
            lock (_lock)
            {
                // Only pending inserts that are not Play Now items block the pass. The pass then
                // sends nothing, returns false and records why, adding _idsError when there is
                // one.
                if (_pendingInserts.Exists(p => !_playNow.ContainsKey(p)))
                {
                    _mirrorError = _lastError = "waiting for speaker confirmation of a queue update; no additional changes sent" + (_idsError == null ? "" : ": " + _idsError);
                    _updated = Now();
                    _log("cast mirror: " + _mirrorError);
                    return false;
                }
            }
            bool nativeAuthority;
            lock (_lock) nativeAuthority = _nativeSourceAuthoritative;
            // In this mode the rows, current id and revision come from ReadControllerWindow, and a
            // null window sends nothing.
            if (nativeAuthority)
            {
                var window = ReadControllerWindow(session);
                if (window == null) return false;
                if (window.NativeCleared)
                {
                    // MusicBee's queue was cleared: playback stops, the destination stays.
                    Task stop;
                    // _selectionDispatch is taken outside _lock and held until the stop has
                    // started. Other work locking _selectionDispatch therefore cannot run between
                    // the revision check and the stop request.
                    lock (_selectionDispatch)
                    {
                        lock (_lock)
                        {
                            RequireNativeSessionLocked(session);
                            // A native projection or a command revision that moved since the
                            // window was read makes the window stale. Setting _dirty makes
                            // OwnMirrorAsync run another pass.
                            if (_nativeProjection != null || _commands.Snapshot.Revision != window.Revision)
                            {
                                _dirty = true;
                                return false;
                            }
                        }
                        stop = session.StopPlaybackAsync();
                    }
                    // The stop is awaited outside both locks.
                    await stop.ConfigureAwait(false);
                    _log("cast: MusicBee queue cleared; media stopped, destination retained");
                    return true;
                }
                bool changed = await ReconcileReadAsync(session, window.Items, anchored: true, anchorId: window.CurrentId, controllerRevision: window.Revision).ConfigureAwait(false);
                // ProjectNativeQueue runs even when reconciliation changed nothing. The pass
                // counts as sent if either did work or the window carried metadata changes.
                bool projected = ProjectNativeQueue(session);
                return (changed || window.MetadataChanged) || projected;
            }
            int current;
            int? mbRow;
            string key;
            int place;
            List<string> after;
            lock (_lock)
            {
                // The session may have ended while earlier steps awaited; throwing hands the
                // failure to OwnMirrorAsync, which only logs it for a session that is no longer
                // current.
                if (!ReferenceEquals(session, _session) || _items == null)
                    throw new InvalidOperationException("the cast ended during the mirror");
                // The speaker's current item, as the receiver reported it.
                int idx = _items.FindIndex(
                    i => i.ReceiverItemId == _curId);
                CastItem cur = idx < 0 ? null : _items[idx];
                var pn = PlayNowAnchorOfLocked(cur);
                // A Play Now item is read at the row it was anchored to.
                mbRow = cur == null ? null : pn != null ? pn.MbIndex : cur.MbIndex;
                key = cur == null ? null : pn != null ? pn.Key : cur.Key;
                current = _curId;
                // place estimates the speaker's position in MusicBee's play order: the trimmed
                // count plus PlayedBeforeLocked(idx), less one with a Play Now anchor, clamped at
                // 0. Example: 10 trimmed and 4 played before give 14, or 13 with an anchor; with
                // no current item it is just the trimmed count.
                place = idx < 0 ? _trimmedCount : Math.Max(0, _trimmedCount + PlayedBeforeLocked(idx) - (pn != null ? 1 : 0));
                // after holds the keys the receiver has after its current item; they are checked
                // against the rows MusicBee has after mbRow.
                after = idx < 0 ? new List<string>() : MusicBeeKeysAfterLocked(idx);
            }
            List<CastItem> desired = null;
            var fromMirror = mbRow.HasValue;
            if (fromMirror)
            {
                try
                {
                    // The first and cheapest read takes CastQueueWindow rows starting at the
                    // speaker's own MusicBee row.
                    desired = ReadCopies(mbRow, CastQueueWindow);
                    // An empty read, or a first row with another key, means the row no longer
                    // holds the speaker's track.
                    if (desired.Count == 0 || desired[0].Key != key)
                    {
                        fromMirror = false;
                        _log("cast: MusicBee's row " + mbRow.Value + " is no longer the speaker's track; this pass reads MusicBee's queue from its start");
                    }
                    else if (!SpeakerRow.ContextMatches(desired.ConvertAll(i => i.Key), 0, after))
                    {
                        // When a read from the start could not reach place plus the window, the
                        // mismatching read from the row is kept instead. Example: place 995, a
                        // window of 10 and a cap of 1000 give 1006 > 1000.
                        if (place + 1L + CastQueueWindow > QueuePageCap)
                            _log("cast mirror: the rows after MusicBee's row " + mbRow.Value + " are not what the speaker holds next, and a read from the queue's start would stop short at "
                                + QueuePageCap + " rows; this pass uses the read from the speaker's row");
                        else
                        {
                            fromMirror = false;
                            _log("cast: the rows after MusicBee's row " + mbRow.Value + " are not what the speaker holds next; this pass reads MusicBee's queue from its start");
                        }
                    }
                }
                catch (CastQueueChangedException e)
                {
                    // MusicBee rejected the row itself, so the pass falls back to a read from the
                    // queue's start.
                    fromMirror = false;
                    _log("cast: the speaker's track (MusicBee's row " + mbRow.Value + ") is not in MusicBee's play order (" + e.Message + "); this pass reads MusicBee's queue from its start");
                }
            }
            // Past the play-order page cap, a read from MusicBee's start stops short of the speaker's
            // place; the rows around that place are read instead and the speaker's row located in them.
            if (!fromMirror && mbRow.HasValue && place + 1L + CastQueueWindow > QueuePageCap &&
                null != _s.ReadMusicBeeQueueAt)
            {
                // The read starts CastQueueWindow places before place, clamped at 0, so rows just
                // before the expected place are covered as well.
                int mirorOffset = Math.Max(0, place - CastQueueWindow);
                List<CastItem> at = ReadAtCopies(mirorOffset, NearTake);
                int near = SpeakerRow.Locate(
                    at.ConvertAll(i => i.Key),
                    at.ConvertAll(i => i.MbIndex),
                    key,
                    after,
                    mbRow);
                // The located row is accepted when the read returned fewer than NearTake rows, so
                // the queue ended inside it, or when at least a full window follows that row.
                if (near >= 0 && (at.Count < NearTake || at.Count - near >= CastQueueWindow))
                {
                    desired = at.GetRange(near, at.Count - near);
                    fromMirror = true;
                    _log("cast mirror: past the page cap, the speaker's row is found at play-order place "
                        + (mirorOffset + near) + " in the " + at.Count + " rows read around it; this pass reads from there");
                }
                else
                    _log("cast mirror: past the page cap, the " + at.Count + " rows read around the speaker's place do not hold its row and window; " +
                         "this pass reads MusicBee's queue from its start");
            }
            // take covers everything up to the speaker's place plus its window, capped at
            // QueuePageCap; the sum is done in long so it cannot overflow int. Example: place 14
            // and a window of 10 give 25.
            int take = (int)Math.Min(place + 1L + CastQueueWindow, QueuePageCap);
            if (!fromMirror)
            {
                // default(int?) is null, which asks for a read from the queue's start.
                desired = ReadCopies(default(int?), take);
                int found = -1;
                int? played = null; string playedKey = null; int behind = 0;
                lock (_lock)
                {
                    if (!ReferenceEquals(session, _session) || _items == null)
                        throw new InvalidOperationException("the cast ended during the mirror");
                    int c = _items.FindIndex(
                        i => i.ReceiverItemId == _curId);
                    List<CastItem> run = null;
                    // LocateLocked gives the speaker's index in desired and, in run, the matched
                    // stretch. Its first entry is the speaker's row, and its count is compared to
                    // the window below.
                    found = c < 0 ? -1 : LocateLocked(desired, c, out run);
                    // A read that filled the cap may have been cut off, so the speaker and its
                    // whole window must lie within it; otherwise the pass sends nothing.
                    if (desired.Count >= QueuePageCap)
                    {
                        if (c >= 0 && (found < 0 || run.Count < CastQueueWindow))
                        {
                            _log("cast mirror: the speaker's place and the "
                                + (CastQueueWindow - 1) + " rows after it are not all within the first "
                                + QueuePageCap + " rows of MusicBee's queue, where one read stops; this pass failed to place them and sends nothing");
                            return false;
                        }
                    }
                    else if (found >= 0 && desired.Count == take && run.Count < CastQueueWindow)
                    {
                        // A read that returned all take rows, with too short a run, stopped before
                        // the speaker's window ended, so the window is read again from the
                        // speaker's own row.
                        played = run[0].MbIndex;
                        playedKey = run[0].Key;
                        behind = run.Count;
                        if (played == null)
                        {
                            _log("cast mirror: the speaker's row is found with " + (behind - 1)
                                + " row(s) after it in a full read, and it carries no MusicBee row to read its window from; this pass sends nothing");
                            return false;
                        }
                    }
                }
                if (played != null)
                {
                    List<CastItem> second;
                    try { second = ReadCopies(played, CastQueueWindow); }
                    catch (CastQueueChangedException e)
                    {
                        // Setting _dirty makes the do-while in OwnMirrorAsync repeat the pass.
                        _dirty = true;
                        _log("cast mirror: the speaker's window could not be read from MusicBee's row " + played
                            + " (" + e.Message + "); this pass sends nothing, another follows");
                        return false;
                    }
                    // The second read must still start with the speaker's key; if it does not, the
                    // rows moved between the two reads.
                    if (second.Count == 0 || second[0].Key != playedKey)
                    {
                        _log("cast mirror: the speaker's row " + played + " changed between the read from MusicBee's start and the read of its window; " +
                             "this pass sends nothing");
                        return false;
                    }
                    _log("cast mirror: the speaker's row " + played + " is found with " + (behind - 1)
                        + " row(s) after it in a full read of " + take + "; this pass reads its window from that row");
                    desired = second;
                    fromMirror = true;
                }
            }
            // fromMirror tells reconciliation whether desired starts at the speaker's row or at
            // MusicBee's queue start.
            return await ReconcileReadAsync(session, desired, fromMirror, current).ConfigureAwait(false);
        }

        // The refusal type behind a trim the receiver did not take just then, or null when the
        // refusal is not of that kind.
        private static string TrimNotTakenJustThen(CastRefusedException e)
        {
            // CastSession.TopLevelType reads the type from the message text from its first brace
            // on; e.Reason is used when there is no brace or no type. Example: type
            // INVALID_PLAYER_STATE with reason NOT_SUPPORTED gives null, while any other reason
            // gives that type.
            int brace = e.Message.IndexOf('{');
            string type = (brace < 0 ? null : CastSession.TopLevelType(e.Message.Substring(brace))) ?? e.Reason;
            if (type != "INVALID_PLAYER_STATE" && type != "LOAD_CANCELLED" && type != "ERROR")
                return null;
            if (e.Reason != "NOT_SUPPORTED" && e.Reason != "INVALID_COMMAND")
                return type;
            return null;
        }

        // Reads back a trim whose answer was lost: the items the receiver no longer holds are
        // counted as trimmed and dropped from the mirror.
        private async Task ReadBackTrimAsync(CastSession session, List<CastItem> trim)
        {
            HashSet<int> held;
            int dropped;
            try
            {
                // The receiver's own list of ids is preferred.
                IReadOnlyList<int> ids = await session.QueueGetItemIdsAsync().ConfigureAwait(false);
                held = new HashSet<int>(ids);
            }
            catch (CastRefusedException)
            {
                // On refusal, the last media status stands in only if it lists every trimmed item.
                // Otherwise the refusal is rethrown, _trimUnknown stays set, and OwnMirrorAsync
                // records the failure.
                CastMediaStatus last = session.Last;
                if (last == null || last.Items == null)
                    throw;
                held = new HashSet<int>(last.Items.Select(t => t.Item1));
                // ReceiverItemId.Value here and below relies on every trimmed item carrying a
                // receiver id.
                if (!trim.TrueForAll(i => held.Contains(i.ReceiverItemId.Value)))
                {
                    _log("cast mirror: the receiver would not give its queue's ids, and its status does not list every item of the trim whose answer was lost; the trim stays unknown until a pass can read it back");
                    throw;
                }
            }
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _items == null)
                    throw new InvalidOperationException("the cast ended during the mirror");
                // Trimmed items the receiver no longer holds count as trimmed, while ones still
                // held stay in the mirror. Example: a trim of 3 with 1 still held drops 2.
                List<CastItem> gone = trim.FindAll(i => !held.Contains(i.ReceiverItemId.Value));
                CountTrimmedLocked(gone);
                var ids = new HashSet<int>(gone.ConvertAll(i => i.ReceiverItemId.Value));
                // Mirror items without a receiver id cannot match a dropped id and are always
                // kept.
                _items = _items.FindAll(i => !i.ReceiverItemId.HasValue || !ids.Contains(i.ReceiverItemId.Value));
                // With the trim settled, later passes skip the read-back.
                _trimUnknown = null;
                _updated = Now();
                dropped = gone.Count;
            }
            _log("cast mirror: the trim whose answer was lost, read back from the receiver: " + dropped + " of " + trim.Count + " played item(s) were dropped");
        }

        // The edits that bring the receiver's queue to the desired rows, or null when nothing can be
        // sent yet.
        private CastQueueDiff.Ops Compute(CastSession session, List<CastItem> desired, bool fromCurrent, long? controllerRevision = null)
        {
            int cur;
            HashSet<CastItem> interludes;
            List<CastItem> held;
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _items == null)
                    throw new InvalidOperationException("the cast ended during the mirror");
                // The mirror is copied under the lock, so the checks below work on a snapshot.
                held = new List<CastItem>(_items);
                cur = _curId;
                interludes = _playNow.Count == 0 ? null : new HashSet<CastItem>(_playNow.Keys);
                if (controllerRevision.HasValue)
                {
                    // In controller mode, a revision that moved means desired is stale; _dirty
                    // asks for another pass and nothing is computed.
                    if (_commands.Snapshot.Revision != controllerRevision.Value)
                    {
                        _dirty = true;
                        return null;
                    }
                    return ComputeControllerLocked(session, desired, held, cur);
                }
            }
            int at = held.FindIndex(i => i.ReceiverItemId == cur);
            // With an empty mirror, at is -1 and the checks below pass straight through to the
            // diff.
            if (held.Count > 0 && at < 0)
            {
                _log("cast mirror: the receiver's current item " + cur + " is not in the receiver's queue as last seen; nothing sent");
                if (held.Exists(i => !i.ReceiverItemId.HasValue))
                    ReaskForIds(session);
                return null;
            }
            int unknown = 0;
            // Only items after the current one must carry receiver ids; items before it may still
            // lack them.
            for (int k = at + 1; k < held.Count; k++)
            {
                if (!held[k].ReceiverItemId.HasValue)
                    unknown++;
            }
            if (unknown > 0)
            {
                _log("cast mirror: " + unknown + " item(s) after the receiver's current one have no receiver id yet; nothing sent until they are known");
                ReaskForIds(session);
                return null;
            }
            // A read from the current row drops everything before the current item. A read from
            // the queue's start drops only the Play Now items before it.
            if (fromCurrent && at > 0)
                held = held.GetRange(at, held.Count - at);
            else if (!fromCurrent && interludes != null && at > 0)
                held = held.Where((i, k) => k >= at || !interludes.Contains(i)).ToList();
            return CastQueueDiff.Compute(desired, held, cur);
        }

        // Asks the receiver again for item ids a pass waits for, three times per cast at most.
        private void ReaskForIds(CastSession session)
        {
            // Nothing is asked while an ask is in flight or the session is stale. _idsReasks runs
            // from 1 to 3 for real asks; the call that finds 3 raises it to 4 and logs once, and
            // later calls do neither.
            int attempt = 0;
            bool gaveUp = false;
            lock (_lock)
            {
                if (ReferenceEquals(session, _session) && !_idsAskInFlight)
                {
                    if (_idsReasks < 3)
                    {
                        attempt = ++_idsReasks;
                        _idsAsked = true;
                    }
                    else if (_idsReasks == 3)
                    {
                        _idsReasks++;
                        gaveUp = true;
                    }
                }
            }
            if (attempt > 0)
            {
                _log("cast mirror: no ask for those ids is coming; asking the receiver again (" + attempt + " of " + 3 + ")");
                // The ask is made outside the lock, through AskOnThePool.
                AskOnThePool(session, "cast mirror: asking again for the ids a pass waits for");
                return;
            }
            if (gaveUp)
                _log("cast mirror: asked again " + 3 + " times for the ids a pass waits for; not asked again for this cast, so MusicBee edits are not mirrored");
        }

        // Converged: records MusicBee's rows for the receiver's items and clears an earlier mirror
        // failure. True when clients should be told.
        private bool Converged(CastSession session, List<CastItem> desired, bool fromCurrent, CastItem interludeAnchor)
        {
            // Rows are taken only when desired starts at the current item, because TakeRowIndexes
            // lines desired[0] up with that item.
            bool moved = fromCurrent && TakeRowIndexes(session, desired);
            if (moved)
                _log("cast mirror: the speaker's current item is on a new MusicBee row; clients are told");
            lock (_lock)
            {
                PlayNowAnchor anchor = interludeAnchor != null && ReferenceEquals(session, _session) && _items != null
                    ? PlayNowAnchorOfLocked(FindLocked(_curId))
                    : null;
                // The same key on a different row means the row the Play Now item came after has
                // moved in MusicBee, so the anchor follows it.
                if (anchor != null && interludeAnchor.Key == anchor.Key && interludeAnchor.MbIndex != anchor.MbIndex)
                {
                    _log("cast mirror: the row the item played now came after is MusicBee's row " + interludeAnchor.MbIndex + " now");
                    anchor.MbIndex = interludeAnchor.MbIndex;
                }
                if (!ReferenceEquals(session, _session) || _mirrorError == null)
                    return moved;
                // _lastError is reset only while it still shows this mirror error, falling back to
                // _playError, then _idsError; a different, newer error is left in place.
                bool cleared = _lastError == _mirrorError;
                if (cleared)
                {
                    _lastError = _playError ?? _idsError;
                    _updated = Now();
                }
                _mirrorError = null;
                if (cleared)
                    _log("cast mirror: the pass converged; the earlier mirror failure is cleared");
                // Clients are told when the error cleared or the current item's row moved.
                return cleared | moved;
            }
        }

        // Copies MusicBee's rows onto the receiver's items from the current one on, as far as the
        // keys agree. True when the current item's row changed.
        private bool TakeRowIndexes(CastSession session, List<CastItem> desired)
        {
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _items == null)
                    return false;
                int c = _items.FindIndex(i => i.ReceiverItemId == _curId);
                if (c < 0)
                    return false;
                bool shifted = false;
                // Pairs mirror and desired position by position from the current item, stopping at
                // the first key mismatch or the end of either list. Example: with the current item
                // at 5, desired keys A,B,C and mirror keys A,B,X from 5, rows are copied onto
                // items 5 and 6 only.
                for (int f = 0; f < desired.Count && c + f < _items.Count; f++)
                {
                    if (_items[c + f].Key != desired[f].Key)
                        break;
                    // Only a change in the current item's own row counts as a shift.
                    if (f == 0 && _items[c].MbIndex != desired[0].MbIndex)
                        shifted = true;
                    _items[c + f].MbIndex = desired[f].MbIndex;
                }
                if (shifted)
                    _updated = Now();
                return shifted;
            }
        }

        /// <summary>
        /// A null from the reader becomes an empty list, which MirrorAsync treats as a read that
        /// found no rows.
        /// </summary>
        private List<CastItem> ReadCopies(int? fromMbIndex, int take)
        {
            IReadOnlyList<CastItem> read = _s.ReadMusicBeeQueue(fromMbIndex, take);
            return read != null ? read.Select<CastItem, CastItem>(Copy).ToList() : new List<CastItem>();
        }

        /// <summary>
        /// Like ReadCopies, but reads by play-order offset through ReadMusicBeeQueueAt, which
        /// MirrorAsync checks for null before calling.
        /// </summary>
        private List<CastItem> ReadAtCopies(int offset, int take)
        {
            IReadOnlyList<CastItem> read = _s.ReadMusicBeeQueueAt(offset, take);
            return read != null ? read.Select<CastItem, CastItem>(Copy).ToList() : new List<CastItem>();
        }

        private void Sync(CastSession session, List<CastItem> inserted, Action<List<CastItem>> applyLocally, List<Tuple<int, string>> asked = null)
        {
            // SyncLocked expects _lock to be held; this wrapper takes it.
            lock (_lock)
                SyncLocked(session, inserted, applyLocally, asked);
        }

        // Rebuilds the mirror of the receiver's queue: from the ids it listed when there are any,
        // else from its last media status, else by applying the edit locally.
        private void SyncLocked(CastSession session, List<CastItem> inserted, Action<List<CastItem>> applyLocally, List<Tuple<int, string>> asked)
        {
            // A stale or retired session leaves the mirror untouched, with _updated unchanged.
            if (!ReferenceEquals(session, _session) || _items == null || session.IsRetired)
                return;
            // before is a copy, so the old mirror can still be consulted while _items is replaced.
            var before = new List<CastItem>(_items);
            CastMediaStatus last = session.Last;
            // With the receiver's listed (id, url) pairs, the mirror is rebuilt in exactly the
            // receiver's order.
            if (asked != null)
            {
                RevokeContradictoryNativeIdsLocked(asked, true);
                ValidateNativeAssignmentsLocked(before, asked, true);
                if (inserted != null)
                    ValidateNativeAssignmentsLocked(inserted, asked, true);
                List<Tuple<CastItem, int>> plan = PlanIdsLocked(inserted, asked, true);
                ApplyIdPlanLocked(plan);
                // The id map is filled from the old mirror, then inserted items, then pending
                // inserts, then the id plan, so a later source wins for the same id.
                var byId = new Dictionary<int, CastItem>();
                foreach (CastItem item in before)
                {
                    if (item.ReceiverItemId.HasValue)
                        byId[item.ReceiverItemId.Value] = item;
                }
                if (inserted != null)
                {
                    foreach (CastItem item in inserted)
                    {
                        if (item.ReceiverItemId.HasValue)
                            byId[item.ReceiverItemId.Value] = item;
                    }
                }
                foreach (CastItem item in _pendingInserts)
                {
                    if (item.ReceiverItemId.HasValue)
                        byId[item.ReceiverItemId.Value] = item;
                }
                foreach (Tuple<CastItem, int> assignment in plan)
                    byId[assignment.Item2] = assignment.Item1;
                var list = new List<CastItem>(asked.Count);
                foreach (Tuple<int, string> t in asked)
                {
                    CastItem item;
                    // An id with no known item takes a copy of an old mirror item with the same
                    // stream URL, or else a fresh item with only the URL. Its occurrence token is
                    // cleared and the listed id is set.
                    if (!byId.TryGetValue(t.Item1, out item))
                    {
                        CastItem known = before.Find(m => m.StreamUrl == t.Item2);
                        item = known == null ? new CastItem { StreamUrl = t.Item2 } : Copy(known);
                        item.ReceiverOccurrenceToken = null;
                        item.ReceiverItemId = t.Item1;
                        _log("cast mirror: receiver item " + t.Item1 + " was not queued by this cast (" + t.Item2 + ")");
                    }
                    list.Add(item);
                }
                _items = list;
                // Pending inserts that now appear in the receiver's list are removed from the
                // pending set and settled as acknowledged.
                foreach (CastItem landed in _pendingInserts.FindAll(p => p.ReceiverItemId.HasValue && list.Contains(p)))
                {
                    _pendingInserts.Remove(landed);
                    _log("cast: the " + (_playNow.ContainsKey(landed) ? "Play Now item " : "queue item ") + NameOf(landed)
                        + " whose insert got no answer landed; it is receiver item " + landed.ReceiverItemId.Value);
                    SettlePlayNowReceiptLocked(landed, CastSelectionOutcome.Acknowledged);
                }
                if (_playNow.Count != 0)
                {
                    // Play Now items that left the receiver's list are retired, except those still
                    // inside an unconfirmed trim.
                    var kept = new HashSet<CastItem>(list);
                    foreach (CastItem item in before)
                    {
                        if (!kept.Contains(item) && (_trimUnknown == null || !_trimUnknown.Contains(item)))
                            RetirePlayNowLocked(item);
                    }
                }
            }
            else if (last != null && last.Items != null)
            {
                // Without listed ids, the items in the last media status are merged into the
                // mirror.
                MergeListedLocked(before, inserted, applyLocally, last.Items);
            }
            else
            {
                // Failing both, the edit is applied to the copy, which then becomes the mirror.
                applyLocally(before);
                _items = before;
            }
            // Every rebuild path then notes the current item, stamps the update and arms the cue
            // end.
            NoteCurrentLocked();
            _updated = Now();
            ArmCueEndLocked();
        }
    }
}
