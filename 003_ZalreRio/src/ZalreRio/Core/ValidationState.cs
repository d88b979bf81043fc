/*
 * Plain settable data types that together describe a snapshot: player settings, the track playing
 * and the queue position, with the time it was taken. None of them validates or fills in its
 * values.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// What was actually playing and how the player was set, captured at a moment in time.
    /// </summary>
    public class ValidationState
    {
        /// <summary>
        /// Each new instance starts with "1.0"; every other member stays null or zero until it is
        /// set.
        /// </summary>
        public string Version { get; set; } = "1.0";
        public DateTime Timestamp { get; set; }
        public ValidationPlayerState Player { get; set; }
        public ValidationNowPlayingState NowPlaying { get; set; }
        public ValidationQueueState Queue { get; set; }
    }

    public class ValidationPlayerState
    {
        public string State { get; set; }
        public float Volume { get; set; }
        public bool Muted { get; set; }
        public int Position { get; set; }
        public bool Shuffle { get; set; }
        public string Repeat { get; set; }
    }

    public class ValidationNowPlayingState
    {
        public string FileUrl { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public int Duration { get; set; }
        public float Rating { get; set; }
    }

    public class ValidationQueueState
    {
        /// <summary>
        /// Together with TotalTracks this places the current track in the queue; no range is
        /// checked here.
        /// </summary>
        public int CurrentIndex { get; set; }
        public int TotalTracks { get; set; }
    }
}
