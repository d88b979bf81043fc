/*
 * Declares the queue contract for shuffle state, the ban list and genre or artist influences,
 * together with the plain data types it returns. It also holds an inert implementation for when
 * the queue plugin cannot be used.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The queue plugin's shuffle, ban-list and influence surface, as the hub calls it
    /// (MBXQueueApiStub, MBXQApiReflectionWrapper, JALMEVIOQueueApiNative).
    /// </summary>
    public interface IMBXQueueApi
    {
        /// <summary>
        /// Callers can check this before relying on the other results; the stub reports false.
        /// </summary>
        bool IsAvailable { get; }
        ShuffleStatus GetShuffleStatus();
        bool ResetShuffleCycle();
        string[] GetPlayedTracks();
        string[] GetRemainingTracks();
        BannedTrack[] GetBanList();
        bool BanTrack(string fileUrl, string reason);
        bool UnbanTrack(string fileUrl);
        InfluenceInfo[] GetInfluences();
        bool AddInfluence(string type, string target, string value);
        bool RemoveInfluence(string target, string value);
        bool ClearInfluences();
        CurrentTrackInfluence GetCurrentTrackInfluence();
    }

    /// <summary>
    /// Counters for one shuffle cycle; the stub returns them all as zero or false.
    /// </summary>
    public class ShuffleStatus
    {
        public bool Enabled { get; set; }
        public int TotalTracks { get; set; }
        public int PlayedCount { get; set; }
        public int RemainingCount { get; set; }
        public double PercentComplete { get; set; }
        /// <summary>
        /// Nullable, so a cycle with no recorded start can be told apart; the stub leaves it null.
        /// </summary>
        public DateTime? CycleStarted { get; set; }
    }

    public class BannedTrack
    {
        public string Url { get; set; }
        public string Reason { get; set; }
        public DateTime BannedAt { get; set; }
    }

    public class InfluenceInfo
    {
        public string Type { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class CurrentTrackInfluence
    {
        public string Genre { get; set; }
        public string Artist { get; set; }
        public string GenreInfluence { get; set; }
        public string ArtistInfluence { get; set; }
    }

    /// <summary>
    /// Every query returns an empty array or a zeroed object rather than null, and every change
    /// returns false, so callers need no null checks.
    /// </summary>
    public class MBXQueueApiStub : IMBXQueueApi
    {
        public bool IsAvailable => false;

        public ShuffleStatus GetShuffleStatus() => new ShuffleStatus
        {
            Enabled = false,
            TotalTracks = 0,
            PlayedCount = 0,
            RemainingCount = 0,
            PercentComplete = 0
        };

        public bool ResetShuffleCycle() => false;
        public string[] GetPlayedTracks() => new string[0];
        public string[] GetRemainingTracks() => new string[0];

        /// <summary>
        /// These members are not in IMBXQueueApi and can only be reached through the concrete stub
        /// type.
        /// </summary>
        public int UnplayedVersion => 0;
        public bool MarkTrackPlayed(string fileUrl) => false;
        public bool IsShuffleComplete() => false;
        public bool RefreshShufflePool() => false;

        public BannedTrack[] GetBanList() => new BannedTrack[0];
        public bool IsBanned(string fileUrl) => false;
        public bool BanTrack(string fileUrl, string reason) => false;
        public bool UnbanTrack(string fileUrl) => false;
        public int BanListVersion => 0;

        public InfluenceInfo[] GetInfluences() => new InfluenceInfo[0];
        public bool AddInfluence(string type, string target, string value) => false;
        public bool RemoveInfluence(string target, string value) => false;
        public bool ClearInfluences() => false;
        public bool HasNegativeInfluence(string genre, string artist) => false;
        /// <summary>
        /// Returns a new object with every property null instead of returning null.
        /// </summary>
        public CurrentTrackInfluence GetCurrentTrackInfluence() => new CurrentTrackInfluence();
    }
}
