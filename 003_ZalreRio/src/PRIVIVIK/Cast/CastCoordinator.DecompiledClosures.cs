/*
 * Holds the small state objects that carry one connect, join, load, idle start or native command
 * across awaits and thread-pool hops, with methods that pass the captured values on to
 * CastCoordinator or the CastSession. ConnectScope ties the session created by a connect to its
 * run and forwards receiver callbacks to the coordinator; PlayingProbe, JoinScope, LiveMediaProbe
 * and LoadScope all reach the session and coordinator through it. The idle path runs IdleStart,
 * IdlePlay, IdleReconnect, IdleLoad and IdleIdentities, and IdleLoad checks and changes
 * coordinator state under _selectionDispatch and then _lock before sending the queue load.
 * NativeCommand takes the same two locks in the same order before a pause or seek. Several classes
 * edit a List<CastItem> by ReceiverItemId, removing, inserting or reordering items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
	public sealed partial class CastCoordinator
	{
		private sealed partial class lp
		{
			/// <summary>
			/// Refreshes the joined queue for this session through dyd.dxy; the TimeSpan parameter
			/// is not read.
			/// </summary>
			internal Task RefreshJoinedQueue(System.TimeSpan a)
			{
				return this.dyd.dxy.RefreshJoinedQueueAsync(this.session);
			}

			/// <summary>
			/// Resumes with the application, transport and media saved on dyd.resume, using w as
			/// the time budget.
			/// </summary>
			internal Task Resume(System.TimeSpan w)
			{
				return this.session.ResumeAsync(this.dyd.resume.Application, this.dyd.resume.Transport, this.dyd.resume.Media, w);
			}

			internal Task Launch(System.TimeSpan w)
			{
				return this.session.LaunchAsync(w);
			}
		}

		/// <summary>
		/// Shared by one connect attempt: created is the session every forwarded callback reports
		/// against, run is released when the channel ends, and observed holds the latest receiver
		/// inspection.
		/// </summary>
		private sealed class ConnectScope
		{
			public CastSession created;

			public CastCoordinator.CastRun run;

			public CastReceiverObservation observed;

			public CastCoordinator.lp start;

			public ConnectScope()
			{
			}

			internal void HandleStatus(CastMediaStatus st)
			{
				this.start.dyd.dxy.OnStatus(this.created, st);
			}

			/// <summary>
			/// Ownership loss, media end, idle end and channel end also pass the generation held on
			/// start.dyd; status and volume pass only the session.
			/// </summary>
			internal void HandleOwnershipLost(string reason)
			{
				this.start.dyd.dxy.OnOwnershipLost(this.created, this.start.dyd.gen, reason);
			}

			internal void HandleMediaEnded()
			{
				this.start.dyd.dxy.OnMediaEnded(this.created, this.start.dyd.gen);
			}

			internal void HandleIdleApplicationEnded()
			{
				this.start.dyd.dxy.OnIdleApplicationEnded(this.created, this.start.dyd.gen);
			}

			internal void HandleReceiverVolume(double level, bool muted)
			{
				this.start.dyd.dxy.OnReceiverVolume(this.created, level, muted);
			}

			/// <summary>
			/// The finally releases run even when OnChannelEnded throws; the ended task t is not
			/// read.
			/// </summary>
			internal void HandleChannelEnded(Task t)
			{
				try
				{
					this.start.dyd.dxy.OnChannelEnded(this.created, this.start.dyd.gen);
				}
				finally
				{
					this.run.Release();
				}
			}

			/// <summary>
			/// Inspects with the flag false and stores the result in observed, where LiveMediaProbe
			/// later writes its media id.
			/// </summary>
			internal async Task InspectReceiver(TimeSpan w)
			{
				observed = await start.session.InspectReceiverAsync(w, false).ConfigureAwait(false);
			}
		}

		private sealed class PlayingProbe
		{
			public bool playing;

			public CastCoordinator.ConnectScope scope;

			public PlayingProbe()
			{
			}

			/// <summary>
			/// Builds the playing check once and caches it in dyd.dxz for later probes; it yields
			/// false when the _s playing callback is null. Task.Run keeps that callback off the
			/// awaiting thread.
			/// </summary>
			internal async Task ReadPlaying(TimeSpan a)
			{
				Func<bool> func;
				if ((func = this.scope.start.dyd.dxz) == null)
				{
					func = (this.scope.start.dyd.dxz = () => this.scope.start.dyd.dxy._s.IsMusicBeePlaying != null && this.scope.start.dyd.dxy._s.IsMusicBeePlaying());
				}
				playing = await Task.Run(func).ConfigureAwait(false);
			}
		}

		private sealed class JoinScope
		{
			public CastReceiverObservation.Application application;

			public int expectedMedia;

			public CastCoordinator.ConnectScope scope;

			public JoinScope()
			{
			}

			/// <summary>
			/// Joins the session and transport ids of the chosen application and expects
			/// expectedMedia as its media session.
			/// </summary>
			internal Task Join(TimeSpan w)
			{
				return this.scope.start.session.JoinAsync(this.application.SessionId, this.application.TransportId, this.expectedMedia, w);
			}
		}

		private sealed class LiveMediaProbe
		{
			public CastReceiverObservation.Application[] candidates;

			public CastCoordinator.ConnectScope scope;

			public LiveMediaProbe()
			{
			}

			/// <summary>
			/// Needs at least one candidate and probes only the first. The budget is capped at two
			/// seconds: w of 5 s gives 2 s, while 1.5 s stays 1.5 s.
			/// </summary>
			internal async Task InspectLiveMedia(TimeSpan w)
			{
				// Taken before the await, so the media id is stored on the observation current at
				// the start.
				CastReceiverObservation observation = this.scope.observed;
				int num = await scope.start.session.InspectLiveMediaAsync(candidates[0].TransportId, w < TimeSpan.FromSeconds(2.0) ? w : TimeSpan.FromSeconds(2.0), false).ConfigureAwait(false);
				observation.JoinMediaSessionId = num;
				// Set only after the inspection returns; when it throws, the flag is left
				// unchanged.
				scope.observed.MediaInspectionConfirmed = true;
			}
		}

		private sealed class LoadScope
		{
			public List<CastItem> items;

			public long startPositionMs;

			public double startSeconds;

			public CastMediaStatus answer;

			public CastCoordinator.ConnectScope scope;

			public Func<long> readPosition;

			public LoadScope()
			{
			}

			/// <summary>
			/// Needs items to be non-empty: the position is read for a copy of items[0] on a pool
			/// thread, and the delegate is cached in readPosition.
			/// </summary>
			internal async Task ReadStartPosition(TimeSpan a)
			{
				Func<long> func;
				if ((func = this.readPosition) == null)
				{
					func = (this.readPosition = () => scope.start.dyd.dxy._s.ReadMusicBeePositionMs(CastCoordinator.Copy(items[0])));
				}
				startPositionMs = await Task.Run(func).ConfigureAwait(false);
			}

			/// <summary>
			/// Loads the whole list starting at index 0, at startSeconds into that first item.
			/// </summary>
			internal async Task LoadQueue(TimeSpan w)
			{
				answer = await scope.start.session.QueueLoadAsync(items, 0, w, new double?(startSeconds)).ConfigureAwait(false);
			}
		}

		private sealed class RemovedItemsFilter
		{
			public HashSet<int> gone;

			public Predicate<CastItem> match;

			public RemovedItemsFilter()
			{
			}

			/// <summary>
			/// Removes every item whose ReceiverItemId is in gone; items with no receiver id are
			/// kept. The predicate is built once and cached in match.
			/// </summary>
			internal void Apply(List<CastItem> l)
			{
				l.RemoveAll(this.match ?? (this.match = new Predicate<CastItem>(this.IsGone)));
			}

			internal bool IsGone(CastItem i)
			{
				return i.ReceiverItemId != null && this.gone.Contains(i.ReceiverItemId.Value);
			}
		}

		private sealed class DroppedItemsFilter
		{
			public HashSet<int> gone;

			public Predicate<CastItem> match;

			public DroppedItemsFilter()
			{
			}

			internal void Apply(List<CastItem> l)
			{
				l.RemoveAll(this.match ?? (this.match = new Predicate<CastItem>(this.IsGone)));
			}

			internal bool IsGone(CastItem i)
			{
				return i.ReceiverItemId != null && this.gone.Contains(i.ReceiverItemId.Value);
			}
		}

		/// <summary>
		/// before is the ReceiverItemId to insert in front of; null means append. match caches the
		/// lookup predicate.
		/// </summary>
		private sealed class InsertAnchor
		{
			public int? before;

			public Predicate<CastItem> match;

			public InsertAnchor()
			{
			}
		}

		private sealed class BatchInsert
		{
			public List<CastItem> batch;

			public InsertAnchor anchor;

			public BatchInsert()
			{
			}

			/// <summary>
			/// Falls back to appending when before is null or no item has that id. With ids [4, 7,
			/// 9], before = 7 finds index 1 and the batch goes ahead of 7; before = 12 gives -1 and
			/// the batch goes at the end.
			/// </summary>
			internal void Apply(List<CastItem> l)
			{
				int num;
				if (anchor.before == null)
				{
					num = -1;
				}
				else
				{
					Predicate<CastItem> match;
					if ((match = this.anchor.match) == null)
					{
						match = (anchor.match = (CastItem i) => i.ReceiverItemId == this.anchor.before);
					}
					num = l.FindIndex(match);
				}
				int num2 = num;
				l.InsertRange((num2 < 0) ? l.Count : num2, this.batch);
			}
		}

		private sealed class Reorder
		{
			public List<int> order;

			public Reorder()
			{
			}

			/// <summary>
			/// Moves the listed items to the end in the given order, skips ids that are not found,
			/// and keeps every other item at the front in its old order. For ids [1, 2, 3, 4] and
			/// order [3, 1] the result is [2, 4, 3, 1]. Items with no receiver id never match, so
			/// they stay at the front.
			/// </summary>
			internal void Apply(List<CastItem> l)
			{
				List<CastItem> list = new List<CastItem>();
				foreach (int id in this.order)
				{
					CastItem item = l.Find((CastItem i) => i.ReceiverItemId == id);
					if (item != null)
					{
						list.Add(item);
					}
				}
				l.RemoveAll(new Predicate<CastItem>(list.Contains));
				l.AddRange(list);
			}
		}

		private sealed class ItemIdMatch
		{
			public int id;

			public ItemIdMatch()
			{
			}

			internal bool Matches(CastItem i)
			{
				return i.ReceiverItemId == id;
			}
		}

		private sealed class PendingMatch
		{
			public CastCoordinator owner;

			public bool namedMembership;

			public PendingMatch()
			{
			}

			/// <summary>
			/// Only items with no receiver id count. namedMembership makes all of them pending;
			/// otherwise an item counts only when it is a key in owner._playNow.
			/// </summary>
			internal bool IsPending(CastItem p)
			{
				return p.ReceiverItemId == null && (namedMembership || this.owner._playNow.ContainsKey(p));
			}
		}

		private sealed class NativeResolve
		{
			public CastCoordinator owner;

			public CastSession session;

			public CastCoordinator.NativePlaybackSelection native;

			public NativeResolve()
			{
			}

			internal int Resolve()
			{
				return this.owner.ResolveNativePlayback(this.session, this.native);
			}

			/// <summary>
			/// Reading t.Exception marks a faulted task's exception as observed, and _mirror is
			/// released whatever the outcome.
			/// </summary>
			internal void ReleaseMirror(Task t)
			{
				_ = t.Exception;
				owner._mirror.Release();
			}

			internal Task ReadOutcome()
			{
				return this.owner.ReadSelectionOutcomeAsync(this.session);
			}
		}

		private sealed class IdleStart
		{
			public CastCoordinator owner;

			public CastCoordinator.StartClock clock;

			public CastCoordinator.NativePlaybackSelection target;

			public string sessionId;

			public string requestId;

			public CastReceiver receiver;

			public int gen;

			public CastSession session;

			public CancellationTokenSource cancellation;

			public CastQueueReceipt receipt;

			public CastCommandQueue commands;

			public bool loadSent;

			/// <summary>
			/// LaunchAsync runs through Task.Run, so its synchronous part does not run on the
			/// caller's thread.
			/// </summary>
			internal Task Launch(TimeSpan w)
			{
				return Task.Run(() => this.session.LaunchAsync(w));
			}
		}

		private sealed class IdlePlay
		{
			public CastReceiverObservation occupancy;

			public CastReceiverObservation.Application[] applications;

			public List<CastItem> items;

			public long position;

			public CastMediaStatus answer;

			public CastCoordinator.IdleStart start;

			/// <summary>
			/// Inspects with the flag true; InspectLiveMedia reads occupancy, so this has to finish
			/// first.
			/// </summary>
			internal Task InspectOccupancy(TimeSpan w)
			{
				return Task.Run(async () =>
				{
					occupancy = await start.session.InspectReceiverAsync(w, true).ConfigureAwait(false);
				});
			}

			/// <summary>
			/// Needs applications to be non-empty. The media id is written into occupancy, and
			/// IdleLiveMediaCheckEnded fires on success or failure; it is copied to a local so the
			/// null check and the call use the same delegate.
			/// </summary>
			internal Task InspectLiveMedia(TimeSpan w)
			{
				return Task.Run(async () =>
				{
					try
					{
						CastReceiverObservation castReceiverObservation = this.occupancy;
						int joinMediaSessionId = await this.start.session.InspectLiveMediaAsync(this.applications[0].TransportId, w, true).ConfigureAwait(false);
						castReceiverObservation.JoinMediaSessionId = joinMediaSessionId;
					}
					finally
					{
						Action idleLiveMediaCheckEnded = this.start.owner.IdleLiveMediaCheckEnded;
						if (idleLiveMediaCheckEnded != null)
						{
							idleLiveMediaCheckEnded();
						}
					}
				});
			}

			/// <summary>
			/// Wraps the load in IdleLoad so its locked checks run on a pool thread.
			/// </summary>
			internal Task LoadQueue(TimeSpan w)
			{
				CastCoordinator.IdleLoad load = new CastCoordinator.IdleLoad();
				load.play = this;
				load.w = w;
				return Task.Run(new Func<Task>(load.RunAsync));
			}
		}

		private sealed class IdleReconnect
		{
			public CastSession reconnected;

			public CastCoordinator.IdlePlay play;

			public Action reconnect;

			internal Task Reconnect(TimeSpan w)
			{
				return Task.Run(this.reconnect ?? (this.reconnect = new Action(this.ReconnectCore)));
			}

			/// <summary>
			/// Stores the reconnected session; the finally raises IdleReconnectEnded even when the
			/// reconnect throws.
			/// </summary>
			internal void ReconnectCore()
			{
				try
				{
					this.reconnected = this.play.start.owner.ReconnectIdleDestination(this.play.start.receiver, this.play.start.gen);
				}
				finally
				{
					Action idleReconnectEnded = this.play.start.owner.IdleReconnectEnded;
					if (idleReconnectEnded != null)
					{
						idleReconnectEnded();
					}
				}
			}
		}

		private sealed class IdleLoad
		{
			public TimeSpan w;

			public CastCoordinator.IdlePlay play;

			internal async Task RunAsync()
			{
				IdleStart start = this.play.start;
				Task<CastMediaStatus> load;
				// Takes _selectionDispatch and then _lock, the same order NativeCommand uses.
				lock (start.owner._selectionDispatch)
				{
					lock (start.owner._lock)
					{
						// Gives up before anything is registered when this start is no longer
						// current for its session and generation, or when it was cancelled.
						if (!start.owner.StillStartingLocked(start.session, start.gen) || start.cancellation.IsCancellationRequested)
						{
							throw CastCoordinator.EndedWhileStarting();
						}
						if (start.clock.Left <= TimeSpan.Zero || start.clock.Over.IsCompleted)
						{
							throw start.owner.PastTheDeadline(start.clock, start.gen);
						}
						// Registers the items, binds the target to its physical slot, sets the
						// content to the first stream and reserves the selection. loadSent is set
						// before the load is sent.
						start.owner.RegisterNativeLoadLocked(this.play.items);
						start.target.Binding = start.owner._nativeByPhysical[start.target.PhysicalIndex];
						start.target.ContentId = this.play.items[0].StreamUrl;
						start.receipt = start.commands.ReserveNativeSelection(start.sessionId, start.requestId, start.target.Observation, start.target.PhysicalIndex);
						CastCoordinator.RequireSelection(start.receipt);
						start.owner._connectedIdle = false;
						start.owner._state = "CONNECTING";
						start.loadSent = true;
					}
					// Started while _selectionDispatch is still held but awaited only after both
					// locks are released. With CueStartMs 30000 and position 4500, the start is
					// 34.5 s.
					load = start.session.QueueLoadAsync(this.play.items, 0, this.w, new double?((this.play.items[0].CueStartMs + this.play.position) / 1000.0));
				}
				this.play.answer = await load.ConfigureAwait(false);
			}
		}

		private sealed class IdleIdentities
		{
			public CastCoordinator.StartClock identities;

			public CastCoordinator.AskedQueue asked;

			public CastCoordinator.IdlePlay play;

			/// <summary>
			/// Moves the request onto a pool thread through IdentitiesRequest, which stores its
			/// result in asked.
			/// </summary>
			internal Task AskIdentities(TimeSpan w)
			{
				CastCoordinator.IdentitiesRequest request = new CastCoordinator.IdentitiesRequest();
				request.ask = this;
				request.w = w;
				return Task.Run(new Func<Task>(request.RunAsync));
			}
		}

		private sealed class IdentitiesRequest
		{
			public TimeSpan w;

			public CastCoordinator.IdleIdentities ask;

			internal async Task RunAsync()
			{
				// The wait is capped by the identities clock, so it cannot go past that clock's
				// remaining time.
				this.ask.asked = await this.ask.play.start.owner.AskForItemsAsync(this.ask.play.start.session, "cast: idle Play is awaiting its receiver identities", new TimeSpan?(this.ask.identities.Cap(this.w))).ConfigureAwait(false);
			}
		}

		private sealed class NativeCommand
		{
			public CastCoordinator owner;

			public CastSession session;

			public string action;

			public long positionMs;

			public string sessionId;

			public string requestId;

			public int expectedItemId;

			public CastCoordinator.NativePlaybackSelection target;

			public int item;

			public long cueStart;

			public Action wireCheck;

			/// <summary>
			/// Under both locks it rechecks the session, the binding and that _curId still equals
			/// item, and throws CAST_ITEM_CHANGED if the current item has changed. Pause ignores
			/// the position; seek goes to (cueStart + positionMs) / 1000, so 12000 + 3000 gives
			/// 15.0 s.
			/// </summary>
			internal async Task RunAsync()
			{
				Task command;
				lock (this.owner._selectionDispatch)
				{
					lock (this.owner._lock)
					{
						this.owner.RequireNativeSessionLocked(this.session);
						this.owner.RequireNativePlaybackBindingLocked(this.target, this.item);
						if (this.owner._curId != this.item)
						{
							throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker advanced before the native command was sent.");
						}
					}
					command = (this.action == "pause") ? this.session.PauseAsync() : this.session.SeekAsync((double)(this.cueStart + this.positionMs) / 1000.0, this.wireCheck ?? (this.wireCheck = new Action(this.CheckWire)));
				}
				await command.ConfigureAwait(false);
			}

			/// <summary>
			/// Passed to SeekAsync and run under _lock; it logs first, so the log line is written
			/// even when a check throws. It compares _curId with expectedItemId rather than item.
			/// </summary>
			internal void CheckWire()
			{
				lock (this.owner._lock)
				{
					this.owner._log("cast: native seek wire check; session=" + this.sessionId + "; request=" + this.requestId + "; expectedItem=" + this.expectedItemId.ToString() + "; observedItem=" + this.owner._curId.ToString());
					this.owner.RequireNativeSessionLocked(this.session);
					this.owner.RequireNativePlaybackBindingLocked(this.target, this.item);
					if (this.owner._curId != this.expectedItemId)
					{
						throw new CastQueueCommandException("CAST_ITEM_CHANGED", "The speaker advanced while native seek waited for the channel writer.");
					}
				}
			}
		}

		private sealed partial class ph
		{
			public CastCoordinator ehe;

			public CastSession session;

			public CastCoordinator.StartClock clock;

			public CastCoordinator.NativePlaybackSelection target;

			public int? before;

			public CastItem sent;

			public Predicate<CastItem> ehf;

			public Predicate<CastItem> ehg;

			[System.Runtime.CompilerServices.AsyncStateMachine(typeof(CastCoordinator.ph.pi))]
			internal Task ehh()
			{
				CastCoordinator.ph.pi pi = default(CastCoordinator.ph.pi);
				pi.ehm = AsyncTaskMethodBuilder.Create();
				pi.ehn = this;
				pi.ehl = -1;
				pi.ehm.Start<CastCoordinator.ph.pi>(ref pi);
				return pi.ehm.Task;
			}

			internal bool ehi(CastItem i)
			{
				// True for the item whose receiver id equals the owner's current _curId.
				return i.ReceiverItemId == this.ehe._curId;
			}

			/// <summary>
			/// Inserts sent in front of the item whose id equals before, or appends it when before
			/// is null or that id is not found. The predicate is cached in ehg.
			/// </summary>
			internal void ehj(List<CastItem> list)
			{
				int num = (this.before != null) ? list.FindIndex(this.ehg ?? (this.ehg = new Predicate<CastItem>(this.ehk))) : -1;
				list.Insert((num < 0) ? list.Count : num, this.sent);
			}

			internal bool ehk(CastItem i)
			{
				return i.ReceiverItemId == this.before;
			}

			[StructLayout(LayoutKind.Auto)]
			internal partial struct pi : IAsyncStateMachine
			{
				public int ehl;

				public AsyncTaskMethodBuilder ehm;

				public CastCoordinator.ph ehn;

				private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter eho;
			}
		}
	}
}
