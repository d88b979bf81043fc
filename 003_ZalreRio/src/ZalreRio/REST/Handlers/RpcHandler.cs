using System;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>The MusicBee library calls shared by the hub's readers.</summary>
    public static class RpcHandler
    {
        /// <summary>MusicBee's library and playlist queries keep one cursor per process: every walk holds this lock.</summary>
        public static readonly object CursorLock = new object();

        /// <summary>Library_QueryFilesEx under the cursor lock; false when MusicBee refuses or throws.</summary>
        public static bool QueryFilesEx(IMusicBeeApi api, string query, out string[] files)
        {
            files = null;
            if (api == null) return false;
            lock (CursorLock)
            {
                try { return api.Library_QueryFilesEx(query, out files); }
                catch (Exception ex)
                {
                    HubLogger.GetLogger("RPC").Warn("Library_QueryFilesEx failed: {Error}", ex.Message);
                    files = null;
                    return false;
                }
            }
        }
    }
}
