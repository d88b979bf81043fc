/*
 * Serializes play-state callbacks so only one thread runs them at a time, each with a freshly read
 * PlayState. Observe queues a callback and, if no drain is active, drains the queue on the calling
 * thread. A call made while draining, including one from inside a callback, just enqueues and is
 * run by the active drainer. TryObserve runs only when idle. Dispose drops queued work.
 */
namespace MusicBeePlugin
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;
    using ZalreRio.Core;

    internal sealed class PluginPlayStateObserver : IDisposable
    {
        private readonly object _gate = new object();

        private readonly Queue<Action<PlayState>> _pending =
            new Queue<Action<PlayState>>();

        private readonly Func<PlayState> _read;

        /// <summary>
        /// This is true while some thread is inside Drain. It is set under _gate before Drain
        /// starts and cleared under _gate when the queue is found empty, so no callback is left
        /// queued without a drainer.
        /// </summary>
        private bool _processing;

        private bool _disposed;

        private volatile bool _isPlaying;

        public PluginPlayStateObserver(Func<PlayState> read)
        {
            this._read = read ?? throw new ArgumentNullException(nameof(read));
        }

        public bool IsPlaying => this._isPlaying;

        public void Observe(Action<PlayState> apply)
        {
            if (apply == null)
            {
                throw new ArgumentNullException(nameof(apply));
            }

            lock (this._gate)
            {
                if (this._disposed)
                {
                    return;
                }

                this._pending.Enqueue(apply);
                if (this._processing)
                {
                    return;
                }

                this._processing = true;
            }

            this.Drain();
        }

        public bool TryObserve(Action<PlayState> apply)
        {
            if (apply == null)
            {
                throw new ArgumentNullException(nameof(apply));
            }

            lock (this._gate)
            {
                // TryObserve refuses instead of queueing when another drain is active, so a false
                // result means the callback never ran.
                if (this._disposed || this._processing)
                {
                    return false;
                }

                this._pending.Enqueue(apply);
                this._processing = true;
            }

            this.Drain();
            return true;
        }

        private void Drain()
        {
            Exception? failure = null;
            while (true)
            {
                Action<PlayState> callback;
                lock (this._gate)
                {
                    if (this._pending.Count == 0)
                    {
                        this._processing = false;
                        break;
                    }

                    callback = this._pending.Dequeue();
                }

                try
                {
                    // State is read per callback rather than once per drain, so a callback queued
                    // mid-drain sees the newer state.
                    var state = this._read();
                    lock (this._gate)
                    {
                        if (this._disposed)
                        {
                            // After Dispose the queue is empty, so continue leads straight to the
                            // exit on the next pass.
                            continue;
                        }
                    }

                    this._isPlaying = state == PlayState.Playing;
                    callback(state);
                }
                catch (Exception ex)
                {
                    // Later callbacks still run after a failure. Only the first exception is
                    // rethrown, with its original stack, once the queue is empty.
                    failure ??= ex;
                }
            }

            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public void Dispose()
        {
            lock (this._gate)
            {
                this._disposed = true;
                this._pending.Clear();
            }
        }
    }
}
