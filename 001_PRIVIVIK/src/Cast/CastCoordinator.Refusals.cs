using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast;

public sealed partial class CastCoordinator
{
    void OnRefused(CastSession session, int itemId, CastItem item)
    {
        CastItem? converted = null;
        bool conversionReady = true;
        bool conversionOff;

        // The hub callbacks run outside the lock and each is guarded. A throwing one is logged and
        // leaves its default: no converted form, conversion ready, not converting.
        try { if (_s.ConvertedForm is { } cf) converted = cf(Copy(item)); }
        catch (Exception ex) { _log($"cast: the converted form of {NameOf(item)} threw: {ex.Message}"); }
        try { conversionReady = _s.ConversionReady is not { } cr || cr(); }
        catch (Exception ex) { _log($"cast: asking whether conversion is on threw: {ex.Message}"); }
        conversionOff = false;
        try { conversionOff = _s.WouldConvert is { } wc && wc(Copy(item)); }
        catch (Exception ex) { _log($"cast: asking whether the hub converts {NameOf(item)} threw: {ex.Message}"); }

        bool retry;
        lock (_lock)
        {
            // A refusal from an earlier session, or after the cast ended, is dropped.
            if (!ReferenceEquals(session, _session) || _items is null) return;
            // Retry only to a different, non-empty url, and never for a url already tried. A null
            // url is looked up as "".
            retry = converted is not null && !string.IsNullOrEmpty(converted.StreamUrl) && converted.StreamUrl != item.StreamUrl && !_retriedUrls.Contains(item.StreamUrl ?? "");
            if (retry)
            {
                // The converted form keeps the refused item's occurrence token, so it stands for
                // the same occurrence.
                converted!.ReceiverOccurrenceToken = item.ReceiverOccurrenceToken;
                converted.EnsureReceiverOccurrence();
                var nativeUse = NativeReceiverBindingLocked(item);
                // The native binding is keyed by the converted url too, so the receiver's answers
                // naming it map back to the same MusicBee row.
                if (nativeUse is not null)
                    _nativeByContent[converted.StreamUrl!] = nativeUse;
                // Tried whatever its outcome, so a refusal of the converted form too is final
                _retriedUrls.Add(converted.StreamUrl!);
                if (_curId == itemId) _reported = true;
            }
            else SetPlayErrorLocked(CouldNotPlay(item, !conversionReady && conversionOff));
        }

        // The retry and the skip are both started after the lock is released.
        if (retry)
        {
            _log($"cast: the receiver could not play {NameOf(item)}; sending it again converted ({converted!.ContentType})");
            // The refused item is taken off on the pool once its replacement is known
            RetryOnThePool(session, itemId, item, converted!);
            return;
        }
        _log($"cast: the receiver could not play {NameOf(item)}; not retried (" +
            (converted is not null ? "it was already sent converted" :
             !conversionReady && conversionOff ? "conversion is off on the hub" : "the hub does not convert it") + ")");

        SkipRefused(session, itemId, item);
    }

