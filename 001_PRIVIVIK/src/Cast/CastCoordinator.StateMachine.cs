using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PRIVIVIK.Cast
{
    // The controller state machine: what the speaker is told, when it is MusicBee that
    // is lifted, when the music is left running, and what status the web app sees.
    // Engine and serving facts are injected so this class is testable without an OS or a
    // process.
    //
    // One lock guards the queue model so the HTTP thread and the 1 Hz observer never tear
    // each other. Reports to recording are delivered after the lock is released, because
    // recording probes the network.
    public sealed partial class CastCoordinator
    {
        public static readonly TimeSpan AnnounceTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan PrepareBudget = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan StartCeiling = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan RetryLandTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(3);

        private static readonly TimeSpan MirrorDebounce = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan BroadcastEvery = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan VolumeCoalesce = TimeSpan.FromMilliseconds(250);

        public sealed class Seams
        {
            // Receiver control chatter belongs only to the bounded native-observation
            // diagnostic. No value observed there ever becomes queue ownership.
            public Func<bool> NativeTraceEnabled;
            public Action<string> NativeTrace;
            public Func<CastReceiver, Stream> OpenStream;
            // Absolute 0-based library indices, inclusive. Null upper bound means "to the
            // end"; the empty range returns an empty list. This is the native-state mirror
            // path.
            public Func<int?, int, IReadOnlyList<CastItem>> ReadMusicBeeQueue;
            public Func<NativeCastQueueObservation, int, int, NativeCastQueueObservation> ReadNativeQueueObservation;
            // The async event-native update path used while following carries the
            // OBSERVED source revision. Returning null means the native queue changed.
            public Func<int, NativeCastQueueObservation> ReadNativeQueueUpdate;
            // Bounded refresh for one physical-index mutation batch.
            public Func<NativeCastQueueObservation, int, int, NativeCastQueueObservation> ReadNativeQueuePhysicalWindow;
            public Func<NativeCastQueueProjection, NativeCastQueueProjectionResult> ProjectNativeQueue;
            public Func<NativeCastQueueProjection, NativeCastQueueProjectionResult> ResolveNativeProjection;
            // Exact planner actually appended as a batch. Success leaves every landed
            // native source in the window's order; Indeterminate keeps its reconciliation
            // token and does not inspect receiver state.
            public Func<NativeCastQueueProjection, IReadOnlyList<NativeCastQueueSource>> ReadNativeAppendSources;
            // Single-source metadata/fingerprint reader for native queue rows during a
            // replace read. Hashing is the only substitute for re-reading every bit of
            // a queue row; the coordinator never reads from a live collection snapshot.
            public Func<CastQueueSource, CastItem> ReadQueueSource;
            // Reads a queue row at its CURRENT absolute library position. No item object is
            // stored on this path, so a playlist edit cannot hand back a shell for the wrong
            // track.
            public Func<int, int, IReadOnlyList<CastItem>> ReadMusicBeeQueueAt;
            // All four are read on the plugin's own thread by main.cs.
            public Func<bool> IsMusicBeePlaying;
            public Func<CastItem, long> ReadMusicBeePositionMs;
            public Action PauseMusicBee;
            public Action<CastStopPlacement> LeaveMusicBeeOn; // next track over, or silence
            public Func<CastPlayReport, bool> RecordPlay; // true when a library write happened
            // Some machine in this user's session claims Cast service. Throws unless the lease succeeded
            // or was lost.
            public Func<string, int, CastHolderLease> ClaimHolder;
            // Localhost endpoint exists; publish the advertisement after this.
            public Action<CastHolderLease> ActivateHolder;
            public Action<CastHolderLease> ReleaseHolder;
            public Action<CastStatusSnapshot> Broadcast; // WebSocket fan-out
            // The hosted WordPress site receives the compact state at track boundaries so a remote
            // browser never depends on LAN reachability to this computer. Success means the server
            // received and accepted the exact bytes: a transport failure must keep MusicBee eligible
            // and every queued checkpoint replaceable. Absent in tests.
            public Func<CastStatusSnapshot, Task<bool>> Announce;

            // The form that reaches the speaker. Failure to judge is failure to use it.
            public Func<CastItem, CastItem> ConvertedForm;
            public Func<bool> ConversionReady;
            // Whether the conversion form differs at all. Decides whether converted form
            // counts toward readiness.
            public Func<CastItem, bool> WouldConvert;
            public Func<CastItem, bool> NeedsPrepare;
            // Runs the prepare flow for one selected cloud track (download maintenance +
            // serving URL). The coordinator presents it while PREPARING and takes the
            // outcome, so the submitted queue resumes the moment the file is ready.
            public Func<CastItem, TimeSpan, CancellationToken, Task<CastPrepareResult>> Prepare;

            public Func<DateTime> Now;
        }

        internal System.Func<CastReceiverObservation, StartDecision> StartPolicy { get; set; }

        /// <summary>
        /// Folds one native observation into the controller queue. Rows of the new observation are
        /// matched to old bindings through the delta. Pending occurrences that vanished or were
        /// withdrawn become removals, a changed relative order of surviving pending occurrences
        /// becomes one move, and runs of new upcoming rows become appends. All of it runs as a
        /// single batch. Any non-accepted decision throws before the mapping is published, so the
        /// previous observation and bindings stay in force. Returns whether any item's library
        /// index changed.
        /// </summary>
        private bool ApplyNativeObservationLocked(NativeCastQueueObservation observed)
        {
            NativeCastQueueDelta delta = FollowDeltaLocked(observed);
            var candidate = new Dictionary<int, NativeBinding>();
            // A row whose old index has no binding gets no candidate entry, so it can only be
            // picked up as an addition.
            for (int row = 0; row < delta.OldIndexByNewRow.Count; row++)
            {
                NativeBinding binding;
                if (_nativeByPhysical.TryGetValue(delta.OldIndexByNewRow[row], out binding)) candidate.Add(row, binding);
            }
            // Upcoming is the play order minus the current row, keeping the first occurrence of
            // each row. With no current row nothing counts as upcoming, so no additions, retained
            // order or reorder can be derived.
            List<int> upcoming = observed.CurrentIndex < 0
                ? new List<int>()
                : observed.PlayOrder.Where(i => i != observed.CurrentIndex).Distinct().ToList();
            // Only occurrences still pending in the controller queue may be removed or moved from
            // here.
            var pending = new HashSet<long>(_commands.Upcoming.Select(i => i.Id));
            long[] orderReconciliation = DedicatedUpcomingRemovalsLocked(observed, delta).Where(pending.Contains).ToArray();
            var removed = delta.RemovedIndices.Where(_nativeByPhysical.ContainsKey).Select(i => _nativeByPhysical[i].OccurrenceId)
                .Where(i => i.HasValue && pending.Contains(i.Value)).Select(i => i.Value).Concat(orderReconciliation).Distinct().ToArray();
            List<long> retainedOrder = upcoming.Where(candidate.ContainsKey).Select(i => candidate[i].OccurrenceId)
                .Where(i => i.HasValue && pending.Contains(i.Value)).Select(i => i.Value).ToList();
            var retained = new HashSet<long>(retainedOrder);
            // The old play order, reduced to the same retained occurrences, is the baseline for
            // the reorder test. Example: old order A,B,C and new order B,A,C with all three
            // retained give currentOrder A,B,C against retainedOrder B,A,C, so one move to B,A,C
            // is issued. A pure removal is not a reorder, because both lists hold only retained
            // ids.
            List<long> currentOrder = _nativeObservation.PlayOrder.Where(_nativeByPhysical.ContainsKey)
                .Select(i => _nativeByPhysical[i].OccurrenceId).Where(i => i.HasValue && retained.Contains(i.Value))
                .Select(i => i.Value).Distinct().ToList();
            var activeUpcoming = new HashSet<int>(upcoming);
            var additions = new HashSet<int>(delta.AddedIndices.Where(activeUpcoming.Contains));
            bool reorder = !currentOrder.SequenceEqual(retainedOrder);
            long revision = _commands.Snapshot.Revision;
            bool projectedNative = _nativeProjectionRevision == revision;
            // Removals and moves are destructive. They are refused unless the native queue was
            // projected at the current revision or a projector is available, and this throw comes
            // before any batch is attempted.
            if ((removed.Length != 0 || reorder) && !projectedNative && _s.ProjectNativeQueue == null)
                throw new CastQueueChangedException("native queue edit was not accepted: RevisionChanged; newer controller contributions require projection before destructive native edits");
            if (removed.Length != 0 || additions.Count != 0 || reorder)
            {
                CastQueueDecision decision = _commands.ApplyNativeBatch(
                    _commands.SessionId,
                    _commands.Snapshot.Revision,
                    delegate(CastCommandQueue draft)
                    {
                        // Removal runs before the move, so the move's order names only occurrences
                        // that still exist.
                        if (removed.Length != 0)
                        {
                            var removal = draft.RemoveFromConsole(
                                draft.SessionId,
                                CastRequestId.Create(draft.AdmissionSequence),
                                draft.Snapshot.Revision,
                                removed);
                            if (removal.Decision != CastQueueDecision.Accepted) return removal.Decision;
                        }
                        if (reorder)
                        {
                            CastQueueReceipt move = draft.MoveFromConsole(
                                draft.SessionId,
                                CastRequestId.Create(draft.AdmissionSequence),
                                draft.Snapshot.Revision,
                                retainedOrder, null);
                            if (move.Decision != CastQueueDecision.Accepted) return move.Decision;
                        }
                        long? schedulingAnchor = null;
                        // Walks upcoming from the end. Each run of consecutive added rows is
                        // appended as one batch ahead of the nearest following pending occurrence;
                        // with none after it, the anchor stays null. Example: upcoming rows
                        // 5,9,10,7 with 9 and 10 added and 7 pending. Row 7 becomes the anchor and
                        // rows 9,10 go in before it in that order. The anchor then moves to the
                        // first inserted occurrence, so any earlier run lands before that.
                        for (int i = upcoming.Count - 1; i >= 0;)
                        {
                            if (!additions.Contains(upcoming[i]))
                            {
                                NativeBinding known;
                                if (candidate.TryGetValue(upcoming[i], out known) && known.OccurrenceId.HasValue && pending.Contains(known.OccurrenceId.Value))
                                    schedulingAnchor = known.OccurrenceId;
                                i--;
                                continue;
                            }
                            int end = i;
                            while (i >= 0 && additions.Contains(upcoming[i])) i--;
                            // After the inner loop, i sits just before the run, so this takes the
                            // run in forward order. For the example, i goes from 2 to 0 and
                            // Skip(1).Take(2) yields 9,10.
                            int[] insertedRows = upcoming.Skip(i + 1).Take(end - i).ToArray();
                            CastQueueReceipt append = draft.EnqueueObservedFromConsole(
                                draft.SessionId,
                                CastRequestId.Create(draft.AdmissionSequence),
                                observed,
                                insertedRows,
                                schedulingAnchor);
                            if (append.Decision != CastQueueDecision.Accepted) return append.Decision;
                            // New occurrences are bound at their physical rows, so the publish
                            // step treats them like retained rows.
                            foreach (CastQueueOccurrence occurrence in append.Occurrences)
                                candidate.Add(occurrence.NativeSource.PhysicalIndex, new NativeBinding
                                {
                                    Source = occurrence.NativeSource,
                                    OccurrenceId = occurrence.Id
                                });
                            schedulingAnchor = append.Occurrences[0].Id;
                        }
                        return CastQueueDecision.Accepted;
                    });
                // Capacity gets its own code so the caller can tell a full queue from a changed
                // one.
                if (decision == CastQueueDecision.Capacity)
                    throw new CastQueueCommandException("CAST_REQUEST_LIMIT", "Cast is waiting for queue capacity or outstanding commands; no native queue changes were accepted.");
                if (decision != CastQueueDecision.Accepted)
                    throw new CastQueueChangedException("native queue edit was not accepted: " + decision + "; prior observation retained");
            }
            bool changed = PublishNativeMappingLocked(observed, candidate);
            // The projection marker follows the new revision only if it matched before the batch.
            if (projectedNative) _nativeProjectionRevision = _commands.Snapshot.Revision;
            if (removed.Length != 0 || additions.Count != 0 || reorder)
            {
                // A failing log sink must not undo an observation that was already accepted and
                // published.
                try { _log.Invoke("cast controller: accepted native observation additions=" + additions.Count + " removals=" + removed.Length + " reorder=" + reorder + " upcomingWithdrawals=" + orderReconciliation.Length); }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Dedicated mode only. Yields pending occurrences that were ahead of the old current row,
        /// still exist in the new observation, yet are missing from the new play order. Those rows
        /// were withdrawn from upcoming without being deleted, which the removed-index check cannot
        /// see.
        /// </summary>
        private IEnumerable<long> DedicatedUpcomingRemovalsLocked(NativeCastQueueObservation observed, NativeCastQueueDelta delta)
        {
            if (_queueMode != CastQueueMode.Dedicated || observed.CurrentIndex < 0
                || _nativeObservation.CurrentIndex < 0)
                yield break;
            List<int> previous = _nativeObservation.PlayOrder
                .Where(i => i != _nativeObservation.CurrentIndex).Distinct().ToList();
            // When the current row moved, entries at or before its old upcoming position count as
            // passed, not withdrawn. If the new current was not in the old upcoming list at all,
            // nothing is yielded.
            int current = delta.OldIndexByNewRow[observed.CurrentIndex];
            int previousPosition = 0;
            if (current != _nativeObservation.CurrentIndex)
            {
                int located = previous.IndexOf(current);
                if (located < 0) yield break;
                previousPosition = located + 1;
            }

            var nextByPrevious = new Dictionary<int, int>();
            // Negative entries are rows new in this observation and have no previous row to map
            // back to.
            for (int i = 0; i < delta.OldIndexByNewRow.Count; i++)
                if (delta.OldIndexByNewRow[i] >= 0)
                    nextByPrevious.Add(delta.OldIndexByNewRow[i], i);
            var remaining = new HashSet<int>(observed.PlayOrder);
            for (int i = previousPosition; i < previous.Count; i++)
            {
                int next;
                NativeBinding binding;
                if (nextByPrevious.TryGetValue(previous[i], out next) && next != observed.CurrentIndex && !remaining.Contains(next)
                    && _nativeByPhysical.TryGetValue(previous[i], out binding) && binding.OccurrenceId.HasValue)
                    yield return binding.OccurrenceId.Value;
            }
        }

        /// <summary>
        /// Makes the candidate map the live native mapping, and the order of the passes matters.
        /// First, indices of items whose binding was dropped are cleared. Next, every retained
        /// binding is rebased onto the new observation. Only then are item indices read from the
        /// refreshed sources. The map and observation are swapped last.
        /// </summary>
        private bool PublishNativeMappingLocked(NativeCastQueueObservation observed, Dictionary<int, NativeBinding> candidate)
        {
            var retained = new HashSet<NativeBinding>(candidate.Values);
            bool changed = false;
            foreach (CastItem item in _items)
            {
                NativeBinding old = NativeReceiverBindingLocked(item);
                if (old != null && !retained.Contains(old) && item.MbIndex.HasValue)
                {
                    item.MbIndex = null;
                    changed = true;
                    // The metadata copy loses its index as well, so neither side keeps a stale
                    // library position.
                    if (old.Metadata != null) old.Metadata.MbIndex = null;
                }
            }
            foreach (KeyValuePair<int, NativeBinding> pair in candidate)
            {
                pair.Value.Source = new CastNativeSourceReference(observed.Observation, pair.Key, observed.Rows[pair.Key]);
                if (pair.Value.Metadata != null && pair.Value.Metadata.MbIndex != pair.Key)
                {
                    pair.Value.Metadata.MbIndex = pair.Key;
                    changed = true;
                }
                // Bindings are also indexed by occurrence id so controller inserts can find them.
                if (pair.Value.OccurrenceId.HasValue) _queueBindings[pair.Value.OccurrenceId.Value] = pair.Value;
            }
            foreach (CastItem item in _items)
            {
                NativeBinding binding = NativeReceiverBindingLocked(item);
                if (binding != null && retained.Contains(binding) && item.MbIndex != binding.Source.PhysicalIndex)
                {
                    item.MbIndex = binding.Source.PhysicalIndex;
                    changed = true;
                }
            }
            _nativeByPhysical = candidate;
            _nativeObservation = observed;
            // The update stamp moves only when an index really changed.
            if (changed) _updated = Now();
            return changed;
        }

        // Accepted controller turns complete before the speaker receives them; observation
        // only supplies the managed native indices for already-bound occurrences.
        private void RegisterControllerInsertLocked(List<CastItem> batch)
        {
            // The old stream-url key is dropped before rebinding, so the content map keeps no
            // entry for a url this binding no longer carries. Items without a controller
            // occurrence id are skipped.
            foreach (CastItem item in batch)
            {
                if (!item.ControllerOccurrenceId.HasValue) continue;
                NativeBinding binding;
                if (_queueBindings.TryGetValue(item.ControllerOccurrenceId.Value, out binding))
                {
                    if (binding.Metadata != null && binding.Metadata.StreamUrl != null) _nativeByContent.Remove(binding.Metadata.StreamUrl);
                    binding.Metadata = item;
                    binding.ReceiverToken = item.ReceiverOccurrenceToken;
                    _nativeByContent[item.StreamUrl] = binding;
                }
            }
        }

        /// <summary>
        /// Plans upcoming edits only. Receiver rows after the current one are indexed by controller
        /// occurrence; when the current id is absent, FindIndex gives -1 and the whole receiver
        /// list is indexed. The first desired item is taken as the current one and skipped. The
        /// rest are copied so receiver ids written here never reach the desired list. Items without
        /// an occurrence id fall back to matching a non-null receiver token. A null result means
        /// nothing may be sent.
        /// </summary>
        private CastQueueDiff.Ops ComputeControllerLocked(CastSession session, List<CastItem> desired, List<CastItem> receiver, int current)
        {
            var receiverByController = new Dictionary<long, CastItem>();
            int currentReceiverRow = receiver.FindIndex(i => i.ReceiverItemId == current);
            foreach (CastItem candidate in receiver.Skip(currentReceiverRow + 1))
            {
                NativeBinding binding = NativeReceiverBindingLocked(candidate);
                if (binding != null && binding.OccurrenceId.HasValue) receiverByController[binding.OccurrenceId.Value] = candidate;
            }
            var destination = desired.Skip(1).Select(Copy).ToList();
            foreach (CastItem item in destination)
            {
                CastItem observed = item.ControllerOccurrenceId.HasValue ? (receiverByController.TryGetValue(item.ControllerOccurrenceId.Value, out CastItem found) ? found : null) : receiver.FirstOrDefault(r => r.ReceiverOccurrenceToken != null && r.ReceiverOccurrenceToken == item.ReceiverOccurrenceToken);
                item.ReceiverItemId = observed?.ReceiverItemId;
            }
            CastQueueDiff.Ops ops = CastQueueDiff.ComputeUpcoming(destination, receiver, current);
            if (ops.RequiresRefresh)
            {
                _log.Invoke("cast controller: receiver occurrence identity is unresolved; no queue edits sent");
                ReaskForIds(session); // re-ask when detailed status is trustworthy; no doomed edits
                return null;
            }
            return ops;
        }

        // ---- resume -------------------------------------------------------
        //
        // A lost receiver connection must not stop the speaker's queue. The coordinator keeps
        // its in-memory queue model for ResumeWindow, and a start on the same receiver within
        // that window resumes control instead of replacing the queue.

        private bool CanResumeLocked(CastReceiver receiver, string confirmation)
        {
            // Resume needs both the wall-clock deadline and the monotonic lifetime to be inside
            // the window, so a clock change cannot stretch it. A caller bringing a confirmation is
            // taking over, not resuming. Receiver id, address, port and queue configuration must
            // all match.
            return _resume != null && confirmation == null && _resume.Expires > Now() && _resume.Lifetime.Elapsed < _resume.Window
                && _resume.Configuration == _queueConfigurationToken && _resume.Receiver.Id == receiver.Id
                && _resume.Receiver.Address == receiver.Address && _resume.Receiver.Port == receiver.Port;
        }

        /// <summary>
        /// Turns a dropped connection into a retained resume instead of a stop. Only a finished
        /// start that held media ownership, on the current session and generation, qualifies, and a
        /// zero or negative ResumeWindow disables it. Returns false when any condition fails.
        /// </summary>
        private bool RetainDroppedCast(CastSession session, int gen)
        {
            CastRun deadRun;
            CastHolderLease deadLease;
            RetainedCast retained;
            lock (_lock)
            {
                if (!_active || _gen != gen || session != _session || _stopping || _resuming
                    || _startDone == null || !_startDone.Task.IsCompleted
                    || !session.HasMediaOwnership || _items == null || _commands == null
                    || session.Last == null || ResumeWindow <= TimeSpan.Zero) return false;
                retained = new RetainedCast
                {
                    Receiver = Copy(_receiver), Application = session.SessionId, Transport = session.TransportId,
                    Media = session.Last.MediaSessionId, Joined = _joined, Configuration = _queueConfigurationToken,
                    Expires = Now().Add(ResumeWindow), Window = ResumeWindow
                };
                _resume = retained;
                // Position is frozen before the run is dropped, so a resume and any later report
                // start from where playback was.
                _posMs = PositionNowLocked(Now()); _posAt = Now(); DisarmCueEndLocked();
                deadRun = _run; deadLease = _holderLease; _run = null; _session = null; _holderLease = null;
                _active = false; _state = "IDLE"; _updated = Now();
                _idsAskInFlight = false;
                _lastError = "Receiver connection lost. Select the same speaker within two minutes to resume control.";
            }
            // Closing the run and releasing the lease happen outside the lock; a release failure
            // is only logged.
            if (deadRun != null) CloseRun(deadRun);
            if (deadLease != null && _s.ReleaseHolder != null)
            {
                try { _s.ReleaseHolder(deadLease); }
                catch (Exception e) { _log.Invoke("cast: releasing dropped holder failed: " + e.Message); }
            }
            _log.Invoke("cast: receiver connection lost; retaining its queue for bounded resume without STOP");
            // Not awaited, because expiry runs on its own timer.
            ExpireResumeAsync(retained);
            Publish(force: true);
            return true;
        }

        /// <summary>
        /// Ends a retained resume after its window. The report gate is taken before the state lock,
        /// and reports are emitted after that lock is released. The reference check leaves alone a
        /// resume that was taken up, replaced or abandoned meanwhile.
        /// </summary>
        private async Task ExpireResumeAsync(RetainedCast retained)
        {
            await Task.Delay(retained.Window).ConfigureAwait(false);
            lock (_reportGate)
            {
                List<CastPlayReport> reports;
                lock (_lock)
                {
                    if (_active || _resume != retained) return;
                    reports = AbandonResumeLocked();
                    _lastError = "The reconnect window expired. Select the speaker again to check its current session.";
                    _updated = Now();
                }
                Emit(reports);
            }
            _log.Invoke("cast: retained receiver session expired; a later start requires fresh occupancy admission");
            Publish(force: true);
        }

        // A nonterminal send/confirmation failure can also race the new receiver's first reply. This
        // transition removes the current attempt's media authority but retains the ticket, original
        // deadline and original queue for another bounded attempt. Playback continuity is preferred
        // over permitting a public start API to destroy resumable work.
        private bool RetainFailedResume(CastSession session, int gen, RetainedCast retained, string failure)
        {
            CastRun deadRun;
            CastHolderLease deadLease;
            lock (_lock)
            {
                // Session may be null here. The retained deadline is not renewed, so another
                // attempt only gets the time left in the original window.
                if (!_active || _gen != gen || _stopping || (session != null && session.IsRetired)
                    || retained.Expires <= Now() || retained.Lifetime.Elapsed >= retained.Window
                    || retained.Configuration != _queueConfigurationToken || _items == null || _commands == null) return false;
                _posMs = PositionNowLocked(Now()); _posAt = Now(); DisarmCueEndLocked();
                deadRun = _run; deadLease = _holderLease; _run = null; _session = null; _holderLease = null;
                _resume = retained; _resuming = false; _active = false; _state = "IDLE";
                _lastError = failure; _updated = Now(); _idsAskInFlight = false;
            }
            if (deadRun != null) CloseRun(deadRun);
            if (deadLease != null && _s.ReleaseHolder != null)
            {
                try { _s.ReleaseHolder(deadLease); } catch (Exception e) { _log.Invoke("cast: releasing failed-resume holder failed: " + e.Message); }
            }
            _log.Invoke("cast: reconnect did not answer; retaining the original queue and deadline for another attempt");
            return true;
        }

        /// <summary>
        /// Drops the retained queue. The current item is reported once, with the frozen position,
        /// unless it was already reported or is gone from the queue; deferred reports follow.
        /// Callers emit the list after releasing the lock.
        /// </summary>
        private List<CastPlayReport> AbandonResumeLocked()
        {
            var reports = new List<CastPlayReport>();
            if (_resume == null) return reports;
            if (!_reported && FindLocked(_curId) != null)
            {
                _reported = true;
                Add(reports, ReportLocked(_curId, false, true, _posMs));
            }
            Add(reports, TakeDeferredLocked());
            _resume = null;
            ClearQueueModelLocked();
            _curId = 0; _curContentId = null; _lastCurrent = null; _posMs = 0;
            return reports;
        }

        private void ClearQueueModelLocked()
        {
            // End runs before the reference is dropped, so the command queue is closed, not just
            // forgotten.
            _items = null; _commands?.End(); _commands = null; ClearNativeBindingsLocked(); _pendingInserts.Clear(); _playNow.Clear(); _pendingAskFailures = 0;
        }

        // ---- the occupancy gate -------------------------------------------
        //
        // An occupied speaker is only replaced after an explicit, short-lived confirmation that
        // is bound to that receiver, the session observed on it and the caller that asked.
        private void AdmitReceiverStart(CastReceiver receiver, CastReceiverObservation observation, string confirmation, string callerContext, CastSession session, int gen)
        {
            lock (_lock)
            {
                // Without a policy, an occupied speaker needs confirmation and a free one is
                // allowed. The receiver key is id, address and port. A missing caller context
                // counts as the single "in-process" caller, so a token issued to one caller is
                // refused to another.
                if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                if (_queueModeChanging || ConfigurationPendingLocked) throw new CastQueueCommandException("CAST_MODE_CHANGING", "Wait for the queue ownership check before starting a cast.");
                StartDecision decision = StartPolicy == null ? (observation.Occupied ? StartDecision.Confirm : StartDecision.Allow) : StartPolicy(observation);
                if (decision == StartDecision.Deny) throw new CastTakeoverException("CAST_TAKEOVER_DENIED", "This controller does not permit replacing the speaker's session.");
                DateTime now = Now();
                string key = receiver.Id + "|" + receiver.Address + "|" + receiver.Port;
                string caller = callerContext ?? "in-process";
                // The own-leftover shortcut applies only when no confirmation came; a supplied one
                // still goes through the token checks.
                if (decision == StartDecision.Confirm && confirmation == null && OwnLeftoverApplicationLocked(key, observation))
                {
                    _log.Invoke("cast: the speaker still has this controller's own application launched and nothing playing in it; starting without a replacement prompt");
                    decision = StartDecision.Allow;
                }
                if (confirmation != null)
                {
                    if (!_takeoverConsents.TryGetValue(confirmation, out TakeoverConsent consent) || consent.Expires <= now || consent.Receiver != key || consent.Caller != caller)
                        throw new CastTakeoverException("CAST_TAKEOVER_INVALID", "The replacement confirmation expired or is no longer valid. Select the speaker again.");
                    // The token is spent before the observation check, so a changed session burns
                    // it and the speaker must be selected again.
                    _takeoverConsents.Remove(confirmation);
                    if (consent.Observation != observation.Identity)
                        throw new CastTakeoverException("CAST_TAKEOVER_CHANGED", "The speaker's session changed. Select the speaker again before deciding whether to replace it.");
                    _log.Invoke("cast: explicit receiver replacement accepted");
                    AdmittedLocked(session, key);
                    return;
                }
                if (decision == StartDecision.Allow) { AdmittedLocked(session, key); return; }
                // Expired tokens are purged first. At 32 outstanding, the one closest to expiry is
                // evicted so the table stays bounded.
                foreach (string stale in _takeoverConsents.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray()) _takeoverConsents.Remove(stale);
                if (_takeoverConsents.Count >= 32) _takeoverConsents.Remove(_takeoverConsents.OrderBy(p => p.Value.Expires).First().Key);
                byte[] tokenBytes = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(tokenBytes);
                // 32 random bytes become 64 lowercase hex characters.
                string token = BitConverter.ToString(tokenBytes).Replace("-", "").ToLowerInvariant();
                // Tokens live 60 seconds.
                DateTime expires = now.AddSeconds(60);
                _takeoverConsents.Add(token, new TakeoverConsent { Receiver = key, Observation = observation.Identity, Caller = caller, Expires = expires, JoinMedia = observation.JoinMediaSessionId });
                _log.Invoke("cast: occupied receiver; explicit replacement confirmation required");
                throw new CastTakeoverException("CAST_TAKEOVER_REQUIRED", (observation.CanJoin ? "Join to control the existing queue. " : "This speaker already has a Cast session. ") + "Replacing it will interrupt that session and replace its queue with this machine's queue.", receiver.Id, observation, token, expires);
            }
        }

        private void AdmittedLocked(CastSession session, string receiverKey)
        {
            _admittedSession = session;
            _admittedReceiver = receiverKey;
        }

        // Eligible ONLY on the cold path where the start machinery alone knows the leftover is
        // this controller's own: the admitted session, its own application id on the speaker,
        // nothing playing in it and no live media session.
        private bool OwnLeftoverApplicationLocked(string receiverKey, CastReceiverObservation observation)
        {
            // Requires an earlier admission on this same receiver key and a confirmed media
            // inspection. That inspection must show no joinable media and exactly one application,
            // which must carry the fixed application id and be recognised by the admitted session
            // as its own.
            if (_admittedSession == null || _admittedReceiver != receiverKey) return false;
            if (!observation.MediaInspectionConfirmed || observation.JoinMediaSessionId > 0 || observation.Applications.Count != 1) return false;
            CastReceiverObservation.Application app = observation.Applications[0];
            return app.AppId == "CC1AD845" && _admittedSession.IsOwnUnreleasedApplication(app);
        }

        private int AdmitReceiverJoin(CastReceiver receiver, CastReceiverObservation observation, string confirmation, string callerContext, CastSession session, int gen)
        {
            lock (_lock)
            {
                // Returns 0 when no confirmation was given, meaning no join. Otherwise the token
                // must match receiver key and caller exactly as in start admission, and it is
                // spent on use. It yields the media session id recorded when it was issued, so a
                // token issued without live media cannot join.
                if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                if (confirmation == null) return 0;
                if (!_takeoverConsents.TryGetValue(confirmation, out TakeoverConsent consent) || consent.Expires <= Now() || consent.Receiver != receiver.Id + "|" + receiver.Address + "|" + receiver.Port || consent.Caller != (callerContext ?? "in-process"))
                    throw new CastTakeoverException("CAST_TAKEOVER_INVALID", "The speaker check expired. Select the speaker again.");
                _takeoverConsents.Remove(confirmation);
                if (consent.Observation != observation.Identity)
                    throw new CastTakeoverException("CAST_TAKEOVER_CHANGED", "The speaker's session changed. Select the speaker again.");
                if (consent.JoinMedia <= 0) throw new CastTakeoverException("CAST_JOIN_UNAVAILABLE", "The speaker check did not find live playback to join.");
                return consent.JoinMedia;
            }
        }
    }
}
