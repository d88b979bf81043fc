/*
 * Part of the class that runs one cast to one receiver. It holds the shared queue, receiver and
 * native-source state, which the fields' own comments place under _lock; the methods named
 * ...Locked take no lock themselves, and the shown callers run them inside lock (_lock). A start
 * is bounded by a StartClock: WithinAsync and AnnounceAsync turn an overrun into a
 * StartDeadlineException and check the generation number so a superseded start reports no phase.
 * For a native start, InstallNativeObservationLocked turns one observation into a command queue
 * and per-row bindings, RegisterNativeLoadLocked adds the items loaded on the receiver, and later
 * receiver answers are checked, consumed or revoked through ValidateNativeAssignmentsLocked,
 * ReconcileNativeCurrentLocked and RevokeNativeIdLocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// The owner of one live cast to one receiver: it tells the receiver what is playing,
    /// keeps its queue filled ahead of the current track and tracks what it reports back.
    /// </summary>
    public sealed partial class CastCoordinator
    {
        /// <summary>
        /// The {0} slot takes NameOf(item), and CouldNotPlay appends TurnOnConversionHint when
        /// conversion is off. For example, a title "Song" gives "The speaker couldn't play Song."
        /// followed by the hint, which starts with a space so it reads as a second sentence.
        /// </summary>
        public const string CouldNotPlayLine = "The speaker couldn't play {0}.";
        public const string TurnOnConversionHint = " Turn on conversion in ZalreRio settings to play this format.";

        internal const int PendingAskLimit = 3;

        /// <summary>
        /// The window of positions we keep queued on the receiver ahead of the
        /// one it is playing.
        /// </summary>
        public const int CastQueueWindow = 80;

        public const int HistoryKeep = 10;

        public const int RetainedBytesMax = 49152;

        public const int HistoryFloor = 2;

        private const string SenderId = "sender-zalrerio";
        private const int MirrorRounds = 3;
        private const int ItemsPerAsk = 20;

        internal Action MirrorGateMissed, MirrorBeforeRelease;

        internal Action<IReadOnlyList<CastItem>> MirrorDesired;

        internal Action RetryBeforeRefusalCheck;

        internal Action SkipBeforeStop;

        internal Action StatusPollSending, StatusPollTick;

        internal Action StatusPollEnded, IdleLiveMediaCheckEnded, IdleReconnectEnded, NativeResolutionEnded;

        /// <summary>
        /// How often the receiver is polled for its status.
        /// </summary>
        internal TimeSpan StatusPollEvery = TimeSpan.FromSeconds(12);

        private const int StatusPollSeconds = 12;

        // ---- injected, so the heavy lifting can be tested without a socket or a process
        private readonly Seams _s;
        /// <summary>
        /// Never null after construction, because the constructor substitutes a no-op, so every
        /// _log.Invoke call below runs without a null check.
        /// </summary>
        private readonly System.Action<string> _log;
        private CastControllerIdentity _controller;
        private volatile bool _dirty;
        private volatile bool _changedWhileStarting;
        private readonly object _lock = new object();
        private readonly object _selectionDispatch = new object();
        private readonly object _reportGate = new object();
        /// <summary>
        /// Both semaphores start with one free slot and a maximum of one, so at most one caller
        /// holds each at a time.
        /// </summary>
        private readonly SemaphoreSlim _mirror = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _startupEffects = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Each wait budget is a writable instance field seeded from a constant, so one
        /// coordinator's budgets can change without touching the constants.
        /// </summary>
        internal TimeSpan AnnounceWait = AnnounceTimeout;
        internal TimeSpan PrepareWait = PrepareBudget;
        internal TimeSpan StartDeadline = StartCeiling;
        private Task _stopEffects = Task.CompletedTask;
        internal TimeSpan StopEffectsWait = TimeSpan.FromSeconds(15);
        internal TimeSpan RetryLandWait = RetryLandTimeout;
        internal TimeSpan StopGraceDeadline = StopGrace;
        /// <summary>
        /// Holds the same number as RetainedBytesMax, but as its own writable field.
        /// </summary>
        internal int InsertBatchBytes = 49152;
        private string _startSource = "unknown";

        private readonly HashSet<string> _phases = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _phaseSince = new Dictionary<string, DateTime>();
        private Stopwatch _startWatch = new Stopwatch();
        private readonly Dictionary<string, TimeSpan> _phaseEnteredAt = new Dictionary<string, TimeSpan>();
        private readonly Dictionary<string, TimeSpan> _phaseTook = new Dictionary<string, TimeSpan>();
        private List<CastSkip> _skipped = new List<CastSkip>();
        private Dictionary<string, int> _trimmed = new Dictionary<string, int>();
        private double _rate = 1d;
        private DateTime _lastBroadcast = DateTime.MinValue;
        private HashSet<string> _retriedUrls = new HashSet<string>();
        private Dictionary<CastItem, PlayNowAnchor> _playNow = new Dictionary<CastItem, PlayNowAnchor>();
        private List<CastItem> _pendingInserts = new List<CastItem>();
        /// <summary>
        /// The default simply waits the given time and honours the token; it can be replaced with
        /// any function of the same shape.
        /// </summary>
        internal Func<TimeSpan, CancellationToken, Task> CueEndDelay = (d, ct) => Task.Delay(d, ct);
        private readonly Dictionary<CastItem, PlayNowLedger> _playNowLedger = new Dictionary<CastItem, PlayNowLedger>();
        /// <summary>
        /// A new 32-hex-digit value ("N" format, no hyphens) is drawn here and again on every fresh
        /// start in ResetFreshStartLocked.
        /// </summary>
        private string _queueConfigurationToken = Guid.NewGuid().ToString("N");
        internal TimeSpan NativePlayDeadline = TimeSpan.FromSeconds(8);
        internal TimeSpan ResumeWindow = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Ordinal comparison, so keys that differ only in letter case are separate consents.
        /// </summary>
        private readonly Dictionary<string, TakeoverConsent> _takeoverConsents = new Dictionary<string, TakeoverConsent>(StringComparer.Ordinal);

        private bool _active;
        private bool _stopping;
        private CastCommandQueue _commands;
        private NativeCastQueueObservation _nativeObservation;
        private long _nativeProjectionRevision;
        /// <summary>
        /// Three indexes over the same NativeBinding objects: by physical row index, by controller
        /// occurrence id and by stream URL. _nativeConfirmedIds maps a receiver item id to the
        /// stream URL it was confirmed for. ClearNativeBindingsLocked clears all of these together,
        /// and InstallNativeObservationLocked sets them together.
        /// </summary>
        private Dictionary<int, NativeBinding> _nativeByPhysical;
        private Dictionary<long, NativeBinding> _queueBindings;
        private Dictionary<string, NativeBinding> _nativeByContent;
        private Dictionary<int, string> _nativeConfirmedIds;
        private bool _nativeSourceAuthoritative;

        // ---- queue + receiver state (all under _lock)
        private int _gen;
        /// <summary>
        /// OwnsReceiver treats a session as usable only once this task has completed, whatever its
        /// outcome.
        /// </summary>
        private TaskCompletionSource<bool> _startDone;
        private TimeSpan _startCeiling;
        private TimeSpan _startStopWait;
        private int _stopAskedGen;
        private int _leaveAskedGen;
        private DateTime? _mediaAccessUntilUtc;
        private DateTime _phaseStart;
        private TimeSpan _scanSpent;
        private CancellationTokenSource _prepareCts;
        private CastReceiver _receiver;
        private CastSession _session;
        private CastRun _run;
        private CastHolderLease _holderLease;
        private List<CastItem> _items;
        private int _trimmedCount;
        private bool _trimOff;
        private List<CastItem> _trimUnknown;
        private bool _floorGivesWay;
        private int _curId;
        private string _state;
        private bool _reported;
        private int _receiverMediaSessionId;
        private int _receiverItemId;
        private int _receiverCommands;
        private string _receiverContentId;
        private long? _receiverDurationMs;
        /// <summary>The contentId of the item the receiver announced CURRENT.</summary>
        private string _curContentId;
        private CastItem _lastCurrent;

        // What the speaker is actually playing right now, stitched from the receiver's own status.
        private long _posMs;
        private DateTime _posAt;
        private double _volume;
        private bool _muted;
        private string _lastError;
        private DateTime _updated;
        private bool _volumeKnown;
        private bool _trailing;
        private long _publishSequence;
        private bool _volumePublishPending;
        // ---- session start window (under _lock)
        private bool _idsAsked;
        private bool _idsAskInFlight;
        private int _idsReasks;
        internal const int IdsReaskLimit = 3;
        private string _idsError;
        private bool _partialRetried;
        private string _playError;
        private string _mirrorError;
        private string _retryTarget;
        private int _retryGen;
        private CastPlayReport _deferredReport;
        private int _refusedId;
        private int _pendingAskFailures;
        private CancellationTokenSource _cueTimer;
        private int _cueGen;
        private int _cueMovedFrom;
        private const string NoContentIdLine = "cast: the receiver's queue answer carried no usable contentId; ids not folded, the mirror stays inactive for this cast";
        public const int QueuePageCap = 10000;
        internal const int NearTake = CastQueueWindow * 3;
        /// <summary>
        /// 49152 + 1L evaluates to 49153, computed as a long.
        /// </summary>
        private const long RetainedBudget = RetainedBytesMax + 1L;
        private const string NativePlayWithheldKey = "PRIVIVIK.Cast.NativePlayWithheld";
        public const string StartStepsKey = "PRIVIVIK.Cast.StartSteps";
        public const string PlayNowNoCurrentLine = "the speaker's current item is not known yet; nothing was played";
        public const string PlayNowNoSuccessorIdLine = "the item after the speaker's current one has no receiver id yet; nothing was played";
        private bool _joined;
        private CastSession _joinedReader;
        private QueueConfiguration _queueConfiguration;
        private CastQueueMode _queueMode;
        private bool _musicBeeOwned;
        private CastRemoteQueuePolicy _remoteQueuePolicy;
        private bool _queueModeChanging;
        private bool _connectedIdle;
        private bool _idleApplicationEnded;
        private bool _idleActivating;
        private string _destinationId;
        private CarriedAdditions _carry, _heldEnd;
        private string _carryError;
        private CastCommandQueue _nativeStopCommands;
        private NativeProjection _nativeProjection;
        private string _nativeMirrorError;
        private bool _nativeImportDeferred;
        private NativeCastQueueObservation _diagnosticBefore;
        private NativeCastQueueObservation _diagnosticAfter;
        private string _diagnosticSession;
        private long _nativeComparisonId, _tracedNativeComparisonId;
        /// <summary>The retained tail of the last departed receiver session, or null. Under _lock.</summary>
        private RetainedCast _resume;
        private bool _resuming;
        private CastSession _admittedSession;
        private string _admittedReceiver;

        /// <summary>
        /// The seams are required and a null throws ArgumentNullException; the log is optional.
        /// </summary>
        public CastCoordinator(Seams seams, System.Action<string> log)
        {
            if (seams == null) throw new System.ArgumentNullException(nameof(seams));
            _s = seams;
            _log = log ?? (_ => { });
        }

        internal static string CouldNotPlay(CastItem item, bool conversionOff)
            => string.Format(CouldNotPlayLine, NameOf(item)) + (conversionOff ? TurnOnConversionHint : "");

        /// <summary>
        /// Returns "" for a null item, otherwise the title when it is non-empty, otherwise the
        /// file-name part of the URL. For example, a URL ending in "/music/a.flac" yields "a.flac".
        /// </summary>
        private static string NameOf(CastItem item)
        {
            if (item == null) return "";
            if (!string.IsNullOrEmpty(item.Title)) return item.Title;
            // Path.GetFileName can throw ArgumentException for characters it rejects in a path;
            // the raw URL is shown instead.
            try { return System.IO.Path.GetFileName(item.Url ?? "") ?? ""; }
            catch (ArgumentException) { return item.Url ?? ""; }
        }

        /// <summary>
        /// A seam clock, when one is supplied, replaces UTC now for every timestamp this class
        /// takes.
        /// </summary>
        private DateTime Now() => _s.Now != null ? _s.Now() : DateTime.UtcNow;

        /// <summary>True while this coordinator is active. Under _lock.</summary>
        public bool IsActive { get { lock (_lock) return _active; } }

        /// <summary>Whether this exact receiver still belongs to a usable active session.</summary>
        public bool OwnsReceiver(string receiverId)
        {
            // All five conditions must hold at once: active, not stopping, the start task
            // completed, the same receiver id compared case-insensitively, and a session that
            // reports media ownership.
            lock (_lock)
                return _active && !_stopping && _startDone != null && _startDone.Task.IsCompleted
                       && string.Equals(_receiver?.Id, receiverId, StringComparison.OrdinalIgnoreCase)
                       && _session != null && _session.HasMediaOwnership;
        }

        internal int PlayNowMembershipCount { get { lock (_lock) return _playNow.Count; } }

        /// <summary>
        /// The snapshot is built under the lock at a single instant, so its fields agree with each
        /// other.
        /// </summary>
        public CastStatusSnapshot Status { get { lock (_lock) return SnapshotLocked(Now()); } }

        public Task StartAsync(CastReceiver receiver, TimeSpan timeout)
            => StartAsync(receiver, timeout, TimeSpan.Zero);

        /// <summary>
        /// Resets per-start queue, position, volume, receiver and error state, and creates a new
        /// command queue with a fresh session id and no entries. Collections are replaced with new
        /// instances rather than cleared, so any reference already handed out to an old one keeps
        /// its contents. _gen, _receiver and _session are left as they are.
        /// </summary>
        private void ResetFreshStartLocked()
        {
            _queueConfigurationToken = Guid.NewGuid().ToString("N");
            _commands = new CastCommandQueue(Guid.NewGuid().ToString("N"), Array.Empty<string>(), 4096, QueuePageCap, null, _remoteQueuePolicy);
            ClearNativeBindingsLocked();
            _items = null; _curId = 0; _curContentId = null; _lastCurrent = null; _reported = false;
            _idsAskInFlight = false;
            _idsReasks = 0;
            _posMs = 0;
            _posAt = Now();
            _rate = 1d;
            _volume = 0; _muted = false;
            // Volume is unknown again until the receiver reports it; the zero set above is only a
            // placeholder value.
            _volumeKnown = false;
            _holderLease = null;
            _receiverMediaSessionId = 0;
            _receiverItemId = 0; _receiverContentId = null;
            _receiverCommands = 0; _receiverDurationMs = null;
            _trimmedCount = 0; _trimmed = new Dictionary<string, int>();
            _trimOff = false; _trimUnknown = null; _floorGivesWay = false;
            _playError = null; _mirrorError = null; _refusedId = 0;
            _retriedUrls = new HashSet<string>();
            _retryTarget = null; _deferredReport = null;
            _playNow = new Dictionary<CastItem, PlayNowAnchor>();
            _pendingInserts = new List<CastItem>();
            _pendingAskFailures = 0;
        }

        /// <summary>
        /// The phase is named only while gen is still the current generation; for a superseded
        /// start the message omits it. "0.###" with the invariant culture prints 7.5 s as "7.5" and
        /// 10 s as "10".
        /// </summary>
        private Exception PastTheDeadline(StartClock clock, int gen)
        {
            string where;
            lock (_lock) { where = _gen == gen ? PhaseLocked() : null; }
            return new StartDeadlineException($"the start did not finish within {clock.Ceiling.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)} s"
                + (where == null ? "" : " while " + where));
        }

        /// <summary>Bounds one step by whatever of the ceiling is left, and stops
        /// WAITING at it. A step still running past the ceiling is left to finish
        /// on its own; its fault is observed and dropped.</summary>
        private async Task WithinAsync(Func<TimeSpan, Task> step, TimeSpan own, StartClock clock, int gen)
        {
            // clock.Cap(own) gives the wait the step may use; a non-positive result means the
            // ceiling is already spent.
            var wait = clock.Cap(own);
            if (wait <= TimeSpan.Zero)
                throw PastTheDeadline(clock, gen); // a start that has already run out must not begin the step
            // The step receives the capped wait, so its own internal timeouts stay within the
            // ceiling.
            var running = step(wait);
            if (await Task.WhenAny(running, clock.Over).ConfigureAwait(false) != running)
            {
                // The abandoned task's exception is read when it faults, so it is observed instead
                // of surfacing later as an unobserved task exception.
                running.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw PastTheDeadline(clock, gen);
            }
            // A TimeoutException becomes a deadline failure only when the ceiling had shortened
            // the wait. For example, with own = 10 s and 4 s left, the step gets 4 s, and its
            // timeout is reported as the start's deadline. With the full 10 s available, the
            // step's own TimeoutException propagates unchanged.
            try { await running.ConfigureAwait(false); }
            // When the ceiling shortened the step's own wait, its timeout is the ceiling's.
            catch (TimeoutException) when (wait < own) { throw PastTheDeadline(clock, gen); }
        }

        /// <summary>
        /// Offers a status snapshot to the optional Announce seam and waits a bounded time for a
        /// true acknowledgement. A null answer, a false answer, any exception or a plain timeout
        /// all count as not acknowledged: the start logs that and goes on. Only a timeout whose
        /// wait was cut short by the ceiling ends the start.
        /// </summary>
        private async Task AnnounceAsync(CastSession session, int gen, StartClock clock)
        {
            var announce = _s.Announce;
            if (announce == null) return;
            CastStatusSnapshot snapshot;
            lock (_lock)
            {
                if (!StillStartingLocked(session, gen)) throw EndedWhileStarting();
                // The snapshot is taken under the lock, but Announce is called outside it, so a
                // slow seam never holds _lock.
                snapshot = SnapshotLocked(Now());
            }
            bool acknowledged = false;
            bool pastCeiling = false;
            var wait = clock.Cap(AnnounceWait);
            if (wait <= TimeSpan.Zero)
                throw PastTheDeadline(clock, gen);
            try
            {
                var answer = announce(snapshot);
                if (answer != null)
                {
                    // Task.Delay(wait) is the timer. For example, with AnnounceWait 5 s and 20 s
                    // left, a timeout only logs. With 2 s left, the wait is cut to 2 s, and a
                    // timeout throws the deadline exception below.
                    if (await Task.WhenAny(answer, Task.Delay(wait)).ConfigureAwait(false) == answer)
                        acknowledged = await answer.ConfigureAwait(false);
                    else
                    {
                        answer.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        pastCeiling = wait < AnnounceWait;
                    }
                }
            }
            catch (Exception) { acknowledged = false; }
            // The deadline is thrown after the try block, so the catch-all above cannot turn it
            // into "not acknowledged".
            if (pastCeiling)
                throw PastTheDeadline(clock, gen);
            _log.Invoke(acknowledged
                ? "cast: the hub acknowledged the speaker"
                : "cast: the hub did not acknowledge the speaker before the load; a protected hub may refuse its first fetch");
            // The await may span a stop or a newer start, so the start is checked again before it
            // goes on.
            bool still;
            lock (_lock) still = StillStartingLocked(session, gen);
            if (!still) throw EndedWhileStarting();
        }

        /// <summary>
        /// Returns the native-source state to "none". A null _nativeConfirmedIds makes
        /// ValidateNativeAssignmentsLocked and RevokeNativeIdLocked return without doing anything.
        /// </summary>
        private void ClearNativeBindingsLocked()
        {
            _nativeObservation = null;
            _nativeByPhysical = null;
            _nativeByContent = null;
            _nativeConfirmedIds = null;
            _queueBindings = null;
            _nativeProjectionRevision = 0;
            _nativeMirrorError = null; _nativeImportDeferred = false;
            _nativeSourceAuthoritative = false;
        }

        /// <summary>
        /// Installs a native startup at most once: if items or an observation already exist, it
        /// throws. It rebuilds the command queue from the observation under the same session id,
        /// first with Fifo and then with the coordinator's remote policy. It maps each physical row
        /// to a binding, ends and replaces the old queue, and hydrates the first logical window of
        /// up to CastQueueWindow items.
        /// </summary>
        private List<CastItem> InstallNativeObservationLocked(NativeCastQueueObservation observation)
        {
            if (_items != null || _nativeObservation != null)
                throw new InvalidOperationException("native startup was already installed");
            var recovered = CastCommandQueue.FromNativeObservation(_commands.SessionId, observation, 4096, QueuePageCap, _log, CastRemoteQueuePolicy.Fifo);
            recovered.SetRemotePolicy(recovered.SessionId, _remoteQueuePolicy);
            // Hydrate the initial window's metadata at this same source revision.
            var window = ValidateNativeWindow(observation, null, 0, CastCoordinator.CastQueueWindow, false);
            var physical = new Dictionary<int, NativeBinding>();
            // The current row gets a binding with no occurrence id, so it is left out of
            // _queueBindings and ConsumeNativeBindingLocked ignores it.
            if (observation.CurrentIndex >= 0)
                physical.Add(observation.CurrentIndex, new NativeBinding {
                    Source = new CastNativeSourceReference(observation.Observation, observation.CurrentIndex, observation.Rows[observation.CurrentIndex])});
            // Dictionary.Add throws ArgumentException if two entries share a physical index,
            // including an upcoming row equal to the current index.
            foreach (var occurrence in recovered.Upcoming)
                physical.Add(occurrence.NativeSource.PhysicalIndex, new NativeBinding {
                    Source = occurrence.NativeSource, OccurrenceId = occurrence.Id});
            _commands.End();
            _commands = recovered;
            _nativeObservation = observation;
            _nativeByPhysical = physical;
            _nativeProjectionRevision = recovered.Snapshot.Revision;
            _queueBindings = physical.Values.Where(b => b.OccurrenceId != null)
                .ToDictionary(b => b.OccurrenceId.Value, b => b);
            _nativeByContent = new Dictionary<string, NativeBinding>(StringComparer.Ordinal);
            _nativeConfirmedIds = new Dictionary<int, string>();
            _nativeSourceAuthoritative = true;
            HydrateNativeBindingsLocked(window);
            // The count includes the current row. For example, current row 3 plus five upcoming
            // rows logs 6.
            _log.Invoke("cast: native startup captured " + physical.Count + " logical source row(s), " + window.Count + " hydrated");
            return window;
        }

        /// <summary>Validates and copies one metadata answer's requested slice
        /// atomically against the observation it is expected to match.</summary>
        private static List<CastItem> ValidateNativeWindow(NativeCastQueueObservation observation,
            NativeCastQueueObservation expected, int offset, int take, bool physicalWindow = false)
        {
            if (observation == null) throw new InvalidOperationException("the native observation reader returned no observation");
            if (expected != null && (observation.Observation != expected.Observation
                || observation.QueueVersion != expected.QueueVersion
                || observation.CurrentIndex != expected.CurrentIndex
                || !observation.PlayOrder.SequenceEqual(expected.PlayOrder)
                || observation.Rows.Count != expected.Rows.Count
                || observation.Rows.Where((source, index) => source == null || source.RawUrl != expected.Rows[index].RawUrl
                    || source.RawTrackNo != expected.Rows[index].RawTrackNo).Any()))
                throw new CastQueueChangedException("the native metadata window changed its expected source context (QUEUE_CHANGED)");
            if (observation.Offset != offset)
                throw new InvalidOperationException("the native metadata window answered a different offset");
            // A physical window takes raw rows; otherwise the window is the logical play order
            // starting at the current item.
            var indices = physicalWindow
                ? Enumerable.Range(0, observation.Rows.Count).Skip(offset).Take(take).ToArray()
                : observation.CurrentIndex < 0 ? Array.Empty<int>()
                : observation.PlayOrder.Prepend(observation.CurrentIndex)
                    .Distinct().Skip(offset).Take(take).ToArray();
            var window = observation.Items.Select(Copy).ToList();
            // Each returned item's MbIndex must equal the expected row index in the same order. A
            // null MbIndex never equals an int, so every item that passes has a value.
            if (window.Count != indices.Length || window.Where((item, index) => item.MbIndex != indices[index]).Any())
                throw new InvalidOperationException("the native metadata window does not match its logical source rows");
            return window;
        }

        /// <summary>
        /// Binds window items to rows that lack metadata or a receiver token. Once
        /// RegisterNativeLoadLocked has given a binding both, later windows do not overwrite it.
        /// Items whose row has no binding are skipped.
        /// </summary>
        private void HydrateNativeBindingsLocked(List<CastItem> window)
        {
            foreach (var item in window)
                if (_nativeByPhysical.TryGetValue(item.MbIndex.Value, out var binding)
                    && (binding.Metadata == null || binding.ReceiverToken == null))
                {
                    item.ControllerOccurrenceId = binding.OccurrenceId;
                    binding.Metadata = item;
                }
        }

        /// <summary>
        /// Valid only while the native source is authoritative and before _items is set; otherwise
        /// it throws CastQueueChangedException. The indexer throws if an item's row has no binding.
        /// Add throws on a null or duplicate stream URL, so two loaded items with the same URL
        /// cannot both register.
        /// </summary>
        private void RegisterNativeLoadLocked(List<CastItem> items)
        {
            if (!_nativeSourceAuthoritative || _items != null)
                throw new CastQueueChangedException("native startup source is no longer available for an initial load");
            foreach (var item in items)
            {
                var binding = _nativeByPhysical[item.MbIndex.Value];
                item.ControllerOccurrenceId = binding.OccurrenceId;
                binding.Metadata = item;
                binding.ReceiverToken = item.ReceiverOccurrenceToken;
                _nativeByContent.Add(item.StreamUrl, binding);
            }
            _log.Invoke("cast: registered " + items.Count + " native LOAD occurrence binding(s) before dispatch");
        }

        /// <summary>The native binding registered for this item's stream URL, if its receiver token
        /// still matches; otherwise null.</summary>
        private NativeBinding NativeReceiverBindingLocked(CastItem item)
        {
            // The null checks come first, so the dictionary is never queried with a null key. An
            // item whose token no longer matches its URL's binding gets no binding.
            return item == null || item.ReceiverOccurrenceToken == null
                || item.StreamUrl == null || _nativeByContent == null
                || !_nativeByContent.TryGetValue(item.StreamUrl, out var binding)
                || binding.ReceiverToken != item.ReceiverOccurrenceToken ? null : binding;
        }

        /// <summary>Consumes the binding's logical occurrence once, keeping the projection revision
        /// in step when nothing else moved it.</summary>
        private void ConsumeNativeBindingLocked(NativeBinding binding)
        {
            // The revision is read before Consume. The projection revision advances only if it
            // equalled that value, and if it had already fallen behind it stays as it was.
            // Consumed stores Consume's result, so a false result lets a later call try again.
            if (binding == null || binding.Consumed || binding.OccurrenceId == null || _commands == null) return;
            var revision = _commands.Snapshot.Revision;
            binding.Consumed = _commands.Consume(_commands.SessionId, binding.OccurrenceId.Value);
            if (binding.Consumed && _nativeProjectionRevision == revision)
                _nativeProjectionRevision = _commands.Snapshot.Revision;
        }

        /// <summary>
        /// Needs a known current receiver id and a live native binding for the item. A non-null
        /// _nativeByContent implies _nativeConfirmedIds was set with it in
        /// InstallNativeObservationLocked, so the lookup below has a dictionary.
        /// </summary>
        private void ReconcileNativeCurrentLocked(CastItem current)
        {
            if (_curId == 0) return;
            var binding = NativeReceiverBindingLocked(current);
            if (binding == null) return;
            // The receiver announced different content as current than this item's URL; the
            // current id is treated as contradictory and its native attribution is withdrawn.
            if (_curContentId != null && current.StreamUrl != _curContentId)
            {
                RevokeNativeIdLocked(_curId);
                return;
            }
            // Only when the item carries the current id and that id was confirmed for exactly this
            // URL does the binding take this item as its metadata and get consumed.
            if (current.ReceiverItemId == _curId
                && _nativeConfirmedIds.TryGetValue(_curId, out var content) && content == current.StreamUrl)
            {
                binding.Metadata = current;
                ConsumeNativeBindingLocked(binding);
            }
        }

        private bool UniqueNativePair(List<Tuple<int, string>> receiver, int id, string content,
            bool completeMembership)
        {
            // Membership counts as complete only if the caller says so and every returned content
            // is non-blank.
            completeMembership = completeMembership && receiver != null
                && receiver.TrueForAll(tuple => !string.IsNullOrWhiteSpace(tuple.Item2));
            // Without a complete receiver membership, content known to be ambiguous is never mapped.
            if (!completeMembership && _nativeByContent != null
                && _nativeByContent.TryGetValue(content, out var provisional)
                && provisional.AmbiguousContents != null
                && provisional.AmbiguousContents.Contains(content)) return false;
            // The pair must be unique in the receiver's answer, by content and by id.
            return receiver != null && receiver.Count(t => t.Item2 == content) == 1
                && receiver.Count(t => t.Item1 == id) == 1
                && receiver.Exists(t => t.Item1 == id && t.Item2 == content);
        }

        /// <summary>
        /// Only items that have a receiver id and a live native binding are checked. An id already
        /// confirmed for the same URL skips the receiver check. Any other id is confirmed, or
        /// overwrites an older confirmation, only if it forms a unique pair; otherwise the item
        /// loses the id.
        /// </summary>
        private void ValidateNativeAssignmentsLocked(IEnumerable<CastItem> items,
            List<Tuple<int, string>> receiver, bool completeMembership = false)
        {
            if (_nativeConfirmedIds == null) return;
            foreach (var item in items)
                if (item.ReceiverItemId != null && NativeReceiverBindingLocked(item) != null)
                {
                    var id = item.ReceiverItemId.Value;
                    if (!_nativeConfirmedIds.TryGetValue(id, out var content)
                        || content != item.StreamUrl)
                    {
                        if (UniqueNativePair(receiver, id, item.StreamUrl, completeMembership))
                            _nativeConfirmedIds[id] = item.StreamUrl;
                        else
                        {
                            item.ReceiverItemId = null;
                            _log.Invoke("cast: native receiver attribution remains unresolved; no unique returned content ID for item " + id);
                        }
                    }
                }
        }

        /// <summary>
        /// Runs only for an id that was confirmed. It clears that id from bound metadata and from
        /// natively bound items in _items; items without a native binding keep the same id. The log
        /// line is written once per revocation.
        /// </summary>
        private void RevokeNativeIdLocked(int id)
        {
            if (_nativeConfirmedIds == null || !_nativeConfirmedIds.Remove(id)) return;
            foreach (var binding in _nativeByPhysical.Values)
                if (binding.Metadata?.ReceiverItemId == id) binding.Metadata.ReceiverItemId = null;
            if (_items != null)
            {
                foreach (var item in _items)
                    if (item.ReceiverItemId == id && NativeReceiverBindingLocked(item) != null)
                        item.ReceiverItemId = null;
            }
            _log.Invoke("cast: native receiver ownership revoked for contradictory item " + id);
        }

    }
}