    // Leaves the refused item for the next one to play, or for the cast to end, in the language of the play-error notice
    void SkipRefused(CastSession session, int itemId, CastItem item)
    {
        bool hasNext;
        int? nextId;
        Task? starting;
        int stopGen;
        lock (_lock)
        {
            if (!ReferenceEquals(session, _session) || _items is null) return;
            // The generation is captured so the stop below acts only on this cast and not on a
            // later one.
            stopGen = _gen;
            // A play command still waiting for the receiver's confirmation is waited for
            // before the cast is ended, so the pool thread below only treats a start that
            // already ended.
            starting = _startDone is { Task.IsCompleted: false } sd ? sd.Task : null;
            int i = _items.FindIndex(i => i.ReceiverItemId == itemId);
            // An item no longer in the list counts as having no next one, so the cast is stopped.
            hasNext = i >= 0 && i + 1 < _items.Count;
            nextId = hasNext ? _items[i + 1].ReceiverItemId : null;
            // One entry per item of the cast, even if the retry was cut short
            _skipped.Add(new CastSkip { Url = item.Url, Title = NameOf(item), Reason = "play" });
            // The binding is marked consumed, which lets native planning remove its row.
            ConsumeNativeBindingLocked(NativeReceiverBindingLocked(item));
            _updated = Now();
        }
        _log($"cast: skipped {NameOf(item)}: the speaker could not play it" + (hasNext ? "" : "; nothing is left to play, the cast ends"));
        Publish(true);
        // Jump/Stop from the receiver's own loop thread easily stall it, so we ask from the pool
        Task.Run(async () =>
        {
            try
            {
                if (hasNext)
                {
                    // Our JUMP resumes play, so the warning gives way to the next track's own indications
                    if (nextId is int nid) await session.JumpToItemAsync(nid).ConfigureAwait(false);
                    else await session.JumpAsync(1).ConfigureAwait(false);
                    return;
                }
                string line = string.Format(CouldNotPlayLine, NameOf(item)) + " Nothing is left to play.";
                if (starting is not null) await starting.ConfigureAwait(false);
                bool live;
                // The cast may have ended or restarted while the start was awaited.
                lock (_lock) live = _gen == stopGen && _active;
                if (!live)
                {
                    _log($"cast: skipping {NameOf(item)}: the cast had already ended");
                    return;
                }
                SkipBeforeStop?.Invoke();
                await StopAsync(stopGen).ConfigureAwait(false);
                bool endedHere;
                lock (_lock)
                {
                    // The notice is set only if the stop ended this very generation.
                    endedHere = _gen == stopGen && !_active;
                    if (endedHere) { _lastError = line; _updated = Now(); }
                }
                if (endedHere) Publish(true);
            }
            catch (Exception ex) { _log($"cast: skipping {NameOf(item)} did not complete: {ex.Message}"); }
        });
    }

    // A refusal the last status carries for the cast's current item, not yet handled. Caller holds the lock.
    CastItem? FoldedRefusalLocked(CastMediaStatus? last, out int itemId)
    {
        itemId = 0;
        // Only an IDLE status with reason ERROR is a refusal.
        if (last is null || last.PlayerState != "IDLE" || last.IdleReason != "ERROR") return null;
        // A status with no current item id is taken as naming the cast's current item.
        if (last.CurrentItemId != 0 && last.CurrentItemId != _curId) return null;
        var item = FindLocked(_curId);
        // _refusedId makes each current item's refusal handled once, however many statuses repeat
        // it.
        if (item is null || _curId == _refusedId) return null;
        itemId = _refusedId = _curId;
        return Copy(item);
    }

