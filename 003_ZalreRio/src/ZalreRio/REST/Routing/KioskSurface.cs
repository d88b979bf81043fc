using System;

namespace ZalreRio.REST.Routing
{

    /// <summary>
    /// The kiosk <em>player surface</em> — made a single
    /// shared policy. The kiosk renders the full
    /// player, so it is fed its own policy rather than the party/guest
    /// exemption.
    /// </summary>
    public static class KioskSurface
    {
        /// <summary>
        /// API paths the kiosk surface reaches, matched by prefix.
        /// </summary>
        public static bool IsApiCall(string pathLower)
        {
            // These are plain prefix tests on an already-lowercased path. "/playlist" also covers
            // "/playlists". "/stream/" and "/system/" need the slash, and only "/ping" must match
            // exactly.
            return pathLower.StartsWith("/nowplaying") ||
                   pathLower.StartsWith("/player") ||
                   pathLower.StartsWith("/queue") ||
                   pathLower.StartsWith("/partymode") ||
                   pathLower.StartsWith("/library") ||
                   pathLower.StartsWith("/playlist") ||
                   pathLower.StartsWith("/stream/") ||
                   pathLower.StartsWith("/autoq") ||
                   pathLower.StartsWith("/influences") ||
                   pathLower.StartsWith("/banlist") ||
                   pathLower.StartsWith("/shuffle") ||
                   pathLower.StartsWith("/devices") ||
                   pathLower.StartsWith("/cast") ||
                   pathLower == "/ping" ||
                   pathLower.StartsWith("/system/");
        }
    }
}
