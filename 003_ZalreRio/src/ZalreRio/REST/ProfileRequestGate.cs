// ZalreRio.REST.ProfileRequestGate - authoritative per-request enforcement of
// the selected client-access profile.
//
// It enforces two properties:
//
//   1. Admission: the peer must be admitted by AccessProfilePolicy.
//   2. Capability: a guest-only peer may only issue the guest participation
//      vocabulary, must present a valid party PIN by
//      AccessControl.CheckPartyPin and may not hold DJ access.
//      Administration paths are host-local.

using System.Net;
using System.Collections.Generic;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    /// <summary>
    /// Stateless apart from its logger and fixed route tables. Classify maps a method and path to a
    /// ProfileAction. Decide maps settings, peer facts and that action to a verdict without
    /// touching the request. Check applies the verdict to a live request, runs the guest PIN and
    /// role checks itself and writes any 403.
    /// </summary>
    public static class ProfileRequestGate
    {
        /// <summary>
        /// Used only by Refuse, so every refusal is logged, at debug level.
        /// </summary>
        private static readonly Logger Log = HubLogger.GetLogger("AccessProfile");

        // Playback control routes whose GET forms are reads.
        private static readonly HashSet<string> Controls =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                // dashboard playback/transport/reactions
                "/autoq/start", "/autoq/stop", "/autoq/reset", "/autoq/vibe-list/refresh",
                "/autoq/refresh-queue", "/autoq/dice", "/autoq/dice/select",
                "/autoq/radio/start", "/autoq/radio/stop", "/autoq/radio/flow",
                "/autoq/radio/tightness", "/autoq/radio/generate", "/autoq/radio/connect",
                "/autoq/radio/connect/queue",
                "/autoq/send", "/autoq/pick", "/autoq/unban",
                "/autoq/mood", "/shuffle/reset", "/influences", "/influences/clear",
                "/dashboard/play", "/dashboard/pause", "/dashboard/stop",
                "/dashboard/next", "/dashboard/prev", "/dashboard/previous",
                "/dashboard/volup", "/dashboard/voldown", "/dashboard/volup1", "/dashboard/voldown1",
                "/dashboard/mute", "/dashboard/shuffle", "/dashboard/shuffle-off",
                "/dashboard/autodj", "/dashboard/repeat", "/dashboard/playlist", "/dashboard/mood",
                "/dashboard/refresh-queue", "/dashboard/influence/genre/up", "/dashboard/influence/genre/down",
                "/dashboard/influence/artist/up", "/dashboard/influence/artist/down",
                "/dashboard/react/fire", "/dashboard/react/heart", "/dashboard/react/like", "/dashboard/react/dislike",
                // player transport
                "/player/playpause", "/player/play-pause", "/player/play", "/player/pause", "/player/stop",
                "/player/next", "/player/previous", "/player/next-album", "/player/previous-album",
                "/player/volume", "/player/mute", "/player/position", "/player/shuffle", "/player/repeat",
                "/player/stopaftercurrent", "/player/autodj/start", "/player/autodj/stop",
                "/player/equaliser", "/player/equalizer", "/player/dsp", "/player/crossfade",
                "/player/replaygain", "/player/scrobble", "/player/queue-random", "/player/queuerandom",
                // queue mutation
                "/queue/add", "/queue/clear", "/queue/playnow", "/queue/play", "/queue/move",
                "/queue/play-library-shuffled", "/queue/projection",
                // host audio
                "/devices/audio/volume", "/devices/audio/mute", "/mixer/volume", "/mixer/mute",
            };

        // Fixed-path reads, admitted for GET only.
        private static readonly HashSet<string> Reads =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "/", "/dashboard", "/ping", "/health", "/search", "/search/history", "/search/saved",
                "/player/status", "/player/autodj", "/player/stopaftercurrent",
                "/player/output-devices", "/player/show-time-remaining",
                "/player/show-rating-track", "/player/show-rating-love", "/player/button-enabled",
                "/nowplaying", "/nowplaying/artwork", "/nowplaying/lyrics", "/nowplaying/position",
                "/nowplaying/property", "/nowplaying/tag", "/nowplaying/artwork-url",
                "/nowplaying/downloaded-artwork", "/nowplaying/downloaded-artwork-url",
                "/nowplaying/downloaded-lyrics", "/nowplaying/artist-picture",
                "/nowplaying/artist-thumbnail", "/nowplaying/artist-picture-urls",
                "/nowplaying/is-soundtrack", "/nowplaying/soundtrack-pictures",
                "/nowplaying/spectrum", "/nowplaying/sound-graph", "/nowplaying/sound-graph-ex",
                "/nowplaying/peak", "/queue", "/queue/current", "/queue/next-index",
                "/queue/has-prior", "/queue/has-following",
                "/library/files", "/library/artists", "/library/album-artists", "/library/albums",
                "/library/albums/detailed", "/library/albums/unheard", "/library/recent", "/library/genres",
                "/library/slices", "/library/albums/with-pdf", "/library/albums/with-video",
                "/library/albums/by-artist", "/library/videos", "/library/inbox", "/library/audiobooks",
                "/library/search", "/library/search/syntax", "/library/no-artwork",
                "/playlists", "/podcasts", "/podcasts/episodes", "/radio/stations",
                "/system/features", "/system/capabilities", "/system/hub-neighbors",
                "/system/custom-tag-names", "/system/sort-registry",
                "/devices/audio/outputs", "/devices/audio/volume", "/devices/endpoints",
                "/mixer/volume", "/mixer/mute",
                "/autoq/stations", "/autoq/programs",
                "/charms/pages", "/charms/capabilities", "/charms/services",
                "/manifest.webmanifest", "/favicon.ico", "/favicon.png", "/apple-touch-icon.png",
                "/apple-touch-icon-precomposed.png", "/sw.js", "/pages", "/pages/",
            };

        /// <summary>
        /// Registered GET routes that are reads, consulted when Classify
        /// leaves a registered route unclassified.
        /// </summary>
        private static readonly HashSet<string> RegisteredReads =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "/", "/api", "/apple-touch-icon-precomposed.png", "/apple-touch-icon.png", "/autoq/autocal/candidates", "/autoq/banned", "/autoq/edges/coverage", "/autoq/mood-cache/status", "/autoq/mood-tag-progress", "/autoq/moods", "/autoq/moods.json", "/autoq/moods/browse", "/autoq/programs", "/autoq/radio", "/autoq/reactions", "/autoq/settings", "/autoq/similar", "/autoq/stations", "/autoq/stats", "/autoq/status", "/autoq/taste-explorer", "/autoq/track-mood", "/autoq/tune/blend", "/autoq/tune/flags", "/autoq/tune/pair", "/autoq/tune/scores", "/autoq/tune/source-pair", "/autoq/vibe-list", "/banlist", "/changelog", "/charms/capabilities", "/charms/pages", "/charms/services", "/dashboard", "/device.xml", "/devices/audio/outputs", "/devices/audio/volume", "/devices/endpoints", "/diag", "/diag/autoq/picks", "/diag/zalrerio", "/diag/perf", "/diag/search", "/docs", "/favicon.ico", "/favicon.png", "/fields/providers", "/influences", "/influences/current", "/library/album-artists", "/library/albums", "/library/albums/by-artist", "/library/albums/detailed", "/library/albums/unheard", "/library/albums/with-pdf", "/library/albums/with-video", "/library/artists", "/library/audiobooks", "/library/cuetest", "/library/evaluate", "/library/files", "/library/files/raw", "/library/genres", "/library/inbox", "/library/no-artwork", "/library/recent", "/library/search", "/library/search/syntax", "/library/slices", "/library/videos", "/llms.txt", "/manifest.webmanifest", "/mb/localisation", "/mb/plugin-views", "/mb/visualisers", "/mb/window-handle", "/media/images/categories", "/media/settings", "/media/videos/categories", "/mixer/mute", "/mixer/settings", "/mixer/volume", "/nowplaying", "/nowplaying/artist-picture", "/nowplaying/artist-picture-urls", "/nowplaying/artist-thumbnail", "/nowplaying/artwork", "/nowplaying/artwork-url", "/nowplaying/downloaded-artwork", "/nowplaying/downloaded-artwork-url", "/nowplaying/downloaded-lyrics", "/nowplaying/is-soundtrack", "/nowplaying/lyrics", "/nowplaying/peak", "/nowplaying/position", "/nowplaying/property", "/nowplaying/sound-graph", "/nowplaying/sound-graph-ex", "/nowplaying/soundtrack-pictures", "/nowplaying/spectrum", "/nowplaying/tag", "/pages", "/pages/", "/partymode/feed", "/partymode/qr", "/partymode/requests", "/partymode/role", "/partymode/status", "/ping", "/player/autodj", "/player/button-enabled", "/player/output-devices", "/player/show-rating-love", "/player/show-rating-track", "/player/show-time-remaining", "/player/status", "/player/stopaftercurrent", "/playlists", "/podcasts", "/podcasts/episodes", "/queue", "/queue/current", "/queue/has-following", "/queue/has-prior", "/queue/next-index", "/radio/stations", "/search", "/search/history", "/search/saved", "/shuffle/played", "/shuffle/remaining", "/shuffle/status", "/status", "/sw.js", "/system/capabilities", "/system/client-ip", "/system/custom-tag-names", "/system/features", "/system/hub-neighbors", "/system/metrics", "/system/network-setup", "/system/ping", "/system/search-index", "/system/sort-registry", "/system/status", "/system/uptime", "/system/version", "/test/websocket",
            };

        /// <summary>
        /// Registered route patterns of the same reads, compared as
        /// registered.
        /// </summary>
        private static readonly HashSet<string> ReadPatterns =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "/charms/{param}", "/icons/{param}", "/library/fan-art/{param}", "/library/file/{param}", "/library/video/{param}", "/pages/{param}", "/stream/{param}", "^/autoq/mood-by-hash/([0-9a-fA-F]+)$",
                "^/autoq/programs/([^/]+)$", "^/autoq/stations/([^/]+)/influences$", "^/autoq/stations/([^/]+)$", "^/devices/endpoint/([^/]+)/sources$", "^/devices/endpoint/([^/]+)/volume$", "^/fields/([^/]+)/coverage$", "^/fields/([^/]+)/track$", "^/library/artist/(.+)/picture$",
                "^/library/artist/(.+)/pictures/(\\d+)$", "^/library/artist/(.+)/pictures$", "^/library/artist/(.+)/similar$", "^/library/artist/(.+)/thumbnail$", "^/library/file/(.+)/artwork-count$", "^/library/file/(.+)/artwork-url$", "^/library/file/(.+)/artwork$", "^/library/file/(.+)/device-id$",
                "^/library/file/(.+)/fan-art$", "^/library/file/(.+)/has-pdf$", "^/library/file/(.+)/lyrics$", "^/library/file/(.+)/pdf$", "^/library/file/(.+)/setlist$", "^/library/file/(.+)/videos$", "^/media/images/([^/]+)/file/(.+)$", "^/media/images/([^/]+)/next$",
                "^/media/images/([^/]+)$", "^/media/videos/([^/]+)/file/(.+)$", "^/media/videos/([^/]+)/next$", "^/media/videos/([^/]+)$", "^/nowplaying/artist-pictures/(\\d+)$", "^/playlists/(.+)/files$", "^/podcasts/([^/]+)/artwork$", "^/podcasts/([^/]+)/episodes/(\\d+)$",
                "^/podcasts/([^/]+)/episodes$", "^/podcasts/([^/]+)$", "^/queue/(\\d+)/property$", "^/queue/(\\d+)/tag$", "^/queue/(\\d+)/url$", "^/search/saved/([^/]+)/results$", "^/search/saved/([^/]+)$",
            };

        /// <summary>
        /// Classify runs first and only its Unclassified result reaches the literal lookups below,
        /// so no fallback table entry can override a decision Classify already made.
        /// </summary>
        internal static ProfileAction ClassifyRegistration(string method, string path)
        {
            // Classify normalizes its own copy of the path; the fallback checks after this still
            // see the string exactly as passed in.
            var action = Classify(method, path);
            // For example /system/network-setup is listed in RegisteredReads, but Classify has
            // already returned Administration for it, so the table entry is never reached.
            if (action != ProfileAction.Unclassified) return action;
            // Fallback for registered routes Classify leaves unclassified:
            // registered reads, the queue-item DELETE and the RPC tools.
            // Anything else stays unclassified.
            if (method == "GET"
                && (RegisteredReads.Contains(path) || ReadPatterns.Contains(path)))
                return ProfileAction.Read;
            // Compared against the pattern text itself, so only a registration written exactly as
            // this regex string becomes PlayerQueue; a concrete path such as /queue/3 does not
            // match.
            if (method == "DELETE" && path == AfterControlPattern)
                return ProfileAction.PlayerQueue;
            // Ordinal prefix test on the unnormalized path, and for POST only, unlike the
            // method-independent /rpc/ check inside Classify.
            if (method == "POST"
                && path.StartsWith("/rpc/", System.StringComparison.Ordinal))
                return ProfileAction.Rpc;
            // Decide treats Unclassified like administration when the profile restricts remote
            // administration, so a registration left here is host-local under that profile.
            return ProfileAction.Unclassified;
        }

        /// <summary>
        /// Pattern text of the per-item queue route as registered, matched by string equality in
        /// ClassifyRegistration.
        /// </summary>
        private const string AfterControlPattern =
            "^/queue/(\\d+)$";

        /// <summary>
        /// Classify a normalized path for the selected profile.
        /// Order matters: administration paths win first, then RPC, the
        /// nonmutating POST reads, library and playlist writes, the guest
        /// participation vocabulary, the fixed control vocabulary and the
        /// declared reads. Everything left is unclassified.
        /// </summary>
        public static ProfileAction Classify(string method, string path)
        {
            // All later comparisons use the normalized form; Decide and Check call the same
            // normalizer, so their paths line up with this classification.
            path = Routing.GuestAccessSurface.Normalize(path);

            // /system/client-log is a POST under the administration-looking
            // /system/ prefix but is explicit client telemetry.
            if (path == "/system/client-log" && method == "POST")
                return ProfileAction.GuestParticipation;
            // Client theme sync and the Listen Here routes are reads.
            if (path == "/device/theme") return ProfileAction.Read;
            // These are Read for every method, so under a remote-administration restriction they
            // pass for ordinary peers even when sent as POST.
            if (path == "/listen-here/claim"
                || path == "/listen-here/holder"
                || path == "/listen-here/progress"
                || path == "/listen-here/release")
                return ProfileAction.Read;
            // Checked before every read table, so /autoq/settings, /mixer/settings and
            // /media/settings stay Administration although reads lists name them. /charms/ counts
            // only for non-GET, leaving GET /charms/pages to the reads.
            if (path.StartsWith("/aria/")
                || path.StartsWith("/remoteapp/")
                || path.StartsWith("/app/")
                || path.StartsWith("/settings/")
                || path == "/settings"
                || path == "/pages/settings.html"
                || path.StartsWith("/system/settings")
                || path.StartsWith("/system/config")
                || path == "/system/default-page"
                || path == "/system/network-setup"
                || path == "/system/theme"
                || path.StartsWith("/system/events/")
                || path.StartsWith("/system/sac/")
                || path == "/charms/register"
                || (path.StartsWith("/charms/") && method != "GET")
                || path == "/partymode/start"
                || path == "/partymode/stop"
                || path == "/api/proxy"
                || path.StartsWith("/debug/")
                || path.StartsWith("/vam/")
                || path.StartsWith("/review/")
                || path == "/mixer/settings"
                || path == "/autoq/settings"
                || path == "/media/settings"
                || path == "/pages/settings"
                || path.StartsWith("/pages/settings/")
                || path == "/dashboard/theme")
                return ProfileAction.Administration;

            // RPC tools are classified on their own.
            if (path.StartsWith("/rpc/"))
                return ProfileAction.Rpc;

            // Nonmutating POST computations over the library are reads.
            if (method == "POST"
                && (path == "/library/artwork/batch"
                    || path == "/library/find-device-ids"
                    || path == "/library/sync-delta"))
                return ProfileAction.Read;

            // Love, rating, mood tagging, play statistics and non-GET
            // library requests mutate the host's library metadata.
            // Library reads still pass.
            if (path == "/dashboard/love"
                || path.StartsWith("/dashboard/rate/")
                || path == "/autoq/retag-moods"
                || path == "/autoq/clear-mood-tags"
                || path == "/player/report-play"
                || path == "/player/update-play-statistics"
                || (method != "GET"
                    && (path.StartsWith("/library/")
                        || path.StartsWith("/fields/")
                        || path.StartsWith("/pending/"))))
                return ProfileAction.LibraryWrite;

            // Playlist mutation is classified apart from other library writes.
            if (method != "GET" && path.StartsWith("/playlists"))
                return ProfileAction.PlaylistWrite;

            // The one central guest-vocabulary classification.
            var guestRoute = Routing.GuestAccessSurface.Classify(method, path);
            // Every result other than Refused, including routes that need authentication, counts
            // as guest vocabulary here; the PIN and role requirements are applied later in Check.
            if (guestRoute != Routing.GuestRouteAccess.Refused)
            {
                // The method alone splits the outcome: GET on a guest-surface path is Read, any
                // other method is GuestParticipation.
                return method == "GET"
                    ? ProfileAction.Read
                    : ProfileAction.GuestParticipation;
            }

            // DJ verification is guest participation.
            if (method == "POST" && path == "/partymode/verify-dj")
                return ProfileAction.GuestParticipation;

            // Tested before Reads, so a path in both sets, such as /devices/audio/volume, is
            // decided here. GET gives Read and any other method PlayerQueue; POST /player/volume
            // is PlayerQueue.
            if (Controls.Contains(path))
                return method == "GET"
                    ? ProfileAction.Read
                    : ProfileAction.PlayerQueue;

            // Reads admit GET only: POST /ping finds nothing earlier and ends as Unclassified.
            if (method == "GET" && Reads.Contains(path))
                return ProfileAction.Read;

            // Under restricted remote administration Decide refuses Unclassified, so a route
            // missing from every table is host-local by default.
            return ProfileAction.Unclassified;
        }

        /// <summary>
        /// Deterministic decision for tests. With no profile selected or a
        /// local peer the gate is inert and classification is not
        /// consulted. A guest-only peer is handed on for guest vocabulary
        /// checks; other admitted peers are refused administration when the
        /// profile restricts remote administration.
        /// </summary>
        internal static ProfileGateVerdict Decide(
            HubSettings settings,
            bool isLocal,
            IPAddress peer,
            bool partyActive,
            string method,
            string rawPath,
            ProfileAction action,
            bool hasSacHeader,
            CastReceiverAllowance cast)
        {
            // Returns before Admit runs or the action is looked at, so without a selection the
            // server behaves as unprofiled.
            if (!AccessProfilePolicy.HasSelection(settings) || isLocal)
                return ProfileGateVerdict.Pass;

            // Admission depends only on the settings, the peer, locality and party state; the
            // action plays no part in it.
            var admission = AccessProfilePolicy.Admit(
                settings, peer, isLocal, partyActive);
            // Normalized here as well because Decide takes the raw path, which keeps it callable
            // from tests without Check.
            var path = Routing.GuestAccessSurface.Normalize(rawPath);
            // A cast receiver may pass despite its admission through its
            // explicit allowance.
            if (admission != ClientAdmission.Ordinary
                && cast != null
                && cast.AllowsDespiteAdmission(settings, peer, method, path))
                return ProfileGateVerdict.Pass;
            // The cast allowance is consulted first, so it can rescue a NotAdmitted or GuestOnly
            // peer; Ordinary peers skip it.
            if (admission == ClientAdmission.NotAdmitted)
                return ProfileGateVerdict.NotAdmitted;

            // GuestOnly is not yet a refusal: Check still classifies the path on the guest surface
            // and checks the PIN and role.
            if (admission == ClientAdmission.GuestOnly)
                return ProfileGateVerdict.GuestOnly;

            // Only Ordinary peers get here.
            if (AccessProfilePolicy.RestrictsRemoteAdministration(settings))
            {
                // Administration is local-only, except for SAC-gated routes
                // carrying a SAC header.
                switch (action)
                {
                    // Read, GuestParticipation, PlayerQueue and Rpc are not listed, so they fall
                    // out of the switch and pass.
                    case ProfileAction.Unclassified:
                    case ProfileAction.Administration:
                    case ProfileAction.LibraryWrite:
                    case ProfileAction.PlaylistWrite:
                        // Both conditions are needed: a SAC header on a route SacGate does not
                        // gate, or a gated route without a header, is still restricted. Check only
                        // supplies whether the header parses.
                        if (hasSacHeader && SacGate.IsGatedRoute(path))
                            return ProfileGateVerdict.Pass;
                        // The one verdict Check turns into the local-host refusal message.
                        return ProfileGateVerdict.AdministrationRestricted;
                }
            }

            // Ordinary peers pass every action when the profile does not restrict remote
            // administration.
            return ProfileGateVerdict.Pass;
        }

        /// <summary>
        /// Authoritative per-request gate. Returns true when the request may
        /// proceed; otherwise the 403 has been sent. Under an active profile
        /// and a local peer this is a no-op, identical to the unprofiled
        /// server.
        /// </summary>
        public static bool Check(
            HubSettings settings,
            PartyModeState party,
            AccessControl access,
            HttpListenerRequest request,
            HttpListenerResponse response,
            ProfileAction action,
            CastReceiverAllowance cast = null)
        {
            // Normalized once for the guest-surface lookup and the refusal log; Decide normalizes
            // RawUrl separately.
            var path = Routing.GuestAccessSurface.Normalize(request.RawUrl);
            // RemoteEndPoint can be null, so a null address is passed instead of dereferencing it.
            // The party counts as active only if a state object exists and reports IsActive.
            var verdict = Decide(
                settings,
                request.IsLocal,
                request.RemoteEndPoint == null ? null : request.RemoteEndPoint.Address,
                party != null && party.IsActive,
                request.HttpMethod,
                request.RawUrl,
                action,
                SacRequestGate.HasParsableHeader(request),
                cast);

            // Pass covers local peers, peers with no profile selected, cast allowances and every
            // action Decide does not restrict.
            if (verdict == ProfileGateVerdict.Pass)
                return true;
            // Refuse always returns false, so each refusing branch returns false with the 403
            // already written.
            if (verdict == ProfileGateVerdict.NotAdmitted)
                return Refuse(response, path, "Client is not allowed by the access profile.");

            // The action passed in plays no part in this branch; the guest surface alone decides.
            if (verdict == ProfileGateVerdict.GuestOnly)
            {
                // Guest-only peers may use the guest vocabulary alone, with
                // a valid party PIN and without DJ access.
                var surfaceRoute =
                    Routing.GuestAccessSurface.Classify(request.HttpMethod, path);
                // POST /partymode/validate is the one request that skips the PIN and DJ checks
                // below.
                var isValidate = request.HttpMethod == "POST"
                    && path == "/partymode/validate";
                // Refused ends the request for a guest-only peer, even when the action was
                // classified as something else.
                if (surfaceRoute == Routing.GuestRouteAccess.Refused)
                    return Refuse(response, path,
                        "This client has guest participation access only.");
                if (!isValidate)
                {
                    // On false this returns at once without calling Refuse; the response was
                    // handed to CheckPartyPin, and no second 403 is written here.
                    if (!access.CheckPartyPin(request, response))
                        return false;
                    // A DJ role is refused even after a valid PIN.
                    if (access.GetRole(request) == UserRole.DJ)
                        return Refuse(response, path, "This client is not allowed DJ access.");
                }
                // A route other than Authenticated passes. An Authenticated route passes only for
                // the Guest role; otherwise Refuse writes the 403 and yields false. Because
                // validate skipped the checks above, an Authenticated validate route still needs
                // the Guest role here.
                return surfaceRoute != Routing.GuestRouteAccess.Authenticated
                    || access.GetRole(request) == UserRole.Guest
                    || Refuse(response, path, "A valid guest PIN is required.");
            }

            // Decide produces four verdicts, so only AdministrationRestricted reaches this line.
            return Refuse(response, path,
                "Shared LAN restricts this operation to the local host.");
        }

        /// <summary>
        /// Logs, then sends a 403 with the code ACCESS_PROFILE_DENIED and the given reason. It
        /// always returns false, so callers can return its result directly.
        /// </summary>
        private static bool Refuse(HttpListenerResponse response, string path, string reason)
        {
            Log.Debug("Profile refused {Path}: {Reason}", path, reason);
            ResponseHelper.SendError(response, 403, "ACCESS_PROFILE_DENIED", reason);
            return false;
        }
    }
}
