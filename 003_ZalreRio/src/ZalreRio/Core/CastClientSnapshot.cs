/*
 * Holds one cast receiver's reported state and normalizes it when constructed: unknown queue
 * policies, negative sequences and idle-mode fields that don't fit version 1 become null, 0 or
 * false. Playback data is kept only when it belongs to the same session. At rebuilds the snapshot
 * for a later clock reading, recomputing freshness and the estimated position from the time since
 * ReceivedUtc while carrying the stored values over.
 */
using System;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    public sealed class CastClientSnapshot
    {
        public string Address { get; }
        public string Name { get; }
        public string ReceiverId { get; }
        public string SessionId { get; }
        public string PlayerState { get; }
        public string QueueMode { get; }
        public bool MusicBeeOwned { get; }
        public bool? ReportedMusicBeeOwned { get; }
        public CastControllerIdentity Controller { get; }
        public string StartSource { get; }
        public int ConnectedIdleVersion { get; }
        public string DestinationId { get; }
        public bool IdlePlaybackAvailable { get; }
        public string RemoteQueuePolicy { get; }
        public long? AdmissionSequence { get; }
        public double? Volume { get; }
        public bool? Muted { get; }
        public DateTime ReceivedUtc { get; }
        public bool IsFresh { get; }
        public CastPlaybackSnapshot Playback { get; }
        public long? EstimatedPositionMs { get; }

        internal CastClientSnapshot(string address, string name, string receiverId, string sessionId,
            string playerState, double? volume, bool? muted, DateTime receivedUtc, bool isFresh,
            CastPlaybackSnapshot playback, TimeSpan elapsed, string queueMode = null,
            long? admissionSequence = null, string remoteQueuePolicy = null, bool? musicBeeOwned = null,
            int connectedIdleVersion = 0, bool idlePlaybackAvailable = false, string destinationId = null,
            CastControllerIdentity controller = null, string startSource = "unknown",
            bool? reportedMusicBeeOwned = null)
        {
            Address = address; Name = name; ReceiverId = receiverId; SessionId = sessionId;
            ReportedMusicBeeOwned = reportedMusicBeeOwned;
            Controller = controller; StartSource = CastControllerIdentity.Source(startSource);
            // Keeps sequences of zero or more; a negative value becomes null, and a null input
            // stays null because the lifted comparison is false.
            AdmissionSequence = admissionSequence >= 0 ? admissionSequence : null;
            PlayerState = playerState; QueueMode = queueMode;
            Volume = volume; Muted = muted;
            // When no ownership flag is passed, ownership follows the queue mode, and only the
            // exact string "dedicated" counts.
            MusicBeeOwned = musicBeeOwned ?? queueMode == "dedicated";
            ConnectedIdleVersion = connectedIdleVersion == 1 ? 1 : 0;
            DestinationId = connectedIdleVersion == 1 ? destinationId : null;
            // Reads the already-normalized ConnectedIdleVersion and ownership flag, so idle
            // playback is offered only for an owned version-1 client.
            IdlePlaybackAvailable = ConnectedIdleVersion == 1 && idlePlaybackAvailable && MusicBeeOwned;
            RemoteQueuePolicy = remoteQueuePolicy == "fifo" || remoteQueuePolicy == "lifo" ||
                remoteQueuePolicy == "always-tail" ? remoteQueuePolicy : null;
            ReceivedUtc = receivedUtc; IsFresh = isFresh;
            // Playback from another session is discarded by ordinal comparison, which also leaves
            // EstimatedPositionMs null.
            Playback = playback != null && string.Equals(playback.SessionId, sessionId,
                StringComparison.Ordinal) ? playback : null;
            EstimatedPositionMs = Playback?.EstimatePositionMs(playerState, elapsed, isFresh);
        }

        internal CastClientSnapshot At(DateTime now)
        {
            TimeSpan elapsed = now - ReceivedUtc;
            // Fresh means the clock has not gone backwards and less than 30 seconds have passed:
            // received at 12:00:00, the snapshot is fresh at 12:00:29 and stale at 12:00:30.
            return new CastClientSnapshot(Address, Name, ReceiverId, SessionId, PlayerState, Volume, Muted,
                ReceivedUtc, now >= ReceivedUtc && elapsed < TimeSpan.FromSeconds(30), Playback, elapsed,
                QueueMode, AdmissionSequence, RemoteQueuePolicy, MusicBeeOwned, ConnectedIdleVersion,
                IdlePlaybackAvailable, DestinationId, Controller, StartSource, ReportedMusicBeeOwned);
        }

        /// <summary>
        /// Returns the value only for one of five exact upper-case states; any other spelling,
        /// including lower case, yields null.
        /// </summary>
        public static string KnownPlayerState(string value)
        {
            return value == "PLAYING" || value == "PAUSED" || value == "BUFFERING" ||
                value == "IDLE" || value == "CONNECTING" ? value : null;
        }
    }
}
