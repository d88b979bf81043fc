/*
 * Defines the library-sync contract and the plain data types it exchanges: a node status, peers, a
 * change delta since a given time, and sync operations identified by SyncId. A StartSyncRequest
 * drives StartSync, while StopSync takes only the operation's id string, the same value a
 * StopSyncRequest body carries. The types hold no logic, so every rule about valid values is up to
 * the implementer.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The MBXS library-sync surface behind /sync/* (MBXSyncApiStub while the module is absent).
    /// </summary>
    public interface IMBXSyncApi
    {
        bool IsAvailable { get; }
        SyncStatus GetStatus();
        PeerInfo[] GetPeers();
        PeerInfo[] DiscoverPeers();
        DeltaInfo GetDelta(string peerId, DateTime since);
        SyncOperation[] GetOperations();
        SyncOperation GetOperation(string syncId);
        SyncOperation StartSync(StartSyncRequest request);
        bool StopSync(string syncId);
    }

    public class SyncStatus
    {
        public bool Available { get; set; }
        public string NodeId { get; set; }
        public string NodeName { get; set; }
        public string Role { get; set; }
        public bool Enabled { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public string LibraryPath { get; set; }
        public string SharePath { get; set; }
    }

    public class PeerInfo
    {
        public string PeerId { get; set; }
    }

    public class DeltaInfo
    {
        public DateTime Since { get; set; }
        /// <summary>
        /// The three counts are set separately from the Added, Modified and Deleted arrays below,
        /// so nothing here keeps a count equal to its array's length.
        /// </summary>
        public int AddedCount { get; set; }
        public int ModifiedCount { get; set; }
        public int DeletedCount { get; set; }
        public string[] Added { get; set; }
        public string[] Modified { get; set; }
        public string[] Deleted { get; set; }
    }

    public class SyncOperation
    {
        public string SyncId { get; set; }
    }

    /// <summary>Body of POST /sync/start, /sync/pull and /sync/push.</summary>
    public class StartSyncRequest
    {
        public string PeerId { get; set; }
        /// <summary>"pull" or "push".</summary>
        public string Direction { get; set; }
        /// <summary>"mirror" or "selective".</summary>
        public string Mode { get; set; }
        /// <summary>
        /// No member here checks Direction or Mode against their listed values or ties Folders to a
        /// mode, so that checking is up to whatever implements StartSync.
        /// </summary>
        public string[] Folders { get; set; }
    }

    /// <summary>Body of POST /sync/stop.</summary>
    public class StopSyncRequest
    {
        public string SyncId { get; set; }
    }
}
