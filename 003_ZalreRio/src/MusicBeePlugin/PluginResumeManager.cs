/*
 * Restores the saved track position at startup and keeps the stored resume point current while
 * playing. TryResumePlayback arms ResumeSeek with the saved data and either starts the track now
 * or leaves the seek pending. Play-state changes, a periodic save tick and shutdown all write
 * through HubController.SaveResumeData. They share a per-track high-water position guarded by
 * _resumeLock, so a later, lower reading does not replace a further position on the same track.
 * Track changes reset that mark.
 */
namespace MusicBeePlugin
{
    using System;
    using PRIVIVIK;
    using ZalreRio.Core;

    // Resume on startup and position save
    internal sealed class PluginResumeManager
    {
        private static readonly Logger _logger = HubLogger.GetLogger("ResumeManager");

        private readonly ZalreRio.Core.HubController _controller;

        private readonly ZalreRio.Core.IMusicBeeApi _apiAdapter;

        private readonly object _resumeLock = new();

        private readonly ZalreRio.Core.ResumeSeek _resumeSeek;

        /// <summary>
        /// This is the track the high-water mark belongs to, compared with PathComparer. Only
        /// OnTrackChanged and OnResumeSaveTick set it.
        /// </summary>
        private string? _lastResumeTrackUrl;

        /// <summary>
        /// Highest position seen for _lastResumeTrackUrl, in milliseconds; it is zeroed whenever
        /// the track changes.
        /// </summary>
        private int _lastResumePositionMs;

        public string? LastResumeTrackUrl => this._lastResumeTrackUrl;

        public int LastResumePositionMs => this._lastResumePositionMs;

        public PluginResumeManager(
            ZalreRio.Core.HubController controller,
            ZalreRio.Core.IMusicBeeApi apiAdapter)
        {
            this._controller = controller;
            this._apiAdapter = apiAdapter;

            this._resumeSeek = new ZalreRio.Core.ResumeSeek(
                currentTrack: () => apiAdapter.NowPlaying_GetFileUrl(),
                seek: position => apiAdapter.Player_SetPosition(position));
        }

        public void TryResumePlayback()
        {
            // This is declared outside the try so the catch can cancel whatever Arm returned. It
            // stays 0 if the failure happens before Arm.
            long generation = 0;
            try
            {
                var (url, positionMs) = this._controller.GetResumeData();

                // There is nothing to resume without a URL, or with a saved position of 0 or
                // below.
                if (string.IsNullOrEmpty(url) || positionMs <= 0)
                {
                    return;
                }

                var startupSeek = this._controller.Settings?.Shuffle?.PlayOnStart ?? false;

                generation = this._resumeSeek.Arm(url, positionMs, startupSeek);
                // A zero generation from Arm is treated as not armed, so nothing is played or
                // cancelled.
                if (generation == 0)
                {
                    return;
                }

                if (startupSeek)
                {
                    // If MusicBee refuses to play the track, the armed generation is cancelled
                    // before returning, and autoplay is never scheduled.
                    if (!this._apiAdapter.NowPlayingList_PlayNow(url!))
                    {
                        this._resumeSeek.Cancel(generation);
                        return;
                    }

                    this._resumeSeek.ScheduleAutoplay(generation);
                }
                else
                {
                    // Without PlayOnStart nothing is played here; the armed seek stays with
                    // ResumeSeek.
                    _logger.Debug("Resume data stashed: seek to {Position}ms on first play of {Url}", positionMs, url);
                }
            }
            catch (Exception ex)
            {
                this._resumeSeek.Cancel(generation);
                // One-shot calls — must not break plugin init.
                _logger.Debug("Resume playback failed: {Error}", ex.Message);
            }
        }

