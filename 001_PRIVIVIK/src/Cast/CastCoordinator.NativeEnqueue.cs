/*
 * Plans and applies edits that keep MusicBee's native play queue in step with the Cast command
 * queue, using bindings that link command occurrences to physical queue rows. Enqueue admits new
 * sources under the lock, records a binding for each accepted occurrence, then starts an
 * out-of-lock reconciliation and publishes state. PlanNativeProjectionLocked, which expects the
 * lock to be held, compares the wanted bindings with the observed native play order and returns at
 * most one edit per call: an append, a removal or a move. It returns null when nothing can be done
 * yet or when the native queue already matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        private NativeProjection PlanNativeProjectionLocked()
        {
            var observation = _nativeObservation;
            var snapshot = _commands.Snapshot;
            // The wanted order is the upcoming occurrences, with the current item's binding put
            // first if it is not already among them.
            var wanted = snapshot.Upcoming.Select(i => _queueBindings[i.Id]).ToList();
            var current = NativeReceiverBindingLocked(FindLocked(_curId));
            if (current != null && !wanted.Contains(current)) wanted.Insert(0, current);
            var mapped = new HashSet<NativeBinding>(_nativeByPhysical.Values);
            // Only bindings with a remote source and no native row are appended, and at most
            // CastQueueWindow of them per edit.
            var added = wanted.Where(b => !mapped.Contains(b) && b.Source == null && b.RemoteSource != null).Take(CastQueueWindow).ToArray();
            NativeCastQueueProjection edit;
            if (added.Length > 0)
            {
                if (added.Any(b => b.RemoteSource.CueTrack > 0))
                {
                    NativeMirrorErrorLocked("MusicBee queue mirror is waiting: a virtual CUE track cannot be appended through its file-only queue API. The Cast request is retained.");
                    return null;
                }
                // File-only API: append the whole batch in one edit.
                edit = NativeCastQueueProjection.AppendFiles(observation, added.Select(b => b.RemoteSource.Url).ToArray());
            }
            else
            {
                // The current row is excluded, so it is never removed or moved by this plan.
                var order = observation.PlayOrder.Where(i => i != observation.CurrentIndex && _nativeByPhysical.ContainsKey(i)).Distinct().ToList();
                var desired = new HashSet<NativeBinding>(wanted);
                // Bindings still replayable after the cursor count as desired, so their rows
                // survive removal even when they are not upcoming.
                desired.UnionWith(ReplayableAfterCursorLocked().Select(NativeReceiverBindingLocked));
                // Only consumed rows that are no longer wanted are removed.
                int removalIndex = order.FindIndex(i => !desired.Contains(_nativeByPhysical[i]) && _nativeByPhysical[i].Consumed);
                if (removalIndex >= 0) edit = NativeCastQueueProjection.Remove(observation, order[removalIndex]);
                else
                {
                    var indexByBinding = order.ToDictionary(i => _nativeByPhysical[i], i => i);
                    // These are the physical indices of the mapped wanted bindings, in wanted
                    // order.
                    var desiredIndices = wanted.Where(indexByBinding.ContainsKey).Select(b => indexByBinding[b]).ToList();
                    var desiredSet = new HashSet<int>(desiredIndices);
                    var retained = order.Where(desiredSet.Contains).ToList();
                    int prefix = 0;
                    while (prefix < desiredIndices.Count && retained[prefix] == desiredIndices[prefix]) prefix++;
                    // A full prefix match, including the case of no mapped wanted rows, means the
                    // native order is already right, so the snapshot revision is recorded as
                    // projected and any mirror error is cleared.
                    if (prefix == desiredIndices.Count)
                    {
                        _nativeProjectionRevision = snapshot.Revision;
                        NativeMirrorErrorLocked(null);
                        return null;
                    }
                    // Continuing the example, after is 5 and the run is [7], because the next
                    // desired index, 5, is not 8.
                    int after = retained[prefix];
                    var contiguous = new List<int> { desiredIndices[prefix] };
                    for (int i = prefix + 1; i < desiredIndices.Count && desiredIndices[i] != after && desiredIndices[i] == contiguous.Last() + 1; i++)
                        contiguous.Add(desiredIndices[i]);
                    edit = NativeCastQueueProjection.Move(observation, contiguous, after);
                }
            }
            // Before is a copy of the row-to-binding map taken when the plan was made.
            return new NativeProjection { Edit = edit, Before = new Dictionary<int, NativeBinding>(_nativeByPhysical), Added = added };
        }
        public CastQueueReceipt Enqueue(string sessionId, string requestId, CastQueuePosition position,
            IReadOnlyList<CastQueueSource> sources)
        {
            if (sources == null) throw new ArgumentNullException("sources");
            // Copying the sources to an array fixes the list that is both passed to the command
            // queue and indexed when the bindings are built.
            var clone = sources.ToArray();
            CastQueueReceipt receipt;
            lock (_lock)
            {
                if (!_active || _stopping || _commands == null) throw new InvalidOperationException("no cast is active");
                if (_joined) RequireRemoteQueueWriteLocked();
                if (_resuming || !_nativeSourceAuthoritative || _items == null || _s.ReadQueueSource == null)
                    throw new CastQueueCommandException("CAST_CONTROLLER_UNAVAILABLE", "Wait for this cast to finish connecting before adding tracks.");
                receipt = _commands.EnqueueSources(sessionId, requestId, position, clone,
                    !_queueModeChanging && !ConfigurationPendingLocked && _queueMode == CastQueueMode.Shared);
                if (receipt.Decision == CastQueueDecision.AdmissionClosed) RequireRemoteQueueWriteLocked();
                if (receipt.Decision == CastQueueDecision.Accepted)
                {
                    for (int i = 0; i < receipt.Occurrences.Count; i++)
                    {
                        var occurrence = receipt.Occurrences[i];
                        // Each occurrence is paired with the source at the same position in the
                        // copied array.
                        _queueBindings.Add(occurrence.Id, new NativeBinding { OccurrenceId = occurrence.Id, RemoteSource = clone[i] });
                    }
                    _dirty = true; _updated = Now();
                }
            }
            if (receipt.Decision == CastQueueDecision.Accepted || receipt.Decision == CastQueueDecision.Duplicate)
            {
                // Reconciliation runs outside the lock. If it faults, only the base exception's
                // type name is logged, and any failure while logging is swallowed.
                Task.Run(() => OnMusicBeeQueueChangedAsync()).ContinueWith(t =>
                {
                    try { _log("cast controller: admitted source reconciliation failed: " + t.Exception.GetBaseException().GetType().Name); }
                    catch { }
                }, TaskContinuationOptions.OnlyOnFaulted);
                Publish(true);
            }
            return receipt;
        }
    }
}
