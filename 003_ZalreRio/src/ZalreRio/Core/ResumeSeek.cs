/*
 * Holds at most one pending resume position and applies it through the injected seek callback once
 * the player is confirmed on the captured track. Arm replaces any earlier entry. A manual start
 * then reaches the seek through OnPlaying, and an autoplay start through ScheduleAutoplay, and
 * each of these schedules Apply after a delay. Track changes are counted lock-free and compared
 * with a snapshot in the entry. A generation number ties each scheduled callback to the entry that
 * created it, and retiring an entry bumps that number so older callbacks find nothing to do.
 */
using System;
using System.Threading;

namespace ZalreRio.Core
{
    // The reload-resume seek.
    //
    // A position in milliseconds is authoritative only for the track it was
    // captured from. So a seek may be applied only after the player has been
    // seen playing that exact file, and only once.
    //
    // Concurrency is handled with generations. Every new arm, track change,
    // stop, shutdown, or successful seek invalidates older work. One-shot
    // ownership moves under the lock before the blocking seek call, and a
    // disposed coordinator applies nothing.
    internal sealed class ResumeSeek : IDisposable
    {
        private static readonly Logger Log = HubLogger.GetLogger("ResumeSeek");

        /// <summary>
        /// One armed resume. TrackChanges is the counter value it was armed at, or was re-based to.
        /// Scheduled flips once a seek timer exists, and after that no second timer is made.
        /// </summary>
        private sealed class Pending
        {
            internal long Generation;
            internal string Track;
            internal int Position;
            internal long TrackChanges;
            internal bool Autoplay;
            internal bool Scheduled;
            internal IDisposable Timer;
        }

        private readonly Func<string> _currentTrack;
        private readonly Action<int> _seek;
        private readonly Func<int, Action, IDisposable> _schedule;
        private readonly object _gate = new object();
        private Pending _pending;
        private long _generation;
        /// <summary>
        /// Incremented only by Interlocked.Increment outside the lock, so every read uses
        /// Interlocked.Read, even under _gate.
        /// </summary>
        private long _trackChanges;
        private bool _disposed;

        internal ResumeSeek(Func<string> currentTrack, Action<int> seek, Func<int, Action, IDisposable> schedule = null)
        {
            _currentTrack = currentTrack ?? throw new ArgumentNullException(nameof(currentTrack));
            _seek = seek ?? throw new ArgumentNullException(nameof(seek));
            _schedule = schedule ?? StartTimer;
        }

        /// <summary>
        /// Returns the new entry's generation, or 0 after disposal. RetireLocked bumps _generation
        /// first, so the first arm returns 1 and 0 never names a live entry.
        /// </summary>
        internal long Arm(string track, int position, bool autoplay)
        {
            lock (_gate)
            {
                if (_disposed) return 0;
                RetireLocked("replaced");
                _pending = new Pending
                {
                    Generation = _generation,
                    Track = track,
                    Position = position,
                    Autoplay = autoplay,
                    TrackChanges = Interlocked.Read(ref _trackChanges),
                };
                Log.Debug("Resume armed: track={Track} position={Position} autoplay={Autoplay}", track, position, autoplay);
                return _generation;
            }
        }

        internal void ScheduleAutoplay(long generation)
        {
            lock (_gate)
            {
                if (!IsCurrentLocked(generation) || !_pending.Autoplay) return;
                if (_pending.Scheduled) return;
                var now = Interlocked.Read(ref _trackChanges);
                // The startup PlayNow is expected to change the track once. Example: if the entry
                // was armed at count 4 and the count is now 5, the entry is re-based to 5 and a
                // 500 ms seek is scheduled; at 6 it is retired.
                if (now - _pending.TrackChanges > 1)
                {
                    RetireLocked("track changed again during startup PlayNow");
                    return;
                }

                _pending.TrackChanges = now;
                ScheduleLocked(500);
            }
        }

