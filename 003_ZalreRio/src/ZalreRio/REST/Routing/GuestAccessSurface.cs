/*
 * Decides whether a request belongs to the guest surface by matching its method and normalized
 * path against two fixed path sets, plus a few literal and pattern checks. Classify calls
 * Normalize first, so callers may pass raw paths with a query string, the version prefix or mixed
 * case. A Bootstrap result covers pages and probes reachable before a guest authenticates. An
 * Authenticated result covers reads and a few writes, and every other request yields None.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalreRio.REST.Routing
{

    /// <summary>
    /// The guest capability surface, enumerated as an explicit allow-list
    /// (Member ACLs, v3.0 §6.1). Shared by the server gate and the route-policy
    /// test so the two agree by construction.
    /// </summary>
    public static class GuestAccessSurface
    {
        /// <summary>
        /// Paths a guest may GET with no authentication. They are compared after Normalize, so each
        /// entry is written in lower case without the version prefix.
        /// </summary>
        private static readonly HashSet<string> Bootstrap;
        /// <summary>
        /// Paths a guest may GET once authenticated; the set is filled at type initialization and
        /// never changed afterwards.
        /// </summary>
        private static readonly HashSet<string> Reads;

        static GuestAccessSurface()
        {
            Bootstrap = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "/pages/partymode",
                "/pages/partymode/",
                "/pages/partymode/index.html",
                "/pages/partymode/guest.html",
                "/pages/partymode/shared.js",
                "/pages/partymode/guest-worker.js",
                "/pages/components/window-chrome.css",
                "/partymode/status",
                "/partymode/role",
            };
            Reads = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "/nowplaying", "/nowplaying/artwork", "/queue", "/queue/current",
                "/library/search", "/library/artists", "/library/albums",
                "/library/genres", "/library/files", "/playlists", "/podcasts",
                "/podcasts/episodes", "/radio/stations", "/autoq/moods",
                "/autoq/moods/browse", "/autoq/similar", "/autoq/taste-explorer",
                "/autoq/vibe-list", "/autoq/status", "/autoq/reactions", "/autoq/stats",
                "/influences", "/influences/current", "/partymode/feed",
                "/partymode/requests", "/partymode/qr", "/pages/partymode/leaderboard.html",
            };
        }

        /// <summary>
        /// Classifies a request by method and path against the guest surface.
        /// </summary>
        public static GuestRouteAccess Classify(string method, string path)
        {
            path = Normalize(path);

            // The method comparison is ordinal and case-sensitive, so "get" matches none of these
            // branches and falls through to None.
            if (method == "GET" && Bootstrap.Contains(path))
                return GuestRouteAccess.Bootstrap;

            if (method == "POST" && path == "/partymode/validate")
                return GuestRouteAccess.Bootstrap;

            if (method == "GET")
            {
                // The pattern admits exactly one segment between playlists and files:
                // "/playlists/42/files" matches, but "/playlists/a/b/files" does not.
                if (Reads.Contains(path) || System.Text.RegularExpressions.Regex.IsMatch(path, "^/playlists/[^/]+/files$"))
                    return GuestRouteAccess.Authenticated;
            }

            if (method == "POST")
            {
                if (path == "/partymode/request" ||
                    path == "/partymode/vote" ||
                    path == "/autoq/react" ||
                    path == "/system/client-log")
                    return GuestRouteAccess.Authenticated;
            }

            return GuestRouteAccess.None;
        }

        public static string Normalize(string path)
        {
            if (path == null) return "";
            // The query string is cut first, so "/API/V1/Queue?x=1" becomes "/API/V1/Queue", then
            // "/Queue", then "/queue". Only "/api/v1" is removed and its trailing slash is kept,
            // so a bare "/api/v1" stays as it is.
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            // Strip the API version prefix
            if (path.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase)) path = path.Substring("/api/v1".Length);
            return path.ToLowerInvariant();
        }
    }
}
