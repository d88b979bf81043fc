/*
 * Stands in for IMBXSyncApi when the sync module is absent. It reports itself unavailable, returns
 * empty lists and zero deltas, and answers every operation request with null or false. GetStatus
 * still echoes the sync role and enabled flag from the settings.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// No-op implementation of IMBXSyncApi used when the MBXS module is absent.
    ///
    /// Returns empty arrays and null values; IsAvailable is always false.
    /// </summary>
    public class MBXSyncApiStub : IMBXSyncApi
    {
        private readonly HubSettings _settings;
        /// <summary>
        /// Created once per instance and never changed, so repeated GetStatus calls report the same
        /// id, while separate instances report different ids.
        /// </summary>
        private readonly string _nodeId;

        public MBXSyncApiStub(HubSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // "N" formats the GUID as 32 hex digits without hyphens, and the first 12 of them are
            // kept.
            _nodeId = Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public bool IsAvailable => false;

        public SyncStatus GetStatus()
        {
            return new SyncStatus
            {
                Available = false,
                NodeId = _nodeId,
                NodeName = Environment.MachineName,
                Role = _settings.SyncRole ?? "island",
                Enabled = _settings.SyncEnabled,
                Version = "0.6.0-stub",
                Message = "MBXS module not yet implemented. This is a stub response for v0.6 API integration.",
                LibraryPath = string.Empty,
                SharePath = string.Empty
            };
        }

        public PeerInfo[] GetPeers() => new PeerInfo[0];
        public PeerInfo[] DiscoverPeers() => new PeerInfo[0];

        /// <summary>
        /// The requested since is echoed back with zero counts and empty, non-null arrays; peerId
        /// is not used.
        /// </summary>
        public DeltaInfo GetDelta(string peerId, DateTime since)
        {
            return new DeltaInfo
            {
                Since = since,
                AddedCount = 0,
                ModifiedCount = 0,
                DeletedCount = 0,
                Added = new string[0],
                Modified = new string[0],
                Deleted = new string[0]
            };
        }

        public SyncOperation[] GetOperations() => new SyncOperation[0];
        /// <summary>
        /// Lookups and StartSync return null, so callers must check the result before using it.
        /// </summary>
        public SyncOperation GetOperation(string syncId) => null;
        public SyncOperation StartSync(StartSyncRequest request) => null;
        public bool StopSync(string syncId) => false;
    }
}
