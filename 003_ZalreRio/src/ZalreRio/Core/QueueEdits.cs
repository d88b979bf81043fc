using System;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// Delayed recheck after queue edits. One armed timer; each bump restarts
    /// the wait. Thread-safe; the check runs on a worker thread.
    /// Dispose retires the whole chain.
    /// </summary>
    public sealed class QueueEditRecheck : IDisposable
    {
        private readonly TimeSpan _delay;
        private readonly Action _check;
        private readonly object _lock = new object();
        private Timer _timer;
        private bool _disposed;

        public QueueEditRecheck(TimeSpan delay, Action check)
        {
            _delay = delay;
            // check is required; it runs on a worker thread with no arguments.
            _check = check ?? throw new ArgumentNullException("check");
        }

        /// <summary>Record writer activity. Each bump restarts the wait, so a run
        /// of queue edits costs one recheck after the last of them.</summary>
        public void Bump()
        {
            lock (_lock)
            {
                if (_disposed) return;
                if (_timer == null)
                    _timer = new Timer(_ => Fire(), null, _delay, Timeout.InfiniteTimeSpan);
                else
                    _timer.Change(_delay, Timeout.InfiniteTimeSpan);
            }
        }

        private void Fire()
        {
            // _check runs outside the lock, so a slow check never blocks Bump or Dispose.
            lock (_lock) { if (_disposed) return; }
            _check();
        }

        /// <summary>Retire the chain; a recheck already running may finish,
        /// nothing fires after.</summary>
        public void Dispose()
        {
            Timer toDispose;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                toDispose = _timer;
                _timer = null;
            }
            // _timer was nulled under the lock first, so any later Bump sees _disposed and returns
            // without touching the disposed timer.
            toDispose?.Dispose();
        }
    }

    /// <summary>
    /// The native-queue mirror's coalescing gate. At most one mirror write
    /// is in flight; while one runs, further requests collapse into one
    /// pending request that runs when the in-flight one completes.
    /// Thread-safe.
    /// </summary>
    public sealed class QueueMirrorGate
    {
        private readonly object _lock = new object();
        private bool _running;
        private bool _pending;

        /// <summary>True when the caller owns the write loop and must follow
        /// a TryBegin=true with Complete until Complete returns false.
        /// False means another runner holds the gate and the request is
        /// remembered instead.</summary>
        public bool TryBegin()
        {
            lock (_lock)
            {
                // Pending is a flag, not a count, so three requests during one write produce a
                // single rerun.
                if (_running) { _pending = true; return false; }
                _running = true;
                return true;
            }
        }

        /// <summary>The write finished; returns whether a request arrived
        /// meanwhile, and releases the gate.</summary>
        public bool Complete()
        {
            lock (_lock)
            {
                _running = false;
                var pending = _pending;
                _pending = false;
                return pending;
            }
        }
    }
}
