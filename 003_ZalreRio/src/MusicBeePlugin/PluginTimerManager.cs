namespace MusicBeePlugin
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using ZalreRio.Core;

    // Position and resume-save timers
    internal sealed class PluginTimerManager : IDisposable
    {
        private static readonly Logger _logger = HubLogger.GetLogger("TimerManager");

        private readonly Func<int> _connectedClientCount;

        private readonly Func<ZalreRio.Core.HubSettings?> _settings;

        private readonly Action _resumeSaveTick;

        private readonly Action _broadcastPosition;

        private readonly object _timerLock = new object();

        private Timer? _positionTimer;

        private Timer? _resumeSaveTimer;

        /// <summary>
        /// Volatile because timer callbacks on pool threads read it without taking the lock.
        /// </summary>
        private volatile bool _isPlaying;

        private bool _disposed;

        // A timer can run until shutdown revokes its state.

        private long _posTickCount;

        /// <summary>
        /// Starts at construction, so the first rollup comes one full interval after the manager is
        /// created.
        /// </summary>
        private long _posTickLastFlushTicks = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Whether playback is currently active, driving position/resume timers.
        /// </summary>
        public bool IsPlaying => this._isPlaying;

        // Drain probe.
        internal bool IsDisposed
        {
            get
            {
                lock (this._timerLock)
                {
                    return this._disposed;
                }
            }
        }

        // Separate probe from IsDisposed (arming is refused after dispose, so it's circular).
        internal bool HasActiveTimers
        {
            get
            {
                lock (this._timerLock)
                {
                    return this._positionTimer != null || this._resumeSaveTimer != null;
                }
            }
        }

        internal PluginTimerManager(
            Func<int> connectedClientCount,
            Func<ZalreRio.Core.HubSettings?> settings,
            Action resumeSaveTick,
            Action broadcastPosition)
        {
            this._connectedClientCount = connectedClientCount;
            this._settings = settings;
            this._resumeSaveTick = resumeSaveTick;
            this._broadcastPosition = broadcastPosition;
        }

        /// <summary>
        /// Triggers the resume save timer callback immediately (test-only, avoids 15s wait).
        /// </summary>
        internal void TriggerResumeSaveForTest()
        {
            lock (this._timerLock)
            {
                var timer = this._resumeSaveTimer;
                if (timer == null)
                {
                    return;
                }

                // Fires immediately and keeps the 15 s period afterwards.
                timer.Change(0, 15000);
            }
        }

        public void SetPlayState(bool isPlaying)
        {
            // Set the value BEFORE evaluating timer
            this._isPlaying = isPlaying;
            this.UpdatePositionTimer();
            this.UpdateResumeSaveTimer();
        }

        public void OnClientCountChanged(int count)
        {
            _logger.Info("CLIENT COUNT CHANGED: {Count} (isPlaying={IsPlaying})", count, this._isPlaying);
            this.UpdatePositionTimer();
        }

        /// <summary>
        /// Starts or stops the position timer based on playback state and client count.
        /// Thread-safe via lock around timer check-and-set.
        /// </summary>
        public void UpdatePositionTimer()
        {
            lock (this._timerLock)
            {
                if (this.RefuseIfDisposed())
                {
                    return;
                }

                // Missing settings leave broadcasting enabled. A missing client-count delegate
                // counts as 0 clients, so no timer is started.
                var settings = this._settings?.Invoke();
                var clientCount = this._connectedClientCount?.Invoke() ?? 0;
                var broadcastEnabled = settings?.BroadcastPosition ?? true;
                var shouldRun = this._isPlaying && clientCount > 0 && broadcastEnabled;

                _logger.Debug(
                    "UpdatePositionTimer: isPlaying={IsPlaying}, clientCount={ClientCount}, broadcastEnabled={BroadcastEnabled}, shouldRun={ShouldRun}, timerExists={TimerExists}",
                    this._isPlaying, clientCount, broadcastEnabled, shouldRun, this._positionTimer != null);

                // Creates a timer only when none exists, so an interval change needs
                // RefreshPositionInterval to take effect.
                if (shouldRun && this._positionTimer == null)
                {
                    // Examples: 50 becomes 1000, not 100. In low-bandwidth mode 1000 becomes 5000,
                    // while 7000 stays 7000.
                    var interval = settings?.PositionUpdateIntervalMs ?? 1000;
                    if (interval < 100)
                    {
                        interval = 1000; // Safety floor
                    }

                    if (settings?.LowBandwidthMode == true && interval < 5000)
                    {
                        interval = 5000; // Force 5s interval in low-bandwidth mode
                    }

                    this._positionTimer = new Timer(this.OnPositionTimerTick, null, interval, interval);
                    _logger.Info("Position timer STARTED (interval: {Interval}ms, clients: {ClientCount}, lowBw: {LowBw})", interval, clientCount, settings?.LowBandwidthMode ?? false);
                }
                else if (!shouldRun && this._positionTimer != null)
                {
                    var toDispose = this._positionTimer;
                    // The field is cleared under the lock so a later update can arm a fresh timer
                    // at once. The old timer may still tick, and each tick rechecks _isPlaying.
                    this._positionTimer = null;
                    _logger.Info("Position timer STOPPED (isPlaying={IsPlaying}, clients={ClientCount}, drain=async)",
                        this._isPlaying, clientCount);

                    // Disposed on a task: a synchronous Dispose stalls pause dispatch while Timer teardown
                    // JIT-decompresses itself (1.7s measured).
                    var warnThresholdMs = settings?.Diagnostics?.WarnThresholdsMs?.TimerDispose ?? 100;
                    Task.Run(() =>
                    {
                        var sw = Stopwatch.StartNew();
                        try
                        {
                            toDispose.Dispose();
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("Async position timer Dispose failed: {Error}", ex.Message);
                        }

                        sw.Stop();
                        if (sw.ElapsedMilliseconds > warnThresholdMs)
                        {
                            _logger.Warn(
                                "Position timer drain took {Ms}ms (threshold={Threshold}ms) — in-flight tick awaiting WS send?",
                                sw.ElapsedMilliseconds, warnThresholdMs);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Restarts the position timer when the configured interval changes.
        /// </summary>
        public void RefreshPositionInterval()
        {
            lock (this._timerLock)
            {
                if (this.RefuseIfDisposed())
                {
                    return;
                }

                if (this._positionTimer != null)
                {
                    // Disposed synchronously under the lock. UpdatePositionTimer then rearms the
                    // timer with the current interval.
                    this._positionTimer.Dispose();
                    this._positionTimer = null;
                }
            }

            this.UpdatePositionTimer();
        }

        // Post-dispose arming must no-op; Revoke does not otherwise stop timers,
        // so a racing UpdatePause/UpdatePosition would re-arm a leaked timer.
        private bool RefuseIfDisposed()
        {
            if (!this._disposed)
            {
                return false;
            }

            _logger.Debug("Timer manager disposed; arming refused");
            return true;
        }

        /// <summary>
        /// Starts or stops the periodic resume save timer based on playback state and ResumeOnStart setting.
        /// Thread-safe via lock around timer check-and-set.
        /// </summary>
        public void UpdateResumeSaveTimer()
        {
            lock (this._timerLock)
            {
                if (this.RefuseIfDisposed())
                {
                    return;
                }

                // Missing settings mean no resume saving, unlike position broadcasting, which
                // defaults to on.
                var shouldRun = this._isPlaying && (this._settings?.Invoke()?.Shuffle?.ResumeOnStart ?? false);

                if (shouldRun && this._resumeSaveTimer == null)
                {
                    // The first save comes 15 s after playback starts, then every 15 s.
                    this._resumeSaveTimer = new Timer(this.OnResumeSaveTimerTick, null, 15000, 15000);
                    _logger.Debug("Resume save timer STARTED");
                }
                else if (!shouldRun && this._resumeSaveTimer != null)
                {
                    this._resumeSaveTimer.Dispose();
                    this._resumeSaveTimer = null;
                    _logger.Debug("Resume save timer STOPPED");
                }
            }
        }

        /// <summary>
        /// Timer callback: broadcasts the current playback position to all connected clients.
        /// Must not throw -- an unhandled exception would kill the entire Timer.
        /// </summary>
        private void OnPositionTimerTick(object? state)
        {
            try
            {
                // Rechecked on every tick because a stopped timer can still fire while its
                // disposal runs asynchronously.
                if (!this._isPlaying || this._connectedClientCount?.Invoke() <= 0)
                {
                    return;
                }

                var tickSw = Stopwatch.StartNew();
                this._broadcastPosition();
                tickSw.Stop();

                _ = Interlocked.Increment(ref this._posTickCount); // pure counter; consumed by the rollup below

                // Only anomalies (>50ms) log per-tick; normal ticks roll up below.
                if (tickSw.ElapsedMilliseconds > 50)
                {
                    _logger.Warn("Position broadcast slow: {Ms}ms (notification or COM contention?)", tickSw.ElapsedMilliseconds);
                }

                // Rollup: one structured event per interval instead of per-tick logging.
                // Interval 0 silences the rollup line; slow-tick warnings (>50ms) still fire.
                var settings = this._settings?.Invoke();
                var rollupMs = settings?.Diagnostics?.RollupIntervalMs ?? 60000;
                if (rollupMs <= 0)
                {
                    return;
                }

                var nowTicks = DateTime.UtcNow.Ticks;
                var lastFlush = Interlocked.Read(ref this._posTickLastFlushTicks);

                // 10,000 DateTime ticks = 1ms.
                if (nowTicks - lastFlush < 10_000L * rollupMs)
                {
                    return;
                }

                // Only the tick that wins the compare-exchange logs, so concurrent ticks never
                // produce a duplicate rollup.
                if (Interlocked.CompareExchange(ref this._posTickLastFlushTicks, nowTicks, lastFlush) != lastFlush)
                {
                    return; // Another tick claimed this interval.
                }

                // Exchange reads and resets the count in one step, so no increment is lost between
                // the read and the reset.
                var count = Interlocked.Exchange(ref this._posTickCount, 0);
                _logger.Debug(
                    "Position tick rollup ({IntervalMs}ms): {Count} ticks, lastBroadcast={Ms}ms, interval={SettingMs}ms, lowBw={LowBw}",
                    rollupMs, count, tickSw.ElapsedMilliseconds, settings?.PositionUpdateIntervalMs ?? 1000, settings?.LowBandwidthMode ?? false);
            }
            catch (Exception ex)
            {
                _logger.Warn("Position timer callback failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Timer callback: saves the current playback position for resume-on-start.
        /// Must not throw.
        /// </summary>
        private void OnResumeSaveTimerTick(object? state)
        {
            try
            {
                if (!this._isPlaying)
                {
                    return;
                }

                this._resumeSaveTick();
            }
            catch (Exception ex)
            {
                _logger.Warn("Resume save timer callback failed: {Message}", ex.Message);
            }
        }

        public void Dispose()
        {
            Timer? positionTimer;
            Timer? resumeSaveTimer;

            lock (this._timerLock)
            {
                // Set under the lock, so every later Update or Refresh call is refused and no
                // timer can be rearmed.
                this._disposed = true;
                positionTimer = this._positionTimer;
                this._positionTimer = null;
                resumeSaveTimer = this._resumeSaveTimer;
                this._resumeSaveTimer = null;
            }

            Drain(positionTimer, "Position");
            Drain(resumeSaveTimer, "Resume save");
        }

        // Bounded drain: a blocked callback can't stall PluginController.Dispose forever.
        private static void Drain(Timer? timer, string name)
        {
            if (timer == null)
            {
                return;
            }

            var signal = new ManualResetEvent(false);
            // Dispose(WaitHandle) returns false if the timer was already disposed; the handle is
            // then never signalled and can be disposed right away.
            if (timer.Dispose(signal))
            {
                // Each wait is capped at 1000 ms, so Dispose blocks for at most about 2 s across
                // both timers.
                if (!signal.WaitOne(1000))
                {
                    // Left undisposed: the timer may still signal it.
                    _logger.Warn("{Timer} timer drain timed out after 1000ms", name);
                    return;
                }
            }

            signal.Dispose();
        }
    }
}