    // Sends the converted form of the refused item on the pool, like the skip handoff: the insert
    // and the jump both wait for the answer to arrive, which runs on this loop thread.
    void RetryOnThePool(CastSession session, int itemId, CastItem item, CastItem converted)
    {
        // Scheduled only once the loop thread has released its lock (the refusal runs inside one)
        _ = Task.Run(async () => { await RetryConvertedAsync(session, itemId, item, converted).ConfigureAwait(false); Publish(true); ScheduleMirror("a refused item was sent again converted"); })
            .ContinueWith(t => _log($"cast: sending a refused item again converted threw: {t.Exception!.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
    }

    // Sends the converted form of the refused item right after it, and only then takes the
    // refused form off. Runs under the mirror.
    async Task RetryConvertedAsync(CastSession session, int itemId, CastItem item, CastItem converted)
    {
        // Serialised with mirror passes. The semaphore is released in finally before any skip
        // runs.
        await _mirror.WaitAsync().ConfigureAwait(false);
        int gen;
        bool skipRefused = false;
        try
        {
            // The converted form takes the place of the refused one, right after it
            int? before;
            CastItem originalMember;
            var sent = Copy(converted);
            // The id is cleared so the insert's answer, or a later ask, gives the converted copy
            // its own.
            sent.ReceiverItemId = null;
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _items is null) return;
                int pos = _items.FindIndex(i => i.ReceiverItemId == itemId);
                if (pos < 0)
                {
                    _log($"cast: {NameOf(item)} left the receiver's queue before it was sent again; not retried");
                    return;
                }
                originalMember = _items[pos];
                // No following item means before is null and the insert goes to the end of the
                // queue.
                before = pos + 1 < _items.Count ? _items[pos + 1].ReceiverItemId : null;
                // A following item without an id cannot anchor the insert, so the refused item is
                // reported and skipped instead.
                if (pos + 1 < _items.Count && before is null)
                {
                    _log($"cast: the item after {NameOf(item)} has no receiver id yet; not sent again");
                    SetPlayErrorLocked(CouldNotPlay(item, false));
                    skipRefused = true;
                    return;
                }
                // Any response that still names the refused form is stale; the insert's own answer
                // naming the converted form is this retry resolving
                _retryTarget = converted.StreamUrl;
                // The counter lets BoundRetryPending tell this retry from a newer one.
                gen = ++_retryGen;
                // A Play Now anchor of the refused item carries over to its converted copy.
                if (_playNow.TryGetValue(_items[pos], out var retiredAnchor))
                    _playNow[sent] = retiredAnchor;
            }

            // Not our loop thread any more (the insert waits for its answer, which runs on it)
            var batch = new List<CastItem> { sent };
            try
            {
                await session.QueueInsertAsync(batch, before, 0).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    if (ReferenceEquals(session, _session) && _playNow.ContainsKey(sent))
                    {
                        // A refused insert ends the copy's Play Now membership. Any other failure
                        // leaves it unknown whether the receiver holds the copy, so it waits for
                        // reconciliation.
                        if (ex is CastRefusedException) RetirePlayNowLocked(sent);
                        else
                        {
                            // The failure count restarts only when this is the first pending
                            // insert.
                            if (_pendingInserts.Count == 0) _pendingAskFailures = 0;
                            _pendingInserts.Add(sent);
                            _log("cast: converted Play Now outcome uncertain; retaining membership until receiver reconciliation");
                        }
                    }
                }
                EndRetryPending(session);
                skipRefused = true;
                // The outer catch reports the play error, and the finally then skips the refused
                // item.
                throw;
            }
            Sync(session, batch, l =>
            {
                int at = before is { } b ? l.FindIndex(i => i.ReceiverItemId == b) : -1;
                // The local copy is placed as the receiver was asked to place it: before the
                // anchor, or at the end when the anchor is gone.
                l.Insert(at < 0 ? l.Count : at, sent);
            });
            await LearnInsertedIdAsync(session, sent).ConfigureAwait(false);
            RetryBeforeRefusalCheck?.Invoke();
            CastItem? folded = null;
            int foldedId = 0;
            lock (_lock)
                if (ReferenceEquals(session, _session) && _items is not null)
                    folded = FoldedRefusalLocked(session.Last, out foldedId);
            if (folded is not null)
            {
                _log($"cast: the receiver could not play item {foldedId} (in the answer to its insert)");
                EndRetryPending(session);
                // A refusal folded from the insert's own answer ends the retry. Its url is already
                // in _retriedUrls, so this call skips rather than retries.
                OnRefused(session, foldedId, folded);
            }
            else
            {
                _log($"cast: {NameOf(item)} sent again converted, playing");
                BoundRetryPending(session, gen, item);
            }

            try
            {
                // The refused form is removed only after its replacement is placed. A failed
                // removal keeps it locally until the receiver's queue confirms it.
                await session.QueueRemoveAsync(new[] { itemId }).ConfigureAwait(false);
                lock (_lock)
                    if (ReferenceEquals(session, _session) && _items is not null)
                    {
                        SyncLocked(session, null, l => l.RemoveAll(i => i.ReceiverItemId == itemId), null);
                        // Play Now membership of the refused form ends only once it has left the
                        // list.
                        if (!_items.Contains(originalMember)) RetirePlayNowLocked(originalMember);
                    }
            }
            catch (Exception ex)
            {
                _log($"cast: removing the refused {NameOf(item)} did not take ({ex.Message}); retaining it until the receiver's queue confirms removal");
            }
        }
        catch (Exception ex)
        {
            _log($"cast: sending {NameOf(item)} again converted did not take: {ex.Message}");
            lock (_lock) if (ReferenceEquals(session, _session)) SetPlayErrorLocked(CouldNotPlay(item, false));
        }
        finally
        {
            _mirror.Release();
            if (skipRefused) SkipRefused(session, itemId, item);
        }
    }

    // An inserted item whose answer gave it no id: asks the receiver for the queue's ids and
    // folds them when the answer names it.
    async Task LearnInsertedIdAsync(CastSession session, CastItem sent)
    {
        lock (_lock)
        {
            // Nothing to learn when the insert's answer already gave an id.
            if (!ReferenceEquals(session, _session) || _items is null || sent.ReceiverItemId is not null) return;
            // Setting _idsAsked keeps statuses from starting a second ask meanwhile.
            _idsAsked = true;
        }
        AskedQueue? asked = null;
        string? failed = null;
        try { asked = await AskForItemsAsync(session).ConfigureAwait(false); }
        catch (Exception ex) { failed = ex.Message; }
        lock (_lock)
        {
            if (!ReferenceEquals(session, _session) || _items is null) return;
            if (asked is not null) asked = ResolveBlanksLocked(session, asked, null, null);
            string? partial = asked is null ? null : PartialAnswer(asked);
            // The ids are folded only from a complete answer that gives the inserted copy an id.
            if (asked is not null && partial is null && PlanIdsLocked(null, asked.Items, completeMembership: true).Exists(p => ReferenceEquals(p.Item1, sent)))
            {
                SyncLocked(session, null, _ => { }, asked.Items);
                ClearIdsErrorLocked();
                _log($"cast: {NameOf(sent)} took receiver id {sent.ReceiverItemId} (asked for after its insert)");
                return;
            }
            // Reset so the next status asks again.
            _idsAsked = false;
            string cause = failed is not null ? $"asking for the ids failed ({failed})" :
                partial is not null ? $"the receiver's answer {partial}" : "the receiver's answer did not name it";
            _log($"cast: the id of the inserted {NameOf(sent)} is not known: {cause}; the next status asks again");
        }
    }

    void EndRetryPending(CastSession session)
    {
        // _reportGate is always taken before _lock, and the deferred report is emitted outside
        // _lock but still inside the gate, so reports keep their order.
        lock (_reportGate)
        {
            var pending = new List<CastPlayReport>();
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session)) return;
                _retryTarget = null;
                // A change the receiver reported while the pending retry was answering, now judged
                // as what the listener did
                Add(pending, TakeDeferredLocked());
            }
            Emit(pending);
        }
    }

    void BoundRetryPending(CastSession session, int gen, CastItem item)
    {
        _ = Task.Delay(RetryLandWait).ContinueWith(
            _ =>
            {
                lock (_reportGate)
                {
                    var pending = new List<CastPlayReport>();
                    lock (_lock)
                    {
                        // A newer retry, a cleared target or another session owns the pending
                        // state, so this wait does nothing.
                        if (!ReferenceEquals(session, _session) || _retryTarget is null || _retryGen != gen) return;
                        _retryTarget = null;
                        Add(pending, TakeDeferredLocked());
                    }
                    _log($"cast: the receiver did not move to the converted form of {NameOf(item)} within {RetryLandWait.TotalSeconds} s of its insert; a move onto it from now on is the listener's");
                    Emit(pending);
                }
            }, TaskScheduler.Default);
    }

    CastPlayReport? TakeDeferredLocked()
    {
        var r = _deferredReport;
        _deferredReport = null;
        return r;
    }

    // Does this report still name the converted form being waited for? A report that names
    // no url can still name it by its id, through the status's items or the cast's own copy.
    bool NamesRetryTargetLocked(CastMediaStatus st, int id)
    {
        // Id 0 names no item. The status's contentId, if given, decides alone.
        if (_retryTarget is null || id == 0) return false;
        if (st.ContentId is not null) return st.ContentId == _retryTarget;
        if (st.Items is not null)
        {
            var t = st.Items.Find(t => t.Item1 == id);
            if (t is not null) return t.Item2 == _retryTarget;
        }
        var item = FindLocked(id);
        if (item is not null) return item.StreamUrl == _retryTarget;
        // A queue being asked for again names nothing about it
        return _items is not null && _items.TrueForAll(i => i.ReceiverItemId is not null || i.StreamUrl == _retryTarget);
    }

    // The notice that carries a refused play
    void SetPlayErrorLocked(string error)
    {
        _playError = error;
        _lastError = error;
        _updated = Now();
    }

    void ClearPlayErrorLocked()
    {
        // A showing play error gives way to any ids error still standing.
        if (_playError is not null && _lastError == _playError) { _lastError = _idsError; _updated = Now(); }
        _playError = null;
    }

    // The ids are asked for once, on a status while some item of the cast has no id.
    // Caller holds the lock; true means: ask once
    bool ShouldAskForItemIdsLocked(CastMediaStatus st)
    {
        // The ask happens once until _idsAsked is reset by a partial answer or a failed learn.
        if (st is null || _idsAsked || _items is null || !_items.Exists(i => i.ReceiverItemId is null)) return false;
        _idsAsked = true;
        return true;
    }

    // What the log says the status is missing, for the one ask it asks a cast for
    static string? AskReason(CastMediaStatus st) => st?.Items is null ? null :
        $"cast: the receiver's status lists {st.Items.Count} item(s), not every item's id; asking for the ids";

    // Asks for the ids on the pool, since a status arrives on the loop thread and the
    // ask waits for an answer that runs on it. One that folds starts cast mirroring.
    // 'why', when given, is the log line that carries the answer's own account of itself
    void AskOnThePool(CastSession session, string why = null!)
    {
        // The in-flight flag is cleared in finally, so a failed ask does not leave it set.
        lock (_lock) if (ReferenceEquals(session, _session)) _idsAskInFlight = true;
        _ = Task.Run(async () =>
        {
            bool folded;
            try { folded = await LearnItemIdsAsync(session, why).ConfigureAwait(false); }
            finally
            {
                lock (_lock) if (ReferenceEquals(session, _session)) _idsAskInFlight = false;
            }
            Publish(true);
            if (folded) ScheduleMirror("the receiver's item ids are known");
        }).ContinueWith(t => _log($"cast: asking for the receiver's item ids threw: {t.Exception!.GetBaseException().Message}"),
                         TaskContinuationOptions.OnlyOnFaulted);
    }

    // Asks the queue answer for the ids. True on a complete folding; on a partial one
    // the ids are not folded
    async Task<bool> LearnItemIdsAsync(CastSession session, string? why = null)
    {
        AskedQueue asked;
        try { asked = await AskForItemsAsync(session, why).ConfigureAwait(false); }
        // No answer at all
        catch (Exception ex)
        {
            // _idsAsked is left set, so statuses do not ask again after a failed ask.
            _log($"cast: asking the receiver for its item ids failed: {ex.Message}; not asked again on its statuses, so MusicBee edits are not mirrored and plays are not recorded (a mirror pass waiting for ids asks again, at most {3} times)");
            lock (_lock) if (ReferenceEquals(session, _session))
                    SetIdsErrorLocked($"the receiver did not give its queue ids ({ex.Message}); MusicBee edits are not mirrored for this cast");
            return false;
        }
        lock (_lock)
        {
            if (!ReferenceEquals(session, _session) || _items is null) return false;
            // Items the answer left out: the ids wait for a complete answer
            if (asked.LeftOut.Count > 0)
                return PartialLocked(PartialAnswer(asked)!);
            // Rows without a contentId are named where the cast's own copies settle them
            asked = ResolveBlanksLocked(session, asked, inserted: null, applyLocally: null);
            // A queue that does not name the receiver's current item is left to a later answer
            if (!CurrentMatchesLocked(asked.Items))
            {
                _log(NoContentIdLine);
                SetIdsErrorLocked("the receiver's queue answer carried no usable contentId; MusicBee edits are not mirrored for this cast");
                return false;
            }
            var partial = PartialAnswer(asked);
            if (partial is not null)
                return PartialLocked(partial);
            SyncLocked(session, null, _ => { }, asked.Items);
            ClearIdsErrorLocked();
        }
        // Logged once the ids are folded
        LogFolded(asked.Items);
        return true;
    }

    // A partial answer left some id unknown. Asked again once, on a later status; again
    // after that, the ids stay unknown and the mirror stays off for the cast. Caller holds
    // the lock; nothing is folded either way.
    bool PartialLocked(string partial)
    {
        // The first partial answer resets _idsAsked once. A second leaves it set, so no status
        // asks again.
        if (!_partialRetried)
        {
            _partialRetried = true;
            _idsAsked = false;
            _log($"cast: the receiver's queue answer {partial}; ids not folded, asked again on the next status");
            SetIdsErrorLocked($"the receiver's queue answer {partial}; MusicBee edits are not mirrored until a complete answer");
            return false;
        }
        _log($"cast: the receiver's queue answer {partial} again; ids not folded, the mirror stays inactive for this cast");
        SetIdsErrorLocked($"the receiver's queue answer {partial}; MusicBee edits are not mirrored for this cast");
        return false;
    }

    // What is missing from a queue answer, in the words both its logs use; null for a complete one
    static string? PartialAnswer(AskedQueue asked)
    {
        if (asked.LeftOut.Count > 0)
            return $"left out {asked.LeftOut.Count} of the {asked.Items.Count} item(s) in the receiver's queue";
        int ungrounded = asked.Items.Count(t => t.Item2 is null);
        return ungrounded != 0 ? $"carried no contentId for {ungrounded} of the {asked.Items.Count} item(s) in the receiver's queue" : null;
    }

    // Rows of the answer without a contentId are named from the receiver's current media,
    // or from the cast's own copies that sit in their place between rows already named.
    // A row that cannot be named unambiguously leaves the answer as it was.
    // Caller holds the lock.
    AskedQueue ResolveBlanksLocked(CastSession session, AskedQueue asked, List<CastItem>? inserted, Action<List<CastItem>>? applyLocally)
    {
        var rows = asked.Items;
        if (asked.LeftOut.Count > 0 || !rows.Exists(t => t.Item2 is null)) return asked;

        // Blanks are named against the cast's list with any local change applied, not against
        // _items itself.
        var plan = new List<CastItem>(_items!);
        applyLocally?.Invoke(plan);
        var byId = new Dictionary<int, CastItem>();
        foreach (var m in plan)
            if (m.ReceiverItemId is { } mid) byId[mid] = m;
        var inParts = PlanIdsLocked(inserted, rows, completeMembership: true);
        var planned = new HashSet<CastItem>();
        // Ids the plan assigns take precedence over ids the copies already hold.
        foreach (var p in inParts) { byId[p.Item2] = p.Item1; planned.Add(p.Item1); }

        var filled = new List<Tuple<int, string?>>(rows);
        var media = session.Last;
        // The receiver's current item and its media url, else the cast's own
        int curId = media is not null && media.CurrentItemId != 0 ? media.CurrentItemId : _curId;
        // The status's contentId is used only when its current item is that id. Otherwise the
        // cast's own content id is used, and only for its own current item.
        string? curCid = media is { CurrentItemId: var mci } && mci == curId && media.ContentId is { } mcc ? mcc
            : curId == _curId ? _curContentId : null;
        bool anchored = byId.Count > 0 && rows.Exists(t => byId.ContainsKey(t.Item1));
        int byMedia = 0, byRun = 0;
        for (int j = 0; j < filled.Count; j++)
        {
            if (filled[j].Item2 is not null || filled[j].Item1 != curId || curCid is null || byId.ContainsKey(curId)) continue;
            // A natively bound url may name more than one item, so the whole answer is left
            // unresolved.
            if (_nativeByContent is not null && _nativeByContent.ContainsKey(curCid)) return asked;
            filled[j] = Tuple.Create(curId, curCid);
            byMedia++;
            var matches = plan.FindAll(i => i.ReceiverItemId is null && !planned.Contains(i) && i.StreamUrl == curCid);
            // The id goes to a copy only when exactly one unnamed copy has that url.
            if (matches.Count == 1) { byId[curId] = matches[0]; planned.Add(matches[0]); }
        }
        // Without any row tied to one of our copies, a run cannot be placed.
        if (!anchored && filled.Exists(t => t.Item2 is null)) return asked;
        for (int j = 0; j < filled.Count; j++)
        {
            if (filled[j].Item2 is not null) continue;
            int first = j;
            while (j < filled.Count && filled[j].Item2 is null) j++;
            int run = j - first;
            CastItem? prev = null, next = null;
            if (first > 0 && !byId.TryGetValue(filled[first - 1].Item1, out prev)) return asked;
            if (j < filled.Count && !byId.TryGetValue(filled[j].Item1, out next)) return asked;
            if (prev is null && next is null) return asked;
            // The run sits between the two items the rows around it take for ours, in order:
            // the items it joins are our copies under the receiver's own neighbour numbers
            int prevAt = prev is null ? -1 : plan.IndexOf(prev);
            int nextAt = next is null ? plan.Count : plan.IndexOf(next);
            // The gap between the neighbours must match the run exactly: prev at 2 and next at 5
            // fits only a run of 2, taking copies 3 and 4.
            if (prev is not null && prevAt < 0 || nextAt < 0 || nextAt - prevAt - 1 != run) return asked;
            for (int k = 0; k < run; k++)
            {
                var mine = plan[prevAt + 1 + k];
                if (mine.ReceiverItemId is not null || planned.Contains(mine) || mine.StreamUrl is null) return asked;
                // A url bound natively, or shared by another unnamed copy, names no single item
                if (_nativeByContent is not null && _nativeByContent.ContainsKey(mine.StreamUrl)) return asked;
                if (plan.Exists(o => !ReferenceEquals(o, mine) && o.ReceiverItemId is null && !planned.Contains(o) && o.StreamUrl == mine.StreamUrl)) return asked;
                filled[first + k] = Tuple.Create(filled[first + k].Item1, mine.StreamUrl);
            }
            byRun += run;
        }
        _log($"cast: the receiver's queue answer described {byMedia + byRun} item(s) without a contentId; named {byMedia} by the status's media and {byRun} by their place in the queue, and folded with the rest");
        // A new answer is returned and the caller's is not changed. Any abort above returns the
        // original answer unchanged.
        return new AskedQueue { Items = filled, LeftOut = asked.LeftOut };
    }

    // Whether a queue answer is of the cast we have: with no current item, it names some of
    // our copies; otherwise our copy of the current item already holds its id, or the answer
    // gives one of our copies that id. Caller holds the lock.
    bool CurrentMatchesLocked(List<Tuple<int, string?>> asked)
    {
        var answering = PlanIdsLocked(inserted: null, asked, completeMembership: true);
        // With no current item, any row naming one of our copies makes the answer ours.
        if (_curId == 0) return answering.Count > 0;
        return _items!.Exists(i => i.ReceiverItemId == _curId) || answering.Exists(p => p.Item2 == _curId);
    }

    void SetIdsErrorLocked(string error)
    {
        _idsError = error;
        _lastError = error;
        _updated = Now();
    }

    void ClearIdsErrorLocked()
    {
        // Only an ids error still showing is cleared from the notice.
        if (_idsError is not null && _lastError == _idsError) { _lastError = null; _updated = Now(); }
        _idsError = null;
    }
}