        /// <summary>
        /// The path for a manual start. The track callback runs outside the lock, so another thread
        /// may arm, retire or change the track meanwhile. That is why the generation and the
        /// counter are checked again before the 300 ms seek is scheduled.
        /// </summary>
        internal void OnPlaying()
        {
            string track;
            long generation;
            lock (_gate)
            {
                if (_pending == null || _pending.Autoplay || _pending.Scheduled) return;
                if (!TrackUnchangedLocked()) return;
                generation = _pending.Generation;
                track = _pending.Track;
            }

            try
            {
                var actual = _currentTrack();
                lock (_gate)
                {
                    if (!IsCurrentLocked(generation)) return;
                    if (!TrackUnchangedLocked()) return;
                    if (!SameTrack(actual, track))
                    {
                        RetireLocked("different track on first Play");
                        return;
                    }
                    ScheduleLocked(300);
                }
            }
            catch (Exception ex)
            {
                Cancel(generation);
                Log.Debug("Resume first-Play check failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Counts a track change without taking the lock; pending work armed
        /// before it is retired at its next check.
        /// </summary>
        internal void NotifyTrackChanged()
        {
            Interlocked.Increment(ref _trackChanges);
        }

        /// <summary>
        /// An autoplay entry that is not yet scheduled is skipped, because ScheduleAutoplay
        /// tolerates one change. Any other entry is retired if the counter has moved.
        /// </summary>
        internal void OnTrackChanged()
        {
            lock (_gate)
            {
                if (_pending == null) return;
                if (_pending.Autoplay && !_pending.Scheduled) return;
                TrackUnchangedLocked();
            }
        }

        internal void OnPausedOrStopped()
        {
            lock (_gate)
            {
                // Before the seek is scheduled, a paused or stopped report does
                // not retire the pending resume: retiring it here would starve
                // the first-Play edge that is the reason the seek is deferred.
                if (_pending != null && _pending.Scheduled)
                    RetireLocked("playback paused or stopped");
            }
        }

        /// <summary>
        /// A stale generation, including the 0 returned by Arm after disposal, does nothing.
        /// </summary>
        internal void Cancel(long generation)
        {
            lock (_gate)
            {
                if (IsCurrentLocked(generation))
                    RetireLocked("cancelled");
            }
        }

        /// <summary>
        /// Needs _gate held and a non-null entry. The callback captures the generation, so a timer
        /// that fires after the entry was replaced finds it not current and returns.
        /// </summary>
        private void ScheduleLocked(int delay)
        {
            if (_pending.Scheduled) return;
            var generation = _pending.Generation;
            _pending.Scheduled = true;
            _pending.Timer = _schedule(delay, () => Apply(generation));
            Log.Debug("Resume seek scheduled: delay={Delay}ms generation={Generation}", delay, generation);
        }

        /// <summary>
        /// Runs from the timer. The entry is cleared and _generation bumped under the lock before
        /// _seek runs outside it, so a concurrent arm, retire or duplicate callback cannot apply
        /// the same position twice.
        /// </summary>
        private void Apply(long generation)
        {
            Pending pending;
            lock (_gate)
            {
                if (!IsCurrentLocked(generation)) return;
                if (!TrackUnchangedLocked()) return;
                pending = _pending;
                pending.Timer?.Dispose();
                pending.Timer = null;
            }

            try
            {
                var actual = _currentTrack();
                lock (_gate)
                {
                    if (!IsCurrentLocked(generation)) return;
                    if (!TrackUnchangedLocked()) return;
                    if (!SameTrack(actual, pending.Track))
                    {
                        RetireLocked("different track at seek");
                        return;
                    }
                    _pending = null;
                    _generation++;
                }

                _seek(pending.Position);
                Log.Info("Resumed to saved position: {Position}ms", pending.Position);
            }
            catch (Exception ex)
            {
                // If _seek throws, the entry has already been cleared, so this Cancel finds
                // nothing current and only the log line has effect. A failed track read does
                // retire the entry.
                Cancel(generation);
                Log.Debug("Resume seek failed: {Message}", ex.Message);
            }
        }

        private bool IsCurrentLocked(long generation)
        {
            return !_disposed && _pending != null && _pending.Generation == generation;
        }

        /// <summary>
        /// Bumps _generation even when nothing is pending. Disposing the timer does not stop a
        /// callback that is already running, but that callback then fails the currency check.
        /// </summary>
        private void RetireLocked(string reason)
        {
            _generation++;
            var retired = _pending;
            _pending = null;
            retired?.Timer?.Dispose();
            if (retired != null)
                Log.Debug("Pending resume discarded: {Reason} track={Track}", reason, retired.Track);
        }

        private bool TrackUnchangedLocked()
        {
            if (_pending.TrackChanges == Interlocked.Read(ref _trackChanges)) return true;
            RetireLocked("track changed");
            return false;
        }

        /// <summary>
        /// A null or empty value on either side counts as a mismatch, so an unknown current track
        /// retires the entry instead of seeking.
        /// </summary>
        private static bool SameTrack(string left, string right)
        {
            return !string.IsNullOrEmpty(left) && !string.IsNullOrEmpty(right)
                && PRIVIVIK.PathComparer.Instance.Equals(left, right);
        }

        /// <summary>
        /// The timer is created dormant and only then started, so it exists before its callback can
        /// fire. If starting fails, the timer is disposed and the exception rethrown. An Infinite
        /// period makes it fire once.
        /// </summary>
        private static IDisposable StartTimer(int delay, Action action)
        {
            var timer = new Timer(_ => action(), null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                timer.Change(delay, Timeout.Infinite);
                return timer;
            }
            catch
            {
                timer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Idempotent. Afterwards no generation is current and Arm returns 0.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                RetireLocked("shutdown");
            }
        }
    }
}
