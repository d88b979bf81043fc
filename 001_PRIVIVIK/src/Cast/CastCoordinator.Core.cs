using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    // The coordinator's own bookkeeping the other parts call: the status fold, reports, phases,
    // publishing, the cue-end timer, the mirror schedule and the receiver queue reads.
    public sealed partial class CastCoordinator
    {
        private const int SeekCommand = 2;

        /// <summary>The cast's copy of a receiver item, or null. Under _lock.</summary>
        private CastItem FindLocked(int id)
            => id == 0 || _items == null ? null : _items.Find(i => i.ReceiverItemId == id);

        private static void Add(List<CastPlayReport> to, CastPlayReport report)
        {
            if (report != null) to.Add(report);
        }

        /// <summary>Hands reports to MusicBee's play counting, in order; one that fails is logged and the rest go on.
        /// Callers hold _reportGate and not _lock.</summary>
        private void Emit(List<CastPlayReport> reports)
        {
            if (reports == null || _s.RecordPlay == null) return;
            foreach (var report in reports)
            {
                try { _s.RecordPlay(report); }
                catch (Exception e) { _log("cast: recording a play failed: " + e.Message); }
            }
        }

        /// <summary>The play report for a receiver item left at a position; callers keep _reported. Under _lock.</summary>
        private CastPlayReport ReportLocked(int id, bool finished, bool abandoned, long positionMs)
        {
            var item = FindLocked(id);
            if (item == null) return null;
            long duration = CurrentDurationLocked(item) ?? item.DurationMs;
            long position = Math.Max(0, positionMs - item.CueStartMs);
            if (finished && duration > 0) position = duration;
            return new CastPlayReport
            {
                Url = item.Url, CueStartMs = item.CueStartMs, IsCueTrack = item.CueTrack > 0,
                DurationMs = duration, PositionMs = duration > 0 ? Math.Min(position, duration) : position,
                Abandoned = abandoned && !finished
            };
        }

        /// <summary>The receiver's position now, run forward from its last status while it plays. Under _lock.</summary>
        private long PositionNowLocked(DateTime now)
        {
            if (_state != "PLAYING") return _posMs;
            var run = (long)((now - _posAt).TotalMilliseconds * _rate);
            return _posMs + Math.Max(0, run);
        }

        /// <summary>The length the receiver reports for its current item, else the item's own. Under _lock.</summary>
        private long? CurrentDurationLocked(CastItem item)
        {
            if (item == null) return null;
            if (item.CueTrack == 0 && item.ReceiverItemId == _curId && _receiverDurationMs.HasValue) return _receiverDurationMs;
            return item.DurationMs > 0 ? item.DurationMs : (long?)null;
        }

        private bool CanSeekLocked() => (_receiverCommands & SeekCommand) != 0;

        internal Action NativeResolutionBegin;

        /// <summary>Starts a cast to one receiver (see StartCastAsync). The start token is the queue configuration
        /// the caller saw; a different current one refuses the start.</summary>
        public Task StartAsync(CastReceiver receiver, TimeSpan timeout, TimeSpan spent, string expectedConfigurationToken = null,
            string takeoverConfirmation = null, string callerContext = null, bool joinExisting = false, bool musicBeeOwned = false,
            bool connectOnly = false, CancellationToken cancellationToken = default, Action<string> destinationReserved = null,
            CastControllerIdentity controller = null, string startSource = "unknown", bool resumeExisting = false)
            => StartCastAsync(receiver, timeout, callerContext, connectOnly, musicBeeOwned, joinExisting, takeoverConfirmation,
                resumeExisting, expectedConfigurationToken, controller, startSource, spent, destinationReserved, cancellationToken);

        /// <summary>A caller gave up on a start: the start of that generation is stopped.</summary>
        private void CancelStart(int gen)
        {
            _log("cast: the start was cancelled by its caller");
            _ = StopCoreAsync(gen, false, null, null).ContinueWith(t =>
                _log("cast: stopping a cancelled start failed: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static bool MatchesResume(RetainedCast resume, CastReceiverObservation.Application app)
            => app.AppId == CastSession.DefaultMediaReceiver && app.SessionId == resume.Application && app.TransportId == resume.Transport;

        /// <summary>Whether this start already tried converting the item and skipped it.</summary>
        private bool WasTried(CastItem item, int gen)
        {
            lock (_lock) return _gen == gen && _skipped.Exists(s => s.Url == item.Url && s.Reason == "convert");
        }

        /// <summary>The session must still be this live cast's own. Under _lock.</summary>
        private void RequireNativeSessionLocked(CastSession session)
        {
            if (!_active || _stopping || session == null || !ReferenceEquals(session, _session) || session.IsRetired)
                throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The cast session changed. Refresh its queue and try again.");
        }

        /// <summary>Reads MusicBee's queue, follows it in the command queue and gives the receiver list it asks for:
        /// the speaker's current item, then the upcoming occurrences.</summary>
        private ControllerWindow ReadControllerWindow(CastSession session)
        {
            var observed = _s.ReadNativeQueueObservation(null, 0, CastQueueWindow);
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                if (observed == null || observed.Rows.Count == 0)
                    return new ControllerWindow { NativeCleared = true, Revision = _commands.Snapshot.Revision };
            }
            var window = ValidateNativeWindow(observed, null, 0, CastQueueWindow);
            lock (_lock)
            {
                RequireNativeSessionLocked(session);
                bool changed = ApplyNativeObservationLocked(observed);
                HydrateNativeBindingsLocked(window);
                var items = new List<CastItem>();
                var cur = FindLocked(_curId);
                if (cur != null) items.Add(cur);
                foreach (var occurrence in _commands.Upcoming.Take(CastQueueWindow))
                    if (_queueBindings.TryGetValue(occurrence.Id, out var binding) && binding.Metadata != null && !items.Contains(binding.Metadata))
                        items.Add(binding.Metadata);
                return new ControllerWindow { Items = items, CurrentId = _curId, Revision = _commands.Snapshot.Revision, MetadataChanged = changed };
            }
        }

        // ---- start phases

        private void EnterPhase(string phase, int gen)
        {
            lock (_lock)
            {
                if (_gen != gen) return;
                _phases.Add(phase);
                _phaseSince[phase] = Now();
                _phaseEnteredAt[phase] = _startWatch.Elapsed;
                _updated = Now();
            }
            Publish(true);
        }

        private void LeavePhase(string phase, int gen)
        {
            lock (_lock)
            {
                if (_gen != gen || !_phases.Remove(phase)) return;
                _phaseSince.Remove(phase);
                if (_phaseEnteredAt.TryGetValue(phase, out var entered)) _phaseTook[phase] = _startWatch.Elapsed - entered;
                _updated = Now();
            }
            Publish(true);
        }

        /// <summary>The latest start phase still open, or null. Under _lock.</summary>
        private string PhaseLocked() => CastStartPhase.Order.LastOrDefault(_phases.Contains);

        /// <summary>How long each finished phase took, for the start log. Under _lock.</summary>
        private string BreakdownLocked()
            => string.Join(", ", CastStartPhase.Order.Where(_phaseTook.ContainsKey)
                .Select(p => p + " " + (long)_phaseTook[p].TotalMilliseconds + "ms"));

        // ---- status

        private CastStatusSnapshot SnapshotLocked(DateTime now)
        {
            var cur = FindLocked(_curId);
            return new CastStatusSnapshot
            {
                Controller = _controller, DestinationId = _destinationId,
                IdlePlaybackAvailable = _connectedIdle && !_idleActivating,
                QueueMode = _queueMode, RemoteQueuePolicy = _remoteQueuePolicy, QueueModeChanging = _queueModeChanging,
                QueueConfigurationToken = _queueConfigurationToken,
                QueueConfigurationRequestId = _queueConfiguration?.RequestId,
                QueueConfigurationOutcome = _queueConfiguration?.Outcome,
                QueueConfigurationErrorCode = _queueConfiguration?.ErrorCode,
                QueueConfigurationError = _queueConfiguration?.Error,
                SessionId = _commands?.SessionId, AdmissionSequence = _commands?.AdmissionSequence ?? 0,
                PublishSequence = _publishSequence, Active = _active, MusicBeeOwned = _musicBeeOwned, Joined = _joined,
                ResumeUntilUtc = _resume?.Expires, MediaAccessUntilUtc = _mediaAccessUntilUtc,
                Receiver = Copy(_receiver), PlayerState = _state,
                CurrentItem = cur == null ? null : Copy(cur),
                PositionMs = cur == null ? 0 : Math.Max(0, PositionNowLocked(now) - cur.CueStartMs),
                DurationMs = CurrentDurationLocked(cur) ?? 0,
                Items = _items?.Select(Copy).ToList(), CanSeek = CanSeekLocked(),
                Volume = _volumeKnown ? _volume : (double?)null, Muted = _volumeKnown ? _muted : (bool?)null,
                LastError = _lastError, MirrorNote = _mirrorError ?? _nativeMirrorError, UpdatedUtc = _updated,
                Phase = PhaseLocked(), Skipped = _skipped.Select(CopySkip).ToList(), StartSource = _startSource
            };
        }

        /// <summary>Broadcasts the status; unforced ones at most once a second.</summary>
        private void Publish(bool force)
        {
            var broadcast = _s.Broadcast;
            if (broadcast == null) return;
            CastStatusSnapshot snapshot;
            lock (_lock)
            {
                var now = Now();
                if (!force && now - _lastBroadcast < TimeSpan.FromSeconds(1)) return;
                _lastBroadcast = now;
                _publishSequence++;
                snapshot = SnapshotLocked(now);
            }
            try { broadcast(snapshot); }
            catch (Exception e) { _log("cast: status broadcast failed: " + e.Message); }
        }

        /// <summary>Keeps only what a status tells of the receiver's media, with no queue to follow. Under _lock.</summary>
        private void FoldReceiverMediaPropertiesLocked(CastMediaStatus st)
        {
            if (st.MediaSessionId > 0) _receiverMediaSessionId = st.MediaSessionId;
            if (st.SupportedMediaCommands.HasValue) _receiverCommands = st.SupportedMediaCommands.Value;
            if (st.HasMediaInformation)
            {
                _receiverContentId = st.ContentId;
                _receiverDurationMs = st.DurationSeconds.HasValue ? (long)(st.DurationSeconds.Value * 1000) : (long?)null;
            }
            _receiverItemId = st.CurrentItemId;
            _updated = Now();
        }

        /// <summary>Folds a receiver status into the cast's state: player state, position, current item.
        /// The item left behind gets its play report. Under _lock.</summary>
        private List<CastPlayReport> FoldLocked(CastMediaStatus st, DateTime now, out bool changed)
        {
            var reports = new List<CastPlayReport>();
            FoldReceiverMediaPropertiesLocked(st);
            int next = st.CurrentItemId != 0 ? st.CurrentItemId : _curId;
            changed = next != _curId || st.PlayerState != _state;
            if (next != _curId)
            {
                // The item left behind is reported where it was left; the hub judges whether it counts.
                if (!_reported && FindLocked(_curId) != null) Add(reports, ReportLocked(_curId, false, false, PositionNowLocked(now)));
                _curId = next;
                _reported = false;
                _curContentId = st.ContentId;
                DisarmCueEndLocked();
            }
            else if (st.HasMediaInformation && st.ContentId != null) _curContentId = st.ContentId;
            if (st.PlayerState == "IDLE" && st.IdleReason == "FINISHED" && !_reported && FindLocked(_curId) != null)
            {
                _reported = true;
                Add(reports, ReportLocked(_curId, true, false, PositionNowLocked(now)));
            }
            _state = st.PlayerState;
            _posMs = (long)(st.CurrentTimeSeconds * 1000);
            _posAt = now;
            _rate = st.PlaybackRate;
            NoteCurrentLocked();
            _updated = now;
            return reports;
        }

        /// <summary>Remembers the cast's current item once it is known. Under _lock.</summary>
        private void NoteCurrentLocked()
        {
            var cur = FindLocked(_curId);
            if (cur == null) return;
            _lastCurrent = cur;
            if (_curContentId == null) _curContentId = cur.StreamUrl;
        }

        private void LogFolded(List<Tuple<int, string>> items)
            => _log("cast: the receiver's queue has " + items.Count + " item(s); ids folded into the cast");

        // ---- cue tracks: a CUE track ends at its length, not at the end of its file

        /// <summary>Arms the timer that moves the receiver on at the end of a playing CUE track. Under _lock.</summary>
        private void ArmCueEndLocked()
        {
            var cur = FindLocked(_curId);
            if (cur == null || cur.CueTrack == 0 || _state != "PLAYING" || cur.DurationMs <= 0 || _session == null)
            {
                DisarmCueEndLocked();
                return;
            }
            DisarmCueEndLocked();
            var left = TimeSpan.FromMilliseconds(Math.Max(0, cur.CueStartMs + cur.DurationMs - PositionNowLocked(Now())) / Math.Max(_rate, 0.01));
            var cts = _cueTimer = new CancellationTokenSource();
            int gen = ++_cueGen, id = _curId;
            var session = _session;
            _ = CueEndDelay(left, cts.Token).ContinueWith(async t =>
            {
                if (t.IsCanceled || t.IsFaulted) return;
                lock (_lock) if (gen != _cueGen || id != _curId || !ReferenceEquals(session, _session)) return;
                try { await session.JumpAsync(1).ConfigureAwait(false); }
                catch (Exception e) { _log("cast: moving on at the end of a CUE track failed: " + e.Message); }
            }, TaskScheduler.Default);
        }

        private void DisarmCueEndLocked()
        {
            _cueGen++;
            var timer = _cueTimer;
            _cueTimer = null;
            if (timer == null) return;
            try { timer.Cancel(); } catch (ObjectDisposedException) { }
            timer.Dispose();
        }

        // ---- the mirror and the receiver's queue

        /// <summary>Marks MusicBee's queue as changed and starts a mirror pass unless one runs.</summary>
        private void ScheduleMirror(string reason)
        {
            _dirty = true;
            _log("cast mirror: " + reason);
            if (!_mirror.Wait(0))
            {
                MirrorGateMissed?.Invoke();
                return;
            }
            _ = Task.Run(OwnMirrorAsync);
        }

        /// <summary>MusicBee's queue changed: the mirror follows it.</summary>
        public Task OnMusicBeeQueueChangedAsync()
        {
            lock (_lock)
            {
                if (!_active || _stopping) return Task.CompletedTask;
                if (_startDone != null && !_startDone.Task.IsCompleted) { _changedWhileStarting = true; return Task.CompletedTask; }
            }
            ScheduleMirror("MusicBee's queue changed");
            return Task.CompletedTask;
        }

        /// <summary>Reads the receiver's queue: its item ids, and each one's contentId page by page.</summary>
        private async Task<AskedQueue> AskForItemsAsync(CastSession session, string why = null, TimeSpan? timeout = null)
        {
            var ids = (await session.QueueGetItemIdsAsync().ConfigureAwait(false)).ToList();
            var asked = new AskedQueue();
            var content = new Dictionary<int, string>();
            for (int at = 0; at < ids.Count; at += ItemsPerAsk)
            {
                var page = await session.QueueGetMetadataAsync(ids.Skip(at).Take(ItemsPerAsk), timeout).ConfigureAwait(false);
                foreach (var m in page)
                    if (m.ReceiverItemId.HasValue) content[m.ReceiverItemId.Value] = m.StreamUrl;
            }
            foreach (var id in ids)
            {
                if (content.TryGetValue(id, out var url)) asked.Items.Add(Tuple.Create(id, url));
                else { asked.LeftOut.Add(id); asked.Items.Add(Tuple.Create(id, (string)null)); }
            }
            if (why != null) _log(why + ": " + ids.Count + " item(s), " + asked.LeftOut.Count + " left out");
            return asked;
        }

        /// <summary>Inserts whose answer never came are looked up in the receiver's queue; after
        /// PendingAskLimit failed asks they are given up.</summary>
        private async Task ResolvePendingInsertsAsync(CastSession session)
        {
            lock (_lock) if (!_pendingInserts.Exists(p => p.ReceiverItemId == null)) return;
            try
            {
                var asked = await AskForItemsAsync(session).ConfigureAwait(false);
                lock (_lock)
                {
                    _pendingAskFailures = 0;
                    SyncLocked(session, null, _ => { }, asked.Items);
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                lock (_lock)
                {
                    if (++_pendingAskFailures < PendingAskLimit) return;
                    _log("cast mirror: the receiver never listed " + _pendingInserts.Count + " unanswered insert(s); given up");
                    foreach (var p in _pendingInserts.ToArray()) if (!_playNow.ContainsKey(p)) _pendingInserts.Remove(p);
                    _pendingAskFailures = 0;
                }
            }
        }

        private async Task PollStatusAsync(CastSession session, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && session.IsOpen)
                {
                    try { await Task.Delay(StatusPollEvery, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    StatusPollTick?.Invoke();
                    lock (_lock) if (!_active || !ReferenceEquals(session, _session)) break;
                    try { StatusPollSending?.Invoke(); await session.GetStatusAsync().ConfigureAwait(false); }
                    catch (Exception e) when (!(e is OperationCanceledException)) { _log("cast: status poll failed: " + e.Message); }
                }
            }
            finally { StatusPollEnded?.Invoke(); }
        }

        /// <summary>How MusicBee's queue moved since the last observation: the strict row match, else
        /// the rows paired in order. Under _lock.</summary>
        private NativeCastQueueDelta FollowDeltaLocked(NativeCastQueueObservation observed)
        {
            var before = _nativeObservation;
            var strict = NativeCastQueueDelta.Compare(before, observed);
            if (strict.IsReliable) return strict;
            DescribeStrictFailureLocked(before, observed, strict);
            var paired = NativeCastQueueDelta.PairInOrder(before, observed);
            if (!paired.IsReliable) throw new CastQueueChangedException("MusicBee's queue could not be followed: " + paired.Reason);
            return paired;
        }

        /// <summary>Rows behind the native cursor that may still be played again: bindings of the cast's
        /// items the receiver still holds. Under _lock.</summary>
        private IEnumerable<CastItem> ReplayableAfterCursorLocked()
        {
            if (_items == null) return Enumerable.Empty<CastItem>();
            int at = _items.FindIndex(i => i.ReceiverItemId == _curId);
            return _items.Skip(at < 0 ? 0 : at + 1).Where(i => NativeReceiverBindingLocked(i) != null).ToList();
        }
    }
}
