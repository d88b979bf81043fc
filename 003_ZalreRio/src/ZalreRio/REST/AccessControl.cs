/*
 * Decides whether one HTTP request may perform an action category, and on refusal writes the error
 * response itself and returns false. CheckAccess applies the checks in a fixed order: remote
 * administration limits, then party PIN rate limiting, then role and read-only settings through
 * IsAllowed, then the native queue authority for queue writes. During party mode a remote caller's
 * role comes from a PIN in a header or cookie. That PIN is checked through a per-instance
 * rate-limited guard, and the result is cached per request object. DescribeRefusal and CureFor
 * turn a refusal into a sentence naming the setting that caused it.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public class AccessControl
    {
        private static readonly Logger _logger = HubLogger.GetLogger(nameof(AccessControl));
        private readonly HubSettings _settings;
        private readonly PartyModeState _partyState;
        /// <summary>
        /// One guard per AccessControl instance, so the PIN attempt budget it keeps is shared by
        /// every request that passes through this instance.
        /// </summary>
        private readonly PartyPinGuard _pinGuard = new PartyPinGuard();
        /// <summary>
        /// Caches the PIN decision per request object, so the rate-limited guard runs once per
        /// request even though CheckAccess reaches RequestPin twice (CheckPartyPin, then GetRole).
        /// Entries go away when the request object is collected.
        /// </summary>
        private readonly ConditionalWeakTable<HttpListenerRequest, PartyPinDecision> _requestPins =
            new ConditionalWeakTable<HttpListenerRequest, PartyPinDecision>();

        /// <summary>
        /// A null partyState means party mode never applies: every party check below treats null
        /// the same as inactive.
        /// </summary>
        public AccessControl(HubSettings settings, PartyModeState partyState = null)
        {
            _settings = settings;
            _partyState = partyState;
        }

        /// <summary>Gate a native queue mutation against the queue authority. Refuses with 409
        /// and the authority's error code when a client write is not allowed.</summary>
        public bool CheckNativeQueueAccess(HttpListenerResponse response)
        {
            return CheckNativeQueueAccess(_settings, response);
        }

        /// <summary>Static variant for callers that have no AccessControl instance.</summary>
        public static bool CheckNativeQueueAccess(HubSettings settings, HttpListenerResponse response)
        {
            // CheckClientWrite refuses by throwing. Only NativeQueueAuthorityException is turned
            // into a 409 carrying the authority's own code; any other exception propagates to the
            // caller.
            try
            {
                settings.CastQueueAuthority.CheckClientWrite();
                return true;
            }
            catch (NativeQueueAuthorityException ex)
            {
                _logger.Debug("Native queue access refused: {Code}", ex.Code);
                ResponseHelper.SendError(response, 409, ex.Code, ex.Message);
                return false;
            }
        }

        public UserRole GetRole(HttpListenerRequest request)
        {
            // Outside party mode every caller is Anonymous, which is harmless because IsAllowed
            // only consults the role inside its party branch.
            if (_partyState == null || !_partyState.IsActive) return UserRole.Anonymous;
            // Loopback callers are DJs without presenting any PIN.
            if (request.IsLocal) return UserRole.DJ;

            // The role string is matched case-sensitively; null or any other value, such as an
            // unrecognised or failed PIN, yields Anonymous.
            switch (RequestPin(request).Role)
            {
                case "dj": return UserRole.DJ;
                case "guest": return UserRole.Guest;
                default: return UserRole.Anonymous;
            }
        }

        private PartyPinDecision RequestPin(HttpListenerRequest request)
        {
            // GetValue runs ReadPin only the first time for this request and returns the cached
            // decision afterwards.
            var decision = _requestPins.GetValue(request, ReadPin);
            // Re-checks a cached role against the current PIN through ValidatePin directly,
            // bypassing the guard, so no attempt budget is spent. If the PIN now maps to a
            // different role, a role-less, non-rate-limited decision is returned. A cached
            // decision with no role is returned unchanged.
            if (decision.Role != null && _partyState.ValidatePin(PresentedPin(request)) != decision.Role)
                return new PartyPinDecision(null, false);

            return decision;
        }

        private PartyPinDecision ReadPin(HttpListenerRequest request)
        {
            return ValidatePartyPin(request, PresentedPin(request));
        }

        private static string PresentedPin(HttpListenerRequest request)
        {
            // The header wins; the cookie is read only when the header is missing or empty. Null
            // is returned when neither is present.
            var header = request.Headers["X-Party-PIN"];
            if (string.IsNullOrEmpty(header))
                header = request.Cookies["X-Party-PIN"]?.Value;

            return header;
        }

        internal PartyPinDecision ValidatePartyPin(HttpListenerRequest request, string pin)
        {
            // Inactive party gives no role and no rate limit, so the guard is never charged.
            if (_partyState == null || !_partyState.IsActive)
                return new PartyPinDecision(null, false);

            var remote = request.RemoteEndPoint?.Address;
            if (remote?.IsIPv4MappedToIPv6 == true)
                remote = remote.MapToIPv4();

            // The guard receives the peer key, the presented PIN, the per-minute attempt limit
            // from settings and ValidatePin as the callback that turns a PIN into a role.
            var decision = _pinGuard.Evaluate(
                remote?.ToString(),
                pin,
                _settings.RateLimitPinAttemptsPerMinute,
                _partyState.ValidatePin);
            if (decision.RateLimited)
                _logger.Debug("Party PIN budget exhausted for peer {IP}", remote);

            return decision;
        }

        internal bool CheckPartyPin(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Only rate limiting refuses here. A wrong or missing PIN still passes, leaving the
            // caller Anonymous so IsAllowed refuses it later with a role-specific message.
            if (_partyState == null || !_partyState.IsActive || request.IsLocal) return true;

            var decision = RequestPin(request);
            // When no role resulted, no header was sent and a cookie was, the PIN came from the
            // cookie. An already-expired Set-Cookie with the same name and path tells the browser
            // to drop it.
            if (decision.Role == null && string.IsNullOrEmpty(request.Headers["X-Party-PIN"]) && request.Cookies["X-Party-PIN"] != null)
                response.AppendHeader("Set-Cookie", "X-Party-PIN=; Path=/; HttpOnly; SameSite=Lax; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
            if (!decision.RateLimited) return true;

            SendPinRateLimited(response);
            return false;
        }

        internal static void SendPinRateLimited(HttpListenerResponse response)
        {
            // Sixty seconds matches the per-minute attempt budget. The header is set before the
            // shared rate-limit response is sent so that it is part of that response.
            response.Headers["Retry-After"] = "60";
            RateLimiter.SendRateLimitResponse(response);
        }

        public bool IsAllowed(ActionCategory action, UserRole role)
        {
            // Treats the caller as holding no read-only key; the global read-only mode is still
            // applied inside.
            return IsAllowed(action, role, false);
        }

        /// <summary>Resolved read-only judgement for one request: the global API Access
        /// mode or a read-only API key the caller presented.</summary>
        public bool IsReadOnlyFor(HttpListenerRequest request)
        {
            return IsReadOnlyFor(_settings, request);
        }

        /// <summary>Static entry from contexts without an AccessControl instance.</summary>
        public static bool IsReadOnlyFor(HubSettings settings, HttpListenerRequest request)
        {
            // Tolerates null settings by skipping the global mode, leaving only the presented key
            // to decide.
            return (settings != null && settings.ApiReadOnlyMode)
                   || ApiKeyContext.IsReadOnly(request);
        }

        public bool IsAllowed(ActionCategory action, UserRole role, bool keyReadOnly)
        {
            // Protected metadata, read-only library and read-only playlists refuse before any role
            // or party logic, so not even a DJ or loopback caller overrides them.
            if (action == ActionCategory.Metadata && _settings.ProtectMetadata)
                return false;

            if (action == ActionCategory.Library ||
                action == ActionCategory.LibraryTags ||
                action == ActionCategory.LibraryDelete)
            {
                if (_settings.ApiReadOnlyLibrary) return false;
            }

            if (action == ActionCategory.Playlist ||
                action == ActionCategory.PlaylistCreate ||
                action == ActionCategory.PlaylistDelete ||
                action == ActionCategory.PlaylistModify)
            {
                if (_settings.ApiReadOnlyPlaylists) return false;
            }

            // Passive state queries are not control actions; none of it is read-only.
            if (action == ActionCategory.Passive)
                return true;
            // System is refused for every role and mode here, so CheckAccess never grants it.
            if (action == ActionCategory.System)
                return false;

            // The party branch returns before the read-only mode and key checks. During a party,
            // roles alone decide, apart from the group switches above.
            if (_partyState != null && _partyState.IsActive)
            {
                switch (role)
                {
                    case UserRole.Guest: return action == ActionCategory.PartyGuest;
                    case UserRole.DJ: return IsDjAction(action);
                    default: return false;
                }
            }

            // A read-only key judges exactly like read-only mode: the global mode OR the key.
            if (_settings.ApiReadOnlyMode || keyReadOnly) return false;

            switch (action)
            {
                case ActionCategory.Player: return !_settings.ApiReadOnlyPlayer;
                case ActionCategory.Queue: return !_settings.ApiReadOnlyQueue;
                case ActionCategory.Shuffle: return !_settings.ApiReadOnlyQueue;
                // Outside party mode FleetAdmin, Library, Playlist and PartyGuest are always
                // refused. Metadata is granted because a protected one already returned false.
                case ActionCategory.FleetAdmin: return false;
                case ActionCategory.Metadata: return true;
                case ActionCategory.Library: return false;
                case ActionCategory.Playlist: return false;
                case ActionCategory.PartyGuest: return false;
                case ActionCategory.PlayerPlayback: return !_settings.IsPlayerPlaybackReadOnly;
                case ActionCategory.PlayerVolume: return !_settings.IsPlayerVolumeReadOnly;
                case ActionCategory.PlayerSeek: return !_settings.IsPlayerSeekReadOnly;
                case ActionCategory.QueueAdd: return !_settings.IsQueueAddReadOnly;
                case ActionCategory.QueueRemove: return !_settings.IsQueueRemoveReadOnly;
                case ActionCategory.QueueReorder: return !_settings.IsQueueReorderReadOnly;
                case ActionCategory.LibraryTags: return !_settings.IsLibraryTagsReadOnly;
                case ActionCategory.LibraryDelete: return !_settings.IsLibraryDeleteReadOnly;
                case ActionCategory.PlaylistCreate: return !_settings.IsPlaylistsCreateReadOnly;
                case ActionCategory.PlaylistDelete: return !_settings.IsPlaylistsDeleteReadOnly;
                case ActionCategory.PlaylistModify: return !_settings.IsPlaylistsModifyReadOnly;
                // Any category not listed, including ones added later, is refused.
                default: return false;
            }
        }

        /// <summary>
        /// Actions a DJ is permitted to drive inside a Party session. Library, playlist
        /// and system access are not widened.
        /// </summary>
        private bool IsDjAction(ActionCategory action)
        {
            // Metadata stays subject to ProtectMetadata because IsAllowed checks that first.
            // Passive never reaches here.
            switch (action)
            {
                case ActionCategory.Player:
                case ActionCategory.Queue:
                case ActionCategory.Shuffle:
                case ActionCategory.Metadata:
                case ActionCategory.PartyGuest:
                case ActionCategory.PlayerPlayback:
                case ActionCategory.PlayerVolume:
                case ActionCategory.PlayerSeek:
                case ActionCategory.QueueAdd:
                case ActionCategory.QueueRemove:
                case ActionCategory.QueueReorder:
                case ActionCategory.FleetAdmin:
                    return true;
                default:
                    return false;
            }
        }

        public bool CheckAccess(ActionCategory action, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Runs before the PIN check, so a remote administrative request under a restricting
            // profile is refused without touching the PIN guard.
            if (!request.IsLocal &&
                AccessProfilePolicy.RestrictsRemoteAdministration(_settings) &&
                RequiresLoopbackAdmin(action))
            {
                ResponseHelper.SendError(response, 403, "ACCESS_PROFILE_DENIED", "Shared LAN restricts this operation to the local host.");
                return false;
            }

            // A false result means the rate-limit response has already been sent.
            if (!CheckPartyPin(request, response))
                return false;

            var role = GetRole(request);
            // Passes only the key's read-only flag; IsAllowed reads the global mode from settings
            // itself.
            if (IsAllowed(action, role, ApiKeyContext.IsReadOnly(request)))
            {
                // Queue mutations additionally pass the native queue authority.
                if (action == ActionCategory.Queue ||
                    action == ActionCategory.QueueAdd ||
                    action == ActionCategory.QueueRemove ||
                    action == ActionCategory.QueueReorder)
                {
                    return CheckNativeQueueAccess(response);
                }
                return true;
            }

            _logger.Debug("Access denied: {Action} for role {Role} (Party={PartyActive})", action, role, _partyState?.IsActive ?? false);
            // Assigned only in the party branch; the other paths return before it is read.
            string message;

            // Tag edits always get the switch-specific refusal, even during a party, so the caller
            // learns which box to uncheck.
            if (action == ActionCategory.LibraryTags)
            {
                var (errorCode, refusalMessage) = DescribeLibraryTagRefusal();
                ResponseHelper.SendError(response, 403, errorCode, refusalMessage);
                return false;
            }

            // During a party the message depends on the role that was refused. The error code is
            // always ACCESS_DENIED.
            if (_partyState != null && _partyState.IsActive)
            {
                switch (role)
                {
                    case UserRole.Anonymous:
                        message = "Authentication required. Provide X-Party-PIN header.";
                        break;
                    case UserRole.Guest:
                        message = $"{action} requires DJ access.";
                        break;
                    default:
                        message = $"{action} is not allowed.";
                        break;
                }
            }
            else
            {
                // Outside a party the refusal names the switch that caused it, via CureFor.
                var (errorCode, refusalMessage) = DescribeRefusal(action);
                ResponseHelper.SendError(response, 403, errorCode, refusalMessage);
                return false;
            }

            ResponseHelper.SendError(response, 403, "ACCESS_DENIED", message);
            return false;
        }

        /// <summary>
        /// Why library tag editing is refused, and what to uncheck, as a whole sentence.
        /// </summary>
        public (string error, string message) DescribeLibraryTagRefusal()
        {
            return DescribeRefusal(ActionCategory.LibraryTags);
        }

        /// <summary>
        /// The same two questions for any category: which switch turns it off, and whether that is
        /// the global read-only mode, the category's parent switch or its own child switch.
        /// </summary>
        public (string error, string message) DescribeRefusal(ActionCategory action)
        {
            // Categories without switches (for example Metadata, Library, Playlist, System,
            // Shuffle) have no cure and get a generic message.
            var cure = CureFor(action);
            if (!cure.HasValue)
                return ("ACCESS_DENIED", $"{action} modifications are disabled");

            var here = cure.Value;
            // LIBRARY_TAGS_READ_ONLY is returned only on the switch-based paths; the party and
            // caller fallbacks below use their own codes.
            var error = action == ActionCategory.LibraryTags
                ? "LIBRARY_TAGS_READ_ONLY"
                : "ACCESS_DENIED";

            // Priority is global mode, then parent switch, then child switch, then party, then a
            // generic caller refusal. A read-only key with every switch off therefore ends in the
            // last fallback. Example: QueueAdd with the queue switch off and the add switch on
            // yields "Adding tracks to the queue is disabled." plus an instruction to uncheck
            // 'Add'.
            if (_settings.ApiReadOnlyMode)
            {
                return (error,
                    "The API is in read-only mode. Uncheck 'Read-Only Mode' in " +
                    $"MusicBee > ZalreRio settings > API Access.");
            }

            if (here.Head)
            {
                return (error,
                    $"{here.HeadSentence} " +
                    $"Uncheck '{here.HeadLabel}' in MusicBee > ZalreRio settings > API Access.");
            }

            if (here.Child)
            {
                return (error,
                    $"{here.ChildSentence} " +
                    $"Uncheck '{here.ChildLabel}' in MusicBee > ZalreRio settings > API Access.");
            }

            if (_partyState?.IsActive == true)
                return ("PARTY_LOCKED", $"{here.Noun} are locked while PartyMode is active.");

            return ("ACCESS_DENIED", $"{here.Noun} are not allowed for this caller.");
        }

        /// <summary>
        /// Holds, for one category, the state of its parent and child switches, read at the time
        /// CureFor is called, with the text that names each. Noun is the plural subject used by the
        /// party and caller fallbacks.
        /// </summary>
        private readonly struct RefusalCure
        {
            public RefusalCure(
                bool head, string headSentence, string headLabel,
                bool child, string childSentence, string childLabel,
                string noun)
            {
                Head = head;
                HeadSentence = headSentence;
                HeadLabel = headLabel;
                Child = child;
                ChildSentence = childSentence;
                ChildLabel = childLabel;
                Noun = noun;
            }

            /// <summary>Whether the category's parent switch turns this off.</summary>
            public bool Head { get; }
            public string HeadSentence { get; }
            public string HeadLabel { get; }

            /// <summary>Whether the category's own child switch turns this off.</summary>
            public bool Child { get; }
            public string ChildSentence { get; }
            public string ChildLabel { get; }

            public string Noun { get; }
        }

        /// <summary>Which switches turn a category off: its parent switch and its own child
        /// switch, with the sentences and labels that name them.</summary>
        private RefusalCure? CureFor(ActionCategory action)
        {
            // The flags in each RefusalCure come from the raw ApiReadOnly settings, not the
            // IsXReadOnly properties IsAllowed reads.
            var settings = _settings;

            switch (action)
            {
                case ActionCategory.LibraryTags:
                    return new RefusalCure(
                        settings.ApiReadOnlyLibrary,
                        "Library writes are read-only.",
                        "Library",
                        settings.ApiReadOnlyLibraryTags,
                        "Library tag edits are disabled.",
                        "Tag edits",
                        "Tag edits");
                case ActionCategory.LibraryDelete:
                    return new RefusalCure(
                        settings.ApiReadOnlyLibrary,
                        "Library writes are read-only.",
                        "Library",
                        settings.ApiReadOnlyLibraryDelete,
                        "Deleting files over the API is disabled.",
                        "File deletion",
                        "File deletions");
                case ActionCategory.Queue:
                    // Queue and Player have no child switch; passing false keeps DescribeRefusal
                    // from ever taking the child branch for them.
                    return new RefusalCure(
                        settings.ApiReadOnlyQueue,
                        "Queue writes are read-only.",
                        "Queue",
                        false, null, null,
                        "Queue changes");
                case ActionCategory.QueueAdd:
                    return new RefusalCure(
                        settings.ApiReadOnlyQueue,
                        "Queue writes are read-only.",
                        "Queue",
                        settings.ApiReadOnlyQueueAdd,
                        "Adding tracks to the queue is disabled.",
                        "Add",
                        "Queue additions");
                case ActionCategory.QueueRemove:
                    return new RefusalCure(
                        settings.ApiReadOnlyQueue,
                        "Queue writes are read-only.",
                        "Queue",
                        settings.ApiReadOnlyQueueRemove,
                        "Removing tracks from the queue is disabled.",
                        "Remove",
                        "Queue removals");
                case ActionCategory.QueueReorder:
                    return new RefusalCure(
                        settings.ApiReadOnlyQueue,
                        "Queue writes are read-only.",
                        "Queue",
                        settings.ApiReadOnlyQueueReorder,
                        "Reordering the queue is disabled.",
                        "Reorder",
                        "Queue reorders");
                case ActionCategory.Player:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlayer,
                        "Player controls are read-only.",
                        "Player",
                        false, null, null,
                        "Player commands");
                case ActionCategory.PlayerPlayback:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlayer,
                        "Player controls are read-only.",
                        "Player",
                        settings.ApiReadOnlyPlayerPlayback,
                        "Play, pause and stop are disabled.",
                        "Playback",
                        "Playback commands");
                case ActionCategory.PlayerVolume:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlayer,
                        "Player controls are read-only.",
                        "Player",
                        settings.ApiReadOnlyPlayerVolume,
                        "Volume control is disabled.",
                        "Volume",
                        "Volume changes");
                case ActionCategory.PlayerSeek:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlayer,
                        "Player controls are read-only.",
                        "Player",
                        settings.ApiReadOnlyPlayerSeek,
                        "Seeking is disabled.",
                        "Seek",
                        "Seeks");
                case ActionCategory.PlaylistCreate:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlaylists,
                        "Playlist writes are read-only.",
                        "Playlists",
                        settings.ApiReadOnlyPlaylistsCreate,
                        "Creating playlists is disabled.",
                        "Create",
                        "New playlists");
                case ActionCategory.PlaylistDelete:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlaylists,
                        "Playlist writes are read-only.",
                        "Playlists",
                        settings.ApiReadOnlyPlaylistsDelete,
                        "Deleting playlists is disabled.",
                        "Delete",
                        "Playlist deletions");
                case ActionCategory.PlaylistModify:
                    return new RefusalCure(
                        settings.ApiReadOnlyPlaylists,
                        "Playlist writes are read-only.",
                        "Playlists",
                        settings.ApiReadOnlyPlaylistsModify,
                        "Adding and removing playlist tracks is disabled.",
                        "Modify",
                        "Playlist track changes");
                default:
                    return null;
            }
        }

        public bool CheckMediaPartyAccess(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Outside a party, media browsing is not restricted here.
            if (_partyState == null || !_partyState.IsActive)
                return true;

            // Only DJs pass, which includes every loopback caller.
            var role = GetRole(request);
            if (role == UserRole.DJ)
                return true;

            _logger.Debug("Media access denied: role {Role} during party mode", role);
            ResponseHelper.SendError(response, 403, "PARTY_LOCKED", "Media browsing is locked during PartyMode (DJ-only).");
            return false;
        }

        public bool CheckPlayerPartyLock(HttpListenerResponse response)
        {
            // Refuses every caller during a party regardless of role or loopback; party callers
            // are directed to the DJ page instead.
            if (_partyState == null || !_partyState.IsActive)
                return true;

            ResponseHelper.SendError(response, 403, "PARTY_LOCKED", "Player controls locked during PartyMode. Use DJ page.");
            return false;
        }

        public bool CheckStreamPartyAccess(HttpListenerResponse response)
        {
            // During a party with streaming disabled the refusal is a 404 rather than a 403.
            // Outside a party streaming always passes this check.
            if (_partyState != null && _partyState.IsActive && !_settings.PartyAllowStreaming)
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "Streaming not enabled");
                return false;
            }
            return true;
        }

        private bool RequiresLoopbackAdmin(ActionCategory action)
        {
            // These categories are consulted only for non-local requests when the access profile
            // restricts remote administration. Player, queue, shuffle, party and passive actions
            // stay reachable remotely.
            switch (action)
            {
                case ActionCategory.System:
                case ActionCategory.FleetAdmin:
                case ActionCategory.Metadata:
                case ActionCategory.Library:
                case ActionCategory.LibraryTags:
                case ActionCategory.LibraryDelete:
                case ActionCategory.Playlist:
                case ActionCategory.PlaylistCreate:
                case ActionCategory.PlaylistDelete:
                case ActionCategory.PlaylistModify:
                    return true;
                default:
                    return false;
            }
        }
    }
}