        // Observable-only; runs before OnPollTick publishes PlayStateChanged,
        // so the resumed PlayStateChanged(Playing) can't race the apply that
        // arms seek — SetPosition is last-write-wins, and that arm-vs-apply
        // race left the track at 0:00.
        public void OnPlayStateChanged(PlayState state, Func<bool> isPlayingCheck)
        {
            if (state == PlayState.Playing)
            {
                this._resumeSeek.OnPlaying();
            }
            else if (state == PlayState.Paused || state == PlayState.Stopped)
            {
                this._resumeSeek.OnPausedOrStopped();
            }

            // When playback transitions to Playing, save the resume position so
            // MusicBee restart while playing resumes at the right point.
            if (state == PlayState.Playing)
            {
                var url = this._apiAdapter.NowPlaying_GetFileUrl();
                var pos = this._apiAdapter.Player_GetPosition();
                // On Playing the mark only moves up and the current reading is saved as is. No
                // track comparison is made in this branch.
                if (!string.IsNullOrEmpty(url) && pos > 0)
                {
                    lock (this._resumeLock)
                    {
                        if (pos > this._lastResumePositionMs)
                        {
                            this._lastResumePositionMs = pos;
                        }
                    }

                    this._controller.SaveResumeData(url, pos);
                }
            }
            else if (state == PlayState.Paused || state == PlayState.Stopped)
            {
                var url = this._apiAdapter.NowPlaying_GetFileUrl();
                var pos = this._apiAdapter.Player_GetPosition();

                // Prefer higher-water position across resume-feeder repaints after a seek.
                lock (this._resumeLock)
                {
                    // Example: with a mark of 90000 ms on the same track and a reported position
                    // of 5000 ms after a repaint, 90000 is saved. On a different track the
                    // reported position is kept.
                    if (PathComparer.Instance.Equals(url, this._lastResumeTrackUrl) && this._lastResumePositionMs > pos)
                    {
                        pos = this._lastResumePositionMs;
                    }
                }

                // This check comes after the substitution, so a reading of 0 on the marked track
                // still saves the mark.
                if (!string.IsNullOrEmpty(url) && pos > 0)
                {
                    this._controller.SaveResumeData(url, pos);
                }
            }
        }

        public void NotifyTrackChanged()
        {
            this._resumeSeek.NotifyTrackChanged();
        }

        // Covers pause/play-next-stop, which MusicBee does not notify.
        public void OnTrackChanged(string? fileUrl, int duration)
        {
            // Zeroing the mark here lets the next tick or pause save whatever the new track
            // reports, even if that is lower than the old track's position.
            this._resumeSeek.OnTrackChanged();
            lock (this._resumeLock)
            {
                this._lastResumeTrackUrl = fileUrl;
                this._lastResumePositionMs = 0;
            }
        }

        // Mirrors native sticky resume; late resume publishes must not lower it.
        public void OnResumeSaveTick()
        {
            try
            {
                var url = this._apiAdapter.NowPlaying_GetFileUrl();
                var pos = this._apiAdapter.Player_GetPosition();

                if (string.IsNullOrEmpty(url) || pos <= 0)
                {
                    return;
                }

                var shouldSave = false;
                lock (this._resumeLock)
                {
                    // A URL that does not match the mark starts a new mark at 0, so the first
                    // positive reading on a new track is saved.
                    if (!PathComparer.Instance.Equals(url, this._lastResumeTrackUrl))
                    {
                        this._lastResumeTrackUrl = url;
                        this._lastResumePositionMs = 0;
                    }

                    // Only forward progress is saved. Example: ticks reading 30000 then 20000 ms
                    // on one track save the first and skip the second.
                    if (pos > this._lastResumePositionMs)
                    {
                        this._lastResumePositionMs = pos;
                        shouldSave = true;
                    }
                }

                if (shouldSave)
                {
                    this._controller.SaveResumeData(url, pos);
                }
            }
            catch (Exception ex)
            {
                // Timer callback — must not crash the plugin.
                _logger.Debug("Resume save tick error: {Message}", ex.Message);
            }
        }

        public void SaveFinalPosition()
        {
            try
            {
                // Disposing ResumeSeek comes first. If it throws, the catch skips the final save
                // entirely.
                this._resumeSeek.Dispose();

                var url = this._apiAdapter?.NowPlaying_GetFileUrl();
                // The null-conditional reads treat a missing adapter as no URL and position 0,
                // which ends in no save.
                var pos = this._apiAdapter?.Player_GetPosition() ?? 0;

                // Teardown on shutdown has the same finer-resume-wins rule.
                lock (this._resumeLock)
                {
                    if (PathComparer.Instance.Equals(url, this._lastResumeTrackUrl) && this._lastResumePositionMs > pos)
                    {
                        pos = this._lastResumePositionMs;
                    }
                }

                if (!string.IsNullOrEmpty(url) && pos > 0)
                {
                    this._controller?.SaveResumeData(url, pos);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Error saving final resume position: {Message}", ex.Message);
            }
        }
    }
}
