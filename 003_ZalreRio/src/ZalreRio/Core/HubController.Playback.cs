using System;
using System.Diagnostics;

namespace ZalreRio.Core
{
    // MusicBee's track and play-state changes, handed on by the plugin: the CUE seek a started or queued
    // CUE track waits for, the AutoQ run's "Stop after" budget and program steps, the sleep timer
    // (StandalonePlaybackLimit) and TrueShuffle's played marks.
    public sealed partial class HubController
    {
        private readonly object _heardGate = new object();
        private StandalonePlaybackLimit _sleepTimer;
        private string _heardUrl;
        private int _heardDurationMs;
        private double _heardSeconds, _playingSince = double.NaN;

        /// <summary>Monotonic seconds, which the sleep timer and the time a track was heard count by.</summary>
        internal Func<double> Clock { get; set; } = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        public void OnPlayStateChanged(PlayState state)
        {
            lock (_heardGate)
            {
                TakeHeard();
                _playingSince = state == PlayState.Playing ? Clock() : double.NaN;
            }
            _sleepTimer?.ObservePlayState(state);
        }

        /// <summary>
        /// A track started: its CUE seek is made, and the track left is debited against the AutoQ run by the time
        /// it was heard and marked played in the shuffle cycle when it played past shuffle.playThreshold (a file new to the
        /// library joins the cycle first, with shuffle.includeNewFiles); with shuffle.autoReset a cycle all played starts over.
        /// </summary>
        public void OnTrackChanged(string url)
        {
            int seek = _server?.CueResolver.TakeSeekOnTrackChanged(url) ?? -1;
            if (seek >= 0) MusicBee.Player_SetPosition(seek);
            string left;
            int durationMs;
            double seconds;
            lock (_heardGate)
            {
                TakeHeard();
                (left, durationMs, seconds) = (_heardUrl, _heardDurationMs, _heardSeconds);
                (_heardUrl, _heardDurationMs, _heardSeconds) = (url, MusicBee.NowPlaying_GetDuration(), 0);
            }
            if (left == null) return;
            AutoQEngine.CountPlayed(seconds / 60);
            var shuffle = Settings.Shuffle;
            if (_shuffle != null && shuffle?.Enabled == true && (shuffle.TreatSkippedAsPlayed || seconds * 1000 >= shuffle.PlayThreshold * durationMs)
                && !_shuffle.MarkTrackPlayed(left) && shuffle.IncludeNewFiles && _shuffle.RefreshShufflePool())
                _shuffle.MarkTrackPlayed(left);
            if (shuffle?.AutoReset == true && _shuffle?.IsShuffleComplete() == true) _shuffle.ResetShuffleCycle();
        }

        private void TakeHeard()
        {
            if (double.IsNaN(_playingSince)) return;
            double now = Clock();
            _heardSeconds += now - _playingSince;
            _playingSince = now;
        }
    }
}
