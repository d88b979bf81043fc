using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        private async Task<CastQueueReceipt> StopNativeAsync(string sessionId, string requestId, long positionMs)
        {
            CastSession session; int generation; CastCommandQueue commands;
            Func<Task> stopMedia;
            CastQueueReceipt receipt;
            lock (_lock)
            {
                session = Session(null);
                RequireNativeSessionLocked(session);
                RequireNativePlaybackAuthorityLocked();
                commands = _commands;
                generation = _gen;
                receipt = commands.SelectNativeControl(sessionId, requestId, "stop", positionMs, _curId, 0);
                RequireSelection(receipt);
                if (receipt.Decision == CastQueueDecision.Duplicate) return receipt;
                _nativeStopCommands = commands;
                stopMedia = session.CapturePlaybackStop();
            }
            try
            {
                var stopping = Task.Run(async () =>
                {
                    Task request;
                    lock (_selectionDispatch)
                    {
                        lock (_lock)
                        {
                            if (!StillStartingLocked(session, generation) || !ReferenceEquals(commands, _commands))
                                throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The media changed before native Stop.");
                        }
                        request = stopMedia();
                    }
                    await request.ConfigureAwait(false);
                });
                if (!ReferenceEquals(await Task.WhenAny(stopping, Task.Delay(StopGraceDeadline)).ConfigureAwait(false), stopping))
                {
                    stopping.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    CastRun inactive;
                    TearDown(generation, false, false, out inactive, commands: commands);
                    throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED",
                        "The speaker did not acknowledge native Stop. Check Cast Control.");
                }
                await stopping.ConfigureAwait(false);
                commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Acknowledged);
                return new CastQueueReceipt(
                    CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences, null,
                    null, receipt.SelectedItemId, CastSelectionOutcome.Acknowledged);
            }
            catch
            {
                commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Uncertain);
                Publish(true);
                throw;
            }
        }
        private void RequireNativePlaybackAuthorityLocked()
        {
            if (!_musicBeeOwned || _joined || _queueModeChanging)
                throw new CastQueueCommandException("CAST_NATIVE_MODE_REQUIRED", "Native playback needs confirmed MusicBee ownership.");
        }
        private void RequireNativePlaybackModeLocked()
        {
            RequireNativeSourceLocked();
            if (_nativeProjection != null)
                throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "Wait for MusicBee's queue and the speaker to finish synchronizing.");
        }
        private void RequireNativeSourceLocked()
        {
            RequireNativePlaybackAuthorityLocked();
            if (!_nativeSourceAuthoritative)
                throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "Wait for MusicBee's queue and the speaker to finish synchronizing.");
        }
        private NativeCastQueueObservation ReadNativeForPlayback(CastSession session, out bool editPending)
        {
            lock (_lock)
            {
                RequireNativeSessionLocked(session); RequireNativeSourceLocked();
                editPending = _nativeProjection != null;
            }
            try
            {
                return _s.ReadNativeQueueUpdate != null
                    ? _s.ReadNativeQueueUpdate(CastQueueWindow)
                    : _s.ReadNativeQueueObservation?.Invoke(null, 0, CastQueueWindow);
            }
            catch (Exception e) when (editPending && !(e is CastQueueCommandException))
            {
                try { _log("cast mirror: the read that would confirm the last native queue edit was refused: " + e.Message); }
                catch { }
                throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
                    "MusicBee's queue could not be read to confirm the last queue edit: " + e.Message);
            }
        }
        private void ConfirmPendingEditForPlaybackLocked(NativeCastQueueObservation observed,
            List<CastItem> metadata)
        {
            if (_nativeProjection == null) return;
            if (observed != null && metadata != null && ConfirmNativeProjectionLocked(observed))
            {
                HydrateNativeBindingsLocked(metadata);
                try { _log("cast mirror: the last native queue edit was confirmed by a playback read; observation=" + observed.Observation); }
                catch { }
                return;
            }
            throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
                "MusicBee has not confirmed the last queue edit; following resumes once its queue shows that edit.");
        }
        private int ResolveNativePlayback(CastSession session, NativePlaybackSelection target)
        {
            bool editPending;
            var observed = ReadNativeForPlayback(session, out editPending);
            if (observed == null || observed.Observation != target.Observation
                || observed.CurrentIndex != target.PhysicalIndex)
                throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED",
                    "MusicBee's current queue entry changed before playback could be selected.");
            var metadata = ValidateNativeWindow(observed, null, 0, CastQueueWindow, false);
            lock (_lock)
            {
                RequireNativeSessionLocked(session); RequireNativeSourceLocked();
                ConfirmPendingEditForPlaybackLocked(observed, metadata);
                RequireNativePlaybackModeLocked();
                ApplyNativeObservationLocked(observed);
                if (!_nativeByPhysical.ContainsKey(target.PhysicalIndex))
                    _nativeByPhysical.Add(target.PhysicalIndex, new NativeBinding {
                        Source = new CastNativeSourceReference(
                            observed.Observation, target.PhysicalIndex, observed.Rows[target.PhysicalIndex])
                    });
                HydrateNativeBindingsLocked(metadata);
                var binding = _nativeByPhysical[target.PhysicalIndex];
                target.Binding = binding;
                if (binding.Metadata != null && binding.ReceiverToken == null)
                {
                    target.NeedsInsertion = true;
                    return 0;
                }
                if (binding.Metadata == null
                    || !binding.Metadata.ReceiverItemId.HasValue
                    || _nativeConfirmedIds == null
                    || !_nativeConfirmedIds.TryGetValue(binding.Metadata.ReceiverItemId.Value, out var confirmedUrl)
                    || confirmedUrl != binding.Metadata.StreamUrl
                    || !ReferenceEquals(NativeReceiverBindingLocked(FindLocked(binding.Metadata.ReceiverItemId.Value)), binding))
                    throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "That MusicBee entry is not yet confirmed in the speaker's queue.");
                target.ContentId = confirmedUrl;
                return binding.Metadata.ReceiverItemId.Value;
            }
        }
        private async Task<int> InsertNativePlaybackAsync(CastSession session, NativePlaybackSelection target,
            StartClock clock = null)
        {
            var sent = target.Binding.Metadata;
            Action<List<CastItem>> stamp = batch =>
            {
                if (batch == null) return;
                for (int i = batch.Count - 1; i >= 0; i--)
                {
                    var item = batch[i];
                    if (item.StreamUrl != target.ContentId || item.CueTrack != sent.CueTrack || item.QueueItemId == 0)
                        continue;
                    sent.ReceiverItemId = item.QueueItemId;
                    if (item.ReceiverOccurrenceToken != null) sent.ReceiverOccurrenceToken = item.ReceiverOccurrenceToken;
                    if (item.ReceiverQueueEpoch != null) sent.ReceiverQueueEpoch = item.ReceiverQueueEpoch;
                    if (item.Title != null) sent.Title = item.Title;
                    if (item.Artist != null) sent.Artist = item.Artist;
                    break;
                }
            };
            await Task.Run(() => WriteQueue(session, clock, new List<CastItem> { sent }, CastQueueWritePurpose.PlayNow,
                target.BeforeIndex)).ConfigureAwait(false);
            Sync(session, new List<CastItem> { sent }, stamp);
            bool identified;
            lock (_lock) identified = sent.ReceiverItemId.HasValue;
            if (!identified)
            {
                AskedQueue follow;
                follow = await AskForItemsAsync(session, "cast: native Play Now is awaiting its receiver identity").ConfigureAwait(false);
                Sync(session, null, list => { }, follow.Items);
            }
            int id;
            bool refused;
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                if (!sent.ReceiverItemId.HasValue)
                    throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED",
                        "The speaker has not confirmed the inserted MusicBee entry. Check Cast Control.");
                id = sent.ReceiverItemId.Value;
                RequireNativePlaybackBindingLocked(target, id);
                target.Binding.NativePlaybackInsertion = false;
                var st = session.Last;
                refused = st != null && st.PlayerState == "IDLE" && st.IdleReason == "ERROR"
                    && (st.CurrentItemId == id || (st.CurrentItemId == 0 && _curId == id));
            }
            CheckPlayNowRefusal(session, sent);
            if (refused)
                throw new CastRefusedException("MEDIA_ERROR",
                    "The speaker could not play the selected MusicBee track. Cast Control shows its retry or skip.");
            return id;
        }
        private void ResetAbsentNativePlaybackLocked(CastItem item)
        {
            var binding = NativeReceiverBindingLocked(item);
            if (binding == null || !binding.NativePlaybackInsertion) return;
            _nativeByContent.Remove(item.StreamUrl);
            binding.NativePlaybackInsertion = false; binding.ReceiverToken = null;
            binding.Metadata = Copy(item); binding.Metadata.ReceiverOccurrenceToken = null;
            binding.Metadata.ReceiverItemId = null;
            _log("cast: native insertion is confirmed absent; a new native request may select the row, the old request remains retained");
        }
        private void RequireNativePlaybackBindingLocked(NativePlaybackSelection target, int itemId)
        {
            RequireNativePlaybackModeLocked();
            if (target.Binding == null || _nativeConfirmedIds == null
                || !_nativeConfirmedIds.TryGetValue(itemId, out var url) || url != target.ContentId
                || !ReferenceEquals(NativeReceiverBindingLocked(FindLocked(itemId)), target.Binding))
                throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The speaker no longer confirms that MusicBee queue entry. Refresh before choosing it again.");
        }
        private bool NativeMirrorErrorLocked(string message)
        {
            if (_nativeMirrorError == message) return false;
            _nativeMirrorError = message;
            _updated = Now();
            try { _log("cast native mirror: " + (message ?? "confirmed")); }
            catch { }
            return true;
        }
        private bool ConfirmNativeProjectionLocked(NativeCastQueueObservation observed)
        {
            var pending = _nativeProjection;
            if (pending == null || !pending.Edit.MatchesResult(observed)) return false;
            var physical = new Dictionary<int, NativeBinding>();
            for (int i = 0; i < pending.Edit.OldIndexByNewRow.Count; i++)
            {
                int oldIndex = pending.Edit.OldIndexByNewRow[i];
                NativeBinding binding;
                if (oldIndex < 0) binding = pending.Added[-oldIndex - 1];
                else if (!pending.Before.TryGetValue(oldIndex, out binding)) continue;
                physical.Add(i, binding);
            }
            PublishNativeMappingLocked(observed, physical);
            _nativeProjection = null;
            NativeMirrorErrorLocked(null);
            _dirty = true;
            return true;
        }
        private NativeProjection PlanNativeProjectionLocked()
        {
            var observation = _nativeObservation;
            var snapshot = _commands.Snapshot;
            var wanted = snapshot.Upcoming.Select(i => _queueBindings[i.Id]).ToList();
            var current = NativeReceiverBindingLocked(FindLocked(_curId));
            if (current != null && !wanted.Contains(current)) wanted.Insert(0, current);
            var mapped = new HashSet<NativeBinding>(_nativeByPhysical.Values);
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
                var order = observation.PlayOrder.Where(i => i != observation.CurrentIndex && _nativeByPhysical.ContainsKey(i)).Distinct().ToList();
                var desired = new HashSet<NativeBinding>(wanted);
                desired.UnionWith(ReplayableAfterCursorLocked().Select(NativeReceiverBindingLocked));
                // Only consumed rows that are no longer wanted are removed.
                int removalIndex = order.FindIndex(i => !desired.Contains(_nativeByPhysical[i]) && _nativeByPhysical[i].Consumed);
                if (removalIndex >= 0) edit = NativeCastQueueProjection.Remove(observation, order[removalIndex]);
                else
                {
                    var indexByBinding = order.ToDictionary(i => _nativeByPhysical[i], i => i);
                    var desiredIndices = wanted.Where(indexByBinding.ContainsKey).Select(b => indexByBinding[b]).ToList();
                    var desiredSet = new HashSet<int>(desiredIndices);
                    var retained = order.Where(desiredSet.Contains).ToList();
                    int prefix = 0;
                    while (prefix < desiredIndices.Count && retained[prefix] == desiredIndices[prefix]) prefix++;
                    if (prefix == desiredIndices.Count)
                    {
                        _nativeProjectionRevision = snapshot.Revision;
                        NativeMirrorErrorLocked(null);
                        return null;
                    }
                    int after = retained[prefix];
                    var contiguous = new List<int> { desiredIndices[prefix] };
                    for (int i = prefix + 1; i < desiredIndices.Count && desiredIndices[i] != after && desiredIndices[i] == contiguous.Last() + 1; i++)
                        contiguous.Add(desiredIndices[i]);
                    edit = NativeCastQueueProjection.Move(observation, contiguous, after);
                }
            }
            return new NativeProjection { Edit = edit, Before = new Dictionary<int, NativeBinding>(_nativeByPhysical), Added = added };
        }
        private bool ProjectNativeQueue(CastSession session)
        {
            NativeProjection pending;
            if (_s.ProjectNativeQueue == null) return false;
            string before;
            NativeCastQueueProjectionResult result;
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                if (_queueMode == CastQueueMode.Dedicated || _nativeImportDeferred || _nativeProjection != null) return false;
                before = _nativeMirrorError;
                pending = PlanNativeProjectionLocked();
                if (pending == null) return before != _nativeMirrorError;
            }
            if (pending.Edit.AppendFileUrls != null)
            {
                try
                {
                    var sources = _s.ReadNativeAppendSources?.Invoke(pending.Edit);
                    if (sources == null || sources.Count != pending.Added.Length
                        || sources.Where((row, i) => row == null || row.RawUrl != pending.Added[i].RemoteSource.Url).Any())
                        throw new InvalidOperationException("ordinary source identity is unavailable");
                    pending.Edit = NativeCastQueueProjection.Append(pending.Edit.Expected, sources);
                }
                catch (Exception e)
                {
                    lock (_lock)
                    {
                        if (!ReferenceEquals(session, _session) || !_active || _stopping) return false;
                        if (e is CastQueueChangedException) _dirty = true;
                        return NativeMirrorErrorLocked("MusicBee queue mirror could not verify the append sources; no native write sent. The Cast request is retained.");
                    }
                }
            }
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || !_active || _stopping) return false;
                if (!ReferenceEquals(pending.Edit.Expected, _nativeObservation))
                {
                    _dirty = true;
                    return false;
                }
                _nativeProjection = pending;
            }
            try { result = _s.ProjectNativeQueue(pending.Edit); }
            catch (Exception e)
            {
                try { _log("cast native mirror: projection reply unavailable: " + e.GetType().Name); }
                catch { }
                result = null;
            }
            lock (_lock)
            {
                if (!ReferenceEquals(pending, _nativeProjection)) return false;
                if (!ReferenceEquals(session, _session) || !_active || _stopping)
                {
                    if (result != null && (pending.Edit.MatchesResult(result.Observation)
                        || result.Outcome == NativeCastProjectionOutcome.Changed
                        || result.Outcome == NativeCastProjectionOutcome.Unavailable
                        || result.Outcome == NativeCastProjectionOutcome.Refused)) _nativeProjection = null;
                    return false;
                }
                if (result != null && ConfirmNativeProjectionLocked(result.Observation)) return true;
                if (result != null && (result.Outcome == NativeCastProjectionOutcome.Changed
                    || result.Outcome == NativeCastProjectionOutcome.Unavailable
                    || result.Outcome == NativeCastProjectionOutcome.Refused))
                {
                    _nativeProjection = null;
                    if (result.Outcome == NativeCastProjectionOutcome.Changed) _dirty = true;
                    return NativeMirrorErrorLocked(result.Outcome == NativeCastProjectionOutcome.Changed
                        ? "MusicBee queue changed before the mirror write; reading the console edit before continuing."
                        : "MusicBee queue mirror is unavailable or refused the edit. The Cast request is retained.");
                }
                // Do not reissue while the original edit is still unconfirmed.
                _dirty = true;
                return NativeMirrorErrorLocked("Waiting for MusicBee to confirm its queue update; no additional native queue writes sent.");
            }
        }
        private void DescribeStrictFailureLocked(NativeCastQueueObservation before,
            NativeCastQueueObservation after, NativeCastQueueDelta delta)
        {
            try
            {
                if (_diagnosticSession != _commands.SessionId || _diagnosticBefore == null
                    || _diagnosticAfter == null
                    || !SameRows(_diagnosticBefore, before) || !SameRows(_diagnosticAfter, after))
                {
                    _diagnosticSession = _commands.SessionId;
                    _diagnosticBefore = before;
                    _diagnosticAfter = after;
                    _nativeComparisonId++;
                    _log("cast mirror: strict row match refused; MusicBee's queue followed by pairing; session=" + _diagnosticSession + "; comparison=" + _nativeComparisonId + "; reason=" + delta.DiagnosticCode + "; " + delta.DiagnosticIndices + "; saved=" + before.Observation + "; read=" + after.Observation + "; oldCount=" + before.Rows.Count + "; newCount=" + after.Rows.Count);
                }
                // Emit the comparison trace once per actual comparison.
                if (_tracedNativeComparisonId != _nativeComparisonId && _s.NativeTrace != null && _s.NativeTraceEnabled?.Invoke() == true)
                {
                    _s.NativeTrace("cast native comparison; session=" + _diagnosticSession + "; comparison=" + _nativeComparisonId
                        + "; " + delta.DescribeComparison(before, after));
                    _tracedNativeComparisonId = _nativeComparisonId;
                }
            }
            catch { }
        }
        public CastQueueReceipt Enqueue(string sessionId, string requestId, CastQueuePosition position,
            IReadOnlyList<CastQueueSource> sources)
        {
            if (sources == null) throw new ArgumentNullException("sources");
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
                        _queueBindings.Add(occurrence.Id, new NativeBinding { OccurrenceId = occurrence.Id, RemoteSource = clone[i] });
                    }
                    _dirty = true; _updated = Now();
                }
            }
            if (receipt.Decision == CastQueueDecision.Accepted || receipt.Decision == CastQueueDecision.Duplicate)
            {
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
