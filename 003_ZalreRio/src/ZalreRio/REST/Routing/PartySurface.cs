using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.REST.Routing
{

    /// <summary>
    /// The restricted <em>party surface</em> — the pages, assets and API
    /// group that must stay reachable while party mode is active.
    /// <para>The access gates and the TCP-connect accept path all need this
    /// one surface definition, so guests are not rejected at connect by one
    /// surface while the HTTP gates admit them on another.</para>
    /// </summary>
    public static class PartySurface
    {
        // File extensions of the static assets the party surface serves.
        public static readonly HashSet<string> ResourceExtensions = BuildResourceExtensions();

        /// <summary>True if <paramref name="pathLower"/> names a static party-page asset.</summary>
        public static bool IsResource(string pathLower)
        {
            // Only the extension is tested, so any path ending in one of these counts, whatever
            // its directory. A path with no extension yields "", which is not in the set.
            return ResourceExtensions.Contains(Path.GetExtension(pathLower));
        }

        /// <summary>True if <paramref name="pathLower"/> is one of the party pages.</summary>
        public static bool IsPartyPage(string pathLower)
        {
            // A prefix test, so it covers "/pages/partymode", everything under it and any sibling
            // that starts with the same text.
            return pathLower.StartsWith("/pages/partymode");
        }

        /// <summary>
        /// The party-mode API group — the prefixes that stay reachable while
        /// the mode is active.
        /// </summary>
        public static bool IsPartyApi(string pathLower)
        {
            // This mixes prefixes with exact matches. "/radio/" needs the slash. Only the listed
            // /autoq paths qualify. "/system/client-log", "/ping" and "/ws" must match exactly.
            return pathLower.StartsWith("/partymode") ||
                   pathLower.StartsWith("/nowplaying") ||
                   pathLower.StartsWith("/queue") ||
                   pathLower.StartsWith("/player") ||
                   pathLower.StartsWith("/playlists") ||
                   pathLower.StartsWith("/library") ||
                   pathLower.StartsWith("/podcasts") ||
                   pathLower.StartsWith("/radio/") ||
                   pathLower.StartsWith("/influences") ||
                   pathLower.StartsWith("/autoq/moods") ||
                   pathLower.StartsWith("/autoq/similar") ||
                   pathLower.StartsWith("/autoq/react") ||
                   pathLower == "/autoq/status" ||
                   pathLower == "/autoq/reactions" ||
                   pathLower == "/autoq/stats" ||
                   pathLower.StartsWith("/autoq/taste-explorer") ||
                   pathLower.StartsWith("/autoq/vibe-list") ||
                   pathLower == "/system/client-log" ||
                   pathLower == "/ping" ||
                   pathLower == "/ws";
        }

        /// <summary>True if <paramref name="pathLower"/> survives during party mode.</summary>
        public static bool IsExemptDuringParty(string pathLower)
        {
            // Passing any one of the three tests exempts the path.
            return IsPartyPage(pathLower) || IsResource(pathLower) || IsPartyApi(pathLower);
        }

        private static HashSet<string> BuildResourceExtensions()
        {
            // The set is case-insensitive, so ".CSS" matches even when the caller did not
            // lowercase the path.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(".css"); set.Add(".js"); set.Add(".png"); set.Add(".jpg");
            set.Add(".svg"); set.Add(".ico"); set.Add(".woff"); set.Add(".woff2");
            return set;
        }
    }
}
