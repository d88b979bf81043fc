/*
 * Connects MusicBee's output-device calls to a native Cast bridge: it offers one device, turns
 * MusicBee's play, pause, seek and position calls into bounded native commands, and moves MusicBee
 * between its own outputs as casts start and end. Most mutable state is guarded by the single
 * _gate lock, while bridge reads, host callbacks and native sends run outside it. Their results
 * are rechecked under the lock, using the reference identity of the current Selection. Play,
 * pause, seek and receiver following share one operation slot, so at most one of them is
 * outstanding, and later callers either wait for it or are refused. A follow timer pins MusicBee
 * to the receiver's current item through prepare, fence and apply steps. A handoff timer drives
 * the preferred-speaker connection hold, output capture and restore, outage notices and the single
 * wake retry, and Dispose stops both timers before moving MusicBee off the output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalreRio.Core;
using Timer = System.Threading.Timer;

namespace MBXCast
{
    // Serialises one selected output attempt/occurrence at a time and keeps each request alive
    // until its bounded response settles. This prevents duplicate native playback commands after
    // a cancelled host call while preserving the typed contract's item-identity check.
    public sealed class NativeOutputAdapter : IDisposable, ISpeakerOutage
    {
        /// <summary>
        /// One accepted output selection, keyed by bridge generation and session. Code elsewhere
        /// compares selections by reference, not by value, so replacing _selection with a new
        /// instance makes every in-flight attach, command or follow that captured the old one
        /// decline to adopt its result. The mutable fields are written only while _gate is held.
        /// </summary>
        private sealed class Selection
        {
            public readonly string Generation;
            public readonly string SessionId;
            public readonly string DestinationId;
            /// <summary>
            /// Receiver item confirmed for this selection by an acknowledged attach, play or
            /// follow. It stays null until then, and while it is null commands that require an item
            /// are refused and GetPlayPosition reports 0.
            /// </summary>
            public int? ItemId;
            /// <summary>
            /// Attaching is true while an attach request is outstanding, and AwaitingPlay is true
            /// after RebindPlay until a play is acknowledged. While either is set, both follow and
            /// attach decline to start.
            /// </summary>
            public bool Attaching;
            public bool AwaitingPlay;
            /// <summary>
            /// The receiver item for which a revive attach was already issued.
            /// ReviveFollowingOnPlayback skips the attach when the receiver still reports this
            /// item, so each item gets one revive attempt.
            /// </summary>
            public int? ReviveAttachItem;
            public string Source;
            /// <summary>
            /// Last native state this selection is known to be in ("PLAYING", "PAUSED", or a
            /// confirmed state from NotifyPlayStateAsync). A notification equal to it sends
            /// nothing.
            /// </summary>
            public string LastNativeState;
            /// <summary>
            /// Bridge observation time (ReceivedUtcTicks) read after the last acknowledged command.
            /// Follow only acts on observations newer than this, and NotifyPlayStateAsync treats a
            /// newer observation that already shows the requested state as confirmation.
            /// </summary>
            public long LastAcknowledgedObservationTicks;
            public Selection(string generation, string sessionId, string destinationId = null)
            { Generation = generation; SessionId = sessionId; DestinationId = destinationId; }
        }

        /// <summary>
        /// The only device name offered to MusicBee. IsOurs compares against it ordinally, so case
        /// matters.
        /// </summary>
        public const string DeviceName = "MBXCast (Dedicated)";
        private readonly object _gate = new object();
        private readonly Func<BridgeState> _read;
        /// <summary>
        /// Native command senders taking generation, session, request id, action, source and
        /// position. The item-bound variant also takes the expected receiver item and is the only
        /// path DispatchAsync uses for seek.
        /// </summary>
        private readonly Func<string, string, string, string, string, long, Task<NativePlaybackReceipt>> _send;
        private readonly Func<string, string, string, string, string, long, int, Task<NativePlaybackReceipt>> _sendForItem;
        private readonly Func<bool> _isUiThread;
        private readonly Action<string> _log;
        private readonly Action<string> _trace;
        private readonly TimeSpan _timeout;
        private readonly Func<string, string, string, int, Task<FollowTarget>> _followPrepare;
        private readonly Func<string, string, string, Task<FollowOutcome>> _followApply;
        private readonly Timer _followTimer;
        /// <summary>
        /// Interval of the handoff timer. It can be changed at run time through HandoffPeriod.
        /// </summary>
        private TimeSpan _handoffPeriod = TimeSpan.FromSeconds(2);
        /// <summary>
        /// When true, the next handoff tick with no episode and no dedicated cast may restore or
        /// fall back MusicBee off the MBXCast output. It is cleared whenever an episode begins or a
        /// PPS timeout deliberately keeps the output.
        /// </summary>
        private bool _deadOutputCheck = true;
        private Selection _selection;
        /// <summary>
        /// Kept after a CAST_NATIVE_QUEUE_CHANGED refusal so the next Play can rebind to the same
        /// generation, session and destination. CanRebindPlay reads it together with the three
        /// _selected fields, which remember the last accepted output selection.
        /// </summary>
        private Selection _refusedSelection;
        private string _selectedGeneration;
        private string _selectedSession;
        private string _selectedDestination;
        /// <summary>
        /// Operation slot token. A non-null value means a play, pause, seek or follow owns the
        /// transport. Only the holder of the same object instance can clear it, through
        /// ReleaseOperationLocked.
        /// </summary>
        private object _operation;
        /// <summary>
        /// Created lazily by the first caller that has to wait for the slot. It is completed, and
        /// then discarded, when the slot is released, so every waiter wakes and re-runs admission.
        /// </summary>
        private TaskCompletionSource<bool> _operationSettled;
        private string _operationTrace;
        /// <summary>
        /// Counter bumped by each PlayToDevice that is not an echo and by each admitted native
        /// input. Attach and follow capture it before their bridge round trip and abandon if it
        /// moved, so a user action always wins over a background adoption.
        /// </summary>
        private long _nativeActivity;
        private bool _disposed;
        private Fence _fence;
        /// <summary>
        /// Follow backoff of 10 seconds, expressed in Stopwatch ticks. After a failed follow of an
        /// item, that same item is not retried until the backoff expires.
        /// </summary>
        private static readonly long BackoffTicks = 10 * Stopwatch.Frequency;

        // One native adoption pins one host item until it is replaced explicitly.
        private sealed class Fence
        {
            public readonly int ItemId;
            public readonly int PhysicalIndex;
            public readonly string RawSourceUrl;
            public readonly string SourceUrl;
            /// <summary>
            /// Copies the prepared target's item, row and both source URL forms. MusicBee's echo of
            /// the followed row can then be recognised whichever form it reports.
            /// </summary>
            public Fence(FollowTarget target)
            {
                ItemId = target.ItemId;
                PhysicalIndex = target.PhysicalIndex;
                RawSourceUrl = target.RawSourceUrl;
                SourceUrl = target.SourceUrl;
            }
            /// <summary>
            /// Matches case-insensitively against either the raw or the normalised URL. A null or
            /// empty source is never covered. For example, with RawSourceUrl "C:\A.mp3", a source
            /// of "c:\a.mp3" is covered.
            /// </summary>
            public bool Covers(string source)
            {
                return !string.IsNullOrEmpty(source) && (
                    string.Equals(source, RawSourceUrl, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(source, SourceUrl, StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// Mirrors whether the follow timer is running, so SetFollowTimer only calls Timer.Change
        /// on an actual transition.
        /// </summary>
        private bool _followTicking;
        /// <summary>
        /// Item that last failed to follow. _warnedItem makes the first failure for an item log a
        /// Warning and repeats log at Debug, and _backoffUntil is the Stopwatch time before which
        /// the item is not retried.
        /// </summary>
        private int? _backoffItem;
        private int? _warnedItem;
        private long _backoffUntil;
        /// <summary>
        /// Last follow failure text, with the session and generation it belongs to.
        /// DescribeAttachment shows it only while those still match the current selection.
        /// </summary>
        private string _followFailure;
        private string _followFailureSession;
        private string _followFailureGeneration;
        /// <summary>
        /// Signature (generation, session, item, failure) of the last logged follow exception, so
        /// the full exception is logged once per distinct failure.
        /// </summary>
        private string _lastFollowException;

        // The confirmed native adoption that produced the latest positioned object. Held so a
        // late event for that retained object is still native-confirmed, while a replacement
        // object is never mistaken for one.
        private Fence _grace;
        /// <summary>
        /// The selection the grace was armed for, and the Stopwatch deadline. InEchoGrace drops the
        /// grace as soon as either no longer holds.
        /// </summary>
        private Selection _graceSelection;
        private long _graceUntil;
        /// <summary>
        /// Last item a follow adopted, with its session and generation. DescribeAttachment reports
        /// it only for the matching selection.
        /// </summary>
        private int? _lastConfirmedFollowItem;
        private string _lastFollowSession;
        private string _lastFollowGeneration;

        /// <summary>
        /// Returns the host's output names and the active output, or null. Observe caches both for
        /// shutdown, when a fresh read may fail.
        /// </summary>
        private readonly Func<(string[], string)?> _readOutputs;
        private readonly Func<string, bool> _setOutput;
        private readonly Timer _handoffTimer;
        private bool _handoffStarted;
        /// <summary>
        /// Episode flags for one dedicated cast. _episode is true while the cast holds. _accepted
        /// means the MBXCast output was selected for it. _standDown stops further automatic
        /// selects. _classified and _firstOurs record what the first handoff attempt saw.
        /// </summary>
        private bool _episode;
        private bool _accepted;
        private bool _standDown;
        private bool _handoffWarned;
        private bool _deselected;
        private bool _classified;
        private bool _firstOurs;
        /// <summary>
        /// Output MusicBee was on before the handoff selected ours. It is restored when the cast
        /// ends and dropped when the user picks another output first.
        /// </summary>
        private string _captured;
        private bool _episodeAuto;
        /// <summary>
        /// Last non-MBXCast output MusicBee was seen on. It is persisted through _saveLastOutput
        /// and used for fallback, output choices and shutdown.
        /// </summary>
        private string _lastOutput;
        private string _lastSeenActive;
        private string[] _lastSeenNames;
        private readonly Action<string> _saveLastOutput;
        /// <summary>
        /// 0 or 1, set with Interlocked so overlapping timer callbacks skip instead of running
        /// HandoffTick concurrently.
        /// </summary>
        private int _handoffTicking;
        private readonly Func<string, string, Task> _stopCast;
        /// <summary>
        /// Selection waiting for its Cast destination to be stopped once MusicBee has left our
        /// output. _releaseSelection is the last revoked selection, released when MusicBee
        /// deselects the device.
        /// </summary>
        private Selection _deselectedSelection;
        private Selection _releaseSelection;
        private bool _destinationReleaseRunning;
        private readonly Func<string, string, string, Task> _preferred;
        private readonly Func<string[], string> _defaultOutput;
        /// <summary>
        /// Generation for which the preferred runtime acknowledged "startup". A new generation
        /// triggers another startup.
        /// </summary>
        private string _preferredGeneration;
        /// <summary>
        /// Request ids of the last completed and the last warned default-output restore, so each
        /// request is acted on or warned about once.
        /// </summary>
        private string _defaultRestored;
        private string _defaultWarned;
        private bool _preferredStarting;
        private bool _preferredKeepOutput;
        private bool _preferredShutdown;
        private bool _preferredUserOverride;
        private bool _preferredOverrideSending;
        /// <summary>
        /// Lifetime, enabled flag and receiver id of the preferred speaker, seen on the previous
        /// tick. A change resets the episode and stand-down state.
        /// </summary>
        private string _preferredIntent;
        private bool _preferredWasSuppressed;
        /// <summary>
        /// Initial-connection bookkeeping for one ConfiguredKey: the output MusicBee was on, the
        /// operation already sent, the operation in flight, and the time before which no new
        /// request is sent.
        /// </summary>
        private string _configuredFor, _configuredOutput, _configuredPlaySent, _configuredPlayInFlight;
        private long _configuredRetryAfter;
        private readonly Func<bool> _requestPlay;
        private readonly Func<bool> _pauseForConnection, _stopForConnection;
        /// <summary>
        /// The play currently held while the preferred speaker connects. _connectionPlayResult
        /// keeps the finished hold so its message stays visible until the preference or user choice
        /// changes.
        /// </summary>
        private ConnectionPlay _connectionPlay;
        private ConnectionPlay _connectionPlayResult;
        /// <summary>
        /// ConfiguredKey of a preference whose connection timed out. It stays set until that
        /// preference is replaced, disabled, or a MusicBee-started cast becomes usable.
        /// </summary>
        private string _connectionTimeoutKey;
        /// <summary>
        /// ConfiguredKey for which the timeout path selected the MBXCast output. If MusicBee later
        /// leaves our output, that is treated as the user's choice.
        /// </summary>
        private string _timeoutOutputSelected;
        private const string PpsTimeoutMessage = "Speaker unavailable. PPS is paused for this session. Choose another output or connect the preferred speaker in Cast Control.";
        private string _connectionPlayMessage;
        private readonly Func<string> _playState;
        private readonly Func<string> _currentFile;
        /// <summary>
        /// Wake retry state: the armed source and its deadline; the source already retried and
        /// until when it may not re-arm; an arm counter that invalidates stale work; and the time
        /// of the last refusal, used to group bursts.
        /// </summary>
        private string _retrySource;
        private string _retryUsedSource;
        private long _retryDeadline;
        private long _retryUsedUntil;
        private long _retryArm;
        private long _retryLastRefusal;
        private string _notice;
        /// <summary>
        /// Current speaker outage, the count of outage episodes, the last receiver seen live, and
        /// why the last outage ended.
        /// </summary>
        private SpeakerOutage _outage;
        private long _outageEpisodes;
        private string _lastReceiver;
        private OutageEnd? _outageEnd;
        /// <summary>
        /// _deviceChosen records a user's explicit output choice and blocks automatic selection.
        /// _selectingOurs is true while this adapter itself selects our output. The serial
        /// increments on each choice, so a stale lift cannot undo a newer one.
        /// </summary>
        private bool _deviceChosen;
        private bool _selectingOurs;
        private long _deviceChoiceSerial;
        private long _promptedEpisode;
        private bool _resumeAfterSuppress;
        private bool _resumeOwed;

        /// <summary>
        /// Why the last outage ended. TryAgainAsync maps it to its reply once no outage remains.
        /// </summary>
        private enum OutageEnd
        {
            SpeakerAnswered = 0,
            CastLive = 1,
            OutputChanged = 2,
            Occupied = 3,
        }

        /// <summary>
        /// One held play. Key and Revision identify the preference it waits for, and
        /// RequestRevision is the revision before the request. Deadline ends the wait, and the
        /// flags track the pause it caused, an in-progress hold or send, and an output switch.
        /// </summary>
        private sealed class ConnectionPlay
        {
            internal string Key, Source, Output, Speaker;
            internal long Revision, RequestRevision, Deadline;
            internal bool ActivationMayAdvance, PauseExpected, Holding, Sending, OutputChanging;
        }

        /// <summary>
        /// Picks the first status that applies, in order: no selection, unconfirmed observation,
        /// blocked following, attaching, no confirmed item, item drift, confirmed. For example, a
        /// confirmed item 7 while the receiver reports 9 gives "Attached; waiting to follow
        /// receiver item 9".
        /// </summary>
        public string DescribeAttachment(BridgeState state)
        {
            lock (_gate)
            {
                var selection = _selection;
                string status = _disposed || selection == null ? "Not attached to this Cast session" :
                    state == null || !state.Fresh || !Matches(selection, state) ||
                    (selection.DestinationId != null && selection.DestinationId != state.DestinationId) ?
                    "Unconfirmed: stale status or a different Cast session" :
                    _followFailure != null && _followFailureSession == selection.SessionId &&
                    _followFailureGeneration == selection.Generation ?
                    "Following blocked: " + _followFailure :
                    selection.Attaching ? "Attaching to the current occurrence" :
                    selection.AwaitingPlay || selection.ItemId == null ?
                    "Selected; no confirmed occurrence yet" :
                    selection.ItemId != state.ItemId ? "Attached; waiting to follow receiver item " + state.ItemId :
                    "Attached to this session; confirmed item " + selection.ItemId;
                // Appends the identifiers of the selection and the last follow. A last followed
                // item from another session or generation is shown as "none".
                return "MBXCast: " + status
                    + "\nSession: " + (selection?.SessionId ?? "none")
                    + "; generation: " + (selection?.Generation ?? "none")
                    + "; destination: " + (selection?.DestinationId ?? "not reported")
                    + "\nLast followed item: "
                    + (selection != null && _lastFollowSession == selection.SessionId &&
                        _lastFollowGeneration == selection.Generation ?
                            (_lastConfirmedFollowItem?.ToString() ?? "none") : "none")
                    + "; last observed output: " + (_lastSeenActive ?? "not observed");
            }
        }

        internal TimeSpan HandoffPeriod
        {
            get { lock (_gate) return _handoffPeriod; }
            // Reprograms a running handoff timer at once. Before StartHandoffWatcher the value is
            // only stored.
            set
            {
                lock (_gate)
                {
                    _handoffPeriod = value;
                    if (_handoffStarted && !_disposed)
                        _handoffTimer.Change(Period(value), Period(value));
                }
            }
        }

        internal string ConnectionPlayMessage
        {
            get { return Volatile.Read(ref _connectionPlayMessage); }
        }

        /// <summary>
        /// Holding a play needs everything the wake retry needs, plus the host pause and stop
        /// callbacks.
        /// </summary>
        private bool ConnectionHoldEnabled
        {
            get
            {
                return WakeRetryEnabled &&
                    _pauseForConnection != null &&
                    _stopForConnection != null;
            }
        }
        internal TimeSpan FollowPeriod { get; set; } = TimeSpan.FromSeconds(1);
        internal TimeSpan FollowEchoGrace { get; set; } = TimeSpan.FromMilliseconds(3000);
        internal TimeSpan WakeRetryWindow { get; set; } = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Only read, send and isUiThread are required. Each optional delegate group turns on one
        /// feature: following, output handoff, connection hold or wake retry. The two timers are
        /// created only when their feature is present, and they start stopped.
        /// </summary>
        public NativeOutputAdapter(
            Func<BridgeState> read,
            Func<string, string, string, string, string, long, Task<NativePlaybackReceipt>> send,
            Func<bool> isUiThread,
            Action<string> log = null,
            TimeSpan? commandTimeout = null,
            Func<string, string, string, int, Task<FollowTarget>> followPrepare = null,
            Func<string, string, string, Task<FollowOutcome>> followApply = null,
            Func<(string[], string)?> readOutputs = null,
            Func<string, bool> setOutput = null,
            Func<string> loadLastOutput = null,
            Action<string> saveLastOutput = null,
            Func<string, string, Task> stopCast = null,
            Action<string> trace = null,
            Func<string, string, string, Task> preferred = null,
            Func<string[], string> defaultOutput = null,
            Func<string> playState = null,
            Func<string> currentFile = null,
            Func<bool> requestPlay = null,
            Func<string, string, string, string, string, long, int, Task<NativePlaybackReceipt>> sendForItem = null,
            Func<bool> pauseForConnection = null,
            Func<bool> stopForConnection = null)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _sendForItem = sendForItem;
            _isUiThread = isUiThread ?? throw new ArgumentNullException(nameof(isUiThread));
            _log = log;
            _trace = trace;
            _stopCast = stopCast;
            _preferred = preferred;
            _defaultOutput = defaultOutput;
            _playState = playState;
            _currentFile = currentFile;
            _requestPlay = requestPlay;
            _pauseForConnection = pauseForConnection;
            _stopForConnection = stopForConnection;
            // Defaults to 12 seconds. The timeout is passed to Task.Delay, whose TimeSpan overload
            // rejects spans above int.MaxValue milliseconds, so such values are refused here.
            _timeout = commandTimeout ?? TimeSpan.FromSeconds(12);
            if (_timeout <= TimeSpan.Zero || _timeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(commandTimeout));
            _followPrepare = followPrepare;
            _followApply = followApply;
            if (FollowEnabled)
                _followTimer = new Timer(_ => FollowTickAsync(),
                    null, Timeout.Infinite, Timeout.Infinite);
            _readOutputs = readOutputs;
            _setOutput = setOutput;
            _saveLastOutput = saveLastOutput;
            // A loader that throws counts as no record. A stored MBXCast name is discarded so it
            // can never become a restore or fallback target.
            try { _lastOutput = loadLastOutput != null ? loadLastOutput() : null; } catch { _lastOutput = null; }
            if (string.IsNullOrWhiteSpace(_lastOutput) || IsOurs(_lastOutput)) _lastOutput = null;
            if (HandoffEnabled)
                _handoffTimer = new Timer(_ => HandoffTick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        private bool FollowEnabled { get { return _followPrepare != null && _followApply != null; } }
        private bool HandoffEnabled { get { return _readOutputs != null && _setOutput != null; } }
        /// <summary>
        /// Clamps a period to between 1 and int.MaxValue milliseconds for Timer.Change. For
        /// example, 0 gives 1 and 2 seconds gives 2000.
        /// </summary>
        private static int Period(TimeSpan period)
        {
            return (int)Math.Max(1, Math.Min(int.MaxValue, period.TotalMilliseconds));
        }

        /// <summary>
        /// Offers the device only while the bridge is available, enabled and playback capable. A
        /// failed bridge read returns null and therefore an empty list.
        /// </summary>
        public string[] GetRenderingDevices()
        {
            lock (_gate) { if (_disposed) return Array.Empty<string>(); }
            var state = Read();
            if (state?.Available != true || !state.Enabled || !state.PlaybackCapable)
                return Array.Empty<string>();
            return new[] { DeviceName };
        }

        // Declares 44.1 kHz, two channels, 16 bits.
        public int[] GetRenderingSettings()
        {
            return new[] { 0, 44100, 2, 16 };
        }

        // A null name frees the device. Only the verified output is selectable; any other name
        // leaves MusicBee where it is.
        public bool SetActiveRenderingDevice(string name)
        {
            long choice;
            bool choiceSelectNeeded;
            // Deselection: revokes the selection and stops following. It remembers the current or
            // last revoked selection so its Cast destination can be stopped once MusicBee is
            // elsewhere.
            if (name == null)
            {
                Selection release;
                bool releaseDestination;
                lock (_gate)
                {
                    release = _selection ?? _releaseSelection;
                    _releaseSelection = null;
                    _deselectedSelection = release;
                    _selection = null;
                    _refusedSelection = null;
                    _selectedDestination = null;
                    SetFollowTimer(false);
                    ClearGrace();
                    _deselected = true;
                    // With an outage shown, an off-thread read of the active output lets Remember
                    // end the outage if MusicBee has moved to another device.
                    releaseDestination = _outage != null;
                }
                if (release != null && _stopCast != null)
                    ReleaseDestinationAsync(release);
                if (releaseDestination && HandoffEnabled)
                    Task.Run(() => { string fault; ReadActiveOutput(out fault); });
                Log("Debug", "output deselected; pending native selection revoked");
                return true;
            }
            // Any other name leaves the state untouched and reports failure.
            if (!string.Equals(name, DeviceName, StringComparison.Ordinal)) return false;
            lock (_gate)
            {
                // If the user had chosen another device and this call is not the adapter's own
                // select, the choice is lifted off-thread, but only after MusicBee is confirmed on
                // our output. The captured serial prevents lifting a newer choice.
                choiceSelectNeeded = _deviceChosen && !_selectingOurs && !_disposed;
                choice = _deviceChoiceSerial;
            }
            if (choiceSelectNeeded && HandoffEnabled) Task.Run(() =>
            {
                string fault; if (IsOurs(ReadActiveOutput(out fault))) LiftDeviceChoice(choice);
            });
            var state = Read();
            // Under a PPS timeout the device is accepted with no selection, so ExecuteAsync
            // refuses every command. The dead-output check is cleared so the handoff timer does
            // not move MusicBee away.
            if (!Usable(state) && HasConnectionTimeout(state))
            {
                // A PPS timeout keeps the Cast output selected without playback authority.
                lock (_gate)
                {
                    if (_disposed || _operation != null) return false;
                    _selection = null;
                    _deadOutputCheck = false;
                    SetFollowTimer(false);
                }
                Log("Debug", "timed-out PPS retains the Cast output without playback authority");
                return true;
            }
            if (!Usable(state))
            {
                // Arms the dead-output check so a later handoff tick may move MusicBee off an
                // output that has no usable cast.
                lock (_gate) _deadOutputCheck = true;
                Log("Warning", "output selection refused: a fresh cast of MusicBee's own (Dedicated) is required");
                return false;
            }
            lock (_gate)
            {
                // Selection is refused while a transport operation holds the slot, so an in-flight
                // command keeps the selection it was admitted under.
                if (_disposed || _operation != null) return false;
                _configuredOutput = null; _deselectedSelection = null;
                _refusedSelection = null; _releaseSelection = null;
                // Reselecting the same generation and session keeps the existing Selection and its
                // confirmed item. Otherwise a fresh unconfirmed one replaces it.
                if (!Matches(_selection, state))
                    _selection = new Selection(state.Generation, state.SessionId, state.DestinationId);
                _selectedGeneration = state.Generation;
                _selectedSession = state.SessionId;
                _selectedDestination = state.DestinationId;
                SetFollowTimer(true);
                _accepted = true;
            }
            Log("Debug", "output selected; generation=" + state.Generation + "; session=" + state.SessionId);
            // Already-live cast: fence the existing occurrence at once rather than waiting for
            // the cast or receiver metadata to change.
            if (state.AttachmentCapable && state.PlaybackAvailable) AttachCurrentAsync();
            return true;
        }

        // Releases the destination of a deselected output once MusicBee is on another output.
        private async Task ReleaseDestinationAsync(Selection prior)
        {
            lock (_gate)
            {
                // Runs only once at a time, only while no new selection exists, only for the
                // still-pending deselected selection, and only when that selection has a
                // destination.
                if (_disposed || _destinationReleaseRunning || _selection != null ||
                    !ReferenceEquals(_deselectedSelection, prior) || string.IsNullOrWhiteSpace(prior.DestinationId))
                    return;
                _destinationReleaseRunning = true;
            }
            try
            {
                bool released = await Task.Run(async () =>
                {
                    string fault, active = ReadActiveOutput(out fault);
                    // MusicBee still on our output, or unreadable outputs, ends the attempt.
                    // Handoff calls this again on later ticks while the deselected selection
                    // remains.
                    if (active == null || IsOurs(active)) return false;
                    Task stop;
                    lock (_gate)
                    {
                        if (_disposed || _selection != null || !ReferenceEquals(_deselectedSelection, prior))
                            return false;
                        _deselectedSelection = null;
                        // Marks stand-down and user override before the stop begins, so neither
                        // the handoff nor the preferred-speaker logic selects our output again
                        // after the user left it.
                        _standDown = true;
                        _preferredUserOverride = true;
                        stop = _stopCast(prior.Generation, prior.DestinationId);
                    }
                    await stop.ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);
                if (released)
                    Log("Debug", "output deselection released the Cast destination");
            }
            catch (Exception exception)
            {
                Log("Warning", "output deselection release unconfirmed: " + exception);
            }
            finally
            {
                // Cleared on every path, so the next handoff tick can retry after a failed or
                // skipped release.
                lock (_gate) _destinationReleaseRunning = false;
            }
        }

        /// <summary>
        /// Entry point for an explicit attach.
        /// </summary>
        public Task<bool> AttachCurrentAsync() { return AttachCurrentAsync(false); }

        // Adopt the receiver's present occurrence without transport or media authority.
        private async Task<bool> AttachCurrentAsync(bool revive)
        {
            BridgeState state; Selection selection; long activity;
            state = Read();
            lock (_gate)
            {
                selection = _selection;
                if (_disposed || _preferredShutdown ||
                    !Matches(selection, state) || !state.PlaybackAvailable || !state.AttachmentCapable ||
                    _operation != null || selection.Attaching || selection.AwaitingPlay) return false;
                // With an item already confirmed, no request is sent. The result only reports
                // whether the receiver still shows that item.
                if (selection.ItemId != null)
                    return selection.ItemId == state.ItemId;
                // Set before leaving the lock, so follow, a second attach and play-state
                // notifications skip until this attach settles.
                selection.Attaching = true;
                activity = _nativeActivity;
            }
            string request = Guid.NewGuid().ToString("N");
            try
            {
                // Rechecks just before sending. The attach is abandoned if the selection was
                // replaced, an operation took the slot, native activity occurred, or the receiver
                // moved to another item.
                var pending = Task.Run(async () =>
                {
                    var current = Read();
                    lock (_gate)
                    {
                        if (_disposed || !ReferenceEquals(selection, _selection) ||
                            !Matches(selection, current) || _operation != null || activity != _nativeActivity ||
                            current.ItemId != state.ItemId) return null;
                        // A revive attach records its item, so ReviveFollowingOnPlayback does not
                        // attach again for the same item.
                        if (revive) selection.ReviveAttachItem = state.ItemId;
                    }
                    return await _send(selection.Generation, selection.SessionId, request,
                        "attach", null, 0).ConfigureAwait(false);
                });
                using (var timer = new CancellationTokenSource())
                {
                    if (await Task.WhenAny(pending, Task.Delay(_timeout, timer.Token)).ConfigureAwait(false) != pending)
                    {
                        // A fresh token is passed, so the late observer's release matches no
                        // operation. Attach never occupies the operation slot; it only declines
                        // while another operation holds it.
                        ObserveLateAsync(pending, new object());
                        Log("Warning", "attachment timed out; native position remains unbound");
                        return false;
                    }
                    timer.Cancel();
                    var receipt = await pending.ConfigureAwait(false);
                    var after = Read();
                    // The receipt must echo this request id, generation, session and the observed
                    // item. The bridge must still show that item afterwards, and nothing else may
                    // have changed meanwhile.
                    lock (_gate)
                    {
                        if (_disposed || !ReferenceEquals(selection, _selection) ||
                            !Matches(selection, after) || _operation != null || activity != _nativeActivity ||
                            receipt == null || !receipt.Acknowledged ||
                            receipt.Generation != selection.Generation || receipt.SessionId != selection.SessionId ||
                            receipt.RequestId != request || receipt.ItemId != state.ItemId ||
                            after.ItemId != state.ItemId)
                            return false;
                        selection.ItemId = receipt.ItemId;
                        selection.LastNativeState = after.PlayerState;
                        _followFailure = null;
                        _lastFollowException = null;
                        // Records the observation time, so follow ignores observations from before
                        // this attach.
                        selection.LastAcknowledgedObservationTicks = after.ReceivedUtcTicks;
                    }
                    Log("Debug", "attached to current occurrence without playback; item=" + receipt.ItemId +
                        "; session=" + selection.SessionId + "; generation=" + selection.Generation +
                        "; request=" + request);
                    return true;
                }
            }
            catch (Exception exception)
            {
                Log("Debug", "attachment not established; session=" + selection.SessionId +
                    "; request=" + request + "; " + exception);
                return false;
            }
            finally
            {
                // Cleared on every path, including timeout. A receipt that arrives later is only
                // traced and never adopted.
                lock (_gate) selection.Attaching = false;
            }
        }

        // A synchronous wait is unsafe on a Windows Forms context, without a live handle, or on
        // the host control's own UI thread.
        public static bool MustAvoidSynchronousWait(Control host)
        {
            // Any call from a Windows Forms context counts. For example, a null host, a disposed
            // host or a host without a handle all return true.
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext) return true;
            return host == null || host.IsDisposed || !host.IsHandleCreated ||
                   !host.InvokeRequired;
        }

        // Called by MusicBee when it is about to queue an input stream for output. Blocking until
        // the native worker completes keeps a newly issued native play from racing ahead of an
        // older command.
        public bool PlayToDevice(string sourceFileUrl, int streamHandle)
        {
            // Each host call gets its own callback id, which links its trace lines from entry
            // through receipt.
            return PlayToDevice(sourceFileUrl, streamHandle, Guid.NewGuid().ToString("N"));
        }

        internal bool PlayToDevice(string sourceFileUrl, int streamHandle, string callback)
        {
            PlaybackTrace("callback=" + callback + "; stage=adapter-entry; thread=" +
                Thread.CurrentThread.ManagedThreadId + "; source=" + sourceFileUrl);
            // Read only when following exists. The state resumes the follow timer and decides
            // whether a late echo still falls inside the grace.
            var liveCheck = FollowEnabled ? Read() : null;
            bool echo, closed;
            lock (_gate)
            {
                if (liveCheck != null) ResumeFollowTimer(liveCheck);
                // After Dispose, a source the fence still covers is declined rather than echoed,
                // because no adoption is in progress any more.
                closed = _disposed && _fence != null && _fence.Covers(sourceFileUrl);
                // The echo is recognised by the fence; the grace covers a late event for the
                // object just adopted.
                echo = !_disposed && (
                    (_fence != null && _fence.Covers(sourceFileUrl)) ||
                    InEchoGrace(sourceFileUrl, liveCheck));
                // A real play bumps the activity counter, which makes any in-flight attach or
                // follow preparation abandon its adoption.
                if (!echo) _nativeActivity++;
            }
            // The followed row is already on MusicBee's surface: no speaker play may be sent.
            if (echo)
            {
                PlaybackTrace("callback=" + callback + "; stage=echo; source=" + sourceFileUrl);
                Log("Debug", "PlayToDevice accepted the followed row; nothing sent");
                return true;
            }
            if (closed)
            {
                PlaybackTrace("callback=" + callback + "; stage=closing; reason=output disposed; source=" + sourceFileUrl);
                Log("Debug", "PlayToDevice declined the followed row: output disposed; nothing sent");
                return false;
            }
            // The call blocks below until ExecuteAsync settles, so it is refused on the UI thread.
            if (_isUiThread())
            {
                PlaybackTrace("callback=" + callback + "; stage=refused; reason=UI thread; source=" + sourceFileUrl);
                Log("Warning", "PlayToDevice refused: no safe worker-thread wait on MusicBee");
                return false;
            }
            if (string.IsNullOrWhiteSpace(sourceFileUrl))
            {
                PlaybackTrace("callback=" + callback + "; stage=refused; reason=empty source identity");
                Log("Warning", "native play not dispatched: empty source identity");
                return false;
            }
            // Each wait inside ExecuteAsync is bounded by what remains of _timeout, counted from
            // admission, so this blocking call returns within about one timeout.
            return ExecuteAsync("play", sourceFileUrl, 0, false, callback, true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns false for every source; queuing ahead is not offered.
        /// </summary>
        public bool QueueNext(string sourceFileUrl) { return false; }

        public int GetPlayPosition()
        {
            var state = Read();
            // Position polling also drives following, so a drifted receiver is followed even while
            // the follow timer is stopped.
            FollowIfDrifted(state);
            lock (_gate)
            {
                // Under a fence the position belongs to the fenced item. Otherwise it belongs to
                // the confirmed item of a matching selection. Any other case reports 0.
                if (_fence != null ? !_disposed && state?.ItemId == _fence.ItemId :
                    !_disposed && Matches(_selection, state) && _selection.ItemId != null
                    && _selection.ItemId == state.ItemId)
                    return (int)Math.Min(int.MaxValue, Position(state));
            }
            return 0;
        }

        public Task<bool> SeekAsync(int positionMs)
        {
            // Negative positions are refused. Seeks are suppressed during a fence and require a
            // confirmed item matching the receiver.
            if (positionMs < 0) return Task.FromResult(false);
            ResumeFollowTimer();
            if (!NoteNativeInput("seek")) return Task.FromResult(false);
            string source;
            lock (_gate) source = _selection?.Source;
            return ExecuteAsync("seek", source, positionMs, true);
        }

        public Task<bool> NotifyPlayStateAsync(string playerState, string sourceFileUrl)
        {
            // Empty and unknown states are deliberately ignored.
            if (playerState != "PLAYING" && playerState != "PAUSED" && playerState != "STOPPED")
                return Task.FromResult(false);
            // One probe of bridge state drives the timeout, hold and configured-activation
            // decisions, so these decisions all see the same observation.
            var ownershipProbe = Read();
            // A PLAYING under a PPS timeout is absorbed by HandleConnectionTimeout, which stops or
            // keeps MusicBee instead of sending anything native.
            if (playerState == "PLAYING" && ConnectionHoldEnabled &&
                HasConnectionTimeout(ownershipProbe) &&
                HandleConnectionTimeout(ownershipProbe))
                return Task.FromResult(false);

            if (playerState == "PLAYING")
            {
                lock (_gate)
                {
                    // A fresh PLAYING with no hold in progress clears the message of a finished
                    // hold.
                    if (_connectionPlay == null)
                    {
                        _connectionPlayResult = null;
                        Volatile.Write(ref _connectionPlayMessage, null);
                    }
                }
            }
            if (ConnectionHoldEnabled)
            {
                lock (_gate)
                {
                    var held = _connectionPlay;
                    if (held != null && playerState != "PLAYING")
                    {
                        // The PAUSED caused by the hold's own pause is swallowed once. A STOPPED
                        // while the adapter selects our output is ignored. Any other non-PLAYING
                        // state cancels the hold.
                        if (playerState == "PAUSED" && held.PauseExpected)
                        {
                            held.PauseExpected = false;
                            return Task.FromResult(false);
                        }
                        if (playerState == "STOPPED" && _selectingOurs)
                            return Task.FromResult(false);
                        CancelConnectionPlayLocked(held, "MusicBee " + playerState);
                        return Task.FromResult(false);
                    }
                }
                // A PLAYING that can wait for the preferred speaker is paused and held instead of
                // being sent.
                if (playerState == "PLAYING" && CanHoldPreferredPlay(ownershipProbe))
                    return HoldPreferredPlayAsync(ownershipProbe, sourceFileUrl);
            }
            // When the preferred speaker is configured but not yet connected, PLAYING requests the
            // connection instead of sending a native play.
            if (playerState == "PLAYING" && ConfiguredForPlayback(ownershipProbe))
                return ActivateConfiguredPlaybackAsync(ownershipProbe, sourceFileUrl);

            ResumeFollowTimer();
            if (!NoteNativeInput(playerState)) return Task.FromResult(false);
            var state = Read();
            lock (_gate)
            {
                // Nothing is sent while an operation holds the slot, when the selection does not
                // match, or when no confirmed item matches the receiver. It is also skipped when
                // the selection is already in the requested state; STOPPED counts as PAUSED
                // because it is sent as a pause.
                if (_disposed || _operation != null || !Matches(_selection, state) ||
                    _selection.ItemId == null || _selection.ItemId != state.ItemId ||
                    _selection.LastNativeState == (playerState == "STOPPED" ? "PAUSED" : playerState))
                    return Task.FromResult(false);
                // A later confirmation is newer than the acknowledged command.
                if (state.ReceivedUtcTicks > _selection.LastAcknowledgedObservationTicks &&
                    (state.PlayerState == playerState ||
                    (playerState == "STOPPED" && (state.PlayerState == "PAUSED" || state.PlayerState == "IDLE"))))
                {
                    // Only the bookkeeping is updated. Sending a command here would repeat what
                    // the receiver already reports.
                    _selection.LastNativeState = playerState;
                    return Task.FromResult(false);
                }
            }
            // STOPPED and PAUSED both become a native pause. Play resumes at the receiver's
            // clamped position, for example 65000 ms if the receiver estimates 65000 and the
            // duration is longer.
            var action = playerState == "PLAYING" ? "play" : "pause";
            return ExecuteAsync(action, sourceFileUrl,
                action == "play" ? Position(state) : 0, true);
        }

        private static bool CanHoldPreferredPlay(BridgeState state)
        {
            // Automatic connection is on, no cast is active, and the preferred speaker is capable,
            // available, enabled and not suppressed. It must also be configured, already asked to
            // connect, or kept awake.
            return state?.Available == true && state.Enabled && state.AutoHandoff && !state.Active &&
                state.PreferredCapable && state.PreferredAvailable && state.PreferredEnabled &&
                !state.PreferredSuppressed &&
                (state.PreferredState == "configured" ||
                    state.PreferredConnectRequested == true ||
                    state.PreferredKeepAwake);
        }

        /// <summary>
        /// Also updates the timeout key. It clears the key on a replaced or disabled preference or
        /// a usable MusicBee-started cast, and sets it when the preference reports "timed-out". An
        /// unavailable state leaves the key as it is and reports it.
        /// </summary>
        private bool HasConnectionTimeout(BridgeState state)
        {
            lock (_gate)
            {
                if (state == null || !state.Available)
                    return _connectionTimeoutKey != null;
                var key = ConfiguredKey(state);
                // Explicit preference replacement or explicit disable releases the hold.
                if (!state.PreferredEnabled ||
                    (_connectionTimeoutKey != null && _connectionTimeoutKey != key) ||
                    (Usable(state) && state.StartSource == "musicbee" &&
                        state.PreferredState != "timed-out"))
                {
                    _connectionTimeoutKey = _timeoutOutputSelected = null;
                    if (_connectionPlayResult != null)
                    {
                        _connectionPlayResult = null;
                        Volatile.Write(ref _connectionPlayMessage, null);
                    }
                }
                if (state.PreferredEnabled &&
                    state.PreferredState == "timed-out")
                    _connectionTimeoutKey = key;
                if (Usable(state) && state.StartSource == "musicbee")
                {
                    _connectionPlayResult = null;
                    Volatile.Write(ref _connectionPlayMessage, null);
                    return false;
                }
                return _connectionTimeoutKey != null;
            }
        }

        /// <summary>
        /// Returns true when the PLAYING was handled, meaning playback is stopped and no native
        /// command follows. Returns false when the state does not allow the hold or when the user's
        /// output choice is respected instead.
        /// </summary>
        private bool HandleConnectionTimeout(BridgeState state)
        {
            if (!ConnectionHoldEnabled || state == null || !state.Available ||
                !state.AutoHandoff) return false;
            string active, fault;
            ConnectionPlay held;
            active = ReadActiveOutput(out fault);
            lock (_gate)
            {
                if (_disposed || _preferredShutdown || _standDown || _deviceChosen ||
                    _preferredUserOverride || string.IsNullOrWhiteSpace(active)) return false;
                var key = ConfiguredKey(state);
                // Off our output, MusicBee counts as the user's choice if we had already selected
                // our output for this timeout, if no initial output was recorded for this
                // preference, or if it sits on a different output than the recorded one.
                if (!IsOurs(active))
                {
                    // A device selected after a PPS activation remains the user's choice.
                    if (_timeoutOutputSelected == key || _configuredFor != key ||
                        active != _configuredOutput)
                    {
                        _standDown = _deviceChosen = true;
                        _deviceChoiceSerial++;
                        Volatile.Write(ref _connectionPlayMessage, null);
                        Log("Debug", "PPS timeout leaves the user's output choice unchanged: " + active);
                        return false;
                    }
                }
                // Any armed wake retry is dropped, because replaying into a timed-out speaker
                // would only be refused again.
                held = _connectionPlay;
                DropWakeRetryLocked("PPS connection timed out");
            }
            if (held != null)
                FinishConnectionPlay(held, PpsTimeoutMessage, true);
            else
            {
                Volatile.Write(ref _connectionPlayMessage, PpsTimeoutMessage);
                try
                {
                    // The stop is only trusted after MusicBee reports "Stopped". Otherwise the
                    // message asks the user to stop, and the PLAYING is still swallowed.
                    if (!string.Equals(_playState(), "Stopped",
                        StringComparison.OrdinalIgnoreCase) &&
                        (!_stopForConnection() ||
                            !string.Equals(_playState(), "Stopped",
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        Volatile.Write(
                            ref _connectionPlayMessage,
                            "Speaker unavailable. Stop MusicBee, then choose an output or connect in Cast Control.");
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    Log("Warning", "PPS timeout could not stop playback: " + exception);
                    return true;
                }
            }
            if (IsOurs(active))
                return true;
            // Our own selection is marked with _selectingOurs, so LiftDeviceChoice and the STOPPED
            // notification do not mistake it for a user action.
            lock (_gate)
            {
                if (_disposed || _deviceChosen || _standDown) return false;
                _selectingOurs = true;
            }
            try
            {
                // Selects our output only when the active output is still the one read at the
                // start, so a change made by the user meanwhile wins.
                if (ReadActiveOutput(out fault) != active)
                    return false;
                string selectFault;
                if (TrySetOutput(DeviceName, out selectFault))
                {
                    lock (_gate)
                    {
                        // Remembers that this timeout selected our output, and clears the
                        // dead-output check so the handoff does not immediately move MusicBee
                        // back.
                        _timeoutOutputSelected = ConfiguredKey(state);
                        _deadOutputCheck = false;
                    }
                    Log("Info", "PPS timed out; playback stopped and Cast output retained");
                }
                else
                {
                    Log("Warning", "PPS timeout could not retain Cast output: " + selectFault);
                    Volatile.Write(
                        ref _connectionPlayMessage,
                        "Speaker unavailable. Playback stopped. Choose an output or connect in Cast Control.");
                }
            }
            finally { lock (_gate) _selectingOurs = false; }
            return true;
        }

        private static bool InitialPreferredConnection(BridgeState state)
        {
            // True for a configured preferred speaker, or for a keep-awake one that can hold a
            // play; both start with no cast yet.
            return ConfiguredForPlayback(state) ||
                (CanHoldPreferredPlay(state) && state.PreferredKeepAwake);
        }

        private Task<bool> HoldPreferredPlayAsync(BridgeState expected, string source)
        {
            // Needs MusicBee actually playing this very source, and a recorded initial output that
            // the user has not overridden.
            if (_preferred == null || string.IsNullOrWhiteSpace(source) ||
                !string.Equals(_playState(), "Playing", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_currentFile(), source, StringComparison.OrdinalIgnoreCase) ||
                !ObserveConfiguredOutput(expected)) return Task.FromResult(false);
            ConnectionPlay held;
            bool alreadyConfigured;
            lock (_gate)
            {
                if (_disposed || _preferredShutdown || _standDown || _deviceChosen ||
                    _preferredUserOverride) return Task.FromResult(false);
                held = _connectionPlay;
                // The same preference and source reuse the existing hold. It is paused again, but
                // no second connection request is sent.
                alreadyConfigured = held != null && ConnectionPreferenceMatchesLocked(held, expected) &&
                    string.Equals(held.Source, source, StringComparison.OrdinalIgnoreCase);
                if (!alreadyConfigured)
                {
                    if (held != null)
                        CancelConnectionPlayLocked(held, "a newer Play replaced the request");
                    // A new hold starts sending immediately. ActivationMayAdvance lets the first
                    // revision bump caused by its own connect request be accepted. The deadline is
                    // WakeRetryWindow from now.
                    held = new ConnectionPlay {
                        Key = ConfiguredKey(expected), Revision = expected.PreferredRevision,
                        RequestRevision = expected.PreferredRevision,
                        ActivationMayAdvance = expected.PreferredConnectRequested == false,
                        Source = source, Output = _configuredOutput,
                        Speaker = Named(expected.PreferredReceiverName) ?? "the preferred speaker",
                        Deadline = Stopwatch.GetTimestamp() + WindowTicks(WakeRetryWindow),
                        Sending = true
                    };
                    _connectionPlay = held;
                }
                // Only one pause attempt per hold at a time; an overlapping call returns without
                // pausing.
                if (held.Holding) return Task.FromResult(false);
                // The PAUSED notification this pause produces is expected once and is swallowed by
                // NotifyPlayStateAsync.
                held.PauseExpected = true; held.Holding = true;
                Volatile.Write(ref _connectionPlayMessage, "Connecting to " + held.Speaker + "…");
            }
            try
            {
                // A pause is trusted only when MusicBee then reports "Paused". Otherwise the hold
                // ends with a stop and a message.
                if (!_pauseForConnection() ||
                    !string.Equals(_playState(), "Paused", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("MusicBee did not confirm the connection hold.");
                Log("Debug", "connection play held; preference=" + held.Key + "; source=" + held.Source);
            }
            catch (Exception exception)
            {
                Log("Warning", "connection play could not be held: " + exception);
                FinishConnectionPlay(held, "Couldn’t hold playback. Stop MusicBee and open About for logs.", true);
                return Task.FromResult(false);
            }
            finally { lock (_gate) held.Holding = false; }
            lock (_gate)
            {
                // A newer hold or a cancellation during the pause makes this call stop without
                // sending.
                if (!ReferenceEquals(held, _connectionPlay))
                    return Task.FromResult(false);
            }
            return alreadyConfigured
                ? Task.FromResult(false)
                : SendHeldPlayIntentAsync(held, expected);
        }

        private Task<bool> SendHeldPlayIntentAsync(ConnectionPlay held, BridgeState expected)
        {
            return Task.Run(async () =>
            {
                try
                {
                    lock (_gate)
                    {
                        if (!ReferenceEquals(held, _connectionPlay) || _disposed || _preferredShutdown)
                            return false;
                    }
                    var currentState = Read();
                    lock (_gate)
                    {
                        if (!ReferenceEquals(held, _connectionPlay))
                            return false;
                        if (!ConnectionPreferenceMatchesLocked(held, currentState))
                        {
                            CancelConnectionPlayLocked(held, "preference changed before connection request");
                            return false;
                        }
                    }
                    // An already usable cast needs no request. ConnectionPlayTick resumes the play
                    // once MusicBee is on our output.
                    if (Usable(currentState))
                        return true;
                    if (!CanHoldPreferredPlay(currentState))
                    {
                        lock (_gate)
                            CancelConnectionPlayLocked(held, "preferred connection is no longer available");
                        return false;
                    }
                    // The key is the lifetime plus the held revision, for example lifetime L and
                    // revision 3 give "L:3". Repeated sends for one hold carry the same key.
                    string idempotencyKey = expected.PreferredLifetime + ":" +
                        held.Revision.ToString(CultureInfo.InvariantCulture);
                    Log("Debug", "connection play requesting wake/connect; preference=" +
                        held.Key + "; source=" + held.Source);
                    await _preferred(expected.Generation,
                        "play-intent", idempotencyKey).ConfigureAwait(false);
                    var afterRequest = Read();
                    lock (_gate)
                    {
                        if (!ReferenceEquals(held, _connectionPlay))
                        {
                            Log("Debug", "late connection play result ignored; preference=" +
                                held.Key + "; source=" + held.Source);
                            return false;
                        }
                        if (!ConnectionPreferenceMatchesLocked(held, afterRequest))
                        {
                            CancelConnectionPlayLocked(held, "preference changed during connection request");
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    BridgeState after = Read();
                    lock (_gate)
                    {
                        if (ReferenceEquals(held, _connectionPlay) && after != null)
                        {
                            // A concurrent Keep Awake activation may already have accepted this request.
                            bool accepted = after.PreferredConnectRequested == true &&
                                after.PreferredRevision == expected.PreferredRevision + 1 &&
                                ConnectionPreferenceMatchesLocked(held, after);
                            if (accepted)
                            {
                                Log("Debug", "connection play joined the concurrent Keep Awake activation; preference=" + held.Key);
                                return true;
                            }
                        }
                    }
                    Log("Warning", "connection play request failed; preference=" + held.Key +
                        "; source=" + held.Source + "; " + exception);
                    FinishConnectionPlay(
                        held,
                        "Couldn’t connect to " + held.Speaker + ". Playback stopped. Press Play to retry.",
                        true);
                    return false;
                }
                finally
                {
                    // Cleared on every path. While a send is in flight, HandoffTick skips Handoff
                    // and ConnectionPlayTick does not resume.
                    lock (_gate) held.Sending = false;
                }
            });
        }

        private bool ConnectionPreferenceMatchesLocked(ConnectionPlay held, BridgeState state)
        {
            // Caller holds _gate. Availability, enabled flags and the ConfiguredKey must all hold.
            // Unchanged revisions match directly.
            if (state == null || !state.Available || !state.Enabled || !state.AutoHandoff ||
                !state.PreferredEnabled || state.PreferredSuppressed || ConfiguredKey(state) != held.Key)
                return false;
            if (state.PreferredRevision == held.Revision) return true;
            // Example: a hold made at revision 4 with no connect requested yet matches a state at
            // revision 5 that shows the connect request. Its Revision becomes 5, and a later 6 no
            // longer matches.
            if (!held.ActivationMayAdvance || state.PreferredConnectRequested != true ||
                state.PreferredRevision != held.RequestRevision + 1)
                return false;
            // The Play that triggered activation is accepted exactly once across its revision step.
            held.ActivationMayAdvance = false;
            held.Revision = state.PreferredRevision;
            Log("Debug", "connection play retained through activation; preference=" + held.Key +
                "; revision=" + held.Revision);
            return true;
        }

        private void CancelConnectionPlayLocked(ConnectionPlay held, string reason)
        {
            // Caller holds _gate. A hold that is no longer current is left alone, so a late cancel
            // cannot clear a newer hold.
            if (!ReferenceEquals(held, _connectionPlay)) return;
            _connectionPlay = null;
            Volatile.Write(ref _connectionPlayMessage, null);
            Log("Debug", "connection play canceled: " + reason + "; preference=" + held.Key +
                "; source=" + held.Source);
        }

        private void FinishConnectionPlay(ConnectionPlay held, string message, bool stop)
        {
            lock (_gate)
            {
                // Only the current hold finishes. It moves to _connectionPlayResult so its message
                // persists.
                if (!ReferenceEquals(held, _connectionPlay)) return;
                _connectionPlay = null;
                _connectionPlayResult = held;
                Volatile.Write(ref _connectionPlayMessage, message);
            }
            if (!stop) return;
            try
            {
                string active, fault;
                active = ReadActiveOutput(out fault);
                // MusicBee is stopped only while it still plays the held file on the original
                // output or on ours. A track or output change by the user is left alone.
                if (string.Equals(_currentFile(), held.Source, StringComparison.OrdinalIgnoreCase) &&
                    (active == held.Output || IsOurs(active)))
                {
                    if (!_stopForConnection() ||
                        !string.Equals(_playState(), "Stopped", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("Warning", "connection play stop unconfirmed; source=" + held.Source);
                        Volatile.Write(ref _connectionPlayMessage,
                            "Couldn’t connect. Stop MusicBee, then press Play to retry.");
                    }
                }
            }
            catch (Exception exception)
            {
                Log("Warning", "connection play stop failed; source=" + held.Source + "; " + exception);
                Volatile.Write(ref _connectionPlayMessage, "Couldn’t connect. Stop MusicBee and open About for logs.");
            }
        }

        /// <summary>
        /// Called twice per handoff tick, before and after Handoff. Only the second call
        /// (afterHandoff) may resume playback on our output.
        /// </summary>
        private void ConnectionPlayTick(BridgeState state, bool afterHandoff)
        {
            ConnectionPlay held;
            lock (_gate)
            {
                held = _connectionPlay;
                if (held == null)
                {
                    var settled = _connectionPlayResult;
                    // With no hold in progress, a finished hold's message clears once the
                    // preference, its revision or the user's choice has moved on.
                    if (settled != null && (
                        (state?.Available == true && (!state.PreferredEnabled ||
                            state.PreferredSuppressed || ConfiguredKey(state) != settled.Key ||
                            state.PreferredRevision != settled.Revision)) ||
                        _standDown || _deviceChosen || _preferredUserOverride))
                    {
                        _connectionPlayResult = null;
                        Volatile.Write(ref _connectionPlayMessage, null);
                    }
                    return;
                }
                // Nothing is judged while MusicBee is being paused for this hold.
                if (held.Holding) return;
                if (_disposed || _preferredShutdown || _standDown || _deviceChosen ||
                    _preferredUserOverride || (state?.Available == true &&
                        !ConnectionPreferenceMatchesLocked(held, state)))
                {
                    CancelConnectionPlayLocked(held, "preference, output, or lifetime changed");
                    return;
                }
            }
            string fault, activeNow = ReadActiveOutput(out fault);
            // Another file, or an output that is neither the original nor ours, means the user
            // moved on.
            if (!string.Equals(_currentFile(), held.Source, StringComparison.OrdinalIgnoreCase) ||
                (activeNow != null && activeNow != held.Output && !IsOurs(activeNow)))
            {
                lock (_gate) CancelConnectionPlayLocked(held, "the track or output changed");
                return;
            }
            // A Stopped state while AttemptHandoff is switching the output to ours does not cancel
            // the hold.
            if (!held.OutputChanging && string.Equals(_playState(), "Stopped",
                StringComparison.OrdinalIgnoreCase))
            {
                lock (_gate) CancelConnectionPlayLocked(held, "MusicBee stopped before handoff");
                return;
            }
            if (Stopwatch.GetTimestamp() >= held.Deadline)
            {
                Log("Warning", "connection play timed out; preference=" + held.Key +
                    "; source=" + held.Source);
                // Setting the key makes HasConnectionTimeout report the timeout on the same tick,
                // so HandoffTick handles it before anything else.
                lock (_gate) _connectionTimeoutKey = held.Key;
                FinishConnectionPlay(held, PpsTimeoutMessage, true);
                return;
            }
            // Resuming needs the post-handoff pass, no request in flight, and MusicBee already on
            // our output.
            if (!afterHandoff || held.Sending || !IsOurs(activeNow))
                return;
            lock (_gate)
            {
                if (!ReferenceEquals(held, _connectionPlay) || !Matches(_selection, state) ||
                    _operation != null)
                    return;
            }
            if (!StoppedOrPaused(_playState()))
            {
                lock (_gate) CancelConnectionPlayLocked(held, "MusicBee already resumed");
                return;
            }
            // Every condition is checked again against a fresh read, since each host call above
            // may have taken time.
            var afterConfirmation = Read();
            if (!Usable(afterConfirmation) || afterConfirmation.SessionId != state.SessionId ||
                ConfiguredKey(afterConfirmation) != held.Key ||
                afterConfirmation.PreferredRevision != held.Revision ||
                !IsOurs(ReadActiveOutput(out fault)) ||
                !string.Equals(_currentFile(), held.Source, StringComparison.OrdinalIgnoreCase) ||
                !StoppedOrPaused(_playState()))
                return;
            lock (_gate)
            {
                if (!ReferenceEquals(held, _connectionPlay) ||
                    _disposed || _preferredShutdown)
                    return;
                // The hold is cleared before the resume, so the PLAYING notification that
                // _requestPlay produces is not held again.
                _connectionPlay = null;
                Volatile.Write(ref _connectionPlayMessage, null);
            }
            Log("Info", "connection play resuming on owned Cast; preference=" + held.Key +
                "; session=" + afterConfirmation.SessionId + "; source=" + held.Source);
            try
            {
                if (_requestPlay()) return;
                Log("Warning", "connection play resume refused; source=" + held.Source);
            }
            catch (Exception exception)
            {
                Log("Warning", "connection play resume failed; source=" + held.Source + "; " + exception);
            }
            Volatile.Write(ref _connectionPlayMessage,
                "Connected, but playback did not start. Press Play to retry.");
        }

        private static bool ConfiguredForPlayback(BridgeState state)
        {
            // The same conditions as CanHoldPreferredPlay, but limited to the "configured" state.
            return state?.Available == true && state.Enabled && state.AutoHandoff && !state.Active &&
                state.PreferredCapable && state.PreferredAvailable && state.PreferredEnabled &&
                !state.PreferredSuppressed &&
                state.PreferredState == "configured";
        }

        private static string ConfiguredKey(BridgeState state)
        {
            // Generation, preferred lifetime and receiver id joined with colons, for example
            // "g:L:R".
            return state.Generation + ":" + state.PreferredLifetime + ":" + state.PreferredReceiverId;
        }

        // Records the output in use before an initial automatic connection and detects a
        // deliberate user override of it.
        private bool ObserveConfiguredOutput(BridgeState state)
        {
            // Returns false when it cannot record, or when it finds a user override. True means
            // the initial output is recorded and MusicBee is still on it or on ours.
            if (!HandoffEnabled || state?.Available != true || !state.PreferredEnabled ||
                state.PreferredSuppressed) return false;
            string key = ConfiguredKey(state), active, fault;
            lock (_gate)
            {
                if (_disposed) return false;
                if (_configuredFor != key)
                {
                    if (!InitialPreferredConnection(state))
                        return false;
                    _configuredFor = key; _configuredOutput = null;
                    _configuredPlaySent = _configuredPlayInFlight = null; _configuredRetryAfter = 0;
                }
                if (_configuredOutput == null && !InitialPreferredConnection(state)) return false;
            }
            active = ReadActiveOutput(out fault);
            if (string.IsNullOrWhiteSpace(active)) return false;
            bool changed = false;
            lock (_gate)
            {
                if (_disposed || _configuredFor != key || _deviceChosen || _standDown || _preferredUserOverride)
                    return false;
                // Our own output is never recorded as the initial one; the caller waits for a tick
                // that sees another output.
                if (_configuredOutput == null && IsOurs(active)) return false;
                if (_configuredOutput == null) _configuredOutput = active;
                else if (!IsOurs(active) && !string.Equals(active, _configuredOutput, StringComparison.Ordinal))
                {
                    // A different non-MBXCast output after recording means the user chose it.
                    // Automatic connection stands down and the choice serial increments.
                    _deviceChosen = _standDown = _preferredUserOverride = changed = true;
                    _deviceChoiceSerial++;
                }
            }
            if (changed)
                Log("Debug", "PPS initial activation stood down: the user changed output to " + active);
            return !changed;
        }

        private Task<bool> ActivateConfiguredPlaybackAsync(BridgeState expected, string source)
        {
            return Task.Run(async () =>
            {
                if (_preferred == null || _playState == null || _currentFile == null || string.IsNullOrWhiteSpace(source))
                    return false;
                string key = ConfiguredKey(expected);
                // The request id is lifetime and revision. Prefixed with the generation, for
                // example "g:L:3", it marks one activation as sent.
                string request = expected.PreferredLifetime + ":" +
                    expected.PreferredRevision.ToString(CultureInfo.InvariantCulture);
                string operation = expected.Generation + ":" + request;
                bool ownsRequest = false;
                try
                {
                    if (!string.Equals(_playState(), "Playing", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(_currentFile(), source, StringComparison.OrdinalIgnoreCase))
                        return false;
                    var state = Read();
                    if (!ConfiguredForPlayback(state) || ConfiguredKey(state) != key ||
                        state.PreferredRevision != expected.PreferredRevision ||
                        !ObserveConfiguredOutput(state)) return false;
                    lock (_gate)
                    {
                        // At most one activation at a time, and the same operation is never sent
                        // twice. Attempts are also spaced at least five seconds apart, since
                        // _configuredRetryAfter is set before sending.
                        if (_disposed || _preferredShutdown || _standDown || _deviceChosen ||
                            _preferredUserOverride || _configuredPlaySent == operation ||
                            _configuredPlayInFlight != null || Stopwatch.GetTimestamp() < _configuredRetryAfter)
                            return false;
                        _configuredPlayInFlight = operation; ownsRequest = true;
                        _configuredRetryAfter = Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency;
                    }
                    await _preferred(expected.Generation, "play-intent", request).ConfigureAwait(false);
                    // Recorded as sent only if the preference and this attempt are still current.
                    lock (_gate) if (_configuredFor == key && _configuredPlayInFlight == operation) _configuredPlaySent = operation;
                    Log("Debug", "PPS first playback requested connection to " + expected.PreferredReceiverId);
                    return true;
                }
                catch (Exception exception)
                {
                    Log("Debug", "PPS first playback activation not accepted: " + exception);
                    return false;
                }
                finally
                {
                    // Only the attempt that set the in-flight marker clears it.
                    lock (_gate) if (ownsRequest && _configuredPlayInFlight == operation) _configuredPlayInFlight = null;
                }
            });
        }

        /// <summary>
        /// Caller holds _gate. A rebind needs the accepted output and an unchanged generation and
        /// destination. Either an idle cast has a new session, or a refused selection for this
        /// exact session can be retried.
        /// </summary>
        private bool CanRebindPlay(BridgeState state)
        {
            return !_disposed && _operation == null && _accepted && !_standDown && !_deselected &&
                Usable(state) && _selectedGeneration == state.Generation &&
                !string.IsNullOrWhiteSpace(_selectedDestination) &&
                _selectedDestination == state.DestinationId && (
                    (state.IdlePlaybackAvailable && _selectedSession != state.SessionId) ||
                    (_selection == null && _refusedSelection != null && state.PlaybackAvailable &&
                        _refusedSelection.Generation == state.Generation &&
                        _refusedSelection.SessionId == state.SessionId &&
                        _refusedSelection.DestinationId == state.DestinationId));
        }

        // Plays rebind only within the accepted output selection.
        private void RebindPlay(BridgeState state, CancellationToken cancellation)
        {
            Selection selection, refused;
            lock (_gate)
            {
                if (!CanRebindPlay(state)) return;
                selection = _selection;
                refused = _refusedSelection;
            }
            // With output delegates, MusicBee must be on our output; without them, an existing
            // selection must stand in for that check.
            if (_readOutputs != null)
            {
                string fault;
                if (!IsOurs(ReadActiveOutput(out fault))) return;
            }
            else if (selection == null)
                return;
            var latest = Read();
            lock (_gate)
            {
                // ExecuteAsync cancels while holding _gate, so once it has given up on recovery
                // this check keeps a late recovery from changing the selection.
                if (cancellation.IsCancellationRequested)
                {
                    Log("Debug", "late Play output observation discarded");
                    return;
                }
                if (!CanRebindPlay(latest) || !ReferenceEquals(selection, _selection) ||
                    !ReferenceEquals(refused, _refusedSelection) || latest.SessionId != state.SessionId)
                    return;
                // The new selection waits for its play, so follow and attach do not adopt a
                // receiver item before the play lands.
                _selection = new Selection(latest.Generation, latest.SessionId, latest.DestinationId)
                    { AwaitingPlay = true };
                _refusedSelection = null; _releaseSelection = null; _selectedSession = latest.SessionId;
                ClearGrace(); SetFollowTimer(false);
            }
            Log("Debug", "output rebound for explicit Play; session=" + state.SessionId);
        }

        /// <summary>
        /// Runs one native command. It first rebinds if Play may recover the output. It then waits
        /// for or is refused by the operation slot, takes the slot and dispatches within what
        /// remains of _timeout, and finally validates the receipt against the selection it was
        /// admitted under.
        /// </summary>
        private async Task<bool> ExecuteAsync(string action, string source, long position,
            bool requireItem, string callback = null, bool playToDevice = false)
        {
            string operationCallback = callback ?? Guid.NewGuid().ToString("N");
            // One bounded invocation carries its admission stopwatch and the operation it owns.
            var invocation = Stopwatch.StartNew();
            var state = Read();
            bool recovering;
            lock (_gate)
            {
                // Only a play may recover a session that is idle or was refused.
                recovering = action == "play" && CanRebindPlay(state);
                PlaybackTrace("callback=" + operationCallback + "; stage=admission; action=" + action +
                    "; source=" + source + "; recovering=" + recovering + "; " + PlaybackContextLocked(state));
            }
            if (recovering)
            {
                using (var recoveryToken = new CancellationTokenSource())
                {
                    var token = recoveryToken.Token;
                    var recovery = Task.Run(() => RebindPlay(state, token));
                    // Recovery owns the output selection while it is awaited.
                    if (await Task.WhenAny(recovery, Task.Delay(_timeout, recoveryToken.Token)).ConfigureAwait(false) != recovery)
                    {
                        // Cancelled under _gate, so RebindPlay's check under the same lock sees
                        // it. A late fault of the recovery task is only logged.
                        lock (_gate) recoveryToken.Cancel();
                        recovery.ContinueWith(
                            owned => Log("Debug", "late Play recovery: " + owned.Exception.GetBaseException().GetType().Name),
                            TaskContinuationOptions.OnlyOnFaulted);
                        Log("Warning", "native play not dispatched: host output recovery timed out");
                        PlaybackTrace("callback=" + operationCallback + "; stage=refused; reason=host output recovery timed out; elapsedMs=" + invocation.ElapsedMilliseconds);
                        return false;
                    }
                    recoveryToken.Cancel();
                    await recovery.ConfigureAwait(false);
                    state = Read();
                }
            }
            Selection selection;
            Selection waitedFor = null;
            bool waited = false;
            object operation = null;
            int? requestedItem = null;
            // Admission loop. Each pass rereads the state and either refuses, waits for the
            // operation in flight to settle, or takes the slot.
            while (true)
            {
                Task settled = null;
                state = Read();
                lock (_gate)
                {
                    selection = _selection;
                    // The first reason that applies is reported. A PlayToDevice call waits for an
                    // in-flight operation instead of being refused, but it is refused if the
                    // selection changed while it waited.
                    string refusal = _disposed ? "output disposed" :
                        waited && !ReferenceEquals(waitedFor, selection) ? "output selection changed while waiting" :
                        _operation != null && !playToDevice ? "operation in flight" :
                        invocation.Elapsed >= _timeout ? "admission timed out" :
                        selection == null ? "no accepted output selection" :
                        !Matches(selection, state) ? "cast observation changed or unavailable" :
                        state.AdmissionSequence == null ? "admission sequence unavailable" :
                        action == "play" && !state.PlaybackAvailable && !state.IdlePlaybackAvailable ? "media unavailable" :
                        requireItem && (selection.ItemId == null || selection.ItemId != state.ItemId) ? "receiver item changed" :
                        action == "play" && string.IsNullOrWhiteSpace(source) ? "empty source identity" : null;
                    if (refusal != null)
                    {
                        PlaybackTrace("callback=" + operationCallback + "; stage=refused; reason=" + refusal + "; " + PlaybackContextLocked(state));
                        // Only a first-try host play refused for no selection or a changed
                        // observation, while the bridge is enabled with no active cast and the
                        // speaker is not occupied, counts as a speaker outage.
                        bool physical = playToDevice && !waited && !_disposed &&
                            SpeakerNotReachable(refusal, state);
                        bool outage = physical && BeginOutageLocked(state);
                        Log(action == "play" && !physical ? "Warning" : "Debug", "native " + action + " not dispatched: " + refusal);
                        if (outage)
                            Log("Warning", "speaker not reachable: " + _outage.Speaker +
                                "; MusicBee's play was refused (" + refusal +
                                "); the output is left where it is");
                        // A host play refused without a usable cast sends a play intent and, if
                        // that was dispatched, arms the single wake retry for this source.
                        if (playToDevice && !waited && !_disposed && !Usable(state) &&
                            SendPlayIntent(state, refusal))
                            ArmWakeRetryLocked(source);
                        return false;
                    }
                    if (_operation != null)
                    {
                        waitedFor = selection;
                        waited = true;
                        // All waiters share one completion source, which is completed when the
                        // slot is released.
                        var pendingSettle = _operationSettled ?? (_operationSettled =
                            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
                        settled = pendingSettle.Task;
                        PlaybackTrace("callback=" + operationCallback + "; stage=waiting; source=" + source + "; " + PlaybackContextLocked(state));
                        operation = null;
                        requestedItem = null;
                    }
                    else
                    {
                        // The confirmed item at admission is what DispatchAsync and the receipt
                        // check compare against.
                        requestedItem = selection.ItemId;
                        _operation = operation = new object();
                        _operationTrace = action + "; operationCallback=" + operationCallback;
                        break;
                    }
                }
                // Waiting uses the admission budget. For example, with a 12 s timeout and 9 s
                // already spent, the wait lasts at most 3 s.
                var remaining = _timeout - invocation.Elapsed;
                using (var waitTimer = new CancellationTokenSource())
                {
                    if (remaining <= TimeSpan.Zero ||
                        await Task.WhenAny(settled, Task.Delay(remaining, waitTimer.Token)).ConfigureAwait(false) != settled)
                    {
                        PlaybackTrace("callback=" + operationCallback + "; stage=refused; reason=operation wait timed out; elapsedMs=" + invocation.ElapsedMilliseconds);
                        Log("Warning", "native play not dispatched: operation wait timed out");
                        return false;
                    }
                    waitTimer.Cancel();
                }
            }
            // The request id is the bridge's admission sequence plus the callback id, for example
            // "42:abc". The receipt must echo it exactly.
            string request = state.AdmissionSequence.Value.ToString(CultureInfo.InvariantCulture) + ":" + operationCallback;
            bool heldOperation = true;
            try
            {
                var pending = Task.Run(() => DispatchAsync(selection, action, source, position,
                    requireItem, requestedItem, operationCallback, request));
                var remainingTime = _timeout - invocation.Elapsed;
                using (var timer = new CancellationTokenSource())
                {
                    var completed = await Task.WhenAny(pending,
                        Task.Delay(remainingTime > TimeSpan.Zero ? remainingTime : TimeSpan.Zero,
                            timer.Token)).ConfigureAwait(false);
                    // On timeout the selection is revoked, and the slot passes to
                    // ObserveLateAsync, which frees it only after the bridge settles. No later
                    // command can overtake the pending one.
                    if (completed != pending)
                    {
                        Revoke(selection);
                        Log("Warning", "native " + action + " timed out; selection revoked; request=" + request);
                        PlaybackTrace("callback=" + operationCallback + "; stage=timeout; request=" + request + "; elapsedMs=" + invocation.ElapsedMilliseconds);
                        heldOperation = false;
                        ObserveLateAsync(pending, operation, request);
                        return false;
                    }
                    timer.Cancel();
                }
                var receipt = await pending.ConfigureAwait(false);
                var afterState = Read();
                PlaybackTrace("callback=" + operationCallback + "; stage=receipt; request=" + request + "; acknowledged=" + receipt?.Acknowledged + "; receiptRequest=" + receipt?.RequestId + "; receiptSession=" + receipt?.SessionId + "; receiptGeneration=" + receipt?.Generation + "; item=" + receipt?.ItemId + "; refusal=" + receipt?.RefusalCode);
                // A receipt is valid only for this generation, session and request id. A null
                // receipt from DispatchAsync is invalid.
                bool valid = receipt != null && receipt.Generation == selection.Generation &&
                    receipt.SessionId == selection.SessionId && receipt.RequestId == request;
                bool recoverable = false;
                bool accepted;
                string invalidReason;
                lock (_gate)
                {
                    invalidReason = !valid ? "receipt-mismatch" :
                        !receipt.Acknowledged ? "receipt-unconfirmed" :
                        _disposed ? "output-disposed" :
                        !ReferenceEquals(_selection, selection) ? "selection-changed" :
                        action != "stop" && !MatchesAcknowledgedSession(selection, afterState) ? "session-unavailable" :
                        "accepted";
                    accepted = invalidReason == "accepted";
                    PlaybackTrace("callback=" + operationCallback + "; stage=receipt-validation; request=" + request +
                        "; reason=" + invalidReason + "; " + PlaybackContextLocked(afterState));
                    if (accepted)
                    {
                        if (action == "play")
                        {
                            // Without a receipt item, a command that required an item keeps the
                            // item it was admitted for. A play that did not require one leaves the
                            // item unconfirmed.
                            selection.ItemId = receipt.ItemId ?? (requireItem ? requestedItem : null);
                            selection.Source = source;
                            selection.LastNativeState = "PLAYING";
                            selection.AwaitingPlay = false;
                            _followFailure = null;
                            _lastFollowException = null;
                            // An accepted host play ends the wake retry and any outage, since the
                            // speaker answered.
                            if (playToDevice)
                            {
                                DropWakeRetryLocked("a play was accepted");
                                EndOutageByCastLocked(afterState?.ReceiverName);
                            }
                        }
                        else if (action == "pause")
                            selection.LastNativeState = "PAUSED";
                        selection.LastAcknowledgedObservationTicks =
                            afterState?.ReceivedUtcTicks ?? 0;
                        if (action == "stop") _selection = null;
                    }
                    else if (ReferenceEquals(_selection, selection))
                    {
                        // Only an unacknowledged play refused with CAST_NATIVE_QUEUE_CHANGED, with
                        // the session and destination still matching, keeps the selection for a
                        // rebind on the next Play.
                        recoverable = action == "play" && valid && !receipt.Acknowledged &&
                            receipt.ItemId == null &&
                            receipt.RefusalCode == "CAST_NATIVE_QUEUE_CHANGED" &&
                            Matches(selection, afterState) && !string.IsNullOrWhiteSpace(selection.DestinationId) &&
                            selection.DestinationId == afterState.DestinationId;
                        // Every other failure revokes the selection, which stays available for
                        // destination release.
                        _selection = null; _refusedSelection = recoverable ? selection : null;
                        _releaseSelection = selection;
                        ClearGrace();
                        SetFollowTimer(false);
                    }
                }
                Log(accepted ? "Debug" : "Warning",
                    "native " + action + (accepted ? " acknowledged" :
                    recoverable ? " refused: CAST_NATIVE_QUEUE_CHANGED; next Play may recheck output" :
                    " unconfirmed; selection revoked") + "; session=" + selection.SessionId + "; request=" + request +
                    (accepted ? "" : "; reason=" + invalidReason));
                PlaybackTrace("callback=" + operationCallback + "; stage=result; request=" + request + "; acknowledged=" + accepted + "; recoverable=" + recoverable + "; elapsedMs=" + invocation.ElapsedMilliseconds);
                return accepted;
            }
            catch (Exception exception)
            {
                Revoke(selection);
                Log("Warning", "native " + action + " refused: " + exception + "; session=" + selection.SessionId + "; request=" + request);
                PlaybackTrace("callback=" + operationCallback + "; stage=exception; request=" + request + "; elapsedMs=" + invocation.ElapsedMilliseconds + "; " + exception);
                return false;
            }
            finally
            {
                // The slot is released here unless a late observer now owns it.
                if (heldOperation) Release(operation);
            }
        }

        // Re-checks the admitted selection just before the bridge call, then sends the command.
        private async Task<NativePlaybackReceipt> DispatchAsync(Selection selection, string action,
            string source, long position, bool requireItem, int? expectedItem, string callback, string request)
        {
            var state = Read();
            lock (_gate)
            {
                // The command is not sent if the selection was replaced, the observation changed,
                // or the receiver left the expected item. Null then reaches ExecuteAsync as an
                // invalid receipt.
                if (_disposed || !ReferenceEquals(_selection, selection) || !Matches(selection, state) ||
                    (requireItem && expectedItem != state.ItemId))
                {
                    PlaybackTrace("callback=" + callback + "; stage=before-bridge-refused; request=" + request +
                        "; disposed=" + _disposed + "; sameSelection=" + ReferenceEquals(_selection, selection) +
                        "; expectedItem=" + expectedItem + "; " + PlaybackContextLocked(state));
                    return null;
                }
            }
            PlaybackTrace("callback=" + callback + "; stage=dispatch; action=" + action + "; request=" + request +
                "; session=" + selection.SessionId + "; expectedItem=" + expectedItem + "; source=" + source);
            if (action == "seek")
            {
                // Seeking only goes through the item-bound sender with a positive item. Otherwise
                // this throws, and ExecuteAsync's catch revokes the selection.
                if (_sendForItem == null || expectedItem == null || expectedItem.Value <= 0)
                    throw new InvalidOperationException("Safe seeking requires matching MBXCast and ZalreRio versions. Update both components.");
                return await _sendForItem(selection.Generation, selection.SessionId, request,
                    action, source, position, expectedItem.Value).ConfigureAwait(false);
            }
            return await _send(selection.Generation, selection.SessionId, request,
                action, source, position).ConfigureAwait(false);
        }

        // A pending bridge call keeps the operation gate itself, not the output selection. The
        // gate releases after the backend settles.
        private async Task ObserveLateAsync(Task<NativePlaybackReceipt> pending, object operation, string request = null)
        {
            try
            {
                // A late receipt is only traced and never adopted; adopting it could overwrite
                // state that changed after the timeout.
                var receipt = await pending.ConfigureAwait(false);
                PlaybackTrace("stage=late-receipt; request=" + request + "; acknowledged=" + receipt?.Acknowledged +
                    "; receiptRequest=" + receipt?.RequestId + "; refusal=" + receipt?.RefusalCode + "; adopted=false");
            }
            catch (Exception exception)
            {
                PlaybackTrace("stage=late-exception; request=" + request + "; " + exception);
                Log("Debug", "late native completion: " + exception);
            }
            finally { Release(operation); }
        }

        private void Release(object operation)
        {
            lock (_gate) ReleaseOperationLocked(operation);
        }

        // Caller holds _gate. Shared with follow so the two never run transport commands that
        // race each other: the operation slot is the single serialisation point.
        private void ReleaseOperationLocked(object operation)
        {
            // Caller holds _gate. A token that is not the current holder is ignored, so a late
            // release cannot free a newer operation.
            if (_operation != operation) return;
            _operation = null;
            _operationTrace = null;
            var settled = _operationSettled; _operationSettled = null;
            // Continuations run asynchronously, so waiters re-enter admission without running
            // inside this lock.
            if (settled != null) settled.TrySetResult(true);
        }

        // Native input during a fence is a conflicting positioning command: suppress it.
        private bool NoteNativeInput(string what)
        {
            lock (_gate)
                if (_fence == null) { _nativeActivity++; return true; }
            Log("Debug", what + " suppressed during native follow");
            return false;
        }

        internal Task<bool> FollowTickAsync()
        {
            return FollowIfDrifted(Read());
        }

        private void ResumeFollowTimer()
        {
            if (!FollowEnabled) return;
            var state = Read();
            lock (_gate) ResumeFollowTimer(state);
        }

        /// <summary>
        /// Caller holds _gate. Starts following only for a matching selection; it never stops the
        /// timer.
        /// </summary>
        private void ResumeFollowTimer(BridgeState state)
        {
            if (Matches(_selection, state))
                SetFollowTimer(true);
        }

        /// <summary>
        /// Runs every handoff tick. It restarts following for a playing matching selection and, for
        /// an unconfirmed selection, issues one revive attach per receiver item.
        /// </summary>
        private void ReviveFollowingOnPlayback(BridgeState state)
        {
            if (!FollowEnabled) return;
            bool attach;
            lock (_gate)
            {
                if (_disposed || _preferredShutdown ||
                    !Matches(_selection, state) || !state.PlaybackAvailable)
                    return;
                attach = !_selection.ItemId.HasValue && state.AttachmentCapable &&
                    _selection.ReviveAttachItem != state.ItemId;
                SetFollowTimer(true);
            }
            if (attach) AttachCurrentAsync(true);
        }

        /// <summary>
        /// Caller holds _gate. The grace answers only for the item it was armed with and only for a
        /// covered source.
        /// </summary>
        private bool InEchoGrace(string source, BridgeState state)
        {
            if (_grace == null) return false;
            // The grace clears on a different item, when the selection changed or when it expires.
            if (_disposed || !ReferenceEquals(_selection, _graceSelection) ||
                Stopwatch.GetTimestamp() >= _graceUntil || (Usable(state) && state.ItemId != _grace.ItemId))
            { ClearGrace(); return false; }
            return state?.ItemId == _grace.ItemId && _grace.Covers(source);
        }

        private void ArmGrace(Fence target, Selection selection)
        {
            _grace = target;
            _graceSelection = selection;
            // Converts FollowEchoGrace into Stopwatch ticks. For example, 3000 ms is 3 times
            // Stopwatch.Frequency ticks from now.
            _graceUntil = Stopwatch.GetTimestamp() +
                (long)(FollowEchoGrace.TotalSeconds * Stopwatch.Frequency);
        }

        private void ClearGrace() { _grace = null; _graceSelection = null; }

        private void SetFollowTimer(bool run)
        {
            // Caller holds _gate. After shutdown following stays off, and a disposed adapter never
            // touches its timer.
            if (_preferredShutdown) run = false;
            if (_followTimer == null || _disposed || run == _followTicking) return;
            _followTicking = run;
            int period = run
                ? (int)Math.Max(1, Math.Min(int.MaxValue, FollowPeriod.TotalMilliseconds))
                : Timeout.Infinite;
            _followTimer.Change(period, period);
        }

        // Observes the receiver optimistically; the follow re-checks selection and operation
        // under the gate before pinning, so no transport command races another.
        private Task<bool> FollowIfDrifted(BridgeState state)
        {
            if (!FollowEnabled) return Task.FromResult(false);
            Selection selection;
            object operation;
            int item;
            long nativeActivity;
            lock (_gate)
            {
                selection = _selection;
                // The timer runs only while the selection matches a cast with playback available,
                // so an idle or foreign cast stops polling.
                SetFollowTimer(Matches(selection, state) && state.PlaybackAvailable);
                // The grace and the backoff both end when the receiver reports another item.
                if (_grace != null && Usable(state) && state.ItemId != _grace.ItemId)
                    ClearGrace();
                if (_backoffItem != null && Usable(state) && state.ItemId != _backoffItem)
                    _backoffItem = null;
                PlaybackTrace("stage=follow-admission; " + PlaybackContextLocked(state));
                // Follows only a newer observation of a different item, with no attach, no pending
                // play, no fence, no operation, and no backoff for that item.
                if (_disposed || _preferredShutdown || !Matches(selection, state) ||
                    !state.FollowCapable || state.ItemId == null || selection.ItemId == state.ItemId ||
                    selection.Attaching || selection.AwaitingPlay || _fence != null ||
                    _operation != null || state.ReceivedUtcTicks <= selection.LastAcknowledgedObservationTicks ||
                    (_backoffItem == state.ItemId && Stopwatch.GetTimestamp() < _backoffUntil))
                    return Task.FromResult(false);
                item = state.ItemId.Value;
                // Taking the slot here serialises follow against play, pause and seek before any
                // bridge call.
                operation = _operation = new object();
                nativeActivity = _nativeActivity;
                _operationTrace = "follow; item=" + item;
            }
            return FollowAsync(selection, operation, item, nativeActivity);
        }

        /// <summary>
        /// Prepares the target, fences it if nothing changed, applies it, and adopts it only if the
        /// selection is still current. The slot and the fence stay held past a timeout until the
        /// late result settles.
        /// </summary>
        private async Task<bool> FollowAsync(Selection selection, object operation, int item,
            long activity)
        {
            var request = Guid.NewGuid().ToString("N");
            var elapsed = Stopwatch.StartNew();
            Fence fence = null;
            PlaybackTrace("stage=follow-prepare; request=" + request + "; item=" + item +
                "; session=" + selection.SessionId);
            bool release = true;
            try
            {
                var prepare = Task.Run(() => _followPrepare(selection.Generation, selection.SessionId, request, item));
                using (var prepareTimer = new CancellationTokenSource())
                {
                    if (await Task.WhenAny(prepare, Task.Delay(_timeout, prepareTimer.Token)).ConfigureAwait(false) != prepare)
                    { release = false; ObserveLateFollowAsync(prepare, operation, null, null, item, request); FollowFailed(item, "prepare timed out", request, selection); return false; }
                    prepareTimer.Cancel();
                }
                var target = await prepare.ConfigureAwait(false);
                // Reaffirm current ownership, then prove item identity.
                var current = Read();
                lock (_gate)
                {
                    if (activity != _nativeActivity)
                        PlaybackTrace("stage=follow-superseded; request=" + request + "; item=" + item +
                            "; preparedActivity=" + activity + "; nativeActivity=" + _nativeActivity);
                    // The fence is set only if no native input occurred, the selection still
                    // matches, and both the target and the receiver show the requested item. From
                    // here, MusicBee's echo of that row is recognised.
                    if (activity == _nativeActivity && !_preferredShutdown && FollowCurrent(selection, current) &&
                        target != null && target.ItemId == item && current.ItemId == item)
                        fence = _fence = new Fence(target);
                }
                if (fence == null)
                {
                    Log("Debug", "native follow abandoned before apply; request=" + request);
                    return false;
                }
                var apply = Task.Run(() => _followApply(selection.Generation, selection.SessionId, request));
                using (var applyTimer = new CancellationTokenSource())
                {
                    if (await Task.WhenAny(apply, Task.Delay(_timeout, applyTimer.Token)).ConfigureAwait(false) != apply)
                    { release = false; ObserveLateFollowAsync(apply, operation, fence, selection, item, request);
                        Log("Warning", "native following timed out for item=" + item + "; fence held until the hub settles; request=" + request); return false; }
                    applyTimer.Cancel();
                }
                var outcome = await apply.ConfigureAwait(false);
                // A refused or empty outcome backs off the item. The finally block clears the
                // fence.
                if (outcome?.Acknowledged != true)
                { FollowFailed(item, outcome?.Outcome ?? "no outcome", request, selection); return false; }
                var after = Read();
                bool adopted;
                lock (_gate)
                {
                    adopted = FollowCurrent(selection, after);
                    if (adopted)
                    {
                        selection.ItemId = target.ItemId;
                        selection.Source = target.RawSourceUrl;
                        selection.LastNativeState = "PLAYING";
                        selection.LastAcknowledgedObservationTicks = after.ReceivedUtcTicks;
                        if (_warnedItem == item) _warnedItem = null;
                        if (_followFailure != null)
                            Log("Debug", "native following recovered; session=" + selection.SessionId + "; request=" + request);
                        _followFailure = null;
                        _lastFollowException = null;
                        _lastConfirmedFollowItem = item;
                        _lastFollowSession = selection.SessionId;
                        _lastFollowGeneration = selection.Generation;
                        // Held past release so a late event for the object just adopted is still
                        // native-confirmed until a different received item supersedes it.
                        ArmGrace(fence, selection);
                    }
                }
                Log("Debug", adopted
                    ? "followed receiver to item=" + item + " row=" + (outcome.PhysicalIndex ?? target.PhysicalIndex) +
                        "; session=" + selection.SessionId + "; request=" + request
                    : "native follow applied after the selection changed; not adopted; request=" + request);
                return adopted;
            }
            catch (Exception exception)
            { FollowFailed(item, exception.Message, request, selection, exception); return false; }
            finally
            {
                Log("Debug", "native follow settled; session=" + selection.SessionId + "; request=" +
                    request + "; item=" + item + "; elapsedMs=" + elapsed.ElapsedMilliseconds + "; pendingLate=" + !release);
                // ReleaseFollow clears this attempt's fence and slot; after a timeout the late
                // observer does that instead.
                if (release) ReleaseFollow(operation, fence);
            }
        }

        private bool FollowCurrent(Selection selection, BridgeState state)
        {
            // Caller holds _gate. The same selection instance must still be current and must match
            // the observation.
            return !_disposed && ReferenceEquals(_selection, selection) && Matches(selection, state);
        }

        private void FollowFailed(int item, string reason, string request, Selection selection,
            Exception exception = null)
        {
            bool firstWarning, firstException; string signature;
            lock (_gate)
            {
                // Backs off this item for BackoffTicks. Bridge exceptions carrying a "code" in
                // Data are described by code, reason and status instead of the message.
                _backoffItem = item; _backoffUntil = Stopwatch.GetTimestamp() + BackoffTicks;
                firstWarning = _warnedItem != item; _warnedItem = item;
                string code = exception?.Data["code"] as string; string failure = code == null ? reason : code + ": " + exception.Data["reason"] + "; status=" + exception.Data["status"];
                signature = selection.Generation + ";" + selection.SessionId + ";" + item + ";" + failure;
                firstException = exception != null && _lastFollowException != signature;
                if (firstException) _lastFollowException = signature;
                // The failure is shown only for the selection it belongs to.
                if (ReferenceEquals(_selection, selection))
                {
                    _followFailure = CastNativeOutputBridge.DiagnosticText(failure, 1024);
                    _followFailureSession = selection.SessionId;
                    _followFailureGeneration = selection.Generation;
                }
            }
            Log(firstWarning ? "Warning" : "Debug", "native following refused for item=" + item + ": " +
                reason + "; session=" + selection.SessionId + "; generation=" + selection.Generation + "; request=" + request);
            if (firstException)
                Log("Debug", "native following exception; session=" + selection.SessionId + "; request=" +
                    request + "; " + exception);
        }

        /// <summary>
        /// When a timed-out prepare or apply finally settles, it releases the slot and the fence.
        /// An acknowledged late apply also arms the grace, so its echo is still recognised.
        /// </summary>
        private async Task ObserveLateFollowAsync<T>(Task<T> pending, object operation,
            Fence fence, Selection selection, int item, string request)
        {
            Selection grace = null;
            string outcome;
            try
            {
                var result = await pending.ConfigureAwait(false);
                var ack = (object)result as FollowOutcome;
                outcome = ack != null ? ack.Outcome : (result == null ? "none" : "prepared");
                if (ack != null && ack.Acknowledged)
                    grace = selection;
            }
            catch (Exception exception) { outcome = exception.ToString(); }
            finally { ReleaseFollow(operation, fence, grace); }
            Log("Debug", "late native follow settled for item=" + item + ": " + outcome +
                "; not adopted; request=" + request);
        }

        private void ReleaseFollow(object operation, Fence fence, Selection graceFor = null)
        {
            lock (_gate)
            {
                // Caller need not hold _gate. The grace is armed only for the still-current
                // selection, and only the attempt's own fence is cleared.
                if (graceFor != null && fence != null && !_disposed && ReferenceEquals(_selection, graceFor))
                    ArmGrace(fence, graceFor);
                if (fence != null && ReferenceEquals(_fence, fence)) _fence = null;
                ReleaseOperationLocked(operation);
            }
        }

        public void StartHandoffWatcher()
        {
            lock (_gate)
            {
                // Starts the handoff timer once; later calls and disposed adapters do nothing.
                if (!HandoffEnabled || _disposed || _handoffStarted) return;
                _handoffStarted = true;
                _handoffTimer.Change(Period(_handoffPeriod), Period(_handoffPeriod));
            }
            Log("Debug", "handoff watcher started");
        }

        internal bool HandoffStarted { get { lock (_gate) return _handoffStarted; } }

        /// <summary>
        /// One pass of background work, in order: outage notices, preferred runtime, initial
        /// output, PPS timeout, hold progress, output handoff, configured activation, follow revive
        /// and wake retry. Faults are logged, and the reentrancy flag is always cleared.
        /// </summary>
        internal void HandoffTick()
        {
            if (!HandoffEnabled || Interlocked.CompareExchange(ref _handoffTicking, 1, 0) != 0) return;
            try
            {
            lock (_gate) { if (_disposed || !_handoffStarted) return; }
            var state = Read();
            // A live cast or an occupied speaker clears the outage notice.
            if (state?.Available == true && state.Active && state.Fresh)
            {
                lock (_gate) { EndOutageByCastLocked(state.ReceiverName); _lastReceiver = Named(state.ReceiverName) ?? _lastReceiver; }
            }
            else if (state?.PreferredCapable == true && state.PreferredState == "occupied")
            {
                lock (_gate) EndOutageLocked(OutageEnd.Occupied, "the speaker is occupied");
            }
            // True when the preferred logic owns this tick (shutdown, startup in flight, or
            // default-output restore), so Handoff is skipped.
            bool owned = PreferredTick(state);
            ObserveConfiguredOutput(state);
            // The timeout is checked both before and after ConnectionPlayTick, since that tick can
            // set the timeout key when a hold expires.
            if (ConnectionHoldEnabled && HasConnectionTimeout(state))
            {
                HandleConnectionTimeout(state);
                return;
            }
            if (ConnectionHoldEnabled) ConnectionPlayTick(state, false);
            if (ConnectionHoldEnabled && HasConnectionTimeout(state))
            {
                HandleConnectionTimeout(state);
                return;
            }
            bool connecting;
            lock (_gate)
                connecting = _connectionPlay != null &&
                    (_connectionPlay.Holding || _connectionPlay.Sending);
            // Handoff does not run while a hold is pausing MusicBee or sending its request.
            if (!owned && !connecting) Handoff(state);
            if (ConnectionHoldEnabled) ConnectionPlayTick(state, true);
            // MusicBee playing while the preferred speaker can take over triggers a hold, or
            // without hold support an activation. Both functions drop repeats themselves.
            if ((ConnectionHoldEnabled ? CanHoldPreferredPlay(state) : ConfiguredForPlayback(state)) && _currentFile != null && _playState != null && string.Equals(_playState(), "Playing", StringComparison.OrdinalIgnoreCase))
            {
                if (!ConnectionHoldEnabled)
                    ActivateConfiguredPlaybackAsync(
                        state, _currentFile());
                else
                    HoldPreferredPlayAsync(
                        state, _currentFile());
            }
            ReviveFollowingOnPlayback(state);
            if (WakeRetryEnabled) WakeRetryTick(state);
            }
            catch (Exception exception) { Log("Warning", "handoff watcher fault: " + exception); }
            finally { Volatile.Write(ref _handoffTicking, 0); }
        }

        // One locked snapshot-and-transition; host calls stay outside the lock.
        private void Handoff(BridgeState state)
        {
            bool ended, attempt, dropDeselected, rebind, fallBack, deadReset;
            bool began = false, acceptedAtStart = false;
            string captured;
            Selection acceptedSelection, deselected;

            // One snapshot decides a single action for this tick, taken in order: restore on end,
            // dead-output reset, rebind, handoff attempt, or dropping a deselected capture.
            lock (_gate)
            {
                if (_disposed) return;
                acceptedSelection = _selection;
                // A cast that the bridge knows is not owned by MusicBee overrides the preference
                // to keep the output.
                bool externallyOwned = state?.Available == true && state.Active && !state.Pending &&
                    state.MusicBeeOwnedKnown && !state.MusicBeeOwned;
                bool keepOutput = _preferredKeepOutput && !externallyOwned;
                // The episode ends when no dedicated cast is live, unless the preference keeps our
                // output selected.
                ended = _episode && !InDedicatedCast(state) && !keepOutput;
                if (ended) _episode = false;
                else if (!_episode && Usable(state))
                {
                    // A new episode starts on a usable cast. It counts as accepted only if the
                    // current selection already matches, and a standing user device choice carries
                    // over as stand-down.
                    _episode = began = true;
                    _episodeAuto = false;
                    _deadOutputCheck = false;
                    Notice = null;
                    _accepted = acceptedAtStart = Matches(_selection, state);
                    _standDown = _handoffWarned = _classified = _firstOurs = false;
                    if (_deviceChosen) _standDown = true;
                }
                // An accepted episode whose generation or session changed is rebound, but not
                // while an operation holds the slot.
                rebind = _episode && _accepted && !_standDown && Usable(state) && _operation == null &&
                    (_selectedGeneration != state.Generation || _selectedSession != state.SessionId);
                if (_episode && state?.AutoHandoff == true) _episodeAuto = true;
                // Falls back on end only when no capture exists and automatic handoff was seen
                // during the episode.
                fallBack = ended && _captured == null && _episodeAuto;
                // The dead-output reset runs only outside an episode, only once per arming, and
                // only when no dedicated cast is live. It also needs the bridge unavailable, a
                // capture to restore, or automatic handoff that is not pending.
                deadReset = (!keepOutput || InitialPreferredConnection(state)) &&
                    !_episode && !ended && _deadOutputCheck && !InDedicatedCast(state) &&
                    (state?.Available != true || _captured != null || (state.AutoHandoff && !state.Pending));
                if (deadReset) _deadOutputCheck = false;
                captured = _captured;
                if (ended) _captured = null;
                // The host deselected our output during an accepted episode that has a capture;
                // the capture is dropped if the user now sits elsewhere.
                dropDeselected = _deselected && _accepted && captured != null && !ended;
                _deselected = false;
                // Automatic selection is attempted only in an unaccepted, not stood-down episode
                // with automatic handoff on.
                attempt = _episode && !_accepted && !_standDown && Usable(state) && state.AutoHandoff;
            }

            if (began)
                Log("Debug", !acceptedAtStart ? "handoff episode began" :
                    captured != null ? "handoff episode began with the MBXCast output already accepted; a capture of output=" + captured + " from an earlier cast is held and kept, so this cast's end restores it" :
                    "handoff episode began with the MBXCast output already accepted; no capture, restoring a previous output is the user's");
            if (ended)
            {
                if (captured != null) RestoreSafely(captured, "cast ended");
                else if (fallBack) FallBackSafely("cast ended");
            }
            else if (deadReset)
            {
                string previous;
                lock (_gate) { previous = _captured; _captured = null; }
                if (previous != null) RestoreSafely(previous, "cast ended");
                else if (!FallBackSafely("no cast", state))
                    lock (_gate) _deadOutputCheck = true;
            }
            else if (rebind)
            {
                string fault;
                if (IsOurs(ReadActiveOutput(out fault)))
                {
                    lock (_gate)
                    {
                        // The rebind is abandoned if the user deselected, an operation started, or
                        // the selection changed while the output was read.
                        if (_disposed || _deselected || _operation != null || !ReferenceEquals(_selection, acceptedSelection)) return;
                        _selection = new Selection(state.Generation, state.SessionId, state.DestinationId);
                        _releaseSelection = null;
                        _selectedGeneration = state.Generation; _selectedSession = state.SessionId; _selectedDestination = state.DestinationId;
                        ClearGrace(); SetFollowTimer(true);
                    }
                    Log("Debug", "output rebound; generation=" + state.Generation + "; session=" + state.SessionId);
                    if (state.AttachmentCapable && state.PlaybackAvailable) AttachCurrentAsync();
                }
                else if (captured != null) DropIfUserChose(captured);
            }
            else if (attempt) AttemptHandoff();
            else if (dropDeselected) DropIfUserChose(captured);
            // A pending destination release is retried every tick until MusicBee leaves our
            // output.
            lock (_gate) deselected = _deselectedSelection;
            if (deselected != null && _stopCast != null) ReleaseDestinationAsync(deselected);
        }

        // Tracks the preferred-speaker intent, starts or suppresses the preferred runtime and,
        // when automatic connection is turned off, moves MusicBee to its default output.
        private bool PreferredTick(BridgeState state)
        {
            bool starting = false, suppress = false, resumeOwed = false, busy;
            lock (_gate)
            {
                // After shutdown this returns true, so Handoff never runs again.
                if (_disposed || _preferredShutdown) return true;
                if (state?.PreferredCapable == true)
                {
                    var intent = state.PreferredLifetime + ":" + state.PreferredEnabled + ":" + state.PreferredReceiverId;
                    // A changed intent, or a resumed preference after suppression, starts over.
                    // The episode and stand-down are reset, and on an intent change the user's
                    // device choice and initial-output record are cleared too.
                    if (_preferredIntent != null &&
                        (_preferredIntent != intent ||
                            (_preferredWasSuppressed && !state.PreferredSuppressed)))
                    {
                        _preferredUserOverride = false;
                        _classified = _standDown = _accepted = _episode = false;
                        _resumeOwed = false;
                        if (_preferredIntent != intent)
                        {
                            _deviceChosen = false;
                            _configuredFor = _configuredOutput = _configuredPlaySent = _configuredPlayInFlight = null;
                            _configuredRetryAfter = 0;
                        }
                        _standDown = _deviceChosen;
                    }
                    _preferredIntent = intent;
                    _preferredWasSuppressed = state.PreferredSuppressed;
                    _preferredKeepOutput = state.PreferredKeepOutput;
                    // Startup is sent once per generation. While it is in flight, busy makes the
                    // caller skip Handoff.
                    if (_preferred != null && !_preferredStarting && _preferredGeneration != state.Generation)
                        _preferredStarting = starting = true;
                    if (!state.PreferredEnabled || state.PreferredSuppressed) _preferredUserOverride = false;
                    // A user override is forwarded to the runtime as "suppress", one at a time.
                    if (_preferredUserOverride && !_preferredOverrideSending && _preferred != null)
                        _preferredOverrideSending = suppress = true;
                    // A Cast press that arrived while the suppress was being sent is completed
                    // here once that send has finished.
                    if (_resumeAfterSuppress && !_preferredOverrideSending)
                    {
                        _resumeAfterSuppress = false;
                        resumeOwed = true;
                    }
                }
                busy = _preferredStarting;
            }
            if (starting) StartPreferredAsync(state.Generation);
            if (suppress) SuppressPreferredAsync(state.Generation);
            if (resumeOwed)
            {
                var recheck = Read();
                if (recheck?.PreferredCapable == true && recheck.PreferredEnabled &&
                    recheck.PreferredSuppressed)
                {
                    lock (_gate) _preferredWasSuppressed = true;
                    SendPlayIntent(recheck, "the user pressed Cast");
                }
                else if (recheck == null || !recheck.Available)
                {
                    lock (_gate) _resumeOwed = true;
                    Log("Debug", "resume after the Cast press dropped: bridge state unavailable");
                }
                else Log("Debug", "resume after the Cast press dropped: automatic connection is not paused now (enabled=" +
                    recheck.PreferredEnabled + "; suppressed=" + recheck.PreferredSuppressed + ")");
            }
            if (state?.PreferredCapable != true) return false;
            string request = state.PreferredDefaultRequest;
            // The default-output restore only applies when the preference is disabled with a
            // pending request.
            if (state.PreferredEnabled || string.IsNullOrEmpty(request)) return busy;
            // An already completed request is acknowledged again, so the runtime sees it even if
            // the earlier send was lost.
            if (_defaultRestored == request)
            {
                PreferredCommandAsync(state.Generation, "default-restored", request);
                return true;
            }
            var outputs = Observe();
            if (!outputs.HasValue || string.IsNullOrWhiteSpace(outputs.Value.Item2)) return true;
            string active = outputs.Value.Item2;
            string previous = state.PreferredDefaultPrevious;
            string fallback = _defaultOutput?.Invoke(outputs.Value.Item1 ?? Array.Empty<string>());
            bool onDefault = !string.IsNullOrWhiteSpace(fallback) && !IsOurs(fallback) &&
                string.Equals(fallback, active, StringComparison.Ordinal);
            // MusicBee is off our output, not on the default, and there is no previous output to
            // compare. Only a notice is shown.
            if (!onDefault && previous == null && !IsOurs(active))
            {
                Notice = "Automatic connection is off. Choose the default playback device in MusicBee.";
                return true;
            }
            // MusicBee is still on the previous output, or on ours when no previous is known: it
            // is moved to the default after one last recheck.
            if (!onDefault && (previous != null ? string.Equals(active, previous, StringComparison.Ordinal) : IsOurs(active)))
            {
                if (string.IsNullOrWhiteSpace(fallback) || IsOurs(fallback))
                {
                    Notice = "Automatic connection is off. Choose the default playback device in MusicBee.";
                    if (_defaultWarned != request)
                    {
                        _defaultWarned = request;
                        Log("Warning", "PPS default output is not listed; request=" + request);
                    }
                    return true;
                }
                string fault;
                var recheck = Read();
                // Any change to the request, the generation, the preference or the active output
                // since the first read abandons this tick.
                if (recheck?.PreferredCapable != true || recheck.PreferredEnabled ||
                    recheck.PreferredDefaultRequest != request || recheck.Generation != state.Generation ||
                    !string.Equals(ReadActiveOutput(out fault), active, StringComparison.Ordinal))
                    return true;
                if (!string.Equals(fallback, active, StringComparison.Ordinal) && !TrySetOutput(fallback, out fault))
                {
                    Notice = "MusicBee could not select its default playback device. Choose it in MusicBee.";
                    if (_defaultWarned != request)
                    {
                        _defaultWarned = request;
                        Log("Warning", "PPS default output selection refused; request=" + request);
                    }
                    return true;
                }
                Log("Debug", "PPS disabled; selected default output=" + fallback + "; request=" + request);
            }
            // Any path reaching here counts as restored: the capture and episode are cleared so
            // the handoff does not restore or reselect afterwards.
            lock (_gate)
            {
                _captured = null;
                _episode = false;
                _defaultRestored = request;
                _deadOutputCheck = false;
            }
            Notice = null;
            PreferredCommandAsync(state.Generation, "default-restored", request);
            return true;
        }

        private async Task StartPreferredAsync(string generation)
        {
            try
            {
                await _preferred(generation, "startup", null).ConfigureAwait(false);
                lock (_gate)
                {
                    if (!_disposed && !_preferredShutdown)
                        _preferredGeneration = generation;
                }
            }
            catch (Exception exception)
            {
                PlaybackTrace("PPS startup waiting: " + exception);
            }
            finally
            {
                // Cleared on every path; a failed startup is retried on the next tick for the same
                // generation.
                lock (_gate) _preferredStarting = false;
            }
        }

        private async Task PreferredCommandAsync(string generation, string action, string request = null)
        {
            try { if (_preferred != null) await _preferred(generation, action, request).ConfigureAwait(false); }
            catch (Exception exception) { PlaybackTrace("PPS " + action + " unconfirmed: " + exception); }
        }

        /// <summary>
        /// Fire-and-forget. True only means the intent was dispatched, not that the runtime
        /// accepted it.
        /// </summary>
        private bool SendPlayIntent(BridgeState state, string reason)
        {
            if (_preferred == null || state?.PreferredCapable != true || string.IsNullOrWhiteSpace(state.Generation))
                return false;
            var generation = state.Generation;
            Task.Run(() => PreferredCommandAsync(generation, "play-intent", null));
            Log("Debug", "play-intent sent; reason=" + reason);
            return true;
        }

        private bool WakeRetryEnabled
        { get { return HandoffEnabled && _playState != null && _currentFile != null && _requestPlay != null; } }

        /// <summary>
        /// Converts a window to Stopwatch ticks, capped at half of long.MaxValue; a zero or
        /// negative window gives 0. For example, 90 seconds gives 90 times Stopwatch.Frequency.
        /// </summary>
        private static long WindowTicks(TimeSpan window)
        {
            return window > TimeSpan.Zero
                ? (long)Math.Min(long.MaxValue / 2,
                    window.TotalSeconds * Stopwatch.Frequency)
                : 0;
        }

        // Arms one retry of a play refused while the speaker was waking.
        private void ArmWakeRetryLocked(string source)
        {
            if (!WakeRetryEnabled || _disposed || string.IsNullOrWhiteSpace(source)) return;
            long now = Stopwatch.GetTimestamp();
            // Refusals less than a second apart are one chain of the same attempt and share one retry.
            bool sameAttempt = _retryLastRefusal != 0 &&
                now - _retryLastRefusal < Stopwatch.Frequency;
            _retryLastRefusal = now;
            // A source that was already retried cannot re-arm until its used window ends.
            if (_retryUsedSource != null &&
                string.Equals(_retryUsedSource, source, StringComparison.OrdinalIgnoreCase) &&
                now < _retryUsedUntil)
            {
                Log("Info", "retry not re-armed: this play was already retried; source=" + source);
                return;
            }
            if (_retrySource != null &&
                string.Equals(_retrySource, source, StringComparison.OrdinalIgnoreCase)) return;
            if (_retrySource != null && sameAttempt)
            {
                Log("Debug", "retry kept for the first play of a burst; source=" + _retrySource +
                    "; refused=" + source);
                return;
            }
            if (_retrySource != null)
                Log("Info", "retry dropped: a play of another file was refused; source=" + _retrySource);
            // Incrementing the arm counter invalidates any retry tick that captured the previous
            // arming.
            _retrySource = source; _retryDeadline = now + WindowTicks(WakeRetryWindow); ++_retryArm;
            Log("Debug", "waking play armed for one retry; windowSeconds=" +
                (long)WakeRetryWindow.TotalSeconds + "; source=" + source);
        }

        private void DropWakeRetryLocked(string reason, string detail = null)
        {
            if (_retrySource == null) return;
            string source = _retrySource; _retrySource = null; ++_retryArm;
            Log("Info", "retry dropped: " + reason + "; source=" + source +
                (detail == null ? "" : "; " + detail));
        }

        // The single retry: MusicBee must still be stopped or paused on this output with the
        // same file. One retry per arming; the attempt consumes the arming before the request.
        private void WakeRetryTick(BridgeState state)
        {
            string source; long arm;
            // First phase, under the lock: expire the arming if its window, the output choice or
            // the preference no longer allows it, and wait while no selection or rebind applies.
            lock (_gate)
            {
                if (_retrySource == null) return;
                string expire = _disposed ? "output disposed" : _preferredShutdown ? "MusicBee is shutting down" :
                    Stopwatch.GetTimestamp() >= _retryDeadline ? "the wake window passed" :
                    _preferredUserOverride ? "another output was chosen" :
                    state?.Available == true && !state.PreferredCapable ? "automatic connection is unavailable" :
                    state?.PreferredCapable == true && state.PreferredSuppressed ? "automatic connection was stopped" :
                    state?.PreferredCapable == true && !state.PreferredEnabled ? "automatic connection was turned off" :
                    null;
                if (expire != null) { DropWakeRetryLocked(expire); return; }
                if (!Matches(_selection, state) && !CanRebindPlay(state)) return;
                source = _retrySource; arm = _retryArm;
            }
            string playState, file, readFault = null;
            try { playState = _playState(); file = _currentFile(); }
            catch (Exception exception) { lock (_gate) { if (_retryArm == arm) DropWakeRetryLocked("MusicBee's play state is unreadable (" + exception + ")"); } return; }
            string active = ReadActiveOutput(out readFault);
            if (active == null) return;
            lock (_gate)
            {
                // Second phase: the arming must be unchanged, and no operation may hold the slot.
                // MusicBee must be on our output, stopped or paused, on the same file.
                if (_retryArm != arm || _retrySource == null) return;
                if (_operation != null && !_disposed) return;
                long now = Stopwatch.GetTimestamp();
                bool stopped = StoppedOrPaused(playState);
                string drop = _disposed ? "output disposed" :
                    now >= _retryDeadline ? "the wake window passed" :
                    !IsOurs(active) ? "another output is active (" + active + ")" :
                    !stopped ? "MusicBee is already playing (state=" + (playState ?? "unknown") + ")" :
                    !string.Equals(file, source, StringComparison.OrdinalIgnoreCase) ? "the current file changed" : null;
                if (drop != null) { DropWakeRetryLocked(drop, drop == "the current file changed" ? "current=" + (file ?? "none") : null); return; }
                // The arming is consumed before the request, so any failure below ends this retry.
                // The source may not re-arm until the later of its deadline or a full new window.
                _retryUsedSource = source;
                _retryUsedUntil = Math.Max(_retryDeadline,
                    now + WindowTicks(WakeRetryWindow));
                _retrySource = null; ++_retryArm;
            }
            // Play state is read again just before the request; a play that started meanwhile is
            // not retried.
            try { playState = _playState(); }
            catch (Exception exception)
            {
                Log("Info", "retry dropped: MusicBee's play state is unreadable (" + exception +
                    "); it is not retried again; source=" + source);
                return;
            }
            if (!StoppedOrPaused(playState))
            {
                Log("Info", "retry dropped: MusicBee started playing (state=" + (playState ?? "unknown") +
                    "); source=" + source);
                return;
            }
            Log("Info", "retrying the play that woke the speaker; source=" + source);
            try
            {
                if (!_requestPlay())
                    Log("Info", "retry dropped: MusicBee did not start the play; it is not retried again; source=" + source);
            }
            catch (Exception exception)
            {
                Log("Info", "retry dropped: MusicBee's play request failed (" + exception +
                    "); it is not retried again; source=" + source);
            }
        }

        private static bool StoppedOrPaused(string playState)
        {
            // Compared ordinally, so only the exact host strings "Stopped" and "Paused" count.
            return string.Equals(playState, "Stopped", StringComparison.Ordinal) ||
                string.Equals(playState, "Paused", StringComparison.Ordinal);
        }

        private async Task SuppressPreferredAsync(string generation)
        {
            try
            {
                await _preferred(generation, "suppress", null).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                PlaybackTrace("PPS output override waiting: " + exception);
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared on every path, so a later override can be sent again and a deferred
                    // Cast press can resume.
                    _preferredOverrideSending = false;
                }
            }
        }

        // Called on shutdown: stops further preferred work and tells the runtime.
        public void StopPreferredForShutdown()
        {
            // Set before the command, so every tick and hold from here on stands down.
            lock (_gate) _preferredShutdown = true;
            var state = Read();
            if (state?.PreferredCapable == true)
                PreferredCommandAsync(state.Generation, "shutdown", null);
        }

        // One select attempt per tick while the episode holds. A later manual pick wins.
        private void AttemptHandoff()
        {
            string fault, active = ReadActiveOutput(out fault);
            if (active == null)
            {
                WarnOncePerEpisode("handoff deferred: MusicBee outputs unreadable (" + fault + "); nothing selected");
                return;
            }
            string captured;
            bool userChose = false, stoodDown, selected, closed;
            lock (_gate)
            {
                if (_disposed) return;
                // The first attempt of an episode classifies the start: a non-MBXCast output is
                // captured for restore.
                if (!_classified)
                {
                    _classified = true;
                    _firstOurs = IsOurs(active);
                    if (!_firstOurs) _captured = active;
                }
                else if (!IsOurs(active) &&
                    (_firstOurs || !string.Equals(active, _captured, StringComparison.Ordinal)))
                {
                    _captured = null;
                    _standDown = userChose = true;
                }
                captured = _captured;
            }
            if (userChose)
            {
                Log("Debug", "handoff: user chose output=" + active + " before the handoff landed; capture dropped, standing down");
                return;
            }
            lock (_gate)
            {
                // The stand-down is checked again just before selecting, so a user choice that
                // landed meanwhile wins.
                stoodDown = _standDown || _deviceChosen || _disposed;
                if (!stoodDown) _selectingOurs = true;
            }
            if (stoodDown)
            {
                Log("Debug", "handoff: stood down before the select; the user's output choice landed first");
                return;
            }
            // A held play tolerates the Stopped state while the output switches; the flag is reset
            // only if the select failed.
            lock (_gate) if (_connectionPlay != null) _connectionPlay.OutputChanging = true;
            try { selected = TrySetOutput(DeviceName, out fault); }
            finally { lock (_gate) _selectingOurs = false; }
            if (!selected)
                lock (_gate) if (_connectionPlay != null) _connectionPlay.OutputChanging = false;
            lock (_gate) closed = _disposed;
            // Disposal during the select puts back the captured output instead of leaving MusicBee
            // on a closed device.
            if (closed)
            {
                if (captured != null) RestoreSafely(captured, "closed during handoff");
                return;
            }
            if (selected)
            {
                Log("Debug", "handoff: asked MusicBee for the MBXCast output; captured previous=" + (captured ?? "none"));
                return;
            }
            WarnOncePerEpisode("handoff refused by MusicBee (" + fault + "); capture of output=" + (captured ?? "none") + " kept");
        }

        /// <summary>
        /// Restores only while MusicBee is still on our output. Unreadable outputs keep the capture
        /// and re-arm the dead-output check, so a later tick tries again.
        /// </summary>
        private void RestoreIfOurs(string previous, string why)
        {
            string fault, active = ReadActiveOutput(out fault);
            if (active == null)
            {
                bool closing;
                lock (_gate)
                {
                    closing = _disposed;
                    if (_captured == null) _captured = previous;
                    _deadOutputCheck = true;
                }
                if (closing) Log("Debug", "restoration skipped (" + why + "): outputs unreadable (" + fault + "); closed, so no tick retries it and the capture is dropped here; the shutdown leave decides");
                else Log("Debug", "restoration deferred (" + why + "): outputs unreadable (" + fault + "); the next readable tick restores output=" + previous);
                return;
            }
            if (!IsOurs(active))
            {
                Log("Debug", "restoration skipped (" + why + "): active output=" + active + " is not ours; capture dropped");
                return;
            }
            if (_setOutput(previous))
            {
                Log("Debug", "restored previous output=" + previous + " (" + why + ")");
                // Only the restore after a cast ended tells the user where MusicBee went.
                if (why == "cast ended") Notice = "Cast ended. MusicBee is back on " + previous + ".";
            }
            else Log("Warning", "restoration of output=" + previous + " refused by MusicBee (" + why + "); MusicBee stays where it is");
        }

        /// <summary>
        /// Read and written with Volatile, outside _gate, so a UI thread can poll it.
        /// </summary>
        internal string Notice { get { return Volatile.Read(ref _notice); } private set { Volatile.Write(ref _notice, value); } }

        public SpeakerOutage Outage
        {
            get { lock (_gate) return _outage; }
        }

        private static bool SpeakerNotReachable(string refusal, BridgeState state)
        {
            // Only refusals for a missing selection or a changed observation count, and only while
            // the bridge is enabled with no active cast and the speaker not known to be occupied.
            return (refusal == "no accepted output selection" || refusal == "cast observation changed or unavailable") &&
                state?.Available == true && state.Enabled && !state.Active &&
                (!state.PreferredCapable || state.PreferredState != "occupied");
        }

        private bool BeginOutageLocked(BridgeState state)
        {
            // Caller holds _gate. Starts at most one outage at a time, numbering each episode.
            if (_outage != null) return false;
            string receiver = state.PreferredCapable ? state.PreferredReceiverName : null;
            // Speaker name order: the enabled preferred receiver, the last live receiver, any
            // preferred receiver name, then "The speaker".
            string speaker = (state.PreferredCapable && state.PreferredEnabled ? Named(receiver) : null) ??
                _lastReceiver ?? Named(receiver) ?? "The speaker";
            _outage = new SpeakerOutage(++_outageEpisodes, speaker);
            _outageEnd = null;
            return true;
        }

        private void EndOutageLocked(OutageEnd why, string reason)
        {
            // Caller holds _gate. Records why the outage ended so TryAgainAsync can answer.
            if (_outage == null) return;
            string speaker = _outage.Speaker;
            _outage = null;
            _outageEnd = why;
            Log("Info", "speaker not reachable cleared: " + reason + "; speaker=" + speaker);
        }

        private void EndOutageByCastLocked(string receiver)
        {
            // A cast to the outage's own speaker means it answered; any other live cast is a
            // different cast.
            EndOutageLocked(_outage != null && Named(receiver) != null &&
                string.Equals(receiver, _outage.Speaker, StringComparison.OrdinalIgnoreCase)
                    ? OutageEnd.SpeakerAnswered : OutageEnd.CastLive,
                CastLiveReasonLocked(receiver));
        }

        private static string Named(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        private string CastLiveReasonLocked(string receiver)
        {
            if (Named(receiver) == null) return "a cast is live";
            if (_outage == null || !string.Equals(receiver, _outage.Speaker, StringComparison.OrdinalIgnoreCase))
                return "a cast to " + receiver + " is live";
            return "the speaker answered";
        }

        /// <summary>
        /// Without an outage it reports how the last one ended and sends nothing. Otherwise it
        /// sends one play intent for the current generation.
        /// </summary>
        public async Task<TryAgainOutcome> TryAgainAsync()
        {
            string speaker;
            lock (_gate)
            {
                if (_disposed) return TryAgainOutcome.Refused;
                if (_outage == null)
                {
                    var outcome = _outageEnd == OutageEnd.SpeakerAnswered ? TryAgainOutcome.SpeakerBack :
                        _outageEnd == OutageEnd.CastLive ? TryAgainOutcome.OtherCastLive :
                        _outageEnd == OutageEnd.OutputChanged ? TryAgainOutcome.OutputChanged :
                        _outageEnd == OutageEnd.Occupied ? TryAgainOutcome.Occupied :
                        TryAgainOutcome.NoOutage;
                    Log("Debug", "try again: no speaker outage now (" +
                        (_outageEnd?.ToString() ?? "end not recorded") + "); nothing sent");
                    return outcome;
                }
                speaker = _outage.Speaker;
            }
            var state = Read();
            if (_preferred == null || state?.PreferredCapable != true || string.IsNullOrWhiteSpace(state.Generation))
            {
                Log("Debug", "try again: automatic connection is unavailable; nothing sent; speaker=" + speaker);
                return TryAgainOutcome.Refused;
            }
            string generation = state.Generation;
            try
            {
                await Task.Run(() => _preferred(generation, "play-intent", null)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log("Warning", "try again: the connect attempt was not taken (" + exception + "); speaker=" + speaker);
                return TryAgainOutcome.Refused;
            }
            Log("Debug", "try again: one connect attempt sent; speaker=" + speaker);
            return TryAgainOutcome.Sent;
        }

        /// <summary>
        /// The captured or last output comes first if still listed. Our own output, blank names and
        /// duplicates are left out.
        /// </summary>
        public string[] OutputChoices()
        {
            if (!HandoffEnabled) return Array.Empty<string>();
            (string[], string)? outputs;
            try { outputs = Observe(); }
            catch (Exception exception)
            {
                Log("Debug", "output choices unreadable: " + exception);
                return Array.Empty<string>();
            }
            string[] names = (outputs.HasValue ? outputs.Value.Item1 : null) ?? Array.Empty<string>();
            string first;
            lock (_gate) first = _captured ?? _lastOutput;
            var choices = new List<string>();
            if (first != null && Array.Exists(names, name => string.Equals(name, first, StringComparison.Ordinal)))
                choices.Add(first);
            foreach (var name in names)
                if (!string.IsNullOrWhiteSpace(name) && !IsOurs(name) && !choices.Contains(name))
                    choices.Add(name);
            return choices.ToArray();
        }

        public string PreviousOutput()
        {
            if (!HandoffEnabled) return null;
            lock (_gate) return _captured ?? _lastOutput;
        }

        public bool ChangeOutput(string name)
        {
            // Our own output cannot be chosen here; selecting it is SetActiveRenderingDevice's
            // job.
            if (!HandoffEnabled || string.IsNullOrWhiteSpace(name) || IsOurs(name)) return false;
            lock (_gate) { if (_disposed) return false; }
            string fault;
            if (!TrySetOutput(name, out fault))
            {
                Log("Warning", "output change to " + name + " refused by MusicBee (" + fault + "); MusicBee stays where it is");
                return false;
            }
            Log("Info", "output changed to " + name + " at the user's choice");
            // Only a change MusicBee accepted counts as the user's choice. It stops automatic
            // connection and ends the outage.
            lock (_gate)
            {
                _standDown = true;
                _preferredUserOverride = true;
                _deviceChosen = true;
                _deviceChoiceSerial++;
                EndOutageLocked(OutageEnd.OutputChanged, "the user changed the output to " + name);
            }
            return true;
        }

        private void LiftDeviceChoice(long choice)
        {
            bool lifted;
            lock (_gate)
            {
                // Lifts only the choice current when the check began, and never during the
                // adapter's own select.
                lifted = _deviceChosen && choice == _deviceChoiceSerial && !_selectingOurs && !_disposed;
                if (lifted)
                {
                    _deviceChosen = false;
                    _standDown = false;
                    _preferredUserOverride = false;
                }
            }
            if (lifted)
                Log("Info", "the user selected the MBXCast output again; the device choice is lifted");
        }

        /// <summary>
        /// True once per outage episode, so each outage prompts the user at most once.
        /// </summary>
        public bool MarkPrompted(long episode)
        {
            lock (_gate)
            {
                if (_disposed || _outage == null || _outage.Episode != episode || _promptedEpisode == episode)
                    return false;
                _promptedEpisode = episode;
                return true;
            }
        }

        public bool CastPressed()
        {
            bool sending;
            lock (_gate)
            {
                // Does nothing unless the user had chosen a device or a resume is owed.
                if (_disposed || (!_deviceChosen && !_resumeOwed)) return false;
                if (_deviceChosen)
                {
                    _deviceChosen = false;
                    _standDown = false;
                    _preferredUserOverride = false;
                }
                _resumeOwed = false;
                sending = _preferredOverrideSending;
                // While a suppress is being sent, the resume is deferred to PreferredTick, which
                // sends it after the suppress settles.
                _resumeAfterSuppress = sending;
            }
            var state = Read();
            Log("Info", "automatic connection resumes: the user pressed Cast after changing the device");
            if (!sending && state?.PreferredCapable == true && state.PreferredEnabled && state.PreferredSuppressed)
            {
                lock (_gate) _preferredWasSuppressed = true;
                SendPlayIntent(state, "the user pressed Cast");
            }
            else if (!sending && (state == null || !state.Available))
            {
                lock (_gate) _resumeOwed = true;
                Log("Debug", "resume after the Cast press dropped: bridge state unavailable");
            }
            return true;
        }

        /// <summary>
        /// Returns false only when outputs could not be read, so the caller re-arms the dead-output
        /// check. Every other outcome, including MusicBee refusing, returns true.
        /// </summary>
        private bool FallBackSafely(string why, BridgeState configuredState = null)
        {
            string lead = why == "cast ended" ? "Cast ended." : "No cast is running.";
            try
            {
                var outputs = Observe();
                string active = outputs.HasValue ? outputs.Value.Item2 : null;
                if (!outputs.HasValue || string.IsNullOrWhiteSpace(active))
                {
                    Log("Debug", "fallback deferred (" + why + "): outputs unreadable");
                    return false;
                }
                if (!IsOurs(active))
                {
                    Remember(active);
                    Log("Debug", "fallback skipped (" + why + "): active output=" + active + " is not ours");
                    return true;
                }
                string chosen = null, first = null, last;
                lock (_gate) last = _lastOutput;
                // Prefers the last used output if it is still listed, otherwise the first
                // non-MBXCast name. For example, with names [MBXCast, Speakers, Headphones] and
                // last output Headphones, Headphones is chosen.
                foreach (var name in outputs.Value.Item1 ?? new string[0])
                {
                    if (string.IsNullOrWhiteSpace(name) || IsOurs(name)) continue;
                    if (first == null) first = name;
                    if (last != null && string.Equals(name, last, StringComparison.Ordinal))
                    {
                        chosen = name;
                        break;
                    }
                }
                if (chosen == null) chosen = first;
                if (chosen == null)
                {
                    Log("Warning", "no other output to fall back to (" + why + "); MusicBee stays on the MBXCast output");
                    Notice = lead + " Choose a sound output in MusicBee, or press Cast.";
                    return true;
                }
                if (_setOutput(chosen))
                {
                    lock (_gate)
                    {
                        // An initial PPS connection with no output recorded yet records this
                        // fallback, so moving away from it later is read as a user choice.
                        if (InitialPreferredConnection(configuredState) &&
                            _configuredFor == ConfiguredKey(configuredState) && _configuredOutput == null)
                            _configuredOutput = chosen;
                    }
                    Log("Debug", "no previous output was recorded; fell back to output=" + chosen + " (" + why + ")");
                    Notice = lead + " MusicBee is back on " + chosen + ".";
                }
                else
                {
                    Log("Warning", "fallback to output=" + chosen + " refused by MusicBee (" + why + "); MusicBee stays where it is");
                    Notice = lead + " Choose a sound output in MusicBee, or press Cast.";
                }
            }
            catch (Exception exception)
            {
                Log("Warning", "fallback failed (" + why + "): " + exception + "; MusicBee stays where it is");
            }
            return true;
        }

        private void RestoreSafely(string previous, string why)
        {
            try { RestoreIfOurs(previous, why); }
            catch (Exception exception)
            {
                Log("Warning", "restoration of output=" + previous + " failed (" + why + "): " + exception + "; MusicBee stays where it is");
            }
        }

        private void DropIfUserChose(string captured)
        {
            string fault, active = ReadActiveOutput(out fault);
            if (active == null || IsOurs(active)) return;
            lock (_gate)
            {
                // Compares by reference, so only the same string instance clears; a capture taken
                // afterwards is kept.
                if (ReferenceEquals(_captured, captured))
                {
                    _captured = null;
                    _standDown = true;
                }
            }
            Log("Debug", "handoff: user chose output=" + active + "; capture dropped, nothing will be restored");
        }

        private void WarnOncePerEpisode(string message)
        {
            bool first;
            lock (_gate)
            {
                // Within one episode only the first handoff problem is a Warning; later repeats
                // log at Debug.
                first = !_handoffWarned;
                _handoffWarned = true;
            }
            Log(first ? "Warning" : "Debug", message + "; retrying while the cast stays selectable");
        }

        /// <summary>
        /// Returns null when outputs are unreadable or blank, and also records a non-MBXCast active
        /// output through Remember.
        /// </summary>
        private string ReadActiveOutput(out string fault)
        {
            fault = "no answer";
            try
            {
                var outputs = Observe();
                if (string.IsNullOrWhiteSpace(outputs.HasValue ? outputs.Value.Item2 : null)) return null;
                Remember(outputs.Value.Item2);
                return outputs.Value.Item2;
            }
            catch (Exception exception)
            {
                fault = exception.ToString();
                return null;
            }
        }

        private void Remember(string active)
        {
            // Seeing MusicBee on another output ends any outage. A new name is stored and
            // persisted, and persistence failures are ignored.
            if (string.IsNullOrWhiteSpace(active) || IsOurs(active)) return;
            lock (_gate)
            {
                EndOutageLocked(OutageEnd.OutputChanged, "MusicBee left the MBXCast output");
                if (string.Equals(_lastOutput, active, StringComparison.Ordinal)) return;
                _lastOutput = active;
            }
            try { _saveLastOutput?.Invoke(active); } catch { }
            Log("Debug", "last output used is " + active);
        }

        private bool TrySetOutput(string name, out string fault)
        {
            fault = "refused";
            try { return _setOutput(name); }
            catch (Exception exception)
            {
                fault = exception.ToString();
                return false;
            }
        }

        private static bool IsOurs(string name)
        {
            return string.Equals(name, DeviceName, StringComparison.Ordinal);
        }

        internal bool Fenced
        {
            get
            {
                lock (_gate) return _fence != null;
            }
        }

        /// <summary>
        /// Volume follows the acknowledged session and its destination.
        /// </summary>
        internal bool CanControlVolume(BridgeState state)
        {
            lock (_gate)
                return !_disposed && MatchesAcknowledgedSession(_selection, state) &&
                    _selection.DestinationId == state.DestinationId;
        }

        internal bool Busy
        {
            get
            {
                lock (_gate) return _operation != null;
            }
        }

        internal bool Attaching
        {
            get
            {
                lock (_gate) return _selection?.Attaching == true;
            }
        }

        internal bool FollowTimerRunning
        {
            get
            {
                lock (_gate) return _followTicking;
            }
        }

        internal long NativeActivity
        {
            get
            {
                lock (_gate) return _nativeActivity;
            }
        }

        /// <summary>
        /// Revokes only the given selection, keeping it for destination release. A newer selection
        /// is left alone.
        /// </summary>
        private void Revoke(Selection selection)
        {
            lock (_gate)
            {
                if (ReferenceEquals(_selection, selection))
                {
                    _selection = null;
                    _refusedSelection = null;
                    _releaseSelection = selection;
                }
            }
        }

        // Any bridge fault is treated as not-ready rather than propagated into the plugin UI.
        private BridgeState Read()
        {
            // A null result counts everywhere as unavailable; every check that reads it tests for
            // null first.
            try
            {
                return _read();
            }
            catch (Exception exception)
            {
                Log("Warning", "cached playback unavailable: " + exception);
                return null;
            }
        }

        private static bool Usable(BridgeState state)
        {
            // Usable means a fresh, active, MusicBee-owned, non-pending cast with playback or idle
            // playback available and non-blank generation and session.
            return state?.Available == true && state.Enabled && state.PlaybackCapable &&
                (state.PlaybackAvailable || state.IdlePlaybackAvailable) &&
                state.Active && state.Fresh && !state.Pending && state.MusicBeeOwned &&
                !string.IsNullOrWhiteSpace(state.Generation) &&
                !string.IsNullOrWhiteSpace(state.SessionId);
        }

        private static bool InDedicatedCast(BridgeState state)
        {
            // A weaker test than Usable, with no pending, availability-of-media or identifier
            // checks. It decides whether a dedicated cast is still live for episode end.
            return state?.Available == true && state.Enabled && state.PlaybackCapable &&
                state.Active && state.Fresh && state.MusicBeeOwned;
        }

        private static bool Matches(Selection selection, BridgeState state)
        {
            // Matches on generation and session only; the destination is checked separately where
            // it matters.
            return selection != null && Usable(state) &&
                selection.Generation == state.Generation && selection.SessionId == state.SessionId;
        }

        private static bool MatchesAcknowledgedSession(Selection selection, BridgeState state)
        {
            // Accepts a cast that is live and owned but has no media available, as after a stop.
            return selection != null && InDedicatedCast(state) && !state.Pending &&
                selection.Generation == state.Generation && selection.SessionId == state.SessionId;
        }

        private static long Position(BridgeState state)
        {
            // Prefers the estimated position, floors it at 0, and caps it at a positive duration.
            // For example, an estimate of 125000 ms with a duration of 120000 gives 120000.
            long position = Math.Max(0, state.EstimatedPositionMs ?? state.PositionMs.GetValueOrDefault());
            if (state.DurationMs > 0)
                return Math.Min(position, state.DurationMs.Value);
            return position;
        }

        private void Log(string level, string message)
        {
            try
            {
                // Logging faults are swallowed, so diagnostics never break playback.
                _log?.Invoke(CastNativeOutputBridge.DiagnosticText(level + ": MBXCast output " + message, 32768));
            }
            catch { }
        }

        /// <summary>
        /// Caller holds _gate. A one-line snapshot of selection and bridge fields for traces.
        /// </summary>
        private string PlaybackContextLocked(BridgeState state)
        {
            return "operation=" + (_operationTrace ?? (_operation == null ? "none" : "pending"))
                + "; selection=" + (_selection != null)
                + "; selectedItem=" + _selection?.ItemId
                + "; expectedGeneration=" + _selection?.Generation
                + "; expectedSession=" + _selection?.SessionId
                + "; expectedDestination=" + _selection?.DestinationId
                + "; generation=" + state?.Generation
                + "; session=" + state?.SessionId
                + "; destination=" + state?.DestinationId
                + "; disposed=" + _disposed
                + "; shutdown=" + _preferredShutdown
                + "; attaching=" + _selection?.Attaching
                + "; awaitingPlay=" + _selection?.AwaitingPlay
                + "; fence=" + (_fence != null)
                + "; lastOutput=" + _lastSeenActive
                + "; nativeRow=" + state?.NativeIndex
                + "; receiverItem=" + state?.ItemId
                + "; playerState=" + state?.PlayerState
                + "; available=" + state?.Available
                + "; fresh=" + state?.Fresh
                + "; active=" + state?.Active
                + "; enabled=" + state?.Enabled
                + "; playbackCapable=" + state?.PlaybackCapable
                + "; playbackAvailable=" + state?.PlaybackAvailable
                + "; idlePlaybackAvailable=" + state?.IdlePlaybackAvailable
                + "; owned=" + state?.MusicBeeOwned
                + "; pending=" + state?.Pending
                + "; admissionSequence=" + state?.AdmissionSequence;
        }

        private void PlaybackTrace(string message)
        {
            try
            {
                _trace?.Invoke(CastNativeOutputBridge.DiagnosticText("native " + message, 32768));
            }
            catch { }
        }

        // Moves MusicBee off the output on the way out, to the captured, last used or first
        // other output.
        public void LeaveOutputForShutdown(string why, string captured = null)
        {
            if (!HandoffEnabled)
            {
                Log("Debug", "shutdown (" + why + "): no output delegates; nothing to read or move");
                return;
            }
            try
            {
                // A failed read falls back on cached observations below.
                var outputs = Observe();
                string active = outputs.HasValue ? outputs.Value.Item2 : null;
                string lastSeen, lastOutput;
                string[] lastNames;
                bool held, standDown;
                lock (_gate)
                {
                    lastSeen = _lastSeenActive;
                    lastOutput = _lastOutput;
                    lastNames = _lastSeenNames;
                    captured = captured ?? _captured;
                    standDown = _standDown;
                    held = _episode && _accepted && !standDown;
                }
                bool readable = !string.IsNullOrWhiteSpace(active);
                // With unreadable outputs, MusicBee is assumed on our output if it was last seen
                // there, if a capture is held without stand-down, or if an accepted episode holds.
                bool onOurs = readable ? IsOurs(active) :
                    IsOurs(lastSeen) || (captured != null && !standDown) || held;
                if (!readable)
                    Log("Debug", "shutdown (" + why + "): outputs unreadable; last seen=" + (lastSeen ?? "none") +
                        "; capture=" + (captured ?? "none") + "; accepted selection held=" + held);
                if (!onOurs)
                {
                    // A readable non-MBXCast output retires the handoff, so nothing is restored
                    // later.
                    if (readable)
                    {
                        lock (_gate)
                        {
                            _captured = null;
                            _episode = false;
                            _accepted = false;
                            _standDown = true;
                        }
                        Log("Debug", "shutdown (" + why + "): retired handoff capture after observing output=" + active);
                    }
                    Log("Debug", "shutdown (" + why + "): MusicBee is not on the MBXCast output");
                    return;
                }
                // Target order: the capture, the last used output, then the first other listed or
                // last-seen name.
                string target = captured ?? lastOutput ??
                    FirstOther((outputs.HasValue ? outputs.Value.Item1 : null) ?? lastNames);
                if (target == null)
                {
                    Log("Warning", "shutdown (" + why + "): no other output known; MusicBee stays on the MBXCast output");
                    return;
                }
                if (_setOutput(target))
                    Log("Debug", "shutdown (" + why + "): moved MusicBee to output=" + target);
                else
                    Log("Warning", "shutdown (" + why + "): MusicBee refused output=" + target + "; it stays on the MBXCast output");
            }
            catch (Exception exception)
            {
                Log("Warning", "shutdown (" + why + "): " + exception + "; MusicBee stays where it is");
            }
        }

        private static string FirstOther(string[] names)
        {
            foreach (var name in names ?? new string[0])
                if (!string.IsNullOrWhiteSpace(name) && !IsOurs(name))
                    return name;
            return null;
        }

        /// <summary>
        /// Caches the names and active output whenever a non-blank active output is read, for use
        /// when a later read fails.
        /// </summary>
        private (string[], string)? Observe()
        {
            var outputs = _readOutputs();
            if (outputs.HasValue && !string.IsNullOrWhiteSpace(outputs.Value.Item2))
            {
                lock (_gate)
                {
                    _lastSeenActive = outputs.Value.Item2;
                    _lastSeenNames = outputs.Value.Item1;
                }
            }
            return outputs;
        }

        public void Dispose()
        {
            string captured;
            // Everything is cancelled under the lock before _disposed is set. The output move then
            // runs outside it, since host calls never run under _gate.
            lock (_gate)
            {
                if (_disposed) return;
                SetFollowTimer(false);
                ClearGrace();
                DropWakeRetryLocked("output disposed");
                if (_connectionPlay != null)
                    CancelConnectionPlayLocked(_connectionPlay, "output disposed");
                _disposed = true;
                _selection = null;
                _refusedSelection = null;
                _releaseSelection = null;
                _followTimer?.Dispose();
                _handoffTimer?.Dispose();
                captured = _captured;
                _captured = null;
            }
            LeaveOutputForShutdown("companion closing", captured);
        }
    }
}
