/*
 * Keeps a preferred Cast speaker preference in step with the Cast engine and decides when to wake
 * that speaker. SyncAsync runs on a timer and after each host command. It posts the lifetime id,
 * revision, enabled flag, receiver, connect request, suppression and wake window to
 * /meta/cast/preferred, then applies the state, message and lease that come back. Runtime state
 * for one storage path lives in a shared Lifetime guarded by its Gate. Each relevant change bumps
 * Revision, and answers or failures for an older revision are dropped. Play and Keep awake request
 * a connection with a 90 second deadline, after which automatic connection pauses until a manual
 * MusicBee connection to the same receiver. Wakes pass through one gate, query the device, then
 * send and open a wake window, while MAC learning is spaced per receiver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVIK.Cast;
using ZalreRio.Core.Wake;

namespace ZalreRio.Core
{
    /// <summary>
    /// Native ZalreRio half of the preferred Cast speaker. It actively recovers the configured receiver without becoming
    /// MusicBee playback or mutating MusicBee output as a workaround.
    /// </summary>
    public sealed class NativeCastPreferredSpeaker : IDisposable
    {
        /// <summary>
        /// Preference sync messages go to the Cast.PPS logger; wake and learn messages go to the
        /// separate Wake logger.
        /// </summary>
        private static readonly Logger Log = HubLogger.GetLogger("Cast.PPS");
        private static readonly Logger WakeLog = HubLogger.GetLogger("Wake");

        /// <summary>
        /// Shown by ShowConnectionTimeoutLocked whenever the session has timed out while Cast and
        /// the preference are both still enabled.
        /// </summary>
        private const string ConnectionTimeoutMessage = "Speaker unavailable. PPS is paused for this session. Choose another output or connect the preferred speaker in Cast Control.";

        /// <summary>
        /// Runtime state shared by every instance created for the same normalized storage path; all
        /// of its fields are read and written under Gate.
        /// </summary>
        private sealed class Lifetime
        {
            public readonly object Gate = new object();
            /// <summary>
            /// Random per Lifetime and sent in every sync; the engine must echo it, and the
            /// play-intent requestId is checked against "Id:Revision".
            /// </summary>
            public readonly string Id = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Bumped whenever the engine must see a change; SyncAsync captures it before posting
            /// and discards any answer or failure that belongs to an older value.
            /// </summary>
            public long Revision;
            /// <summary>
            /// Pauses automatic connection; set by Suppress, by a connection timeout or by the
            /// engine's answer, and cleared by Play, a preference change or a manual recovery.
            /// </summary>
            public bool Suppressed;
            /// <summary>
            /// Becomes true after a 200 answer for the current revision and false after a 404 or
            /// 501; Read reports ppsAvailable only while it is true.
            /// </summary>
            public bool Supported;
            /// <summary>
            /// Set when configure turns the preference off; cleared when a later sync reports state
            /// "off" while disabled, or when the preference is turned on again.
            /// </summary>
            public bool ReleasePending;
            /// <summary>
            /// Set by ActivateForPlay or by a "connected" answer; cleared when the activation
            /// configuration changes or when the connection wait expires.
            /// </summary>
            public bool ConnectRequested;
            /// <summary>
            /// Once set, Play is ignored and the session stays suppressed; only
            /// ObserveManualRecoveryLocked clears it, and a configure call keeps the suppression in
            /// place.
            /// </summary>
            public bool ConnectionTimedOut;
            /// <summary>
            /// Null means no connection wait is running; otherwise the connection clock time at
            /// which ExpireConnectionWaitLocked declares a timeout.
            /// </summary>
            public DateTime? ConnectionDeadline;
            /// <summary>
            /// JSON of Enabled, PreferredSpeakerEnabled and PreferredSpeakerId; a change here
            /// cancels any connect request and running deadline, while a name change alone does
            /// not.
            /// </summary>
            public string ActivationConfiguration;
            /// <summary>
            /// JSON of the full preference, including name, wake flags and queue settings; any
            /// change bumps Revision and clears the last sync failure.
            /// </summary>
            public string Configuration;
            /// <summary>
            /// Token handed out when the preference is turned off; a default-restored command
            /// carrying the same token clears it together with DefaultOutputPrevious.
            /// </summary>
            public string DefaultOutputRequest;
            public string DefaultOutputPrevious;
            /// <summary>+1 per Play/Keep awake activation since startup; 0 = none, which the next status sync reports.</summary>
            public long AttemptNow;

            /// <summary>
            /// The revision bump makes the next sync carry the cleared flag and makes answers to
            /// earlier syncs stale.
            /// </summary>
            public void Unsuppress()
            {
                Suppressed = false;
                Revision++;
            }
        }

        /// <summary>
        /// Keyed case-insensitively by normalized storage path and locked on itself; Dispose leaves
        /// the entry in place, so a later instance for the same path reuses its state.
        /// </summary>
        private static readonly Dictionary<string, Lifetime> Lifetimes = new Dictionary<string, Lifetime>(StringComparer.OrdinalIgnoreCase);

        private readonly Lifetime _lifetime;
        private readonly HubSettings _settings;
        /// <summary>
        /// Called as (method, path, body, timeout in milliseconds) and returns the HTTP status with
        /// the response body.
        /// </summary>
        private readonly Func<string, string, string, int, (int status, string body)> _send;
        /// <summary>
        /// Receives (enabled, id, name, wake, keepAwake); a null wake or keepAwake leaves that
        /// saved flag unchanged.
        /// </summary>
        private readonly Action<bool, string, string, bool?, bool?> _save;
        /// <summary>
        /// Present only when automaticTimer is set; it starts stopped and ArmTimer starts it on the
        /// "startup" command, each tick running a non-waiting sync.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Allows one sync at a time: timer ticks and wake-window syncs skip when one is running,
        /// while command-driven syncs wait their turn.
        /// </summary>
        private readonly SemaphoreSlim _sync = new SemaphoreSlim(1, 1);
        private bool _started;
        private bool _closed;
        /// <summary>
        /// Remembers the revision whose release-pending warning was already logged, so retries at
        /// the same revision only refresh the state.
        /// </summary>
        private long _warnedReleaseRevision = -1L;
        /// <summary>
        /// Diagnostic of the last failed sync; null after a successful answer or a configuration
        /// change, and RefreshFailureStateLocked works only while it is set.
        /// </summary>
        private string _syncFailure;
        /// <summary>
        /// True when the current failure holds up a requested connection or a pending release, as
        /// opposed to a failure nobody is waiting on.
        /// </summary>
        private bool _failureAffectsConnection;
        private string _message = "Waiting for the Cast engine.";
        private string _state = "waiting";
        /// <summary>
        /// Raw JSON array from the last successful receiver rescan.
        /// </summary>
        private string _receivers = "[]";
        /// <summary>
        /// The timer period, read under the gate because PaceToReportedLeaseLocked replaces it from
        /// sync answers.
        /// </summary>
        internal TimeSpan Heartbeat { get { lock (_lifetime.Gate) { return _heartbeat; } } }
        /// <summary>
        /// Starts at the value for an unreported lease until the engine's first answer reports one.
        /// </summary>
        private TimeSpan _heartbeat = PreferredSpeakerLease.HeartbeatFor(null);

        /// <summary>
        /// When null, wake and MAC learning are skipped without logging, since the capability is
        /// absent.
        /// </summary>
        public DeviceWakeService WakeService { get; set; }

        /// <summary>
        /// The Cast client's current state.
        /// </summary>
        public Func<CastClientSnapshot> CurrentCast { get; set; }

        /// <summary>
        /// Whether the Cast client is actually holding the device. A snapshot is only a record of what happened; only a
        /// fresh, MusicBee-owned one means the Shell has committed to the device and is answering the engine.
        /// </summary>
        internal static bool HoldsTheEndpoint(CastClientSnapshot cast)
        {
            return cast != null && cast.IsFresh && cast.MusicBeeOwned;
        }

        public string State { get { lock (_lifetime.Gate) { return _state; } } }
        /// <summary>
        /// Reports the wake window only while it lies in the future; an expired value reads as
        /// null.
        /// </summary>
        public DateTime? WakeWindowUntil { get { lock (_lifetime.Gate) { return OpenWindowLocked(); } } }

        /// <summary>
        /// Used both as the length of the wake window and as the connection deadline after Play or
        /// Keep awake.
        /// </summary>
        public static readonly TimeSpan WakeWindow = TimeSpan.FromSeconds(90);
        /// <summary>Per-receiver spacing of automatic MAC learning; after a single failed attempt the retry comes after just a minute.</summary>
        public static readonly TimeSpan LearnInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Applies only when exactly one failure is on record; a second consecutive failure goes
        /// back to the ten-minute spacing.
        /// </summary>
        public static readonly TimeSpan LearnRetryInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Time of the last learn attempt per receiver id, stamped when the attempt starts rather
        /// than when it finishes.
        /// </summary>
        private readonly Dictionary<string, DateTime> _learned = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consecutive learn failures per receiver id; removed on a successful learn.
        /// </summary>
        private readonly Dictionary<string, int> _learnFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last logged reason a learn was skipped per receiver, so the same reason is logged once
        /// until it changes or learning runs again.
        /// </summary>
        private readonly Dictionary<string, string> _learnGatedLogged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after a wake actually went out; cleared by a connection timeout or by a change
        /// of enabled state or receiver.
        /// </summary>
        private DateTime? _wakeWindowUntil;
        /// <summary>The latest in-flight wake/learn work.</summary>
        private Task _background = Task.CompletedTask;
        /// <summary>
        /// Only the most recently started task; earlier wake or learn tasks are replaced, not
        /// chained.
        /// </summary>
        internal Task BackgroundWork { get { lock (_lifetime.Gate) { return _background; } } }

        /// <summary>Clock for the host's connection bounds; injectable so the timeout is testable without a real 90-second wait.</summary>
        internal Func<DateTime> ConnectionClock { get; set; } = () => DateTime.UtcNow;
        /// <summary>Clock for learn bookkeeping; injectable for tests.</summary>
        internal Func<DateTime> LearnClock { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Revision at which Keep awake last started a connection attempt, so it starts at most
        /// once per revision.
        /// </summary>
        private long _keepAwakeActivationRevision = -1L;

        /// <summary>
        /// The in-memory runtime must survive rebinding from its timer-owned host to the artifact-owned one.
        /// Lifetime storage is scoped to the same canonical file as the settings it describes.
        /// </summary>
        public NativeCastPreferredSpeaker(
            HubSettings settings,
            string storagePath,
            Func<string, string, string, int, (int status, string body)> send,
            Action<bool, string, string, bool?, bool?> save = null,
            bool automaticTimer = true)
        {
            _settings = settings;
            _send = send;
            // Normalizing first lets differently written paths to the same settings file share one
            // Lifetime.
            string path = CastNativeOutputBridge.NormalizeStoragePath(storagePath);
            // Locking the shared map keeps two instances created at once for the same path from
            // getting separate Lifetimes.
            lock (Lifetimes)
            {
                if (!Lifetimes.TryGetValue(path, out var existing))
                {
                    existing = new Lifetime();
                    Lifetimes.Add(path, existing);
                }
                _lifetime = existing;
            }
            // Registers this instance on the settings; Dispose unregisters it only if it is still
            // the registered one.
            _settings.PreferredSpeakerRuntime = this;
            // The default save captures the five in-memory values and writes through Mutate to
            // storagePath; if Mutate reports failure it puts the captured values back and throws,
            // so nothing downstream runs.
            _save = save ?? delegate (bool enabled, string id, string name, bool? wake, bool? keepAwake)
            {
                bool original = _settings.Cast.PreferredSpeakerEnabled;
                string originalId = _settings.Cast.PreferredSpeakerId, originalName = _settings.Cast.PreferredSpeakerName;
                bool originalWake = _settings.Cast.PreferredSpeakerWake, originalKeepAwake = _settings.Cast.PreferredSpeakerKeepAwake;
                if (!_settings.Mutate(storagePath, s => { s.Cast.PreferredSpeakerEnabled = enabled; s.Cast.PreferredSpeakerId = id; s.Cast.PreferredSpeakerName = name; if (wake.HasValue) s.Cast.PreferredSpeakerWake = wake.Value; if (keepAwake.HasValue) s.Cast.PreferredSpeakerKeepAwake = keepAwake.Value; }))
                {
                    _settings.Cast.PreferredSpeakerEnabled = original; _settings.Cast.PreferredSpeakerId = originalId; _settings.Cast.PreferredSpeakerName = originalName; _settings.Cast.PreferredSpeakerWake = originalWake; _settings.Cast.PreferredSpeakerKeepAwake = originalKeepAwake;
                    throw new InvalidOperationException("The preferred speaker settings could not be saved.");
                }
            };
            // Created with infinite due time and period, so no sync runs before the "startup"
            // command arms it; the returned task is discarded.
            if (automaticTimer) _timer = new Timer(delegate { _ = SyncAsync(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Detects preference changes made through settings, including ones outside CommandAsync;
        /// the very first call sets both keys and bumps Revision once.
        /// </summary>
        private void ObserveConfigurationLocked()
        {
            var config = _settings.Cast;
            string activationConfiguration = System.Text.Json.JsonSerializer.Serialize(new
            {
                config.Enabled, config.PreferredSpeakerEnabled, config.PreferredSpeakerId
            });
            // Example: switching the receiver clears ConnectRequested and the deadline, so the new
            // speaker waits for its own Play or Keep awake.
            if (_lifetime.ActivationConfiguration != activationConfiguration)
            {
                _lifetime.ActivationConfiguration = activationConfiguration;
                _lifetime.ConnectRequested = false;
                _lifetime.ConnectionDeadline = null;
            }
            string configuration = System.Text.Json.JsonSerializer.Serialize(new
            {
                config.Enabled, config.PreferredSpeakerEnabled, config.PreferredSpeakerId, config.PreferredSpeakerName,
                config.PreferredSpeakerWake, config.PreferredSpeakerKeepAwake, config.QueueMode, config.RemoteQueuePolicy
            });
            if (_lifetime.Configuration == configuration) return;
            // A running deadline survives a full configuration change only if a connection is
            // still requested or Keep awake is on.
            if (!_lifetime.ConnectRequested && !config.PreferredSpeakerKeepAwake)
                _lifetime.ConnectionDeadline = null;
            _lifetime.Configuration = configuration;
            _lifetime.Revision++;
            _syncFailure = null;
            _failureAffectsConnection = false;
        }

        /// <summary>
        /// Builds the host's status snapshot under the gate; observing configuration first makes
        /// outside setting changes show up with their new revision.
        /// </summary>
        public IReadOnlyDictionary<string, object> Read()
        {
            lock (_lifetime.Gate)
            {
                ObserveConfigurationLocked();
                var cast = _settings.Cast;
                // When the last sync failed, state and message are derived locally here; a timeout
                // then overrides them.
                RefreshFailureStateLocked();
                ShowConnectionTimeoutLocked();
                return new Dictionary<string, object>
                {
                    ["ppsVersion"] = 1,
                    ["ppsAvailable"] = !_closed && _lifetime.Supported,
                    ["ppsEnabled"] = cast.PreferredSpeakerEnabled,
                    ["ppsReceiverId"] = cast.PreferredSpeakerId,
                    ["ppsReceiverName"] = cast.PreferredSpeakerName,
                    ["ppsSuppressed"] = _lifetime.Suppressed,
                    ["ppsLifetime"] = _lifetime.Id,
                    ["ppsRevision"] = _lifetime.Revision,
                    ["ppsKeepOutput"] = !_closed && _lifetime.Supported && cast.Enabled && cast.PreferredSpeakerEnabled,
                    ["ppsDefaultOutputRequest"] = _lifetime.DefaultOutputRequest,
                    ["ppsDefaultOutputPrevious"] = _lifetime.DefaultOutputPrevious,
                    ["ppsReleasePending"] = _lifetime.ReleasePending,
                    ["ppsConnectRequested"] = _lifetime.ConnectRequested,
                    ["ppsFailure"] = _syncFailure,
                    ["ppsFailureAffectsConnection"] = _failureAffectsConnection,
                    ["ppsWake"] = cast.PreferredSpeakerWake,
                    ["ppsKeepAwake"] = cast.PreferredSpeakerKeepAwake,
                    ["ppsWakeBlocked"] = _settings.DisableDeviceWake,
                    ["ppsState"] = _state,
                    ["ppsMessage"] = _message,
                    ["ppsReceiversJson"] = _receivers
                };
            }
        }

        /// <summary>
        /// Does nothing when closed, when the preference is off or when already suppressed, so the
        /// first reason's message is kept.
        /// </summary>
        public void Suppress(string reason)
        {
            lock (_lifetime.Gate)
            {
                if (_closed || !_settings.Cast.PreferredSpeakerEnabled || _lifetime.Suppressed) return;
                _lifetime.Suppressed = true;
                // Dropping the deadline keeps a deliberate suppression from later turning into a
                // connection timeout.
                _lifetime.ConnectionDeadline = null;
                _lifetime.Revision++;
                _state = "suppressed";
                _message = reason + ". Automatic connection is paused. Press Play to resume.";
                Log.Info("{Message}", _message);
            }
            // A zero due time makes the timer sync at once, so the engine learns of the
            // suppression without waiting a heartbeat.
            if (_started) ArmTimer();
        }

        /// <summary>
        /// Play is the user's intent, so a speaker that was suppressed comes back to life: the suppression is
        /// dissolved and the preference synchronization restarts at once. Returns the new revision for ActivateForPlay, or
        /// null when the speaker stays down.
        /// </summary>
        private long? UnsuppressForPlay(string expectedIntent = null)
        {
            // The cast snapshot is read outside the gate; a throwing provider is recorded as
            // castFailure instead of escaping.
            var currentCast = CurrentCast;
            CastClientSnapshot cast = null;
            bool holds = false;
            string castFailure = null;
            try { cast = currentCast?.Invoke(); holds = HoldsTheEndpoint(cast); } catch (Exception ex) { castFailure = ex.Message; }
            lock (_lifetime.Gate)
            {
                if (_closed) return null;
                var snapshot = _settings.Cast;
                ObserveConfigurationLocked();
                // Example: the host read revision 12, then a configure moved it to 13, so the
                // intent "id:12" throws instead of connecting a changed preference. Without a
                // requestId no check is made.
                if (!string.IsNullOrEmpty(expectedIntent) && expectedIntent != _lifetime.Id + ":" + _lifetime.Revision.ToString(CultureInfo.InvariantCulture))
                    throw new InvalidOperationException("The preferred speaker changed before playback requested connection.");
                // With Cast or the preference off, Play requests nothing and the suppression, if
                // any, stays.
                if (!snapshot.Enabled || !snapshot.PreferredSpeakerEnabled)
                {
                    if (_lifetime.Suppressed) Log.Debug("Play while suppressed: automatic connection is off; nothing reconnects");
                    return null;
                }
                if (_lifetime.ConnectionTimedOut)
                {
                    Log.Debug("Play ignored by PPS: this MusicBee session timed out; connect manually in Cast Control");
                    return null;
                }
                // Suppression is lifted only when the Cast state could be read and no fresh
                // MusicBee-owned cast holds the endpoint.
                if (_lifetime.Suppressed)
                {
                    if (castFailure != null)
                    {
                        // The Cast state could not be read, so the suppression survives; an immediate retry
                        // then finds the preferred speaker.
                        Log.Debug("Play while suppressed: the active cast could not be read ({Message}); nothing reconnects", castFailure);
                        return null;
                    }
                    if (holds)
                    {
                        // A live MusicBee-owned cast is still holding the endpoint; the suppression stays.
                        Log.Debug("Play while suppressed: a live MusicBee-owned cast holds the endpoint; the suppression stays and nothing reconnects");
                        return null;
                    }
                    // A stale or non-MusicBee snapshot does not block resuming; its age in seconds
                    // or queue mode is logged.
                    if (cast != null)
                        Log.Debug("Play while suppressed: the registry's cast on {Receiver} was set aside ({Reason}); resuming",
                            cast.ReceiverId, cast.IsFresh
                                ? "not MusicBee-owned: mode " + (cast.QueueMode ?? "none")
                                : "stale: last heard " + ((long)(DateTime.UtcNow - cast.ReceivedUtc).TotalSeconds).ToString() + " s ago");
                    _lifetime.Unsuppress();
                    _state = "waiting";
                    _message = PlayResumeMessage(snapshot.PreferredSpeakerName);
                    Log.Info("PPS resumed by Play: reconnecting the preferred speaker {Receiver}", snapshot.PreferredSpeakerId);
                }
                // Starts the 90 second wait unless one is running or the speaker is already
                // connected; the returned revision is what ActivateForPlay must still find.
                BeginConnectionWaitLocked();
                return _lifetime.Revision;
            }
        }

        /// <summary>
        /// Ask the Cast client to recover the preferred receiver. Play is a connection request, not an after-the-fact
        /// correction. Keep awake is the stronger always-on case: it first wakes and then asks the same endpoint client
        /// to connect.
        /// </summary>
        private bool ActivateForPlay(long revision, bool keepAwake = false)
        {
            lock (_lifetime.Gate)
            {
                ObserveConfigurationLocked();
                // Any revision change since the caller captured it, such as a configure during the
                // wake, discards the activation; Keep awake also needs its toggle still on.
                if (_closed || revision != _lifetime.Revision || _lifetime.Suppressed ||
                    !_settings.Cast.Enabled || !_settings.Cast.PreferredSpeakerEnabled ||
                    (keepAwake && !_settings.Cast.PreferredSpeakerKeepAwake))
                {
                    Log.Debug("PPS activation discarded: intent changed during wake; keepAwake={KeepAwake}; revision={Revision}", keepAwake, revision);
                    return false;
                }
                // If the wait already passed its deadline, this call marks the timeout and
                // refuses.
                if (ExpireConnectionWaitLocked()) return false;
                // Only the first activation bumps the revision, so the next sync sends
                // connectRequested as true.
                if (!_lifetime.ConnectRequested)
                {
                    _lifetime.ConnectRequested = true;
                    _lifetime.Revision++;
                    Log.Info("PPS activated by {Trigger}: connecting to {Receiver}",
                        keepAwake ? "Keep awake" : "Play", _settings.Cast.PreferredSpeakerId);
                }
                // Always ask the Shell to try again: bouncing connectRequested alone changes nothing in its preference
                // document, so an actual Play would otherwise wait for the next heartbeat.
                _lifetime.AttemptNow++;
                Log.Debug("PPS: asking the Shell to try {Receiver} now (request {Count})", _settings.Cast.PreferredSpeakerId, _lifetime.AttemptNow);
                return true;
            }
        }

        /// <summary>
        /// No-op when suppressed, connected or already waiting, so repeated Play presses do not
        /// push the deadline out. Example: Play at 10:00:00 sets 10:01:30.
        /// </summary>
        private void BeginConnectionWaitLocked()
        {
            if (_lifetime.Suppressed || _state == "connected" || _lifetime.ConnectionDeadline.HasValue) return;
            _lifetime.ConnectionDeadline = ConnectionClock().Add(WakeWindow);
            Log.Debug("PPS connection wait started; lifetime={Lifetime}; revision={Revision}; deadline={Deadline}",
                _lifetime.Id, _lifetime.Revision, _lifetime.ConnectionDeadline);
        }

        /// <summary>
        /// Returns true whenever the session is timed out; the first expiry also suppresses, drops
        /// the request, deadline and wake window, and bumps Revision so the engine hears it.
        /// </summary>
        private bool ExpireConnectionWaitLocked()
        {
            if (_lifetime.ConnectionTimedOut) return true;
            // Expiry happens once the connection clock reaches the deadline; the comparison is
            // strict, so equal times expire.
            if (!_lifetime.ConnectionDeadline.HasValue || ConnectionClock() < _lifetime.ConnectionDeadline.Value)
                return false;
            _lifetime.ConnectionTimedOut = _lifetime.Suppressed = true;
            _lifetime.ConnectRequested = false;
            _lifetime.ConnectionDeadline = null;
            _wakeWindowUntil = null;
            _lifetime.Revision++;
            ShowConnectionTimeoutLocked();
            Log.Warn("PPS connection timed out after 90 seconds; lifetime={Lifetime}; receiver={Receiver}; automatic retries suspended until manual connection or next MusicBee session",
                _lifetime.Id, _settings.Cast.PreferredSpeakerId);
            return true;
        }

        /// <summary>
        /// Overrides state and message only while the preference is enabled, so a disabled
        /// preference still shows its normal state after a timeout.
        /// </summary>
        private void ShowConnectionTimeoutLocked()
        {
            if (!_lifetime.ConnectionTimedOut || !_settings.Cast.Enabled || !_settings.Cast.PreferredSpeakerEnabled) return;
            _state = "timed-out";
            _message = ConnectionTimeoutMessage;
        }

        /// <summary>
        /// Ends a timeout only for a fresh MusicBee-owned cast started from "musicbee" on the
        /// preferred receiver id, compared case-insensitively.
        /// </summary>
        private void ObserveManualRecoveryLocked(CastClientSnapshot cast)
        {
            if (!_lifetime.ConnectionTimedOut || !_settings.Cast.Enabled || !_settings.Cast.PreferredSpeakerEnabled ||
                !HoldsTheEndpoint(cast) || cast.StartSource != "musicbee" ||
                !string.Equals(cast.ReceiverId, _settings.Cast.PreferredSpeakerId, StringComparison.OrdinalIgnoreCase))
                return;
            _lifetime.ConnectionTimedOut = _lifetime.Suppressed = false;
            // Recording the request makes the engine keep the manually connected speaker as the
            // requested connection.
            _lifetime.ConnectRequested = true;
            _lifetime.ConnectionDeadline = null;
            _lifetime.Revision++;
            _state = "connected";
            _message = "Connected to " + _settings.Cast.PreferredSpeakerName + ".";
            Log.Info("PPS resumed after manual connection; lifetime={Lifetime}; receiver={Receiver}; session={Session}",
                _lifetime.Id, cast.ReceiverId, cast.SessionId);
        }

        /// <summary>
        /// Runs from every sync's finally block; it needs startup, an enabled preference with Keep
        /// awake and a receiver, no pending request and no suppression.
        /// </summary>
        private void StartKeepAwakeLocked()
        {
            var cast = _settings.Cast;
            if (_closed || !_started || _lifetime.ConnectRequested || _lifetime.Suppressed || !cast.Enabled ||
                !cast.PreferredSpeakerEnabled || !cast.PreferredSpeakerKeepAwake ||
                string.IsNullOrWhiteSpace(cast.PreferredSpeakerId) ||
                _keepAwakeActivationRevision == _lifetime.Revision)
                return;
            // The revision is captured here, so if anything bumps it during the wake,
            // ActivateForPlay discards this attempt and a later sync at the new revision can start
            // again.
            long revision = _keepAwakeActivationRevision = _lifetime.Revision;
            BeginConnectionWaitLocked();
            _message = "Connecting to " + cast.PreferredSpeakerName + "…";
            Log.Debug("Keep awake starting preferred connection; lifetime={Lifetime}; revision={Revision}; receiver={Receiver}",
                _lifetime.Id, revision, cast.PreferredSpeakerId);
            // The wake check runs first and its failure is only logged, so activation still
            // follows; a successful activation then waits for a sync.
            _background = Task.Run(async () =>
            {
                try { await QueryAndWakeAsync("keep awake: startup or enable", true).ConfigureAwait(false); }
                catch (Exception ex) { WakeLog.Warn("Keep awake startup check failed: {Message}", ex.Message); }
                if (ActivateForPlay(revision, keepAwake: true)) await SyncAsync(true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Blank names fall back to a generic phrase; other names are trimmed.
        /// </summary>
        internal static string PlayResumeMessage(string speakerName)
        {
            return "Play pressed: reconnecting to " + (string.IsNullOrWhiteSpace(speakerName) ? "the preferred speaker" : speakerName.Trim()) + ".";
        }

        public async Task CommandAsync(string action, string body)
        {
            // Bodies that are null or over 8 KiB are rejected before parsing; JsonDocument.Parse
            // throws on malformed JSON.
            if (_closed) throw new ObjectDisposedException(nameof(NativeCastPreferredSpeaker));
            if (body == null || body.Length > 8 * 1024)
                throw new ArgumentException("Invalid preferred speaker request.");
            using (var json = JsonDocument.Parse(body))
            {
                var request = json.RootElement;
                if (action == "startup")
                {
                    // Syncs and Keep awake return early until this flag is set, so "startup" must
                    // come before any command can reach the engine.
                    lock (_lifetime.Gate) _started = true;
                    // Arming fires an immediate tick and then one per heartbeat; the final waiting
                    // sync below also runs.
                    ArmTimer();
                }
                else if (action == "suppress") Suppress("Playback output changed");
                else if (action == "shutdown") Suppress("MusicBee is closing");
                else if (action == "play-intent")
                {
                    // The optional requestId is the "Id:Revision" pair the host last read; without
                    // it no staleness check is made.
                    string expectedIntent = request.TryGetProperty("requestId", out var idValue) && idValue.ValueKind == JsonValueKind.String
                        ? idValue.GetString() : null;
                    // Null means Play does not connect, so neither wake nor activation runs and
                    // only the final sync follows.
                    long? revision = UnsuppressForPlay(expectedIntent);
                    if (revision.HasValue)
                    {
                        // The wake runs on the thread pool and its failure is only logged, so
                        // activation still happens after it.
                        try { await Task.Run(() => OnPlayAsync()).ConfigureAwait(false); }
                        catch (Exception ex) { WakeLog.Warn("Wake on play failed: {Message}", ex.Message); }
                        ActivateForPlay(revision.Value);
                    }
                }
                else if (action == "configure")
                {
                    // GetProperty throws when enabled, receiverId or receiverName is missing; null
                    // receiver strings become empty.
                    bool enabled = request.GetProperty("enabled").GetBoolean();
                    string receiverId = request.GetProperty("receiverId").GetString() ?? "";
                    string receiverName = request.GetProperty("receiverName").GetString() ?? "";
                    // The graph the user already had for this receiver, read in the turn-off request; it is what a
                    // toggle-off hands back once it is confirmed released.
                    string outputBeforeDisable = request.TryGetProperty("outputBeforeDisable", out var restoreValue) &&
                        restoreValue.ValueKind == JsonValueKind.String ? restoreValue.GetString() : null;
                    // Host preference flags. Absent means "leave as is" so a build that predates them works untouched.
                    bool? wake = OptionalBool(request, "wake"), keepAwake = OptionalBool(request, "keepAwake");
                    // Turning the preference on requires a non-blank receiver; the lengths are
                    // capped at 512 and 256 characters.
                    if (receiverId.Length > 512 || receiverName.Length > 256 || (enabled && string.IsNullOrWhiteSpace(receiverId)))
                        throw new ArgumentException("Choose a preferred speaker before turning on automatic connection.");
                    lock (_lifetime.Gate)
                    {
                        if (_closed) throw new ObjectDisposedException(nameof(NativeCastPreferredSpeaker));
                        // The previous values are kept to log toggle changes and to detect a
                        // change of enabled state or receiver.
                        bool was = _settings.Cast.PreferredSpeakerEnabled;
                        string oldReceiver = _settings.Cast.PreferredSpeakerId ?? "";
                        bool oldWake = _settings.Cast.PreferredSpeakerWake;
                        bool oldKeepAwake = _settings.Cast.PreferredSpeakerKeepAwake;
                        // If the save throws, nothing below runs and the lifetime is left
                        // unchanged.
                        _save(enabled, receiverId, receiverName, wake, keepAwake);
                        if (_settings.Cast.PreferredSpeakerWake != oldWake)
                            Log.Info("PPS wake {State}", _settings.Cast.PreferredSpeakerWake ? "on" : "off");
                        if (_settings.Cast.PreferredSpeakerKeepAwake != oldKeepAwake)
                            Log.Info("PPS keep awake {State}", _settings.Cast.PreferredSpeakerKeepAwake ? "on" : "off");
                        if (enabled != was || !string.Equals(receiverId, oldReceiver, StringComparison.OrdinalIgnoreCase))
                        {
                            // A real change resets suppression, except that a timed-out session
                            // stays suppressed, and any open wake window is closed.
                            _lifetime.Suppressed = _lifetime.ConnectionTimedOut;
                            _wakeWindowUntil = null;
                        }
                        else if (_lifetime.Suppressed) Log.Info("PPS stays suppressed: the preference did not change");
                        // The revision moves even when nothing changed, so the sync below counts
                        // as new.
                        _lifetime.Revision++;
                        // Turning on cancels any pending release and output restore from an
                        // earlier turn-off.
                        if (enabled) _lifetime.DefaultOutputRequest = _lifetime.DefaultOutputPrevious = null;
                        if (enabled) _lifetime.ReleasePending = false;
                        // Turning off issues a fresh restore token with the output the host
                        // reported, and marks the release as pending until the engine reports
                        // "off".
                        if (was && !enabled)
                        {
                            _lifetime.DefaultOutputRequest = Guid.NewGuid().ToString("N");
                            _lifetime.DefaultOutputPrevious = outputBeforeDisable;
                            _lifetime.ReleasePending = true;
                        }
                        // Picks up the saved values; if the full configuration changed, this bumps
                        // the revision once more and clears the last failure.
                        ObserveConfigurationLocked();
                        Log.Info("Preference changed: enabled={Enabled}, receiver={Receiver}", enabled, receiverId);
                    }
                }
                else if (action == "default-restored")
                {
                    // Only the token from the latest turn-off clears the restore request; an older
                    // token is ignored, and no sync follows.
                    string restoredRequestId = request.GetProperty("requestId").GetString();
                    lock (_lifetime.Gate)
                        if (restoredRequestId == _lifetime.DefaultOutputRequest)
                            _lifetime.DefaultOutputRequest = _lifetime.DefaultOutputPrevious = null;
                    return;
                }
                else if (action == "receivers")
                {
                    // A fresh network scan, not the routing descriptor maintained by the Cast client.
                    var response = await Task.Run(() => _send("GET", "/meta/cast/receivers?rescan=1", null, 15000)).ConfigureAwait(false);
                    if (response.status != 200)
                        throw new InvalidOperationException("The Cast speaker list is unavailable. Try again after the engine connects.");
                    using (var document = JsonDocument.Parse(response.body))
                    {
                        var data = document.RootElement.GetProperty("data");
                        var receivers = data.GetProperty("receivers");
                        // The receivers must be a JSON array; its raw text is stored for Read and
                        // no sync follows.
                        if (receivers.ValueKind != JsonValueKind.Array)
                            throw new InvalidOperationException("The Cast speaker list is incompatible.");
                        lock (_lifetime.Gate) if (!_closed) _receivers = receivers.GetRawText();
                        return;
                    }
                }
                else throw new ArgumentOutOfRangeException("action");
            }
            // Every action that reaches this point waits for its own sync, so its effect is posted
            // before the command completes, once startup has run.
            await SyncAsync(true).ConfigureAwait(false);
        }

        /// <summary>reads an optional boolean, so a body that leaves it out means "leave it as it is" rather than "off"</summary>
        private static bool? OptionalBool(JsonElement request, string name)
        {
            if (!request.TryGetProperty(name, out var value)) return null;
            // Only JSON true or false is accepted; strings such as "true" or numbers keep the
            // saved value.
            if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) return value.GetBoolean();
            Log.Debug("Configure: {Name} is {Kind}, not a boolean; the saved value is kept", name, value.ValueKind);
            return null;
        }

        /// <summary>
        /// A zero due time syncs at once; without a timer this does nothing, and a timer disposed
        /// meanwhile is ignored.
        /// </summary>
        private void ArmTimer() { TimeSpan period; lock (_lifetime.Gate) period = _heartbeat; try { _timer?.Change(TimeSpan.Zero, period); } catch (ObjectDisposedException) { } }

        /// <summary>
        /// Reads an optional integer leaseSeconds; a missing, non-numeric or non-int32 value is
        /// treated as an unreported lease.
        /// </summary>
        private void PaceToReportedLeaseLocked(JsonElement data)
        {
            int? lease = null;
            if (data.TryGetProperty("leaseSeconds", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds))
                lease = seconds;
            var wanted = PreferredSpeakerLease.HeartbeatFor(lease);
            // The timer is rescheduled only when the period actually changes, and its next tick
            // comes one full period later, not at once.
            if (wanted == _heartbeat) return;
            _heartbeat = wanted;
            Log.Debug("Preference sync paced to {Seconds} s: the Shell reports a {Lease} s host-intent lease",
                wanted.TotalSeconds, lease.HasValue && lease.Value > 0 ? lease.Value.ToString() : "legacy 15");
            if (_closed || !_started) return;
            try { _timer?.Change(wanted, wanted); } catch (ObjectDisposedException) { }
        }

        private async Task SyncAsync(bool wait = false)
        {
            // A waiting sync queues behind a running one; a non-waiting sync returns at once if
            // one is running.
            if (wait) await _sync.WaitAsync().ConfigureAwait(false);
            else if (!await _sync.WaitAsync(0).ConfigureAwait(false)) return;
            // Stays -1 if a failure comes before the revision is captured, and since Revision
            // never goes below zero such a failure is not recorded.
            long revision = -1;
            bool unsupported = false;
            // Covers exceptions from the transport itself; later steps overwrite it with more
            // specific diagnostics.
            string diagnostic = "Cast engine could not be reached. Check the Shell connection and ZalreRio logs.";
            try
            {
                CastClientSnapshot castSnapshot = null;
                // Read outside the gate; a throwing provider is traced and the sync continues with
                // no snapshot.
                try { castSnapshot = CurrentCast?.Invoke(); }
                catch (Exception ex) { Log.Trace("PPS current cast unavailable: {Exception}", ex); }
                // The heartbeat period follows the lease the Shell reports in its answer.
                string body;
                lock (_lifetime.Gate)
                {
                    if (_closed || !_started) return;
                    // Order matters: configuration first, then deadline expiry, then manual
                    // recovery, so the body carries the latest suppression and connection state.
                    ObserveConfigurationLocked();
                    ExpireConnectionWaitLocked();
                    ObserveManualRecoveryLocked(castSnapshot);
                    revision = _lifetime.Revision;
                    var config = _settings.Cast;
                    // The body is built under the gate so its fields and revision match one moment
                    // of state.
                    body = JsonSerializer.Serialize(new
                    {
                        lifetime = _lifetime.Id, revision, enabled = config.Enabled && config.PreferredSpeakerEnabled,
                        controller = PRIVIVIK.Cast.CastControllerIdentity.Create(System.Environment.MachineName, _settings.AllowRemoteConnections ? PRIVIVIK.LanUrl.PreferredIPv4() : null, _settings.RestPort, _settings.DiscoveryName)?.ToPayload(),
                        receiverId = config.PreferredSpeakerId ?? "", receiverName = config.PreferredSpeakerName ?? "",
                        connectRequested = _lifetime.ConnectRequested, suppressed = _lifetime.Suppressed,
                        queueMode = NativeCastQueueConfiguration.ModeText(config.QueueMode),
                        remoteQueuePolicy = NativeCastQueueConfiguration.PolicyText(config.RemoteQueuePolicy),
                        wakeWindowUntil = OpenWindowLocked()?.ToString("o"), attemptNow = _lifetime.AttemptNow
                    });
                }
                // The POST runs on the thread pool with a 10 second timeout; the gate is not held
                // across it.
                var sent = await Task.Run(() => _send("POST", "/meta/cast/preferred", body, 10000)).ConfigureAwait(false);
                if (sent.status != 200)
                {
                    // 404 and 501 mean the engine lacks this endpoint, and the catch block then
                    // marks the lifetime unsupported.
                    unsupported = sent.status == 404 || sent.status == 501;
                    diagnostic = PreferenceFailure(sent.status, sent.body);
                    throw new InvalidOperationException(diagnostic);
                }
                diagnostic = "Cast engine returned an invalid preference response. Open logs in About for details.";
                using (var json = JsonDocument.Parse(sent.body))
                {
                    var data = json.RootElement.GetProperty("data");
                    // The answer must echo this lifetime id and revision; otherwise it counts as a
                    // failure, not a state update.
                    if (data.GetProperty("lifetime").GetString() != _lifetime.Id || data.GetProperty("revision").GetInt64() != revision)
                    {
                        diagnostic = "Cast engine answered a different preference lifetime or revision. Open logs in About for details.";
                        throw new InvalidOperationException(diagnostic);
                    }
                    lock (_lifetime.Gate)
                    {
                        ObserveConfigurationLocked();
                        // Lease pacing is applied even when the answer turns out stale below.
                        PaceToReportedLeaseLocked(data);
                        // The revision moved while the request was out, so this answer is dropped;
                        // the next sync sends the newer revision.
                        if (_closed || revision != _lifetime.Revision) return;
                        _lifetime.Supported = true;
                        // If the deadline expired during the request and bumped the revision, the
                        // answer is dropped; an earlier timeout with the same revision continues.
                        if (ExpireConnectionWaitLocked() && revision != _lifetime.Revision) return;
                        string previousState = _state;
                        _state = data.GetProperty("state").GetString();
                        _message = data.GetProperty("message").GetString();
                        // A connection the engine reports, even one not requested here, ends the
                        // wait and is adopted as requested, with a revision bump so the engine
                        // sees it.
                        if (_state == "connected" && !_lifetime.Suppressed)
                        {
                            _lifetime.ConnectionDeadline = null;
                            if (!_lifetime.ConnectRequested) { _lifetime.ConnectRequested = true; _lifetime.Revision++; }
                        }
                        else if (_lifetime.ConnectRequested) BeginConnectionWaitLocked();
                        // The engine reporting "off" while the preference is disabled confirms the
                        // release.
                        if (!_settings.Cast.PreferredSpeakerEnabled && _state == "off") _lifetime.ReleasePending = false;
                        // Suppression reported by the engine is adopted here; the engine cannot
                        // clear a local suppression this way.
                        if (data.GetProperty("suppressed").GetBoolean() && !_lifetime.Suppressed)
                        {
                            _lifetime.Suppressed = true;
                            _lifetime.ConnectionDeadline = null;
                            _lifetime.Revision++;
                        }
                        // A non-blank receiver address in a connected answer feeds MAC learning,
                        // which applies its own gates and spacing.
                        if (_state == "connected" &&
                            data.TryGetProperty("receiverAddress", out var address) &&
                            address.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(address.GetString()))
                            LearnLocked(address.GetString());
                        // A drop from connected to any other state asks Keep awake to wake the
                        // device; WakeTarget still applies the toggles.
                        if (previousState == "connected" && _state != "connected")
                            KeepAwakeLocked(_state);
                        if (_syncFailure != null)
                            Log.Debug("Preference synchronization recovered; lifetime={Lifetime}; revision={Revision}", _lifetime.Id, revision);
                        _syncFailure = null;
                        _failureAffectsConnection = false;
                        ShowConnectionTimeoutLocked();
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_lifetime.Gate)
                {
                    ObserveConfigurationLocked();
                    if (_closed || revision != _lifetime.Revision) return;
                    if (unsupported) _lifetime.Supported = false;
                    // Logs only when the diagnostic text changes, so a steady failure is logged
                    // once.
                    bool firstOccurrence = _syncFailure != diagnostic;
                    _syncFailure = diagnostic;
                    RefreshFailureStateLocked();
                    // A failed sync does not stop a requested connection's countdown, so an engine
                    // that stays unreachable still times out after 90 seconds.
                    if (_lifetime.ConnectRequested) BeginConnectionWaitLocked();
                    ExpireConnectionWaitLocked();
                    if (firstOccurrence)
                        Log.Debug("Preference synchronization diagnostic; lifetime={Lifetime}; revision={Revision}; connectRequested={Requested}; affectsConnection={Impact}; {Diagnostic}",
                            _lifetime.Id, revision, _lifetime.ConnectRequested, _failureAffectsConnection, diagnostic);
                }
                Log.Trace("Preference sync: {Exception}", ex);
            }
            finally
            {
                lock (_lifetime.Gate)
                {
                    ShowConnectionTimeoutLocked();
                    // Runs after every attempt, including early returns, so Keep awake can start
                    // once startup has run.
                    StartKeepAwakeLocked();
                }
                // Released outside the gate and after the keep-awake check so a waiting sync can
                // proceed.
                _sync.Release();
            }
        }

        /// <summary>
        /// Derives a local state while the last sync failed, since the engine's answer is
        /// unavailable.
        /// </summary>
        private void RefreshFailureStateLocked()
        {
            if (_syncFailure == null) return;
            var cast = _settings.Cast;
            _failureAffectsConnection = false;
            // A pending release takes precedence over every other state.
            if (_lifetime.ReleasePending)
            {
                _state = "waiting";
                _message = "Automatic connection is off. Waiting for the Cast engine to confirm release.";
                _failureAffectsConnection = true;
                // Only log once per revision, not on every retry.
                if (_warnedReleaseRevision != _lifetime.Revision)
                {
                    _warnedReleaseRevision = _lifetime.Revision;
                    Log.Warn("{Message}", _message);
                }
                return;
            }
            // A suppressed session keeps the state and message set when it was suppressed.
            if (_lifetime.Suppressed) return;
            if (!cast.Enabled || !cast.PreferredSpeakerEnabled)
            {
                _state = "off";
                _message = "Automatic connection is off.";
                return;
            }
            bool connected = false;
            // A throwing snapshot provider counts as not connected.
            try { connected = HoldsTheEndpoint(CurrentCast?.Invoke()); } catch { }
            if (connected)
            {
                _state = "connected";
                _message = "Connected to the speaker.";
                return;
            }
            // Without a requested connection the failure blocks nothing, so the speaker is shown
            // as configured and waiting for Play.
            _failureAffectsConnection = _lifetime.ConnectRequested;
            _state = _failureAffectsConnection ? "waiting" : "configured";
            _message = _failureAffectsConnection
                ? "Speaker connection is waiting for the Cast engine. Open logs in About for details."
                : "Preferred speaker is configured. Press Play to connect.";
        }

        /// <summary>
        /// A human reason for a preference-synchronization failure. The engine's own error code travels with the response
        /// body and is named next to the HTTP status.
        /// </summary>
        private static string PreferenceFailure(int status, string body)
        {
            string reason = null;
            try
            {
                // Bodies over 16 KiB or null are not parsed; only the HTTP status is reported
                // then.
                if (body != null && body.Length <= 16 * 1024)
                {
                    using (var json = JsonDocument.Parse(body))
                    {
                        if (json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
                            && error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                        {
                            string value = code.GetString();
                            // Code, not message: a bare shape check happily accepts free text that is not a reason.
                            if (!string.IsNullOrEmpty(value) && value.Length <= 64)
                            {
                                bool codeTextOnly = true;
                                foreach (char character in value ?? "")
                                    if (character < 'A' || character > 'Z') if (character < '0' || character > '9') if (character != '_') codeTextOnly = false;
                                if (codeTextOnly) reason = value;
                            }
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException) { }
            catch (System.InvalidOperationException) { }
            string suffix = "HTTP " + status.ToString() + (reason == null ? "" : " (" + reason + ")");
            // 404 and 501 produce the unsupported-engine message that matches Supported becoming
            // false.
            if (status == 404 || status == 501)
                return "Automatic connection is not supported by this Cast engine: " + suffix + ". Update the Shell.";
            return "Cast engine rejected preference synchronization: " + suffix + ". Open logs in About for details.";
        }

        private DateTime? OpenWindowLocked()
        {
            // Compares against DateTime.UtcNow rather than ConnectionClock, so the window does not
            // follow the injected clock.
            return _wakeWindowUntil is DateTime until && until > DateTime.UtcNow ? _wakeWindowUntil : null;
        }

        /// <summary>
        /// Records a MAC learned from a fresh routing address while the preference is connected, so the next wake can
        /// be AIMED unicast instead of broadcast. Silent void without a service; the learn itself is time-gated.
        /// </summary>
        private void LearnLocked(string address)
        {
            var svc = WakeService;
            var cast = _settings.Cast;
            string id = cast.PreferredSpeakerId, name = cast.PreferredSpeakerName;
            // Learning needs a wake service and a preferred receiver id; otherwise nothing is
            // logged.
            if (svc == null || string.IsNullOrWhiteSpace(id)) return;
            // Learning also needs Wake or Keep awake on and device wake allowed; each receiver
            // logs a skip reason once until the reason changes.
            if ((!cast.PreferredSpeakerWake && !cast.PreferredSpeakerKeepAwake) || _settings.DisableDeviceWake)
            {
                // Automatic MAC learning only runs while a wake option is on and device wake is allowed.
                string reason = _settings.DisableDeviceWake ? "DisableDeviceWake is on" : "Wake device and Keep awake are both off";
                string logged;
                if (!_learnGatedLogged.TryGetValue(id, out logged) || logged != reason)
                {
                    _learnGatedLogged[id] = reason;
                    WakeLog.Debug("Wake learn skipped for {Name}: {Reason}", name, reason);
                }
                return;
            }
            _learnGatedLogged.Remove(id);
            DateTime now = LearnClock();
            int failures;
            _learnFailures.TryGetValue(id, out failures);
            // Example: one failure recorded at 10:00 allows the next attempt at 10:01; with two
            // failures the next waits until 10:10.
            var limit = failures == 1 ? LearnRetryInterval : LearnInterval;
            DateTime last;
            if (_learned.TryGetValue(id, out last) && now - last < limit) return;
            // Stamped before the attempt starts, so an attempt still in flight also holds off the
            // next one.
            _learned[id] = now;
            // The outcome is recorded under the gate: success clears the failure count, while a
            // false result or an exception adds one.
            _background = Task.Run(async () =>
            {
                bool learned = false, threw = false;
                try { learned = await svc.LearnAsync(id, name, address).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    threw = true;
                    WakeLog.Warn("Wake learn failed for {Name}: {Message}", name, ex.Message);
                }
                lock (_lifetime.Gate)
                {
                    if (learned) { _learnFailures.Remove(id); return; }
                     _learnFailures.TryGetValue(id, out failures); _learnFailures[id] = ++failures;
                    WakeLog.Debug("Wake learn for {Name} {Outcome} ({Count} in a row); next try in {Minutes} min",
                        name, threw ? "failed" : "found no MAC", failures, (failures == 1 ? LearnRetryInterval : LearnInterval).TotalMinutes);
                }
            });
        }

        /// <summary>Keep awake: the preference connection dropped outside of user intent, so nudge the device awake to let it connect back.</summary>
        private void KeepAwakeLocked(string now)
        {
            // Only the service is checked here; the toggles, device-wake block and suppression are
            // checked by WakeTarget inside QueryAndWakeAsync.
            if (WakeService == null) return;
            string trigger = "keep awake: connection lost (" + now + ")";
            _background = Task.Run(async () =>
            {
                try { await QueryAndWakeAsync(trigger, true).ConfigureAwait(false); }
                catch (Exception ex) { WakeLog.Warn("Keep awake failed: {Message}", ex.Message); }
            });
        }

        /// <summary>
        /// The single gate every wake source decides through. Returns the wake target when a wake may go out now;
        /// null when blocked, with the blocker named in the log.
        /// </summary>
        private DeviceWakeService WakeTarget(string trigger, bool keepAwake, out string receiver, out string state)
        {
            // The outputs are set only when a wake may go out; the receiver and state are captured
            // under the gate for the later re-check.
            receiver = null;
            state = null;
            lock (_lifetime.Gate)
            {
                var cast = _settings.Cast;
                var svc = WakeService;
                if (_closed || svc == null) return null;
                // The gate sits after the service check on purpose: a missing service means the capability
                // does not exist, which is not the same as the user switching it off. Closed lifetimes stay
                // silent for the same reason.
                if (!cast.Enabled || !cast.PreferredSpeakerEnabled) return null;
                // Keep awake sources check the Keep awake toggle and Play sources check the Wake
                // toggle.
                if (!(keepAwake ? cast.PreferredSpeakerKeepAwake : cast.PreferredSpeakerWake))
                {
                    WakeLog.Debug("Wake skipped ({Trigger}): toggle off", trigger);
                    return null;
                }
                if (_settings.DisableDeviceWake)
                {
                    WakeLog.Debug("Wake skipped ({Trigger}): DisableDeviceWake is on", trigger);
                    return null;
                }
                if (_lifetime.Suppressed)
                {
                    WakeLog.Debug("Wake skipped ({Trigger}): Stop casting is in effect", trigger);
                    return null;
                }
                receiver = cast.PreferredSpeakerId;
                state = _state;
                return svc;
            }
        }

        /// <summary>
        /// Play wake, governed by the Wake toggle rather than Keep awake.
        /// </summary>
        public Task OnPlayAsync()
        {
            return QueryAndWakeAsync("play", false);
        }

        /// <summary>
        /// Wake after a failed play, also governed by the Wake toggle.
        /// </summary>
        public Task OnPlayFailedAsync()
        {
            return QueryAndWakeAsync("play failed", false);
        }

        /// <summary>
        /// Queries the receiver first and wakes only a receiver that is known and not awake.
        /// </summary>
        private async Task<bool> QueryAndWakeAsync(string trigger, bool keepAwake)
        {
            string receiver, pps;
            var svc = WakeTarget(trigger, keepAwake, out receiver, out pps);
            if (svc == null) return false;
            // The device query runs outside the gate; only an Awake or Unknown result stops the
            // wake here.
            var state = await svc.QueryStateAsync(receiver).ConfigureAwait(false);
            if (state == WakeState.Awake)
            {
                WakeLog.Debug("Wake skipped ({Trigger} while {Pps}): speaker is awake", trigger, pps);
                return false;
            }
            if (state == WakeState.Unknown)
            {
                WakeLog.Debug("Wake skipped ({Trigger} while {Pps}): receiver {Id} never seen", trigger, pps, receiver);
                return false;
            }
            // Re-gate: a toggle can clear during the state query.
            string state2;
            // Checked again because the toggles or suppression can change during the query, and a
            // different preferred receiver also cancels the wake.
            var current = WakeTarget(trigger, keepAwake, out var receiver2, out state2);
            if (current == null) return false;
            if (!string.Equals(receiver2, receiver, StringComparison.OrdinalIgnoreCase))
            {
                WakeLog.Info("Wake skipped ({Trigger}): the preferred speaker changed during the state query", trigger);
                return false;
            }
            // Returns true only when a wake went out and its window opened; the reason text names
            // the trigger, preference state and device state.
            return await WakeAndOpenWindowAsync(current, receiver, trigger + " while " + pps + ", speaker " + state.ToString().ToLowerInvariant()).ConfigureAwait(false);
        }

        /// <summary>Sends the wake and, when anything was sent, opens the wake window.</summary>
        private async Task<bool> WakeAndOpenWindowAsync(DeviceWakeService svc, string receiver, string why)
        {
            // An empty target list means nothing was sent, so no window opens.
            var targets = await svc.WakeReceiverAsync(receiver, why).ConfigureAwait(false);
            if (targets.Count == 0) return false;
            lock (_lifetime.Gate)
            {
                // A receiver changed while the wake was sent gets no window, since the window
                // belongs to the receiver it was sent to.
                if (!string.Equals(_settings.Cast.PreferredSpeakerId, receiver, StringComparison.OrdinalIgnoreCase))
                {
                    WakeLog.Debug("Wake window not opened: the preferred speaker changed");
                    return false;
                }
                // The window runs 90 seconds from the send; SyncAsync includes it while open.
                _wakeWindowUntil = DateTime.UtcNow.Add(WakeWindow);
            }
            // A non-waiting sync publishes the window at once; if a sync is already running it is
            // skipped and the next one carries it.
            _ = SyncAsync();
            return true;
        }

        /// <summary>
        /// Wraps native playback: wake the speaker before play() runs, and wake once more when play() fails
        /// unless this play already sent a wake.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, object>> RunPlayAsync(Func<Task<IReadOnlyDictionary<string, object>>> play)
        {
            // The pre-play wake result is kept so a failed play does not send a second wake.
            bool woken = false;
            try { woken = await QueryAndWakeAsync("play", false).ConfigureAwait(false); }
            catch (Exception ex) { WakeLog.Warn("Wake on play failed: {Message}", ex.Message); }
            // Only an InvalidOperationException other than ObjectDisposedException triggers the
            // failed-play wake; other exceptions pass straight through.
            try { return await play().ConfigureAwait(false); }
            catch (InvalidOperationException ex) when (!(ex is ObjectDisposedException))
            {
                WakeLog.Info("Native play failed: {Message}", ex.Message);
                if (woken)
                {
                    // This play already sent a wake: a second one in the same request is not sent.
                    WakeLog.Debug("Wake on failed play skipped: this play already sent a wake");
                    throw;
                }
                // The failed-play wake logs its own failure and then the original play exception
                // is rethrown.
                try { await OnPlayFailedAsync().ConfigureAwait(false); }
                catch (Exception wakeEx) { WakeLog.Warn("Wake on failed play failed: {Message}", wakeEx.Message); }
                throw;
            }
        }

        public void Dispose()
        {
            lock (_lifetime.Gate)
            {
                // Once closed, syncs, commands and wake gates stop; the Lifetime itself stays in
                // the shared map.
                _closed = true;
                if (ReferenceEquals(_settings.PreferredSpeakerRuntime, this)) _settings.PreferredSpeakerRuntime = null;
                // Not waiting under the gate: an in-flight learn re-takes the same lock to record its outcome.
            }
            // The timer is disposed outside the gate, and background tasks are not awaited.
            _timer?.Dispose();
        }
    }
}
