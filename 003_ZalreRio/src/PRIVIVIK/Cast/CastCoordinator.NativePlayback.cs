/*
 * Lets MusicBee's own queue drive the speaker: it reports which MusicBee row is playing, starts
 * playback from a row, and relays seek, pause, play and stop. Public entry points first wait on
 * the async gate `_mirror` and check state under `_lock`. They then read or talk to the speaker
 * with the lock released, and re-check the session, the source authority and any pending
 * projection under the lock before committing. Commands pass through `_commands` so that a retried
 * request gets its recorded receipt back. `ProjectNativeQueue` writes a planned edit into
 * MusicBee's queue and keeps `_nativeProjection` set until a later read confirms it, and playback
 * refuses while that edit is unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast {
	public sealed partial class CastCoordinator {
		/// <summary>
		/// Finds the MusicBee row that backs the speaker's current receiver item. It returns that
		/// row's observation id, physical index and URL only when the saved observation, a fresh
		/// read and the item's binding all agree exactly. Otherwise it throws a
		/// `CastQueueCommandException` with a code that says what to wait for.
		/// </summary>
		public async Task<CastNativePlaybackObservation> ObserveNativePlaybackAsync(string sessionId, int itemId) {
			if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 || itemId <= 0)
				throw new ArgumentException("Native attachment needs its session and receiver item.");
			// The session is captured before waiting so that the `RequireNativeSessionLocked`
			// checks below detect a session replaced during the awaits.
			var session = Session();
			if (!await _mirror.WaitAsync(NativePlayDeadline).ConfigureAwait(false))
				throw new StartDeadlineException("Native attachment timed out waiting for the queue to finish synchronizing.");
			try {
				// This early check avoids a status request when native mode is not in force; it is
				// repeated after the awaits because `_lock` is released in between.
				lock (_lock) { RequireNativeSessionLocked(session); RequireNativeSourceLocked(); }
				await session.GetStatusAsync().ConfigureAwait(false);
				var fresh = ReadNativeForPlayback(session, out var pending);
				// Window metadata is built only when an edit is pending and the read returned
				// rows, and it is built outside the lock. If an edit is pending and metadata stays
				// null, `ConfirmPendingEditForPlaybackLocked` throws.
				var metadata = pending && fresh != null ? ValidateNativeWindow(fresh,
					null, 0, CastQueueWindow, false) : null;
				lock (_lock) {
					RequireNativeSessionLocked(session);
					RequireNativeSourceLocked();
					ConfirmPendingEditForPlaybackLocked(fresh, metadata);
					RequireNativePlaybackModeLocked();
					// The caller names the item it saw, so any change of session or current item
					// since then refuses rather than attaching to a different track.
					if (_commands.SessionId != sessionId || _curId != itemId)
						throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker changed before native attachment.");
					// A newer read of the same rows is adopted; only rows that differ refuse.
					if (fresh != null && _nativeObservation != null
							&& fresh.Observation != _nativeObservation.Observation
							&& _nativeProjection == null && !_nativeImportDeferred
							&& SameRows(_nativeObservation, fresh)) {
						// If adoption fails with `CastQueueChangedException`, the observations
						// still differ, so the check that follows refuses with
						// `CAST_NATIVE_QUEUE_CHANGED`.
						_log.Invoke("cast mirror: native attachment adopts a newer observation of the same rows;"
							+ " saved=" + _nativeObservation.Observation + "; read=" + fresh.Observation);
						try { ApplyNativeObservationLocked(fresh); } catch (CastQueueChangedException ex) {
							_log.Invoke("cast mirror: native attachment could not adopt the newer observation: " + ex.Message); }
					}
					// From here on the fresh read must carry exactly the saved observation id; the
					// log names which of the five conditions held.
					if (_nativeImportDeferred || fresh == null || _nativeObservation == null
							|| fresh.Observation != _nativeObservation.Observation) {
						_log.Invoke("cast mirror: native attachment waits for synchronization; session="
							+ sessionId + "; item=" + itemId + "; comparison=" + _nativeComparisonId
							+ "; saved=" + _nativeObservation?.Observation + "; read=" + fresh?.Observation
							+ "; projection=" + (_nativeProjection != null)
							+ "; " + (_nativeImportDeferred ? "native import deferred"
								: fresh == null ? "no native read"
								: _nativeObservation == null ? "no saved observation"
								: _nativeProjection != null
								? "projection unresolved; saved=" + _nativeObservation.Observation + "; read=" + fresh.Observation
								: "rows differ; saved=" + _nativeObservation.Observation + "; read=" + fresh.Observation));
						throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED",
							"Wait for MusicBee's queue to finish synchronizing before attachment.");
					}
					// The binding must first pass the same confirmed-id and content check used by
					// control commands, with the item's stream URL as the expected content.
					var item = FindLocked(itemId);
					var bind = NativeReceiverBindingLocked(item);
					RequireNativePlaybackBindingLocked(new NativePlaybackSelection(null, 0) { Binding = bind,
						ContentId = item?.StreamUrl }, itemId);
					// The row must exist in this read, be occupied by this same binding, come from
					// the same observation and still hold the same raw URL and track number. For
					// example, physical index 3 in a read with 3 rows refuses, and so does index
					// -1 when the binding has no source.
					var physical = bind.Source?.PhysicalIndex ?? -1;
					if (physical < 0 || physical >= fresh.Rows.Count
							|| !_nativeByPhysical.TryGetValue(physical, out var occupier) || occupier != bind
							|| bind.Source.Observation != fresh.Observation
							|| bind.Source.Source.RawUrl != fresh.Rows[physical].RawUrl
							|| bind.Source.Source.RawTrackNo != fresh.Rows[physical].RawTrackNo
							|| string.IsNullOrWhiteSpace(item.Url))
						throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The playing occurrence has no exact MusicBee row.");
					_log.Invoke("cast mirror: native attachment observation; session=" + sessionId
						+ "; item=" + itemId + "; row=" + physical + "; observation=" + fresh.Observation);
					return new CastNativePlaybackObservation(sessionId, itemId, fresh.Observation, physical, item.Url);
				}
			} finally { _mirror.Release(); }
		}

		/// <summary>
		/// Compares row content only: the counts, the current index, each row's raw URL and track
		/// number (ordinal), and then the play order. Observation ids are not compared, which is
		/// what lets two reads with different ids count as the same rows.
		/// </summary>
		private static bool SameRows(NativeCastQueueObservation saved, NativeCastQueueObservation read) {
			if (saved.Rows.Count != read.Rows.Count || saved.CurrentIndex != read.CurrentIndex) return false;
			for (var i = 0; i < saved.Rows.Count; i++) {
				if (!string.Equals(saved.Rows[i].RawUrl, read.Rows[i].RawUrl, StringComparison.Ordinal)
					|| !string.Equals(saved.Rows[i].RawTrackNo, read.Rows[i].RawTrackNo, StringComparison.Ordinal))
					return false; }
			return saved.PlayOrder.SequenceEqual(read.PlayOrder);
		}

		/// <summary>
		/// Starts playback at MusicBee's current row, identified by observation id and physical
		/// index. A connected-idle speaker is activated while `_mirror` is still held. Otherwise
		/// the gate is released first and the request goes to `SelectReceiverAsync`.
		/// </summary>
		public async Task<CastQueueReceipt> PlayNativeAsync(string sessionId, string requestId,
			string observation, int physicalIndex) {
			if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
				|| string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128
				|| string.IsNullOrWhiteSpace(observation) || observation.Length > 128 || physicalIndex < 0)
				throw new ArgumentException("Native playback needs a complete observation and its nonnegative current row.");
			var target = new NativePlaybackSelection(observation, physicalIndex);
			// A single clock spans the gate wait and the later activation or selection, so all of
			// them share `NativePlayDeadline` through `clock.Left`.
			var clock = new StartClock(NativePlayDeadline, TimeSpan.Zero);
			if (!await _mirror.WaitAsync(clock.Left).ConfigureAwait(false))
				throw new StartDeadlineException("Native Play timed out waiting for the queue to finish synchronizing.");
			var idle = false;
			var activated = false;
			try {
				// `idle` is read under the lock. The log call is wrapped in an empty catch so that
				// a failing logger cannot stop the Play.
				lock (_lock) { idle = _connectedIdle;
					try {
						_log.Invoke("cast Play requested: actionSource=musicbee; originalSource=" + _startSource
							+ "; session=" + sessionId + "; request=" + requestId
							+ "; destination=" + _destinationId + "; connectedIdle=" + idle);
					} catch {} }
				if (idle) { var view = await ActivateIdleNativeAsync(sessionId, requestId, target, null, null, clock).ConfigureAwait(false);
					activated = true; return view; }
			} finally { _mirror.Release(); if (idle) AfterIdleActivationReleased(activated); }
			return await SelectReceiverAsync(sessionId, requestId, 0, target, clock).ConfigureAwait(false);
		}

		/// <summary>
		/// Relays a seek, pause, play or stop issued from MusicBee. A seek must name a positive
		/// expected item, and every other action must pass 0; for example, "pause" with
		/// `expectedItemId` 5 refuses with `CAST_ITEM_REQUIRED`. Any action other than seek, pause
		/// or stop dispatches Play.
		/// </summary>
		public async Task<CastQueueReceipt> ControlNativeAsync(string sessionId, string requestId,
				string action, long positionMs, int expectedItemId = 0) {
			if (action == "seek" && expectedItemId <= 0 || action != "seek" && expectedItemId != 0)
				throw new CastQueueCommandException("CAST_ITEM_REQUIRED",
					"Native seek requires the receiver item originally selected.");
			// A retried request for a session whose stop was recorded in `_nativeStopCommands`
			// gets that queue's receipt, even after `_commands` has been replaced.
			lock (_lock) if (_nativeStopCommands != null && _nativeStopCommands.SessionId == sessionId) {
				var recovered = _nativeStopCommands.FindNativeControl(sessionId, requestId, action, positionMs, expectedItemId);
				if (recovered != null) { RequireSelection(recovered); return recovered; } }
			// Stop goes to `StopNativeAsync` without taking `_mirror`.
			if (action == "stop") return await StopNativeAsync(sessionId, requestId, positionMs).ConfigureAwait(false);
			var session = Session();
			if (!await _mirror.WaitAsync(NativePlayDeadline).ConfigureAwait(false))
				throw new StartDeadlineException("Native control timed out waiting for the queue to finish synchronizing.");
			CastCommandQueue commands = null;
			CastQueueReceipt receipt = null;
			// The finally block releases the gate and publishes on every exit, including the early
			// return of a recorded duplicate.
			try {
				lock (_lock) {
					RequireNativeSessionLocked(session);
					commands = _commands;
					// A request already recorded by `commands` returns its stored receipt without
					// a second speaker call.
					receipt = commands.FindNativeControl(sessionId, requestId, action, positionMs, expectedItemId);
					if (receipt != null) { RequireSelection(receipt); return receipt; }
					RequireNativePlaybackModeLocked();
					var item = _curId;
					_log.Invoke("cast: native " + action + "; session=" + sessionId + "; request=" + requestId
						+ "; expectedItem=" + expectedItemId + "; observedItem=" + item);
					if (action == "seek" && item != expectedItemId)
						throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker advanced before the native seek was admitted.");
					var cur = FindLocked(item);
					if (cur == null) throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The speaker's current track is not confirmed.");
					var target = new NativePlaybackSelection(null, 0) { Binding = NativeReceiverBindingLocked(cur), ContentId = cur.StreamUrl };
					RequireNativePlaybackBindingLocked(target, item);
					long cueStart = cur.CueStartMs;
					// Rejects positions whose sum with the cue start would pass `long.MaxValue`.
					// For example, with `cueStart` 1000, a `positionMs` of `long.MaxValue - 999`
					// throws.
					if (positionMs > long.MaxValue - cueStart) throw new ArgumentOutOfRangeException("positionMs");
					receipt = commands.SelectNativeControl(sessionId, requestId, action, positionMs, item, expectedItemId);
					RequireSelection(receipt);
				}
				// The speaker call runs outside `_lock`. A seek converts milliseconds to seconds,
				// so 90500 becomes 90.5.
				await Task.Run(async () => {
					if (action == "seek")
						await session.Seek(positionMs / 1000.0);
					else if (action == "pause")
						await session.Pause();
					else await session.Play();
				}).ConfigureAwait(false);
				commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Acknowledged);
				return new CastQueueReceipt(CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences,
					selectedItemId: receipt.SelectedItemId, selectionOutcome: CastSelectionOutcome.Acknowledged);
			} catch (Exception ex) {
				// Only a selection the queue accepted gets an outcome. A `CastRefusedException`
				// marks it Refused; any other failure marks it Uncertain, because the speaker may
				// have acted.
				if (receipt?.Decision == CastQueueDecision.Accepted)
					commands?.CompleteSelection(sessionId, requestId,
						ex is CastRefusedException ? CastSelectionOutcome.Refused : CastSelectionOutcome.Uncertain);
				throw;
			} finally { _mirror.Release(); Publish(true); }
		}

		/// <summary>
		/// Records the stop under `_lock`, captures the session's stop action there, and runs it on
		/// a worker. It waits at most `StopGraceDeadline`. If the speaker has not answered by then,
		/// it tears down the generation captured at the start and reports the stop as unconfirmed.
		/// </summary>
		private async Task<CastQueueReceipt> StopNativeAsync(string sessionId, string requestId, long positionMs) {
			CastSession session; int generation; CastCommandQueue commands; Func<Task> stopMedia; CastQueueReceipt receipt;
			lock (_lock) {
				session = Session();
				RequireNativeSessionLocked(session);
				// Stop needs only ownership, not an authoritative source or a settled projection,
				// so it can still go through while MusicBee's queue is synchronizing.
				RequireNativePlaybackAuthorityLocked();
				commands = _commands; generation = _gen;
				receipt = commands.SelectNativeControl(sessionId, requestId, "stop", positionMs, _curId, 0);
				RequireSelection(receipt);
				if (receipt.Decision == CastQueueDecision.Duplicate) return receipt;
				// The queue is remembered here so that retries can still find this stop after
				// `_commands` changes.
				_nativeStopCommands = commands;
				stopMedia = session.CapturePlaybackStop();
			}
			try {
				var stopping = Task.Run(async () => {
					Task stop;
					// Locks are taken in the order `_selectionDispatch` then `_lock`. The
					// generation and queue are re-checked so a stop captured for older media is
					// not sent.
					lock (_selectionDispatch) {
						lock (_lock) if (!StillStartingLocked(session, generation) || !ReferenceEquals(commands, _commands))
							throw new CastQueueCommandException("CAST_SESSION_CHANGED", "The media changed before native Stop.");
						stop = stopMedia();
					}
					await stop.ConfigureAwait(false);
				});
				if (await Task.WhenAny(stopping, Task.Delay(StopGraceDeadline)).ConfigureAwait(false) != stopping) {
					// The abandoned task's fault is read so that it does not stay unobserved.
					_ = stopping.ContinueWith(t => _ = t.Exception,
						TaskContinuationOptions.OnlyOnFaulted);
					TearDown(generation, false, false, out _, false, commands);
					throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED", "The speaker did not acknowledge native Stop. Check Cast Control.");
				}
				await stopping.ConfigureAwait(false);
				commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Acknowledged);
				return new CastQueueReceipt(CastQueueDecision.Accepted, receipt.Sequence, receipt.Occurrences,
					selectedItemId: receipt.SelectedItemId, selectionOutcome: CastSelectionOutcome.Acknowledged);
			} catch {
				// Every failure, including the unconfirmed-stop exception thrown above, is
				// recorded as Uncertain before rethrowing.
				commands.CompleteSelection(sessionId, requestId, CastSelectionOutcome.Uncertain);
				Publish(true); throw;
			}
		}

		/// <summary>
		/// The three checks stack: authority requires MusicBee ownership, no joined session and no
		/// mode change in progress. The source check adds `_nativeSourceAuthoritative`, and the
		/// mode check adds that no projection is pending.
		/// </summary>
		private void RequireNativePlaybackAuthorityLocked() {
			if (!_musicBeeOwned || _joined || _queueModeChanging)
				throw new CastQueueCommandException("CAST_NATIVE_MODE_REQUIRED", "Native playback needs confirmed MusicBee ownership.");
		}
		private void RequireNativePlaybackModeLocked() {
			RequireNativeSourceLocked();
			if (_nativeProjection != null) throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "Wait for MusicBee's queue and the speaker to finish synchronizing.");
		}
		private void RequireNativeSourceLocked() {
			RequireNativePlaybackAuthorityLocked();
			if (!_nativeSourceAuthoritative)
				throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "Wait for MusicBee's queue and the speaker to finish synchronizing.");
		}
		/// <summary>
		/// Reads MusicBee's queue window with the lock released. `ReadNativeQueueUpdate` is
		/// preferred, `ReadNativeQueueObservation` is the fallback, and the result is null when
		/// neither is set.
		/// </summary>
		private NativeCastQueueObservation ReadNativeForPlayback(CastSession session, out bool editPending) {
			lock (_lock) {
				RequireNativeSessionLocked(session);
				RequireNativeSourceLocked();
				editPending = _nativeProjection != null;
			}
			try {
				return _s.ReadNativeQueueUpdate != null
					? _s.ReadNativeQueueUpdate(CastQueueWindow)
					: _s.ReadNativeQueueObservation?.Invoke(null, 0, CastQueueWindow);
			} catch (Exception ex) when (editPending && !(ex is CastQueueCommandException)) {
				try { _log.Invoke("cast mirror: the read that would confirm the last native queue edit was refused: " + ex.Message); } catch {}
				throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
					"MusicBee's queue could not be read to confirm the last queue edit: " + ex.Message);
			}
		}
		/// <summary>
		/// Does nothing when no edit is pending. Otherwise the read must confirm the projection and
		/// its bindings are hydrated from the metadata; if not, it throws, so the mode check that
		/// callers make afterwards passes only once the edit is settled.
		/// </summary>
		private void ConfirmPendingEditForPlaybackLocked(NativeCastQueueObservation observed,
				List<CastItem> metadata) {
			if (_nativeProjection == null) return;
			if (observed != null && metadata != null && ConfirmNativeProjectionLocked(observed)) {
				HydrateNativeBindingsLocked(metadata);
				try { _log.Invoke("cast mirror: the last native queue edit was confirmed by a playback read; observation=" + observed.Observation); }
				catch {}
				return;
			}
			throw new CastQueueCommandException("CAST_NATIVE_NOT_READY",
				"MusicBee has not confirmed the last queue edit; following resumes once its queue shows that edit.");
		}
		/// <summary>
		/// Maps MusicBee's current row to a receiver item id. It returns 0 with `NeedsInsertion`
		/// set when the row's binding has metadata but no receiver token yet. It throws when
		/// MusicBee's current entry moved or the speaker has not confirmed the row.
		/// </summary>
		private int ResolveNativePlayback(CastSession session, NativePlaybackSelection target) {
			bool pending;
			var fresh = ReadNativeForPlayback(session, out pending);
			// Because the index must equal `fresh.CurrentIndex`, it is in range for `fresh.Rows`
			// when the binding is created below.
			if (fresh == null || fresh.Observation != target.Observation || fresh.CurrentIndex != target.PhysicalIndex)
				throw new CastQueueCommandException("CAST_NATIVE_QUEUE_CHANGED", "MusicBee's current queue entry changed before playback could be selected.");
			// Compute the window metadata first, outside the coordinator lock.
			var metadata = ValidateNativeWindow(fresh, null, 0, CastQueueWindow, false);
			lock (_lock) {
				RequireNativeSessionLocked(session);
				RequireNativeSourceLocked();
				ConfirmPendingEditForPlaybackLocked(fresh, metadata);
				RequireNativePlaybackModeLocked();
				ApplyNativeObservationLocked(fresh);
				// A row with no binding gets a new one sourced from this read; hydration then
				// fills in its metadata.
				if (!_nativeByPhysical.ContainsKey(target.PhysicalIndex))
					_nativeByPhysical.Add(target.PhysicalIndex, new NativeBinding { Source =
						new CastNativeSourceReference(fresh.Observation, target.PhysicalIndex, fresh.Rows[target.PhysicalIndex]) });
				HydrateNativeBindingsLocked(metadata);
				var bind = _nativeByPhysical[target.PhysicalIndex];
				target.Binding = bind;
				if (bind.Metadata != null && bind.ReceiverToken == null) { target.NeedsInsertion = true; return 0; }
				// The receiver item must be confirmed with the same stream URL, and that item's
				// binding must be this exact object.
				if (bind.Metadata?.ReceiverItemId == null || _nativeConfirmedIds == null
					|| !_nativeConfirmedIds.TryGetValue(bind.Metadata.ReceiverItemId.Value, out var confirmedContent)
					|| confirmedContent != bind.Metadata.StreamUrl
					|| !ReferenceEquals(NativeReceiverBindingLocked(FindLocked(bind.Metadata.ReceiverItemId.Value)), bind))
					throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "That MusicBee entry is not yet confirmed in the speaker's queue.");
				target.ContentId = confirmedContent;
				return bind.Metadata.ReceiverItemId.Value;
			}
		}

		/// <summary>
		/// Inserts the selected MusicBee row into the speaker's queue after the current item and
		/// waits for the receiver to give it an id. It throws if the id never arrives or if the
		/// cached status shows the speaker idle with an error on that item.
		/// </summary>
		private async Task<int> InsertNativePlaybackAsync(CastSession session, NativePlaybackSelection target,
				StartClock clock = null) {
			// The row is written once after the speaker's current item; its copy is what was sent.
			await QueueNativeInsertAfterSelectedAsync(session, clock, target).ConfigureAwait(false);
			CastItem sent;
			lock (_lock) sent = target.Binding.Metadata;
			// The local list mirrors the insert right after the current item. If the current item
			// is at index 2, `sent` goes to index 3; if it is absent, `FindIndex` returns -1 and
			// `sent` goes to index 0.
			Sync(session, new List<CastItem> { sent }, l => l.Insert(l.FindIndex(x => x.ReceiverItemId == _curId) + 1, sent), null);
			bool confirmed;
			lock (_lock) confirmed = sent.ReceiverItemId.HasValue;
			if (!confirmed) {
				// If the sync left `sent` without an id, the receiver's items are requested and
				// synced once more.
				var asked = await AskForItemsAsync(session, "cast: native Play Now is awaiting its receiver identity", null).ConfigureAwait(false);
				Sync(session, null, list => { }, asked.Items);
			}
			int itemId;
			bool failed;
			lock (_lock) {
				RequireNativeSessionLocked(session);
				if (!sent.ReceiverItemId.HasValue)
					throw new CastQueueCommandException("CAST_SELECTION_UNCONFIRMED", "The speaker has not confirmed the inserted MusicBee entry. Check Cast Control.");
				itemId = sent.ReceiverItemId.Value;
				RequireNativePlaybackBindingLocked(target, itemId);
				target.Binding.NativePlaybackInsertion = false;
				var cached = session.Last;
				// Item 0 in the cached status counts as a failure of this item only when `_curId`
				// already names it.
				failed = cached != null && cached.PlayerState == "IDLE" && cached.IdleReason == "ERROR"
					&& (cached.CurrentItemId == itemId || cached.CurrentItemId == 0 && _curId == itemId);
			}
			CheckPlayNowRefusal(session, sent);
			if (failed) throw new CastRefusedException("MEDIA_ERROR",
				"The speaker could not play the selected MusicBee track. Cast Control shows its retry or skip.");
			return itemId;
		}

		/// <summary>
		/// Applies only to bindings marked as a pending native insertion. It removes the content
		/// mapping and clears the receiver identity on a fresh copy of the item, so that
		/// `ResolveNativePlayback` takes its insertion branch again for this row.
		/// </summary>
		private void ResetAbsentNativePlaybackLocked(CastItem item) {
			var bind = NativeReceiverBindingLocked(item);
			if (bind == null || !bind.NativePlaybackInsertion) return;
			// The row becomes selectable again; the old request stays retained.
			_nativeByContent.Remove(item.StreamUrl);
			bind.NativePlaybackInsertion = false;
			bind.ReceiverToken = null;
			bind.Metadata = Copy(item);
			bind.Metadata.ReceiverOccurrenceToken = null;
			bind.Metadata.ReceiverItemId = null;
			_log.Invoke("cast: native insertion is confirmed absent; a new native request may select the row, the old request remains retained");
		}
		/// <summary>
		/// The binding must be the one the receiver item resolves to, and the item's confirmed
		/// content must equal `target.ContentId`; a null binding always refuses.
		/// </summary>
		private void RequireNativePlaybackBindingLocked(NativePlaybackSelection target, int itemId) {
			RequireNativePlaybackModeLocked();
			if (target.Binding == null || _nativeConfirmedIds == null
				|| !_nativeConfirmedIds.TryGetValue(itemId, out var id) || id != target.ContentId
				|| !ReferenceEquals(NativeReceiverBindingLocked(FindLocked(itemId)), target.Binding))
				throw new CastQueueCommandException("CAST_NATIVE_NOT_READY", "The speaker no longer confirms that MusicBee queue entry. Refresh before choosing it again.");
		}

		/// <summary>
		/// Returns true only when the message changes, so callers report one change per distinct
		/// error. Null clears the error and logs "confirmed".
		/// </summary>
		private bool NativeMirrorErrorLocked(string message) {
			if (_nativeMirrorError == message) return false;
			_nativeMirrorError = message; _updated = Now();
			try { _log.Invoke("cast native mirror: " + (message ?? "confirmed")); } catch {}
			return true;
		}

		/// <summary>
		/// Accepts only a read matching the edit's expected result. A negative entry `-k-1` in
		/// `OldIndexByNewRow` means the k-th added binding, so -1 maps to `Added[0]` and -3 to
		/// `Added[2]`. A non-negative entry keeps the earlier binding, or leaves the row unmapped
		/// when none existed.
		/// </summary>
		private bool ConfirmNativeProjectionLocked(NativeCastQueueObservation observed) {
			var p = _nativeProjection; if (p == null || !p.Edit.MatchesResult(observed)) return false;
			var mapped = new Dictionary<int, NativeBinding>();
			for (var i = 0; i < p.Edit.OldIndexByNewRow.Count; i++) {
				var previous = p.Edit.OldIndexByNewRow[i];
				NativeBinding binding;
				if (previous < 0) binding = p.Added[-previous - 1];
				else if (!p.Before.TryGetValue(previous, out binding)) continue;
				mapped.Add(i, binding);
			}
			PublishNativeMappingLocked(observed, mapped);
			_nativeProjection = null; NativeMirrorErrorLocked(null); _dirty = true; return true;
		}

		/// <summary>
		/// Plans one edit to MusicBee's queue, writes it, and settles the result. It returns true
		/// when it confirmed an edit or the mirror's error message changed. At most one edit is
		/// outstanding, because a set `_nativeProjection` makes later calls return false.
		/// </summary>
		private bool ProjectNativeQueue(CastSession session) {
			if (_s.ProjectNativeQueue == null) return false;
			NativeProjection pending;
			lock (_lock) {
				RequireNativeSessionLocked(session);
				// Dedicated mode and a deferred import write nothing to MusicBee's queue.
				if (_queueMode == CastQueueMode.Dedicated || _nativeImportDeferred) return false;
				var previousError = _nativeMirrorError;
				if (_nativeProjection != null) return false;
				pending = PlanNativeProjectionLocked();
				// With nothing to write, it returns true only when planning changed the mirror
				// error.
				if (pending == null) return previousError != _nativeMirrorError;
			}
			// Appended rows are checked first: the count and each raw URL must match the added
			// bindings' remote URLs before the edit is rebuilt from the rows actually read.
			if (pending.Edit.AppendFileUrls != null) try {
				var read = _s.ReadNativeAppendSources?.Invoke(pending.Edit);
				if (read == null || read.Count != pending.Added.Length
					|| read.Where((row, i) => row == null || row.RawUrl != pending.Added[i].RemoteSource.Url).Any())
					throw new InvalidOperationException("ordinary source identity is unavailable");
				pending.Edit = NativeCastQueueProjection.Append(pending.Edit.Expected, read);
			} catch (Exception ex) { lock (_lock) {
				if (!ReferenceEquals(session, _session) || !_active || _stopping) return false;
				else { if (ex is CastQueueChangedException) _dirty = true;
					return NativeMirrorErrorLocked("MusicBee queue mirror could not verify the append sources; no native write sent. The Cast request is retained."); }
			} }
			lock (_lock) {
				if (!ReferenceEquals(session, _session) || !_active || _stopping) return false;
				else if (!ReferenceEquals(pending.Edit.Expected, _nativeObservation)) { _dirty = true; return false; }
				// The projection is set before the write so that playback refuses while the write
				// is in flight.
				_nativeProjection = pending;
			}
			NativeCastQueueProjectionResult result;
			try { result = _s.ProjectNativeQueue(pending.Edit); } catch (Exception ex) {
				try { _log.Invoke("cast native mirror: projection reply unavailable: " + ex.GetType().Name); } catch {}
				result = null;
			}
			lock (_lock) {
				if (!ReferenceEquals(pending, _nativeProjection)) return false;
				// For a session that has ended, the projection is cleared only on a terminal reply
				// or a confirming read; otherwise it stays set.
				if (!ReferenceEquals(session, _session) || !_active || _stopping) { if (result != null && (pending.Edit.MatchesResult(result.Observation)
					|| result.Outcome == NativeCastProjectionOutcome.Changed
					|| result.Outcome == NativeCastProjectionOutcome.Unavailable
					|| result.Outcome == NativeCastProjectionOutcome.Refused)) _nativeProjection = null; return false; }
				else if (result != null && ConfirmNativeProjectionLocked(result.Observation)) return true;
				else if (result != null && (result.Outcome == NativeCastProjectionOutcome.Changed
					|| result.Outcome == NativeCastProjectionOutcome.Unavailable
					|| result.Outcome == NativeCastProjectionOutcome.Refused)) { _nativeProjection = null;
					if (result.Outcome == NativeCastProjectionOutcome.Changed) _dirty = true;
					return NativeMirrorErrorLocked(result.Outcome == NativeCastProjectionOutcome.Changed
						? "MusicBee queue changed before the mirror write; reading the console edit before continuing." : "MusicBee queue mirror is unavailable or refused the edit. The Cast request is retained."); }
				// A missing or inconclusive reply leaves the edit pending until a later read
				// confirms it.
				_dirty = true; return NativeMirrorErrorLocked("Waiting for MusicBee to confirm its queue update; no additional native queue writes sent.");
			}
		}

		/// <summary>
		/// Logs a strict row-match failure once for each distinct session and before/after pair of
		/// rows. Each new pair gets a new comparison id, and the detailed trace is emitted at most
		/// once per id when tracing is enabled. Failures here are swallowed so that diagnostics
		/// cannot disturb mirroring.
		/// </summary>
		private void DescribeStrictFailureLocked(NativeCastQueueObservation before,
				NativeCastQueueObservation after, NativeCastQueueDelta delta) {
			try {
				if (_diagnosticSession != _commands.SessionId || _diagnosticBefore == null
					|| _diagnosticAfter == null || !SameRows(_diagnosticBefore, before)
					|| !SameRows(_diagnosticAfter, after)) {
					_diagnosticSession = _commands.SessionId; _diagnosticBefore = before;
					_diagnosticAfter = after; _nativeComparisonId++;
					_log.Invoke("cast mirror: strict row match refused; MusicBee's queue followed by pairing; session="
						+ _diagnosticSession + "; comparison=" + _nativeComparisonId + "; reason=" + delta.DiagnosticCode
						+ "; " + delta.DiagnosticIndices + "; saved=" + before.Observation
						+ "; read=" + after.Observation
						+ "; oldCount=" + before.Rows.Count + "; newCount=" + after.Rows.Count); }
				if (_tracedNativeComparisonId != _nativeComparisonId && _s.NativeTrace != null
					&& (_s.NativeTraceEnabled?.Invoke() ?? false)) {
					_s.NativeTrace("cast native comparison; session=" + _diagnosticSession
						+ "; comparison=" + _nativeComparisonId + "; " + delta.DescribeComparison(before, after));
					_tracedNativeComparisonId = _nativeComparisonId;
				}
			} catch {}
		}
	}
}
