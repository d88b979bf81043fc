using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace ZalreRio.Core {
    /// <summary>
    /// Stops playback after a user-selected number of listening minutes.
    /// Program cueing owns its own movement policy, so the timer is disabled
    /// while any Program session is active.
    /// </summary>
    public sealed class StandalonePlaybackLimit : IDisposable
    {
        /// <summary>
        /// Armed means this instance turned the stop-after-current flag on itself and now owns it.
        /// Success on an Arm means the flag was already on, so nothing is owned. Obsolete means no
        /// library call was made for it.
        /// </summary>
        private enum Operation { Stop, Arm, Release }
        private enum Result { Success, Armed, Failed, Obsolete }
        /// <summary>
        /// Epoch records the counting period the request was made for. Error is filled only when
        /// the library call throws.
        /// </summary>
        private sealed class Command
        {
            public readonly Operation Operation;
            public readonly long Epoch;
            public string Error;
            public Command(Operation operation, long epoch)
            {
                Operation = operation;
                Epoch = epoch;
            }
        }

        private const int TickMilliseconds = 250;
        private const int MaxDisposeAttempts = 3;

        // Status line shown once the limit is reached in finish-current-track mode.
        internal const string StoppingAfterThisTrack =
            "Sleep Timer Active : stopping after this track.";
        private static readonly Logger Logger = HubLogger.GetLogger("PlaybackLimit");
        private readonly object _gate = new object();
        private readonly IMusicBeeApi _api;
        private readonly HubSettings _settings;
        private readonly Func<bool> _programActive;
        private readonly Func<double> _seconds;
        private readonly bool _startTimer;
        private Timer _timer;
        private bool _timerRunning;
        private bool _disposed;
        private bool _processing;
        private PlayState _state = PlayState.Stopped;
        /// <summary>
        /// null means no limit. Only 1..1440 minutes are kept; see ValidMinutes.
        /// </summary>
        private int? _minutes;
        private bool _finish;
        private bool _rearm;
        private bool _program;
        private bool _programReadFailed;
        private double _lastSeconds;
        /// <summary>
        /// Seconds counted only while Playing, with a limit set and no Program session.
        /// </summary>
        private double _elapsed;
        /// <summary>
        /// Bumped on every budget reset and on every finish-mode change. A command carrying an
        /// older epoch is obsolete.
        /// </summary>
        private long _epoch;
        /// <summary>
        /// True once the current epoch's action has succeeded. No further Stop/Arm is issued until
        /// the epoch changes.
        /// </summary>
        private bool _handled;
        // Direct API execution cannot be interrupted once a worker has entered it. A live
        // standalone command therefore owns the execution slot until its current result is
        // applied. Retry and epoch checks decide whether a late outcome still matters.
        private bool _limitInFlight;
        private int _attempts;
        private double _retryAt;
        /// <summary>
        /// Set only when an Arm turned the flag on (Result.Armed). It is released once the epoch it
        /// was armed in is no longer current.
        /// </summary>
        private bool _ownsFlag;
        private long _ownedEpoch;
        private int _releaseAttempts;
        private double _releaseRetryAt;
        private bool _statusWarned;
        // The status line is only rewritten when its text changes; "" removes it.
        private string _statusText = "";

        public StandalonePlaybackLimit(IMusicBeeApi api, HubSettings settings,
            Func<bool> programActive)
            : this(api, settings, programActive,
                () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, true) { }

        // A settable time source and no background timer make expiry/retry paths deterministic
        // under test. Production uses 250 ms ticks from the monotonic stopwatch above, so
        // wall-clock changes cannot shorten the configured playback budget.
        internal StandalonePlaybackLimit(IMusicBeeApi api, HubSettings settings,
            Func<bool> programActive, Func<double> monotonicSeconds, bool startTimer)
        {
            _api = api ?? throw new ArgumentNullException("api");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _programActive = programActive ?? throw new ArgumentNullException("programActive");
            _seconds = monotonicSeconds ?? throw new ArgumentNullException("monotonicSeconds");
            _startTimer = startTimer;
            _minutes = ValidMinutes(settings.StopPlaybackAfterMinutes);
            _finish = settings.FinishCurrentTrackAtLimit;
            _rearm = settings.RearmSleepTimerAfterStop;
            // Baseline, so the first AccountTime does not charge the time elapsed before
            // construction.
            _lastSeconds = _seconds();
            _settings.Changed += OnSettingsChanged;
            lock (_gate) UpdateTimer();
            Logger.Debug(
                "Standalone limit initialized: {Minutes} min, finish current track {Finish}, re-arm after stop {Rearm}",
                _minutes, _finish, _rearm);
        }

        /// <summary>
        /// Record one clock tick and apply the play-state observed with that instant.
        /// Updating the timestamp before the transition prevents an old tick interval from
        /// being assigned to a pause or stopped period.
        /// </summary>
        public void ObservePlayState(PlayState state)
        {
            bool manualClearAfterStop = false;
            lock (_gate)
            {
                if (_disposed) return;
                // Charge the interval since the last tick to the previous state before switching.
                AccountTime();
                if (state != _state)
                {
                    Logger.Trace("Play state {Previous} -> {State}", _state, state);
                    _state = state;
                    if (state == PlayState.Stopped)
                    {
                        // "Clear after playback stops" applies to a limit that fired or is firing.
                        // A live (non-disposed) manual limit reaches ClearTimerAfterStop below,
                        // outside the lock.
                        manualClearAfterStop = !_rearm && _minutes.HasValue && !_program
                            && (_handled || _limitInFlight);
                        ResetBudget("playback stopped");
                    }
                }
            }
            // Runs outside _gate, so settings persistence never happens under the coordination
            // lock.
            if (manualClearAfterStop) ClearTimerAfterStop();
            Tick();
        }

        private void OnSettingsChanged(HubSettings settings)
        {
            lock (_gate)
            {
                if (_disposed) return;
                int? nextMinutes = ValidMinutes(settings.StopPlaybackAfterMinutes);
                bool nextFinish = settings.FinishCurrentTrackAtLimit;
                bool nextRearm = settings.RearmSleepTimerAfterStop;
                // Identical saves must not restart the budget.
                if (_minutes == nextMinutes && _finish == nextFinish && _rearm == nextRearm) return;

                // Time accrued under the old settings is counted before anything is reset.
                AccountTime();
                if (_minutes != nextMinutes)
                {
                    _minutes = nextMinutes;
                    ResetBudget("duration changed");
                }
                if (_finish != nextFinish)
                {
                    // Only the epoch moves here and _elapsed is kept. An already expired budget
                    // fires again with the new action, and a flag owned under the old epoch
                    // becomes due for release.
                    _finish = nextFinish;
                    _epoch++;
                    _handled = false;
                    _attempts = 0;
                    _retryAt = 0;
                }
                _rearm = nextRearm;
                Logger.Info("Standalone limit changed: {Minutes} min, finish current track {Finish}, re-arm after stop {Rearm}",
                    _minutes, _finish, _rearm);
                UpdateTimer();
            }
            Tick();
        }

        internal void Tick()
        {
            try
            {
                // Runs even when another thread is processing, so Program changes are still
                // recorded.
                RefreshProgram();
                lock (_gate)
                {
                    // Only one worker at a time. Clearing _processing in the same lock as the
                    // final empty NextCommand means a change made by a caller that bailed here is
                    // either seen by the worker's last check or finds _processing false.
                    if (_processing) return;
                    _processing = true;
                }
                try
                {
                    while (true)
                    {
                        // Do not hold the coordination lock across arbitrary API calls.
                        // Program can take its own lock and call observers, so consistent
                        // observer-then-library lock ordering prevents a cross-component inversion.
                        RefreshProgram();
                        Command command;
                        lock (_gate)
                        {
                            AccountTime();
                            command = NextCommand();
                            if (command == null) { UpdateTimer(); _processing = false; break; }
                            // A request is reserved atomically with its eligibility
                            // check. Release does not duplicate the stop it supersedes.
                            if (command.Operation != Operation.Release) _limitInFlight = true;
                        }
                        // Library calls run without _gate held.
                        Result result = Execute(command);
                        lock (_gate) ApplyResult(command, result);
                    }
                }
                catch { lock (_gate) { _processing = false; _limitInFlight = false; } throw; }
                UpdateStatusLine();
            }
            catch (Exception ex)
            {
                Logger.Warn("Standalone limit callback failed: {Error}", ex.Message);
            }
        }

        /// <summary>Add elapsed time to the current budget, if it applies.</summary>
        private void AccountTime()
        {
            double now = _seconds();
            if (!_disposed && _minutes.HasValue && !_program && _state == PlayState.Playing)
                _elapsed += Math.Max(0, now - _lastSeconds);
            // Always advances, even when not counting, so a paused or stopped span is never
            // charged later.
            _lastSeconds = now;
        }

        /// <summary>New counting period.</summary>
        private void ResetBudget(string reason)
        {
            _elapsed = 0;
            _epoch++;
            _handled = false;
            _attempts = 0;
            _retryAt = 0;
            Logger.Debug("Standalone budget reset: {Reason}", reason);
        }

        private void RefreshProgram()
        {
            bool active;
            // No limit and no owned flag means Program state is irrelevant, so it is not read.
            lock (_gate) { if (_disposed || (!_minutes.HasValue && !_ownsFlag)) return; }
            try
            {
                active = _programActive();
                lock (_gate) _programReadFailed = false;
            }
            catch (Exception e)
            {
                // An unreadable Program state is treated as active, which suspends the limit
                // rather than letting it stop a Program session.
                active = true;
                lock (_gate)
                {
                    if (!_programReadFailed)
                        Logger.Warn("Program state unavailable; standalone limit suspended: {Error}", e.Message);
                    _programReadFailed = true;
                }
            }
            lock (_gate)
            {
                if (_disposed || _program == active) return;
                AccountTime();
                _program = active;
                // Both directions start a fresh budget. Minutes listened before or during Program
                // do not carry over.
                ResetBudget(active ? "Program owns playback" : "Program ended");
            }
        }

        /// <summary>A settings change can prevent reaching Program's zero answer.</summary>
        private bool MustReleaseFlag()
        {
            return _ownsFlag && (_disposed || !_minutes.HasValue || _program
                || !_finish || _state == PlayState.Stopped || _ownedEpoch != _epoch);
        }

        private Command NextCommand()
        {
            if (MustReleaseFlag()) {
                // After disposal the timer is gone, so up to MaxDisposeAttempts tries run back to
                // back inside the final Tick. Otherwise a failed release waits 1 s.
                bool ready = _disposed ? _releaseAttempts < MaxDisposeAttempts
                    : _lastSeconds >= _releaseRetryAt;
                if (ready) return new Command(Operation.Release, _ownedEpoch);
                // Program has priority, but disabling/expiring finish mode must not
                // strand a previously armed "finish this track" request.
                if (_finish) return null;
            }
            // The budget is minutes × 60 seconds of Playing. For example, 30 minutes expires at
            // 1800 s.
            if (_disposed || !_minutes.HasValue || _program || _state != PlayState.Playing
                || _handled || _lastSeconds < _retryAt || _elapsed < _minutes.Value * 60)
                return null;
            return new Command(_finish ? Operation.Arm : Operation.Stop, _epoch);
        }

        private bool IsCurrent(Command command)
        {
            lock (_gate) {
                if (command.Operation == Operation.Release) return MustReleaseFlag()
                    && command.Epoch == _ownedEpoch;
                return !_disposed && _minutes.HasValue && !_program
                    && _state == PlayState.Playing && command.Epoch == _epoch;
            }
        }

        private Result Execute(Command command)
        {
            try
            {
                // A flag release may need to run after Program or state
                // changed; command epoch/ownership remains the obsolete guard.
                if (command.Operation != Operation.Release) RefreshProgram();
                // Checked immediately before each library call, because state can change while a
                // previous call is running.
                if (!IsCurrent(command)) return Result.Obsolete;
                if (command.Operation == Operation.Stop)
                    return _api.Player_Stop() ? Result.Success : Result.Failed;
                // The same StopAfterCurrent call that arms the flag is used to clear it, so its
                // current value decides the action. For a Release, a flag that is already off
                // counts as released.
                if (_api.Player_GetStopAfterCurrentEnabled()) {
                    if (command.Operation == Operation.Arm) return Result.Success;
                } else if (command.Operation == Operation.Arm) {
                    // The flag read above was a library call, so Program and epoch are checked
                    // again before arming.
                    RefreshProgram();
                    if (!IsCurrent(command)) return Result.Obsolete;
                    return _api.Player_StopAfterCurrent()
                        ? Result.Armed : Result.Failed;
                } else return Result.Success;
                if (!IsCurrent(command)) return Result.Obsolete;
                return _api.Player_StopAfterCurrent() ? Result.Success : Result.Failed;
            }
            catch (Exception e) { command.Error = e.Message; return Result.Failed; }
        }

        private void ApplyResult(Command command, Result result)
        {
            // Obsolete executions were not issued and do not own the execution slot.
            // A live command keeps it through its real outcome, including obsolete
            // values reported by a command that actually reached the library.
            if (command.Operation != Operation.Release) _limitInFlight = false;
            // Retry counters and the timer stay as they were.
            if (result == Result.Obsolete) return;
            // Brings _lastSeconds up to date before retry times are computed from it.
            AccountTime();
            if (command.Operation == Operation.Release) {
                if (result == Result.Success) {
                    _ownsFlag = false; // cleared, or found already clear
                    if (_releaseAttempts > 0) Logger.Info("Standalone flag release recovered after {Failures} failures",
                        _releaseAttempts);
                    _releaseAttempts = 0;
                    Logger.Info("Released standalone stop-after-current flag");
                } else {
                    _releaseAttempts++;
                    _releaseRetryAt = _lastSeconds + 1;
                    LogFailure(command, _releaseAttempts);
                    if (_disposed && _releaseAttempts == MaxDisposeAttempts)
                        Logger.Warn("MusicBee did not release the standalone stop-after-current flag during disposal");
                }
            } else {
                if (result == Result.Armed) {
                    // Ownership is recorded even when the epoch has moved on. MustReleaseFlag then
                    // releases the flag because _ownedEpoch differs.
                    _ownsFlag = true; _ownedEpoch = command.Epoch;
                    _releaseAttempts = 0; _releaseRetryAt = 0;
                }
                // Only the current period's outcome changes retry or handled state. Failures retry
                // 1 s apart with no cap.
                if (command.Epoch == _epoch) {
                    if (result == Result.Failed) {
                        _attempts++;
                        _retryAt = _lastSeconds + 1;
                        LogFailure(command, _attempts);
                    } else {
                        _handled = true;
                        if (_attempts > 0) Logger.Info("Standalone limit {Operation} recovered after {Failures} failures",
                            command.Operation, _attempts);
                        Logger.Info("Standalone budget reached: {Elapsed:F1} seconds, action {Operation}",
                            _elapsed, command.Operation);
                    }
                }
            }
            UpdateTimer();
        }

        /// <summary>
        /// "Clear after playback stops": playback has just stopped with the re-arm flag off,
        /// so the manual limit does not survive the stop — the next press is meant to be a
        /// fresh sleep timer.
        /// </summary>
        private void ClearTimerAfterStop()
        {
            try
            {
                if (_settings.Mutate(null, s => s.StopPlaybackAfterMinutes = null)) {
                    Logger.Info("Sleep Timer cleared after stopping playback (re-arm after stop is off)");
                } else {
                    Logger.Warn("Sleep Timer could not be cleared after stopping playback: "
                        + "the settings save did not complete");
                }
            }
            catch (Exception e) { Logger.Warn("Sleep Timer could not be cleared after stopping playback: {Error}", e.Message); }
        }

        /// <summary>Refresh the compatibility status line. Own thread — never from the play-state hook.</summary>
        private void UpdateStatusLine()
        {
            string text;
            // The compare and store happen under the lock; the library write happens outside it.
            lock (_gate) { text = StatusText(); if (text == _statusText) return; _statusText = text; }
            try { _api.MB_SetBackgroundTaskMessage(text); Logger.Trace("Sleep Timer status line: {Text}", text.Length == 0 ? "(cleared)" : text); }
            catch (Exception e)
            {
                bool firstWarning;
                lock (_gate) { firstWarning = !_statusWarned; _statusWarned = true; }
                if (firstWarning) Logger.Warn("Sleep Timer status line could not be written: {Error}", e.Message);
            }
        }

        private string StatusText()
        {
            // An empty string clears the line.
            if (_disposed || !_minutes.HasValue || _program || _state == PlayState.Stopped) return "";
            double remaining = _minutes.Value * 60 - _elapsed;
            // In finish-current-track mode the stop is still pending, so announce it;
            // otherwise the line is cleared.
            if (_handled || remaining <= 0)
                return _finish ? StoppingAfterThisTrack : "";
            // Rounds up, so "0:00" never shows while time remains. For example, 90 s left gives 2
            // → "0:02", and 3601 s gives 61 → "1:01" (hours:minutes).
            int whole = (int)Math.Ceiling(remaining / 60);
            return string.Format(CultureInfo.InvariantCulture,
                "Sleep Timer Active : {0}:{1:00} remain before stop.", whole / 60, whole % 60);
        }

        private static void LogFailure(Command command, int attempts)
        {
            // Only the first failure of a retry run is logged; recovery is logged in ApplyResult.
            if (attempts == 1)
                Logger.Warn("Standalone limit {Operation} failed: {Error}; will retry while the action is needed",
                    command.Operation, command.Error ?? "MusicBee refused the action");
        }

        private void UpdateTimer()
        {
            // The test constructor drives Tick by hand.
            if (!_startTimer) return;
            // The status text must vanish soon after the timer is cleared or playback
            // stops, so the timer lives for as long as there is anything to say.
            bool shouldRun = !_disposed && (_minutes.HasValue || _ownsFlag);
            if (shouldRun == _timerRunning) return;
            // Created on first use and disposed only in Dispose. Otherwise it is only paused with
            // Timeout.Infinite.
            if (_timer == null) _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(shouldRun ? TickMilliseconds : Timeout.Infinite,
                          shouldRun ? TickMilliseconds : Timeout.Infinite);
            _timerRunning = shouldRun;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Set before the final Tick, so NextCommand can yield nothing but a Release.
                _disposed = true;
                _settings.Changed -= OnSettingsChanged;
                ResetBudget("disposed");
                // Gives the final release its full MaxDisposeAttempts.
                _releaseAttempts = 0; // the last-chance release still happens below
                _timer?.Dispose();
                _timer = null;
                _timerRunning = false;
            }
            // Outside the lock, like every Tick. This is the last chance to clear a flag this
            // instance armed.
            Tick();
        }

        private static int? ValidMinutes(int? minutes) =>
            minutes >= 1 && minutes <= 1440 ? minutes : null;
    }
}
