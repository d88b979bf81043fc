/*
 * Coordinates one runtime generation's worker, close request and cleanup callback. Cleanup runs
 * once, and only after close is requested and any dispatched worker has exited. Whichever of Close
 * and WorkerExited satisfies the last condition claims cleanup under _gate and runs it outside the
 * lock. Close then waits on the same monitor until cleanup finishes or its timeout expires. A
 * failing cleanup is recorded and blocks reinitialization.
 */
namespace MusicBeePlugin
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    // Owns one runtime generation. Close waits for invocation to stop, but native
    // cleanup failure deliberately does not make host close wait on MusicBee UI.
    internal sealed class PluginStartupLifetime
    {
        private readonly Action _cleanup;

        private readonly object _gate = new object();

        private bool _workerDispatched;

        private bool _workerFinished;

        private bool _closeRequested;

        private bool _cleanupStarted;

        private bool _cleanupFinished;

        private Exception? _cleanupError;

        public PluginStartupLifetime(Action cleanup)
        {
            this._cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        }

        public PluginLifecycle Lifecycle { get; } = new();

        /// <summary>
        /// This is false until cleanup has run, and also whenever cleanup threw, so a failed
        /// cleanup keeps refusing new owners.
        /// </summary>
        public bool CanReinitialize
        {
            get
            {
                lock (this._gate)
                {
                    return this._cleanupFinished && this._cleanupError == null;
                }
            }
        }

        public Exception? CleanupError
        {
            get
            {
                lock (this._gate)
                {
                    return this._cleanupError;
                }
            }
        }

        public bool TryBeginStart(out string? refusal)
        {
            lock (this._gate)
            {
                // _workerDispatched is set under the same _gate that Close holds while closing the
                // lifecycle. Either the start wins and Close waits for the worker, or Close wins
                // and the start is refused.
                if (!this.Lifecycle.TryBeginStart(out refusal))
                {
                    return false;
                }

                this._workerDispatched = true;
                return true;
            }
        }

        public void WorkerExited()
        {
            bool runCleanup;
            lock (this._gate)
            {
                // Only the first exit counts; repeat calls return before touching cleanup.
                if (this._workerFinished)
                {
                    return;
                }

                this._workerFinished = true;
                runCleanup = this.ClaimCleanup();
            }

            if (runCleanup)
            {
                this.Cleanup();
            }
        }

        public bool Close(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            // The clock starts before any work, so a cleanup run below counts against the timeout.
            var clock = Stopwatch.StartNew();
            bool runCleanup;
            lock (this._gate)
            {
                this._closeRequested = true;
                this.Lifecycle.Close();
                // The claim succeeds here when no worker was dispatched or the worker already
                // exited. Otherwise WorkerExited runs cleanup later.
                runCleanup = this.ClaimCleanup();
            }

            if (runCleanup)
            {
                this.Cleanup();
            }

            lock (this._gate)
            {
                while (!this._cleanupFinished)
                {
                    // Example: with a 2 s timeout and a worker that exits after 1.5 s, the
                    // worker's cleanup pulses the monitor and this returns true. With a zero
                    // timeout, unfinished cleanup returns false at once, though the lifecycle is
                    // still closed.
                    var remaining = timeout - clock.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    Monitor.Wait(this._gate, remaining);
                }

                return true;
            }
        }

        private bool ClaimCleanup()
        {
            // The claim is refused in three cases: close not yet requested, cleanup already
            // claimed, or a dispatched worker still running.
            if (!this._closeRequested
                || this._cleanupStarted
                || (this._workerDispatched && !this._workerFinished))
            {
                return false;
            }

            this._cleanupStarted = true;
            return true;
        }

        private void Cleanup()
        {
            Exception? error = null;
            try
            {
                this._cleanup();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                // Finished is set and waiters are pulsed in finally, so a throwing cleanup still
                // releases Close.
                lock (this._gate)
                {
                    this._cleanupError = error;
                    this._cleanupFinished = true;
                    Monitor.PulseAll(this._gate);
                }
            }
        }
    }
}
