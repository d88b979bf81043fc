using System;

namespace ZalreRio.Core
{
    /// <summary>Hub-authored playback transitions used to tell control echoes apart from external
    /// changes caused by MusicBee itself.
    ///
    /// <para><b>Current notifier contract:</b> the most recently observed MusicBee state transition.
    /// <see cref="IsEcho"/> treats ANY recent transition as a possible Hub echo; a consumed
    /// transition authorises only one action.</para></summary>
    public static class PlaybackTransitionTracker
    {
        /// <summary>
        /// A transition counts as an echo only within 1500 ms of being recorded.
        /// </summary>
        public const long DefaultEchoWindowMs = 1500;

        /// <summary>A rest this close after a transition is that transition's CAUSE (Hub's own Now),
        /// not a manual observation. The chain is Hub command -> MusicBee transition (SMTC) -> Hub
        /// reacts -> rest command. Keyed on command processing, never on a queue stub, because a
        /// stale board row skips the queue and starts the next track synchronously.</summary>
        private const long RestCauseWindowMs = 1000;

        private static bool _has;
        private static PlayState _lastState;
        private static int _lastTick;
        private static bool _restCausePending;
        private static int _restCauseTick;
        private static readonly object _lock = new object();

        /// <summary>Hub is about to command MusicBee to rest.</summary>
        public static void NoteRestCommand()
        {
            lock (_lock)
            {
                _restCausePending = true;
                _restCauseTick = Environment.TickCount;
            }
        }

        /// <summary>Record an observed playback transition (SMTC PlayerState / MusicBee PlayStateChanged).
        /// When it is the cause of a command just made, it must not arm the external-change detector.</summary>
        public static void Record(PlayState state)
        {
            lock (_lock)
            {
                // A pending rest is used up by the next transition whether or not it falls inside
                // the window. A transition within 1000 ms of the rest command clears the stored
                // transition instead of recording, so the hub's own change is never read as
                // external.
                if (_restCausePending)
                {
                    _restCausePending = false;
                    // The int subtraction stays correct across a TickCount wrap for intervals
                    // below about 24.9 days. A negative age is treated as outside the window.
                    var age = Environment.TickCount - _restCauseTick;
                    if (age >= 0 && age <= RestCauseWindowMs)
                    {
                        _has = false;
                        return;
                    }
                }

                _lastState = state;
                _lastTick = Environment.TickCount;
                _has = true;
            }
        }

        /// <summary>If a recent transition looks Hub-caused, consume it (one transition authorises one action).
        /// Age uses Environment.TickCount (monotonic, ms). Returns the observed age when an echo is consumed.</summary>
        public static bool TryConsumeSmtcEcho(bool wantPlaying, out long ageMs, long windowMs = DefaultEchoWindowMs)
        {
            lock (_lock)
            {
                ageMs = 0;
                if (!_has) return false;

                var age = Environment.TickCount - _lastTick;
                if (!IsEcho(wantPlaying, _lastState, age, windowMs)) return false;

                // Clearing the stored transition means it cannot authorise a second action.
                _has = false;
                ageMs = age;
                return true;
            }
        }

        public static bool IsEcho(bool wantPlaying, PlayState lastState, long ageMs, long windowMs)
        {
            // A negative age, or one beyond the window, is never an echo.
            if (ageMs < 0 || ageMs > windowMs) return false;
            // Driving Play makes we==Playing; driving Pause makes we==Paused (any non-Playing).
            return wantPlaying ? lastState != PlayState.Playing : lastState == PlayState.Playing;
        }

        /// <summary>
        /// Clears all static state, including a pending rest cause.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _has = false;
                _lastState = PlayState.Undefined;
                _lastTick = 0;
                _restCausePending = false;
                _restCauseTick = 0;
            }
        }
    }
}
