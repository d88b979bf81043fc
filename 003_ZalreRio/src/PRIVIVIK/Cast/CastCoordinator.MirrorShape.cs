using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    // The mirror. MusicBee stays the authority; the speaker is kept playing
    // what MusicBee says.
    public sealed partial class CastCoordinator
    {
        // Folds the receiver's listed items into the model: ids are planned and
        // applied, receiver-held entries take the receiver's order in the slots
        // they already occupy, and receiver items the model lacks are inserted
        // beside their listed neighbours.
        void MergeListedLocked(List<CastItem> model, List<CastItem> inserted, Action<List<CastItem>> applyLocally, List<Tuple<int, string>> listed)
        {
            // Contradictory native ids are revoked, and inserted duplicates of held ids cleared,
            // before planning, so the plan never hands out an id twice.
            RevokeContradictoryNativeIdsLocked(listed, false);
            if (inserted != null) ClearHeldIdsLocked(inserted);
            ValidateNativeAssignmentsLocked(model, listed, false);
            if (inserted != null) ValidateNativeAssignmentsLocked(inserted, listed, false);
            var plan = PlanIdsLocked(inserted, listed, false);
            ApplyIdPlanLocked(plan);
            applyLocally.Invoke(model);
            // A native entry that claimed an id but is not in the model takes
            // the place of the entry holding that id, or joins at the end.
            foreach (var claim in plan)
            {
                // Entries already in the model are skipped here, and so are entries with no native
                // binding: for those, the plan only sets the id.
                if (model.Contains(claim.Item1) || NativeReceiverBindingLocked(claim.Item1) == null) continue;
                int slot = model.FindIndex(i => i.ReceiverItemId == claim.Item2);
                if (slot < 0) model.Add(claim.Item1);
                else model[slot] = claim.Item1;
            }
            // If two model items hold one id, the later item wins.
            var byId = new Dictionary<int, CastItem>();
            foreach (var item in model)
                if (item.ReceiverItemId != null) byId[item.ReceiverItemId.Value] = item;
            var ordered = new List<CastItem>();
            var listedItems = new HashSet<CastItem>();
            foreach (var row in listed)
            {
                CastItem item;
                if (byId.TryGetValue(row.Item1, out item) && listedItems.Add(item)) ordered.Add(item);
            }
            var slots = new List<int>();
            for (int i = 0; i < model.Count; i++)
                if (listedItems.Contains(model[i])) slots.Add(i);
            // Listed items keep the model's slots but take the receiver's order. For example,
            // model [A,x,B,C] listed as C,A,B fills slots 0,2,3 to give [C,x,A,B].
            for (int i = 0; i < slots.Count; i++) model[slots[i]] = ordered[i];
            CastItem previous = null;
            for (int r = 0; r < listed.Count; r++)
            {
                var row = listed[r];
                CastItem item;
                if (byId.TryGetValue(row.Item1, out item)) { previous = item; continue; }
                // A row the model lacks is first matched to a pending insert with that id.
                // Otherwise it becomes a new item, copied from a model item with the same stream,
                // without an occurrence token.
                item = _pendingInserts.Find(p => p.ReceiverItemId == row.Item1);
                if (item == null)
                {
                    var sameStream = model.Find(m => m.StreamUrl == row.Item2);
                    item = sameStream == null ? new CastItem { StreamUrl = row.Item2 } : Copy(sameStream);
                    item.ReceiverOccurrenceToken = null;
                    item.ReceiverItemId = row.Item1;
                    _log.Invoke("cast mirror: receiver item " + row.Item1 + " was not queued by this cast (" + row.Item2 + ")");
                }
                // The new row goes after the previous listed row, else before the next known
                // listed row, else at the end.
                int insertAt = previous != null ? model.IndexOf(previous) + 1 : -1;
                if (insertAt < 0)
                {
                    insertAt = model.Count;
                    for (int next = r + 1; next < listed.Count; next++)
                    {
                        CastItem following;
                        if (byId.TryGetValue(listed[next].Item1, out following))
                        {
                            insertAt = model.IndexOf(following);
                            break;
                        }
                    }
                }
                model.Insert(insertAt, item);
                byId[row.Item1] = item;
                previous = item;
            }
            _items = model;
            // A pending insert that now holds an id and sits in the model landed despite getting
            // no answer, so it is settled as Acknowledged.
            foreach (var landed in _pendingInserts.FindAll(p => p.ReceiverItemId != null && model.Contains(p)))
            {
                _pendingInserts.Remove(landed);
                _log.Invoke("cast: the " + (_playNow.ContainsKey(landed) ? "Play Now item " : "queue item ") + NameOf(landed) + " whose insert got no answer landed; it is receiver item " + landed.ReceiverItemId.Value);
                SettlePlayNowReceiptLocked(landed, CastSelectionOutcome.Acknowledged);
            }
        }

        // An inserted entry may not keep a receiver id that an entry already
        // in _items holds.
        void ClearHeldIdsLocked(List<CastItem> inserted)
        {
            // With no model, no id is held. Items already in _items keep their ids.
            if (_items == null) return;
            var held = new HashSet<int>();
            foreach (var it in _items)
                if (it.ReceiverItemId != null) held.Add(it.ReceiverItemId.Value);
            foreach (var it in inserted)
                if (it.ReceiverItemId != null && held.Contains(it.ReceiverItemId.Value) && !_items.Contains(it))
                    it.ReceiverItemId = null;
        }

        // Native ownership is by both name and identity. A duplicated
        // MusicBee stream still needs a receiver entry until a pairing is
        // native rather than a bare id.
        List<Tuple<CastItem, int>> PlanIdsLocked(List<CastItem> inserted, List<Tuple<int, string>> receiver, bool completeMembership = true)
        {
            var claimed = new List<Tuple<CastItem, int>>();
            // Candidates are unassigned model items, unassigned inserted items, unassigned pending
            // inserts, and native metadata without an id.
            var pending = _items.FindAll(i => i.ReceiverItemId == null);
            if (inserted != null) pending.AddRange(inserted.FindAll(i => i.ReceiverItemId == null));
            foreach (var p in _pendingInserts)
                if (p.ReceiverItemId == null && !pending.Contains(p)) pending.Add(p);
            if (_nativeByContent != null)
            {
                foreach (var binding in _nativeByContent.Values.Distinct())
                {
                    // Native receiver identity lives with its cached metadata,
                    // including an entry that has merged out of MusicBee.
                    if (binding.Metadata == null || binding.Metadata.ReceiverItemId != null || pending.Contains(binding.Metadata)) continue;
                    pending.Add(binding.Metadata);
                }
            }
            // No candidates, empty plan.
            if (pending.Count == 0) return claimed;
            var held = new HashSet<int>();
            foreach (var it in _items)
                if (it.ReceiverItemId != null) held.Add(it.ReceiverItemId.Value);
            if (inserted != null)
                foreach (var it in inserted)
                    if (it.ReceiverItemId != null) held.Add(it.ReceiverItemId.Value);
            // Listed order, so colliding matches settle deterministically on the first.
            foreach (var lt in receiver)
            {
                if (lt.Item2 == null) continue;
                // Same transport URL.
                var match = pending.Find(i => i.StreamUrl == lt.Item2);
                if (match == null) continue;
                bool native = NativeReceiverBindingLocked(match) != null;
                // A native match needs a unique pairing of id and URL; otherwise it is left for a
                // later answer.
                if (native && !UniqueNativePair(receiver, lt.Item1, lt.Item2, completeMembership)) continue;
                if (held.Contains(lt.Item1))
                {
                    var held_ = _items.Find(i => i.ReceiverItemId == lt.Item1);
                    // A held id is only taken over by a native entry, and only
                    // from a tokenless holder of the same stream.
                    if (!native || held_ == null || held_.ReceiverOccurrenceToken != null || held_.StreamUrl != lt.Item2) continue;
                }
                claimed.Add(Tuple.Create(match, lt.Item1));
                // Each candidate and each receiver id is claimed at most once per plan.
                pending.Remove(match);
                held.Add(lt.Item1);
            }
            return claimed;
        }

        // A batch insert is covered once every entry in it either has a
        // receiver id or gains one in this plan.
        bool BatchMatchesLocked(List<CastItem> batch, List<Tuple<int, string>> asked)
        {
            var plan = PlanIdsLocked(batch, asked);
            return batch.TrueForAll(i => i.ReceiverItemId != null
                || plan.Exists(p => ReferenceEquals(p.Item1, i)));
        }

        // Drops `counts` worth of same-keyed items from the top, honoring order.
        static List<CastItem> WithoutKeys(List<CastItem> desired, Dictionary<string, int> counts)
        {
            // Keys not in counts are kept. For example, keys [a,b,a,c] with {a:1} give [b,a,c].
            // With no counts the same list instance is returned; the caller's counts are never
            // changed.
            if (counts.Count == 0) return desired;
            var skip = new Dictionary<string, int>(counts);
            var shaped = new List<CastItem>(desired.Count);
            foreach (var d in desired) { int n; if (skip.TryGetValue(d.Key, out n) && n > 0) skip[d.Key] = n - 1; else shaped.Add(d); }
            return shaped;
        }

        /// <summary>
        /// Counts keys of the first `count` items; count must not exceed items.Count. For example,
        /// [a,b,a] with 3 gives {a:2,b:1}.
        /// </summary>
        static Dictionary<string, int> KeyCounts(List<CastItem> items, int count)
        {
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < count; i++)
            {
                int n; counts.TryGetValue(items[i].Key, out n); counts[items[i].Key] = n + 1;
            }
            return counts;
        }

        // The desired receiver shape for a read: anchored selection intent,
        // the located playing entry, or the played-history fallback.
        List<CastItem> DesiredLocked(List<CastItem> read, bool anchored, int at, out List<CastItem> upcoming, out bool fromCurrent, out CastItem interludeAnchor)
        {
            interludeAnchor = null;
            List<CastItem> list;
            // Anchored to a located current item: the read already starts at that item.
            if (anchored && at >= 0)
            {
                var playNowShaped = PlayNowShapeLocked(Window(read, 0), at, out interludeAnchor);
                upcoming = playNowShaped.Skip(1).ToList();
                fromCurrent = true;
                return playNowShaped;
            }
            fromCurrent = false;
            // The current item is not in the model: the whole history window, minus trimmed keys,
            // with no upcoming list.
            if (at < 0)
            {
                upcoming = null;
                return WithoutKeys(Window(read, _trimmedCount), _trimmed);
            }
            int where = LocateLocked(read, at, out list);
            // The playing entry was not located in the read: the window keeps the played rows, and
            // upcoming drops the keys played up to and including `at`.
            if (where < 0)
            {
                var fallback = WithoutKeys(Window(read, _trimmedCount + PlayedBeforeLocked(at)), _trimmed);
                upcoming = WithoutKeys(fallback, PlayedKeyCountsLocked(at + 1));
                if (!HoldsPlayNowFromLocked(at)) return fallback;
                // Hold the current item itself, bare: its receiver id and (for
                // a Play Now item) its mbIndex are dropped.
                var held = Copy(_items[at]);
                held.ReceiverItemId = null;
                if (_playNow.ContainsKey(_items[at])) held.MbIndex = null;
                var heldShaped = new List<CastItem>(upcoming.Count + 1) { held };
                heldShaped.AddRange(upcoming);
                heldShaped = KeepPlayNowLocked(heldShaped, at);
                upcoming = heldShaped.GetRange(1, heldShaped.Count - 1);
                fromCurrent = true;
                return heldShaped;
            }
            fromCurrent = true;
            var shaped = PlayNowShapeLocked(list, at, out interludeAnchor);
            upcoming = shaped.GetRange(1, shaped.Count - 1);
            return shaped;
        }

        /// <summary>
        /// When the current item is a Play Now item, the read's first row becomes its anchor, and a
        /// bare copy of the item (no id, no mbIndex) takes its place.
        /// </summary>
        List<CastItem> PlayNowShapeLocked(List<CastItem> list, int at, out CastItem anchorRow)
        {
            anchorRow = null;
            if (at < 0 || list.Count == 0) return list;
            if (_playNow.ContainsKey(_items[at]))
            {
                anchorRow = list[0]; // the displayed entry names the anchor
                var played = Copy(_items[at]);
                played.ReceiverItemId = null;
                played.MbIndex = null;
                var shaped = new List<CastItem>(list.Count) { played };
                shaped.AddRange(list.Skip(1));
                list = shaped;
            }
            return KeepPlayNowLocked(list, at);
        }

        /// <summary>
        /// Play Now items after `at` are placed after the row matching their nearest earlier
        /// MusicBee item, or after index 0 when there is none. Keys pair occurrences in order,
        /// first with first. For example, items [M1(k1), P, M2(k2)] over list [cur,k1,k2] give
        /// [cur,k1,P,k2].
        /// </summary>
        List<CastItem> KeepPlayNowLocked(List<CastItem> list, int at)
        {
            if (list.Count == 0 || _playNow.Count == 0) return list;
            bool any = false;
            for (int i = at + 1; i < _items.Count && !any; i++) any = _playNow.ContainsKey(_items[i]);
            if (!any) return list;
            // Keep repeated playback history safely in order. Only explicit
            // interlude entries may wander into this bounded overlay.
            var unplayed = new Dictionary<string, Queue<CastItem>>();
            for (int i = at + 1; i < _items.Count; i++)
            {
                var item = _items[i];
                if (_playNow.ContainsKey(item)) continue;
                Queue<CastItem> entries;
                if (!unplayed.TryGetValue(item.Key, out entries)) unplayed[item.Key] = entries = new Queue<CastItem>();
                entries.Enqueue(item);
            }
            var anchorIndex = new Dictionary<CastItem, int>();
            for (int i = 1; i < list.Count; i++)
            {
                Queue<CastItem> entries;
                if (unplayed.TryGetValue(list[i].Key, out entries) && entries.Count > 0) anchorIndex[entries.Dequeue()] = i;
            }
            var insertsAfter = new Dictionary<int, List<CastItem>>();
            for (int i = at + 1; i < _items.Count; i++)
            {
                var item = _items[i];
                if (!_playNow.ContainsKey(item)) continue;
                int insertAt = 0;
                for (int previous = i - 1; previous > at; previous--)
                {
                    int index;
                    if (!_playNow.ContainsKey(_items[previous]) && anchorIndex.TryGetValue(_items[previous], out index))
                    {
                        insertAt = index;
                        break;
                    }
                }
                List<CastItem> inserts;
                if (!insertsAfter.TryGetValue(insertAt, out inserts)) insertsAfter[insertAt] = inserts = new List<CastItem>();
                var copy = Copy(item);
                copy.ReceiverItemId = null;
                copy.MbIndex = null;
                inserts.Add(copy);
            }
            var shaped = new List<CastItem>(list.Count + 4);
            for (int i = 0; i < list.Count; i++)
            {
                shaped.Add(list[i]);
                List<CastItem> inserts;
                if (insertsAfter.TryGetValue(i, out inserts)) shaped.AddRange(inserts);
            }
            return shaped;
        }

        bool HoldsPlayNowFromLocked(int at)
        {
            if (_playNow.Count == 0) return false;
            // Starts at `at` itself, so a Play Now current item counts.
            for (int i = at; i < _items.Count; i++) if (_playNow.ContainsKey(_items[i])) return true;
            return false;
        }

        PlayNowAnchor PlayNowAnchorOfLocked(CastItem item)
        {
            PlayNowAnchor anchor;
            return item != null && _playNow.TryGetValue(item, out anchor) ? anchor : null;
        }

        List<string> MusicBeeKeysAfterLocked(int at)
        {
            var keys = new List<string>();
            for (int i = at + 1; i < _items.Count; i++)
                if (!_playNow.ContainsKey(_items[i])) keys.Add(_items[i].Key);
            return keys;
        }

        int PlayedBeforeLocked(int at)
        {
            // Counts only the MusicBee rows before `at`; Play Now rows are skipped.
            if (_playNow.Count == 0) return at;
            int count = 0;
            for (int i = 0; i < at; i++) if (!_playNow.ContainsKey(_items[i])) count++;
            return count;
        }

        Dictionary<string, int> PlayedKeyCountsLocked(int count)
        {
            if (_playNow.Count == 0) return KeyCounts(_items, count);
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < count; i++)
            {
                if (_playNow.ContainsKey(_items[i])) continue;
                int n; counts.TryGetValue(_items[i].Key, out n); counts[_items[i].Key] = n + 1;
            }
            return counts;
        }

        // A MusicBee remove is the normal transition for a Play Now item.
        bool RetirePlayNowLocked(CastItem item)
        {
            _pendingInserts.Remove(item);
            bool removed = _playNow.Remove(item);
            if (removed) _log.Invoke("cast: retired Play Now membership for " + NameOf(item));
            return removed;
        }

        /// <summary>
        /// A trimmed Play Now item is retired rather than counted. While the native source is
        /// authoritative, nothing is counted.
        /// </summary>
        void CountTrimmedLocked(List<CastItem> gone)
        {
            foreach (var item in gone)
                if (!RetirePlayNowLocked(item) && !_nativeSourceAuthoritative)
                {
                    int n; _trimmed.TryGetValue(item.Key, out n); _trimmed[item.Key] = n + 1; _trimmedCount++;
                }
        }

        // Locates the MusicBee entry at `at` in the trimmed view of the read,
        // by key, its following MusicBee keys and its mbIndex. On a hit,
        // `fromRow` is the window of the read starting at the located row.
        int LocateLocked(List<CastItem> read, int at, out List<CastItem> fromRow)
        {
            var trimmed = _trimmed;
            var skip = PlayedKeyCountsLocked(at);
            var key = _items[at].Key;
            var neighbor = _items[at].MbIndex;
            var anchor = PlayNowAnchorOfLocked(_items[at]);
            // A Play Now item is located through its anchor's key and mbIndex.
            if (anchor != null)
            {
                key = anchor.Key;
                neighbor = anchor.MbIndex;
                // The pinned anchor consumes one already-played occurrence
                // exactly once when it owns that upcoming slot.
                int n;
                if (skip.TryGetValue(key, out n) && n > 0) skip[key] = n - 1;
                else if (trimmed.TryGetValue(key, out n) && n > 0)
                {
                    // Copied, so this lookup never changes _trimmed.
                    trimmed = new Dictionary<string, int>(trimmed);
                    trimmed[key] = n - 1;
                }
            }
            // Resolve occurrences through the same played-receipt overlay
            // that planning will project.
            var read_ = WithoutKeys(WithoutKeys(read, trimmed), skip);
            var upcoming = MusicBeeKeysAfterLocked(at);
            int where = SpeakerRow.Locate(read_.ConvertAll(i => i.Key), read_.ConvertAll(i => i.MbIndex), key, upcoming, neighbor);
            // fromRow is capped at CastQueueWindow rows.
            fromRow = where < 0 ? null : read_.GetRange(where, Math.Min(CastQueueWindow, read_.Count - where));
            return where;
        }

        /// <summary>
        /// Every item costs one byte more than its projected size, so even an empty item counts;
        /// 400 bytes cost 401.
        /// </summary>
        static long Cost(CastItem i) { return CastSession.ProspectiveItemBytes(i) + 1; }

        // The count of leading played rows to trim so the current item and
        // what follows it fit the retained budget.
        int TrimCountLocked(List<CastItem> read, bool anchored, int at)
        {
            List<CastItem> upcoming; bool fromCurrent; CastItem anchorRow;
            DesiredLocked(read, anchored, at, out upcoming, out fromCurrent, out anchorRow);
            bool newGivesWay;
            int trim = TrimCount(_items.GetRange(0, at).ConvertAll(Cost), Cost(_items[at]),
                upcoming.ConvertAll(Cost), out newGivesWay);
            // Edges only: logged when the floor changes, not per revision.
            if (newGivesWay != _floorGivesWay)
                _log.Invoke(newGivesWay
                    ? "cast mirror: " + 2 + " played item(s), the current one and the next track would pass " + RetainedBytesMax + " bytes; the played history gives way to the next track"
                    : "cast mirror: the next track fits beside " + 2 + " played item(s) again; the played history rebuilds to " + 2);
            _floorGivesWay = newGivesWay;
            return trim;
        }

        // Played history is capped at HistoryKeep rows, then trimmed from the
        // oldest while it, the current item and the upcoming items pass the
        // retained budget. The newest two played rows are kept unless they,
        // the current item and the first upcoming track alone pass the
        // budget; floorGivesWay reports that case.
        internal static int TrimCount(IList<long> played, long current, IList<long> upcoming, out bool floorGivesWay)
        {
            // Worked example with a budget of 1000, HistoryKeep at least 3, played [300,300,300],
            // current 200 and upcoming [150]. The floor stays 2, because 600+200+150 fits.
            // Retained 900 plus 350 ahead passes 1000, so one row is trimmed: 600+350 fits, and
            // the result is 1.
            int n = played.Count, trim = Math.Max(0, n - HistoryKeep);
            var newest = n > 0 ? played[n - 1] : current;
            // The two newest played rows, with the newest standing in for a
            // missing one.
            long inProgress = 0;
            // With one played row it is counted twice; with none, the current item is.
            for (int back = 1; back <= 2; back++) inProgress += n - back >= 0 ? played[n - back] : newest;
            floorGivesWay = inProgress + current + (upcoming.Count > 0 ? upcoming[0] : 0) > RetainedBudget;
            int floor = floorGivesWay ? 0 : Math.Min(2, n);
            long fixedAhead = current; foreach (var c in upcoming) fixedAhead += c;
            long retained = 0;
            for (int i = trim; i < n; i++) retained += played[i];
            // Never trims into the floor rows.
            while (trim < n - floor && retained + fixedAhead > RetainedBudget)
            {
                retained -= played[trim]; trim++;
            }
            return trim;
        }

        // The upcoming prefix that stays on the speaker beneath `held` bytes
        // (the current item and any played rows kept).
        internal static int FitAhead(long held, IList<long> upcoming)
        {
            // Stop at the first item that does not fit, so nothing past it is
            // kept.
            long retained = held;
            int keep = 0;
            // For example, held 600, a budget of 1000 and upcoming [300,50,200] keep 2: 950 fits,
            // and 1150 does not.
            while (keep < upcoming.Count && retained + upcoming[keep] <= RetainedBudget)
            {
                retained += upcoming[keep]; keep++;
            }
            return keep;
        }

        // Beside the items up to and including the current row, the upcoming
        // items must fit the retained budget: those that do not are cut out
        // of `desired`, and their count is returned.
        int CutLocked(ref List<CastItem> desired, List<CastItem> upcoming, int at)
        {
            long held = 0;
            // Held counts every model row up to and including `at`, not only the rows trimming
            // keeps.
            for (int i = 0; i <= at; i++) held += Cost(_items[i]);
            int keep = FitAhead(held, upcoming.ConvertAll(Cost));
            if (keep == upcoming.Count) return 0;
            var dropped = new HashSet<CastItem>(upcoming.GetRange(keep, upcoming.Count - keep));
            // Removed by reference, so another entry with the same key stays.
            desired = desired.FindAll(d => !dropped.Contains(d));
            return upcoming.Count - keep;
        }

        static List<CastItem> Window(List<CastItem> desired, int history)
        {
            // A negative history counts as 0. A list within the cap is returned as is, not copied.
            int cap = CastQueueWindow + Math.Max(0, history);
            return desired.Count <= cap ? desired : desired.GetRange(0, cap);
        }



        // Play while connected-and-idle activates MusicBee's current queue
        // entry on the speaker; otherwise the session resumes.
        public async Task PlayAsync(string takeoverConfirmation = null, string callerContext = null, string expectedSession = null)
        {
            // _mirror is held for the whole Play, including an idle activation.
            await _mirror.WaitAsync().ConfigureAwait(false);
            bool idle = false, activated = false;
            try
            {
                string staleSession = null; long staleAdmission = 0;
                lock (_lock)
                {
                    RequireExpectedSessionLocked(expectedSession);
                    idle = _connectedIdle && _active;
                    staleSession = _commands == null ? null : _commands.SessionId;
                    staleAdmission = _commands == null ? 0 : _commands.AdmissionSequence;
                    // The log call is guarded, so a logging failure cannot block Play.
                    try { _log.Invoke("cast Play requested: actionSource=control; originalSource=" + _startSource + "; session=" + staleSession + "; destination=" + _destinationId + "; connectedIdle=" + idle); }
                    catch { }
                }
                if (idle) { RunPendingCarry(false); NativeCastQueueObservation observed = _s.ReadNativeQueueObservation == null ? null : _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
                    // The request id joins the admission sequence with a fresh GUID, so each Play
                    // is a new ledger request.
                    if (observed == null || observed.CurrentIndex < 0) throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "Choose a current MusicBee queue entry before playing."); await ActivateIdleNativeAsync(staleSession, staleAdmission.ToString(CultureInfo.InvariantCulture) + ":" + Guid.NewGuid().ToString("N"), new NativePlaybackSelection(observed.Observation, observed.CurrentIndex), takeoverConfirmation, callerContext).ConfigureAwait(false);
                    activated = true; return; }
                await Session(expectedSession).PlayAsync().ConfigureAwait(false);
            }
            finally { _mirror.Release(); if (idle) AfterIdleActivationReleased(activated); }
        }

        public async Task PauseAsync()
        {
            await Session(null).PauseAsync().ConfigureAwait(false);
        }

        public async Task NextAsync()
        {
            await Session(null).JumpAsync(1).ConfigureAwait(false);
        }

        // Selects a row of the CAST queue directly, by its receiver item id.
        public Task<CastQueueReceipt> JumpAsync(string sessionId, string requestId, int itemId)
        {
            return SelectReceiverAsync(sessionId, requestId, itemId, null, null);
        }

        static bool NativePlayExpiredLocked(StartClock clock)
        {
            return clock != null && (clock.Left <= TimeSpan.Zero || clock.Over.IsCompleted);
        }

        StartDeadlineException NativePlayExpired(string step, string sentBefore = null)
        {
            _log.Invoke("cast: native Play's deadline passed before " + step + "; nothing more is sent for it");
            return new StartDeadlineException(
                "Native Play timed out before " + step + (sentBefore == null ? "; it was not sent to the speaker." : ": " + sentBefore + "."))
            { Data = { [NativePlayWithheldKey] = true } };
        }

        // Sends a selection (a jump to the receiver item) or its resume to the
        // speaker, one dispatch at a time, as long as the session is still
        // current and the Play deadline has not passed.
        Task DispatchSelectionAsync(CastSession session, int itemId, bool resumeOnly, NativePlaybackSelection native = null, StartClock clock = null, bool afterJump = false)
        {
            // The _selectionDispatch lock is taken before _lock, and the send is started under it,
            // so selections leave in order; only the await happens outside.
            return Task.Run(async () =>
            {
                Task dispatch;
                lock (_selectionDispatch)
                {
                    lock (_lock)
                    {
                        // Stop has closed this session: nothing this selection
                        // still holds belongs on the wire any more.
                        if (!_active || _stopping || session != _session)
                            throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast is stopping or changed. Refresh its queue.");
                        if (native != null) RequireNativePlaybackBindingLocked(native, itemId);
                        // Superseded before dispatch: another item is current,
                        // or the speaker is no longer paused, so there is
                        // nothing to resume.
                        if (resumeOnly && (_curId != itemId || _state != "PAUSED")) return;
                        if (NativePlayExpiredLocked(clock))
                            throw NativePlayExpired(resumeOnly ? "resuming the speaker" : "selecting the entry on the speaker",
                                resumeOnly && afterJump ? "the jump was sent; the resume was not" : null);
                    }
                    // A receiver row of this session's model is selected by its
                    // receiver item id.
                    dispatch = resumeOnly ? session.PlayAsync() : session.JumpToItemAsync(itemId);
                }
                await dispatch.ConfigureAwait(false);
            });
        }

        // Reads the receiver's status back for an unconfirmed selection and,
        // while the session is still current, schedules the mirror.
        async Task ReadSelectionOutcomeAsync(CastSession session)
        {
            lock (_lock)
            {
                // Checked before and after the read, because the session may end while
                // GetStatusAsync is awaited.
                if (!_active || _stopping || session != _session) return;
            }
            try
            {
                await session.GetStatusAsync().ConfigureAwait(false);
                _log.Invoke("cast: selection outcome read back from receiver");
            }
            catch (Exception e)
            {
                _log.Invoke("cast: selection outcome remains unconfirmed: " + e.Message);
                return;
            }
            lock (_lock)
            {
                if (!_active || _stopping || session != _session) return;
            }
            ScheduleMirror("receiver selection read back");
        }

        // The reply to a selection: success when the speaker took it,
        // otherwise a refused command carrying the reason for the reply.
        // Duplicate is the ledger's own "this command already finished"
        // answer to an idempotent retry; the speaker's remembered outcome
        // decides whether it succeeded.
        static void RequireSelection(CastQueueReceipt receipt)
        {
            if (receipt.Decision == CastQueueDecision.RequestExpired)
                throw new CastQueueCommandException("CAST_REQUEST_EXPIRED", "That command belongs to a retired admission window. Refresh the cast before creating a new request.");
            if (receipt.Decision == CastQueueDecision.RequestInvalid)
                throw new CastQueueCommandException("CAST_REQUEST_INVALID", "That command has an invalid admission sequence. Refresh the cast before creating a new request.");
            if (receipt.Decision == CastQueueDecision.RequestConflict)
                throw new CastQueueCommandException("CAST_REQUEST_CONFLICT", "That request ID already names a different command.");
            // The one rejection a caller can usually satisfy by trying again
            // soon: the session's bounded work is presently full.
            if (receipt.Decision == CastQueueDecision.Capacity)
                throw new CastQueueCommandException("CAST_REQUEST_LIMIT", "The cast has too much outstanding queue work. Wait for it to settle before sending more commands.");
            // Every decision except Accepted and Duplicate reports a session change.
            if (receipt.Decision != CastQueueDecision.Accepted && receipt.Decision != CastQueueDecision.Duplicate)
                throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast session changed. Refresh its queue.");
            // A duplicate names its own answer: only an acknowledged earlier
            // selection counts as success.
            if (receipt.Decision == CastQueueDecision.Duplicate
                && receipt.SelectionOutcome.GetValueOrDefault() != CastSelectionOutcome.Acknowledged)
                throw new CastQueueCommandException(
                    receipt.SelectionOutcome.GetValueOrDefault() == CastSelectionOutcome.Refused ? "CAST_SELECTION_REFUSED" : "CAST_SELECTION_UNCONFIRMED",
                    "The earlier selection was not confirmed. Refresh the speaker's state before choosing again.");
        }

        public async Task PreviousAsync()
        {
            var session = Session(null);
            long position, paveOrigin;
            bool seek;
            lock (_lock)
            {
                var current = FindLocked(_curId);
                // The position is measured from the current row's cue start.
                paveOrigin = current != null ? current.CueStartMs : 0;
                position = PositionNowLocked(Now()) - paveOrigin;
                // A receiver that cannot seek always jumps back instead.
                seek = CanSeekLocked();
            }
            // More than 3000 ms into the row restarts it; 2500 ms jumps back a row instead.
            // Seeking is in seconds from the row's cue start.
            bool restart = position > 3000 && seek;
            if (restart)
            {
                // Mid-track: restart it, the way players do.
                await session.SeekAsync(paveOrigin / 1000.0).ConfigureAwait(false);
            }
            else
            {
                await session.JumpAsync(-1).ConfigureAwait(false);
            }
        }

    }
}
