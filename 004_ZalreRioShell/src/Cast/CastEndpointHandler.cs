/*
 * Serves the signed HTTP routes under /meta/cast/ and forwards each one to the CastHost.
 * HandleAsync times and logs every request and leaves the work to HandleCoreAsync. HandleCoreAsync
 * reads the body once, authenticates it with Gate against the current pairing secret, and resolves
 * a route name with RouteFor. It then passes the route to RunAsync, which validates the JSON body
 * and calls the host. The static parsers each return null on success or a readable message that
 * becomes a 400, and they fill their out values only as far as validation got. Successful answers
 * are wrapped as {"success": true, "data": ...}. Failures go through Fail, which maps the
 * exception with CastErrorMap and can attach takeover details the client needs for a retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PRIVIVIK;
using PRIVIVIK.Cast;
using ZalreRio.Shell.Sac;
using ZalreRio.Shell.Smtc;

namespace ZalreRio.Shell.Cast
{
    /// <summary>
    /// What Control Center and Move Home call to cast -
    /// GET /status - the current cast status |
    /// GET /receivers?rescan=1 - {"receivers": [{"id": "...", "name": "...",
    ///     "address": "...", "model": "...", "castBuild": "..."}],
    ///     "scannedAt": "2026-05-20T11:45:00.0000000Z"} |
    /// POST /join {"receiverId": "...", "takeoverConfirmation"?: "...hex..."} -
    /// start streaming to a receiver already in the cast session.
    /// | POST /start {"receiverId": "...", "queueMode"?: "shared"|"dedicated",
    /// "remoteQueuePolicy"?: "fifo"|"lifo"|"always-tail", "configurationToken"?: "token",
    /// "takeoverConfirmation"?: "...hex...", "controller"? ControllerIdentity,
    /// "startSource"? "controlCenter"|"direct", "musicBeeOwned"?: bool}
    /// - start Cast. A queue configuration supplies both queue fields together
    /// and requires the configuration token of the observed status.
    /// |
    /// POST /stop {"expectedSession": "..."} or {"expectedDestination": "..."} -
    /// stop playback, stop streaming, destroy the cast session |
    /// POST /leave - stop streaming but keep the receiver session alive |
    /// POST /pause - pause playback (the stream keeps flowing) |
    /// POST /play {"takeoverConfirmation"?: "...hex...", "expectedSession"?: "..."} - resume; needs takeover confirmation if the receiver is busy |
    /// POST /next, /previous - advance/retreat the receiver's queue |
    /// POST /jump {"sessionId": "...", "requestId": "...", "itemId": 12} - move to that exact Cast occurrence without deleting a positional entry |
    /// POST /seek {"positionMs": 42000} - position within the current track |
    /// POST /playnow {"url": "http://host:port/device/stream/music/track_12.mp3",
    /// "sessionId": "...", "requestId": "...",
    /// "cueTrack"?: 3, "cueStartMs"?: 300000, "cueDurMs"?: 180000} -
    /// replace the Cast received queue with one MusicBee item and play it.
    /// The session and request ID are required, and requestId carries the
    /// admission sequence observed with that session. The receipt reports
    /// decision, sequence and, when one was selected, the item.
    /// |
    /// POST /enqueue {"sessionId": "...", "requestId": "...", "position": "next"|"last",
    /// "tracks": [{"url": "..."}]} - the receipt reports decision, sequence,
    /// occurrenceIds, effectivePosition and remotePolicy |
    /// PUT /volume {"level": 0.6, "expectedSession": "..."} - volume 0-1 |
    /// PUT /mute {"muted": true, "expectedSession": "..."} |
    /// POST /queue-config {"configurationToken": "...", "requestId": "...",
    /// "sessionId": "..."|null, "mode": "shared"|"dedicated",
    /// "remotePolicy": "fifo"|"lifo"|"always-tail"}
    /// - change one token's authoritative remote queue. |
    /// POST /preferred - replace the stored preferred speaker configuration |
    /// POST /native-observe, /native-play, /native-transport - playback by the
    /// receiver's own queue.
    /// </summary>
    internal sealed class CastEndpointHandler
    {
        /// <summary>
        /// RouteFor lowercases the request path before comparing it with this prefix, so the prefix
        /// must stay lowercase. The route name is whatever follows the prefix.
        /// </summary>
        internal const string Prefix = "/meta/cast/";

        // The longest horizon a plugin may put on a wake window (§6.6.2a). A
        // sender that asks for the whole suspend cap - one Control misread ms
        // as s - must not buy that much speaker-poll egress: a cap has to be
        // enforced in the hub, where the sender cannot change it. Two minutes
        // spans any real network-gate settle time and tops the longest
        // autoConnectAfter anyone would wait for; beyond it the hold lapses.
        internal static readonly TimeSpan MaxWakeWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// One logger is shared by the static parsers and the instance request path, so the
        /// wake-window clamp and the per-request lines land in the same log category.
        /// </summary>
        private static readonly Logger _log = ShellLog.GetLogger("Cast");

        /// <summary>
        /// This can be null when casting did not start. HandleCoreAsync then answers 503 for every
        /// route, but only after authentication and routing have passed.
        /// </summary>
        private readonly CastHost _host;
        private readonly ShellConfig _config;
        /// <summary>
        /// The same nonce book is handed to every Gate call, so whatever NotifyGate keeps in it
        /// carries over from one request to the next.
        /// </summary>
        private readonly SacNonceBook _nonces;

        /// <summary>
        /// Nothing is checked here. A null host is accepted on purpose and handled per request.
        /// </summary>
        public CastEndpointHandler(CastHost host, ShellConfig config, SacNonceBook nonces)
        {
            _host = host;
            _config = config;
            _nonces = nonces;
        }

        /// <summary>
        /// How far out a wake window actually reaches. An absent value answers
        /// "until told otherwise", exactly like absent Smtc values on /state.
        /// What is over MaxWakeWindow from now is held to EXACTLY the cap -
        /// not merely trimmed to it. Merely clearing a too-late value would
        /// hand back the indefinite "wait until told otherwise", which is how
        /// a sender that misread ms as s got the limit removed entirely.
        /// </summary>
        internal static DateTime? WakeWindowFrom(string text, DateTime nowUtc)
        {
            DateTime u;
            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // one with an offset to UTC. A blank or unparsable text returns null, so it counts the
            // same as an absent field.
            if (string.IsNullOrWhiteSpace(text)
                || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out u))
                return null;
            // Worked example: nowUtc is 12:00:00Z. A text of 12:05:00Z is over the 12:02:00Z cap
            // and returns exactly 12:02:00Z. A text of 12:01:00Z comes back unchanged. A time
            // already in the past is also returned unchanged, because only the upper bound is
            // enforced.
            var cap = nowUtc + MaxWakeWindow;
            if (u > cap)
            {
                _log.Info("wake window {0} is past the {1} s limit; held to {2}",
                    text, (int)MaxWakeWindow.TotalSeconds, cap.ToString("o"));
                // The cap is returned instead of null because null would mean an open-ended
                // window.
                return cap;
            }
            return u;
        }

        /// <summary>
        /// An explicit wake attempt, measured against SpeakerWatch's own
        /// monotonic clock. Absent - every pre-Charm sender - is silence, not
        /// a demand: the settle gate keeps waking on evidence alone.
        /// </summary>
        internal static long? AttemptNowFrom(byte[] body)
        {
            // Field answers null for a missing field, an unparsable body or a non-object root, and
            // all of these end as "no attempt".
            var field = Field(body, "attemptNow");
            long value;
            // Only a JSON integer that fits in Int64 and is above zero counts. For example, 1500
            // is kept, while 0, -3, 1.5 (TryGetInt64 fails) and "1500" (a string) all give null.
            if (!field.HasValue || field.Value.ValueKind != JsonValueKind.Number
                || !field.Value.TryGetInt64(out value) || value <= 0)
                return null;
            return value;
        }

        /// <summary>
        /// The confirmation field of a start body that may carry a queue
        /// configuration, validated. The error return is the human-readable
        /// validation message.
        /// </summary>
        internal static string StartConfirmation(byte[] body, out string confirmation)
        {
            // Cleared first so that every error return leaves confirmation null, and the caller
            // never sees a half-validated value.
            confirmation = null;
            try
            {
                // A null body is parsed as empty input, which throws JsonException and ends as
                // "start needs valid JSON". The join route uses this parser too, so it also needs
                // a JSON object body.
                using (var doc = JsonDocument.Parse(body ?? Array.Empty<byte>()))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return "start needs an object";
                    JsonElement value;
                    // No takeoverConfirmation is fine: the answer is success with a null
                    // confirmation, and the host decides whether one was needed.
                    if (!doc.RootElement.TryGetProperty("takeoverConfirmation", out value))
                        return null;
                    if (value.ValueKind != JsonValueKind.String)
                        return "takeoverConfirmation must be a confirmation from the speaker check";
                    string text = value.GetString() ?? "";
                    // The value must be exactly 64 characters, each of 0-9 or a-f. Uppercase hex
                    // is rejected, so "AB..." fails even at the right length. A non-string and a
                    // malformed string get the same message.
                    if (text.Length != 64 || text.Any(
                        c => (c < 'a' || c > 'f') && (c < '0' || c > '9')))
                        return "takeoverConfirmation must be a confirmation from the speaker check";
                    confirmation = text;
                    return null;
                }
            }
            catch (JsonException)
            {
                return "start needs valid JSON";
            }
        }

        /// <summary>
        /// The local caller identity every confirmation binds to: a SHA-256
        /// digest of the pairing secret that authenticated the request.
        /// </summary>
        internal static string AuthenticatedCallerContext(byte[] secret)
        {
            // Base64 of a 32-byte SHA-256 digest is a 44-character string. The same secret always
            // gives the same context, which lets the host compare the caller of a takeover request
            // with the caller of its confirmation without the secret itself leaving this handler.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(secret));
        }

        /// <summary>
        /// The optional queue configuration of a start body, validated. Both
        /// fields are absent (resume as resolved) or both present; exactly one
        /// is a malformed request.
        /// </summary>
        internal static string StartQueueConfiguration(byte[] body, out CastQueueMode? mode,
            out CastRemoteQueuePolicy? policy)
        {
            // Both outs start null, which is also the success answer when no queue configuration
            // is present.
            mode = null;
            policy = null;
            var modeField = Field(body, "queueMode");
            var policyField = Field(body, "remoteQueuePolicy");
            var tokenField = Field(body, "configurationToken");
            // The token counts as a queue field. Only a body with none of the three fields skips
            // configuration entirely.
            if (modeField == null && policyField == null && tokenField == null)
                return null;
            // The token is checked before the pair. So {"configurationToken": "t"} passes here and
            // then fails below with the "supplied together" message, while {"queueMode": "shared",
            // "remoteQueuePolicy": "fifo"} fails here for lack of a token.
            if (tokenField == null || tokenField.Value.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(tokenField.Value.GetString()))
                return "configurationToken from the observed status is required with queue configuration";
            if (modeField == null || modeField.Value.ValueKind != JsonValueKind.String
                || policyField == null || policyField.Value.ValueKind != JsonValueKind.String)
                return "queueMode and remoteQueuePolicy must be supplied together as strings";
            string modeName = modeField.Value.GetString();
            string policyName = policyField.Value.GetString();
            // Matching is exact and case-sensitive: "Shared" and "FIFO" are rejected.
            if (modeName != "shared" && modeName != "dedicated")
                return "queueMode must be shared or dedicated";
            if (policyName != "fifo" && policyName != "lifo" && policyName != "always-tail")
                return "remoteQueuePolicy must be fifo, lifo or always-tail";
            // Only mode and policy come out of this method. The token itself is read again in
            // RunAsync's start branch and passed to the host there.
            mode = modeName == "dedicated" ? CastQueueMode.Dedicated : CastQueueMode.Shared;
            policy = policyName == "lifo" ? CastRemoteQueuePolicy.Lifo
                     : policyName == "always-tail" ? CastRemoteQueuePolicy.AlwaysTail
                     : CastRemoteQueuePolicy.Fifo;
            return null;
        }

        /// <summary>
        /// One replacement request: its configuration token, request ID,
        /// explicit nullable companion session and queue settings. Strings
        /// must be 1-128 characters.
        /// </summary>
        internal static string ConfigurationRequest(byte[] body, out string token,
            out string requestId, out string sessionId, out CastQueueMode mode,
            out CastRemoteQueuePolicy policy)
        {
            // Defaults are set before any check so the outs are defined on every error path. An
            // error leaves mode Shared and policy Fifo, which callers must not use.
            token = requestId = "";
            sessionId = null;
            mode = CastQueueMode.Shared;
            policy = CastRemoteQueuePolicy.Fifo;
            // ReadString gives null for a missing or non-string value, and ?? turns that into "",
            // which the whitespace check then rejects.
            token = ReadString(body, "configurationToken") ?? "";
            requestId = ReadString(body, "requestId") ?? "";
            if (string.IsNullOrWhiteSpace(token) || token.Length > 128
                || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                return "queue configuration needs configurationToken and requestId strings of 1 to 128 characters";
            // The sessionId field must be present. JSON null is the way to say "idle", and an
            // absent field is an error. Numbers, objects and other kinds are rejected.
            var session = Field(body, "sessionId");
            if (session == null || (session.Value.ValueKind != JsonValueKind.Null
                && session.Value.ValueKind != JsonValueKind.String))
                return "queue configuration needs an explicit sessionId string or null while idle";
            // Only a string is length-checked, so a null sessionId passes through as null.
            if (session.Value.ValueKind == JsonValueKind.String)
            {
                sessionId = session.Value.GetString();
                if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128)
                    return "sessionId must be 1 to 128 characters or null while idle";
            }
            // A missing or non-string mode reads as null and falls into the same "shared or
            // dedicated" error.
            string modeName = ReadString(body, "mode");
            if (modeName != "shared" && modeName != "dedicated")
                return "mode must be shared or dedicated";
            mode = modeName == "dedicated" ? CastQueueMode.Dedicated : CastQueueMode.Shared;
            string policyName = ReadString(body, "remotePolicy");
            if (policyName != "fifo" && policyName != "lifo" && policyName != "always-tail")
                return "remotePolicy must be fifo, lifo or always-tail";
            policy = policyName == "lifo" ? CastRemoteQueuePolicy.Lifo
                     : policyName == "always-tail" ? CastRemoteQueuePolicy.AlwaysTail
                     : CastRemoteQueuePolicy.Fifo;
            return null;
        }

        /// <summary>The policy gate, authentication only - the same bar as /meta/control.</summary>
        internal static NotifyDecision Gate(string method, string path, byte[] body, string sacHeader,
            byte[] secret, SacNonceBook nonces, DateTimeOffset now)
            => NotifyGate.Authenticate(method, path, body, sacHeader, secret, nonces, now)
               == NotifyRejection.None
                ? NotifyDecision.Allowed
                : NotifyDecision.Refuse(401, "SAC_REQUIRED",
                    "cast routes answer only the paired hub, signed (Secure Access Channel)");

        /// <summary>
        /// Both required Cast lane fields: the exact non-empty observed
        /// session and the precise request ID. The strict sequence suffix is
        /// revalidated by CastQueueAgent against the destination's digest.
        /// </summary>
        internal static string EnqueueRequest(byte[] body, out string sessionId,
            out string requestId, out CastQueuePosition position,
            out IReadOnlyList<CastQueueSource> sources)
        {
            // Both ids default to "" so the length check below catches missing and non-string
            // values alike.
            sessionId = ReadString(body, "sessionId") ?? "";
            requestId = ReadString(body, "requestId") ?? "";
            position = CastQueuePosition.Next;
            sources = Array.Empty<CastQueueSource>();
            // Whitespace-only ids are rejected as well. The length limit counts UTF-16 characters.
            if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
                || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                return "enqueue needs sessionId and requestId strings of 1 to 128 characters";
            // There is no default: "position" must be present and exactly "next" or "last".
            string placement = ReadString(body, "position");
            if (placement != "next" && placement != "last")
                return "enqueue position must be next or last";
            position = placement == "last" ? CastQueuePosition.Last : CastQueuePosition.Next;
            // An empty array, a non-array and anything over 10000 entries are all refused before
            // any element is read.
            var tracks = Field(body, "tracks");
            if (tracks == null || tracks.Value.ValueKind != JsonValueKind.Array
                || tracks.Value.GetArrayLength() == 0
                || tracks.Value.GetArrayLength() > 10000)
                return "enqueue needs an ordered tracks array of 1 to 10000 sources";
            // Each element is turned back into its own JSON text and run through the single-item
            // PlayNowRequest. Queued tracks therefore follow the same url, cueTrack, url#N
            // fragment and cue-timing rules as play-now, and need no session fields of their own.
            var converted = new List<CastQueueSource>();
            foreach (var element in tracks.Value.EnumerateArray())
            {
                // The first bad element rejects the whole request. sources is assigned only at the
                // end, so on any error it stays the empty array.
                if (element.ValueKind != JsonValueKind.Object)
                    return "every queued track must be an object";
                string source, detail;
                int cueIndex;
                long cueStart, cueDuration;
                string error = PlayNowRequest(
                    System.Text.Encoding.UTF8.GetBytes(element.GetRawText()),
                    out source, out cueIndex, out cueStart, out cueDuration);
                if (error != null)
                    return "invalid queued track: " + error;
                // List order is kept, so the host receives the tracks in the order the caller sent
                // them.
                converted.Add(new CastQueueSource(source, cueIndex, cueStart, cueDuration));
            }
            sources = converted.AsReadOnly();
            return null;
        }

        /// <summary>
        /// The exact Cast occurrence a jump selects: the observed session, the
        /// request ID and a positive item ID from the current queue.
        /// </summary>
        internal static string JumpRequest(byte[] body, out string sessionId,
            out string requestId, out int itemId)
        {
            // Defaults mirror EnqueueRequest: missing or non-string ids become "" and fail the
            // length check.
            sessionId = ReadString(body, "sessionId") ?? "";
            requestId = ReadString(body, "requestId") ?? "";
            itemId = 0;
            if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
                || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                return "jump needs sessionId and requestId strings of 1 to 128 characters";
            var item = Field(body, "itemId");
            // TryGetInt32 fails for fractions and for values outside Int32, so 12 passes while
            // 12.5, 0, -1 and "12" are rejected.
            if (item == null || item.Value.ValueKind != JsonValueKind.Number
                || !item.Value.TryGetInt32(out itemId) || itemId <= 0)
                return "jump needs a positive integer itemId from the current Cast queue";
            return null;
        }

        /// <summary>The action route, if any - GET /receivers and GET /status are their own.
        /// "preferred" is not itself an action: POST replaces the stored
        /// configuration (ControlCenter.md §6.7.4).</summary>
        internal static string RouteFor(string method, string path)
        {
            // The path is lowercased as a whole, so "/META/Cast/Start" resolves to "start". The
            // same string is then checked against the lowercase Prefix.
            string p = (path ?? "").ToLowerInvariant();
            // TrimEnd removes every trailing slash: "/meta/cast/start//" becomes
            // "/meta/cast/start". A bare "/meta/cast/" becomes "/meta/cast", which no longer
            // starts with the prefix and returns null.
            if (p.Length > 1 && p.EndsWith("/"))
                p = p.TrimEnd('/');
            if (!p.StartsWith(Prefix, StringComparison.Ordinal))
                return null;
            // The remainder is compared as a whole. A deeper path such as "status/extra" matches
            // no case and returns null, which becomes a 404.
            string route = p.Substring(Prefix.Length);
            // The method is uppercased, so "get" and "Post" work. Any method outside GET, POST and
            // PUT resolves to null.
            switch ((method ?? "").ToUpperInvariant())
            {
                // Receivers and status are reads. RunAsync answers them before the action switch,
                // and they never reach the host's command methods.
                case "GET": return route switch { "receivers" => route, "status" => route, _ => null };
                case "POST": return route switch
                {
                    "start" or "join" or "stop" or "leave" or "pause" or "play" or "queue-config" or "enqueue" or "jump" or
                    "next" or "previous" or "seek" or "playnow" or "preferred" or "native-observe" or
                    "native-play" or "native-transport" => route,
                    _ => null
                };
                case "PUT": return route switch { "volume" or "mute" => route, _ => null };
                default: return null;
            }
        }

        /// <summary>
        /// The four route-specific values native playback carries (they ride
        /// the JSON body, not the URL).
        /// </summary>
        internal static string NativePlaybackRequest(byte[] body, bool play, out string session,
            out string request, out string detail, out long value)
            => NativePlaybackRequest(body, play, out session, out request, out detail, out value, out _);

        /// <summary>
        /// The full form. play chooses between native-play (an "observation" string plus a
        /// physicalIndex in value) and native-transport (an "action" plus positionMs in value, and
        /// expectedItemId for a seek).
        /// </summary>
        internal static string NativePlaybackRequest(byte[] body, bool play, out string session,
            out string request, out string detail, out long value, out int expectedItemId)
        {
            // All outs are defined before validation. expectedItemId stays 0 for play, pause and
            // stop.
            expectedItemId = 0;
            session = ReadString(body, "sessionId") ?? "";
            request = ReadString(body, "requestId") ?? "";
            // The same out carries two different fields, chosen by play, so callers must read
            // detail in the light of the route.
            detail = ReadString(body, play ? "observation" : "action") ?? "";
            value = 0;
            if (string.IsNullOrWhiteSpace(session) || session.Length > 128
                || string.IsNullOrWhiteSpace(request) || request.Length > 128)
                return "native playback needs sessionId and requestId strings of 1 to 128 characters";
            if (play)
            {
                // A missing observation and a bad index share one message, so a client cannot tell
                // from the text which one failed.
                if (string.IsNullOrWhiteSpace(detail) || detail.Length > 128)
                    return "native play needs a complete observation and nonnegative physicalIndex";
                var v = Field(body, "physicalIndex");
                int index;
                if (v == null || v.Value.ValueKind != JsonValueKind.Number
                    || !v.Value.TryGetInt32(out index) || index < 0)
                    return "native play needs a complete observation and nonnegative physicalIndex";
                value = index;
                return null;
            }
            // Transport actions are matched exactly and case-sensitively.
            if (detail != "pause" && detail != "seek" && detail != "stop")
                return "native transport action must be pause, seek or stop";
            // positionMs is required even for pause and stop, but must then be 0. For example,
            // {"action": "stop", "positionMs": 0} passes, {"action": "stop", "positionMs": 5} is
            // rejected, and {"action": "seek", "positionMs": 42000} passes on to the
            // expectedItemId check.
            var position = Field(body, "positionMs");
            if (position == null || position.Value.ValueKind != JsonValueKind.Number
                || !position.Value.TryGetInt64(out value) || value < 0
                || (detail != "seek" && value != 0))
                return "native transport needs a nonnegative integer positionMs (zero except for seek)";
            if (detail == "seek")
            {
                // Only a seek names the Cast item it expects, so that the host can tie the
                // position to that item.
                var item = Field(body, "expectedItemId");
                if (item == null || item.Value.ValueKind != JsonValueKind.Number
                    || !item.Value.TryGetInt32(out expectedItemId) || expectedItemId <= 0)
                    return "native seek needs a positive expectedItemId from the observed Cast item; update MBXCast and ZalreRio together";
            }
            return null;
        }

        /// <summary>Extract a 1-based cue-track index from a "url#N" fragment, or -1.</summary>
        private static int TrackIndexFromUrl(string url)
        {
            // Returns -1 both for no usable fragment and for a non-number, and callers treat any
            // value of 0 or less as "none".
            if (string.IsNullOrEmpty(url)) return -1;
            var hash = url.IndexOf('#');
            // A '#' at the very end ("t.mp3#") gives -1. Only the first '#' is used.
            if (hash < 0 || hash >= url.Length - 1) return -1;
            int index;
            // int.TryParse allows a sign and surrounding spaces. So "t.mp3#3" gives 3, "t.mp3#-2"
            // gives -2 (ignored by the caller) and "t.mp3#abc" gives -1.
            return int.TryParse(url.Substring(hash + 1), out index) ? index : -1;
        }

        /// <summary>
        /// The play-now body must name the track by its absolute stream url.
        /// cueTrack is an index in the session's cue-track model;
        /// cueStartMs/cueDurMs carry those values verbatim so the CUE track
        /// reports its nominal length, not the single file's. A "url" with no
        /// "cueTrack" of its own may instead carry the index on its own fragment.
        /// </summary>
        internal static string PlayNowRequest(byte[] body, out string url, out int cueTrack,
            out long cueStartMs, out long cueDurMs)
        {
            // Outs are cleared first, so on error the caller sees an empty url and zero cue
            // values.
            url = "";
            cueTrack = 0;
            cueStartMs = 0;
            cueDurMs = 0;
            // A non-string url reads as null and gets the same message as a missing one.
            string u = ReadString(body, "url");
            if (string.IsNullOrWhiteSpace(u))
                return "playnow needs {\"url\": \"...\"}";
            // A cueTrack of JSON null counts as absent. A present cueTrack of 0 is legal and means
            // "no cue track".
            var track = Field(body, "cueTrack");
            if (track != null && track.Value.ValueKind != JsonValueKind.Null)
            {
                int t;
                // Fractions, values outside Int32 and negative numbers are rejected.
                if (track.Value.ValueKind != JsonValueKind.Number
                    || !track.Value.TryGetInt32(out t) || t < 0)
                    return "playnow's cueTrack is a whole number >= 0";
                cueTrack = t;
            }
            // The generic control-variant construction (ControlContract §4)
            // spells the variant as url#N when the response carries no
            // structured track count - the playbar reads that same
            // convention back, with no tracks array of its own to replay.
            if (u.Contains('#'))
            {
                // An explicit cueTrack wins over the fragment. "t.flac#3" with cueTrack 5 gives
                // track 5, and without cueTrack it gives track 3. In both cases the url becomes
                // "t.flac". A fragment of 0 or a non-number leaves the url untouched, '#'
                // included.
                int fragment = TrackIndexFromUrl(u);
                if (fragment > 0)
                {
                    if (cueTrack == 0) cueTrack = fragment;
                    // Cutting at the first '#' drops everything after it, so "t.flac#3#x" still
                    // becomes "t.flac".
                    u = u.Split('#')[0];
                    // A url that was only a fragment, such as "#4", is empty after the cut and is
                    // refused like a missing url.
                    if (string.IsNullOrWhiteSpace(u))
                        return "playnow needs {\"url\": \"...\"}";
                }
            }
            url = u;
            // Without a cue track the cue fields are not read at all, and both stay 0.
            if (cueTrack <= 0)
                return null;
            // A cue track needs a start offset: a non-negative Int64 is required, while null, a
            // fraction or a missing value is rejected.
            var start = Field(body, "cueStartMs");
            if (start == null || start.Value.ValueKind != JsonValueKind.Number
                || !start.Value.TryGetInt64(out cueStartMs) || cueStartMs < 0)
                return "playnow of a CUE track needs cueStartMs";
            cueDurMs = 0;
            var dur = Field(body, "cueDurMs");
            if (dur != null && dur.Value.ValueKind != JsonValueKind.Null
                && (dur.Value.ValueKind != JsonValueKind.Number
                    || !dur.Value.TryGetInt64(out cueDurMs) || cueDurMs < 0))
                return "playnow's cueDurMs is a whole number >= 0";
            return null;
        }

        /// <summary>
        /// The Control Center playnow request: mandatory session and request
        /// ownership; URL/cue validation is unchanged.
        /// </summary>
        internal static string PlayNowRequest(byte[] body, out string sessionId,
            out string requestId, out string url, out int cueTrack, out long cueStartMs,
            out long cueDurMs)
        {
            // Both ids stay null on any error, including a url error reported by the inner
            // overload.
            sessionId = null;
            requestId = null;
            // URL and cue checks run first, so a body wrong in both ways reports the url problem.
            string error = PlayNowRequest(body, out url, out cueTrack, out cueStartMs,
                out cueDurMs);
            if (error != null)
                return error;
            var session = Field(body, "sessionId");
            var request = Field(body, "requestId");
            // JSON null is treated the same as an absent field and gets the "needs both" message.
            // Other non-string kinds pass here and fail the length check below.
            if (session == null || session.Value.ValueKind == JsonValueKind.Null
                || request == null || request.Value.ValueKind == JsonValueKind.Null)
                return "playnow needs both sessionId and requestId from the observed cast";
            string s = session.Value.ValueKind == JsonValueKind.String ? session.Value.GetString() : null;
            string r = request.Value.ValueKind == JsonValueKind.String ? request.Value.GetString() : null;
            if (string.IsNullOrWhiteSpace(s) || s.Length > 128
                || string.IsNullOrWhiteSpace(r) || r.Length > 128)
                return "playnow needs sessionId and requestId strings of 1 to 128 characters";
            long sequence;
            // requestId must parse through CastRequestId.TryReadSequence. The sequence is only
            // checked here, and the host still receives the whole requestId string.
            if (!CastRequestId.TryReadSequence(r, out sequence))
                return "requestId must include the admissionSequence observed for this cast";
            // The ids are assigned only once every check has passed.
            sessionId = s;
            requestId = r;
            return null;
        }

        /// <summary>The HTTP acknowledgement carries only the truthful effect:
        /// request identity, decision, sequence, whether the head was selected
        /// and, when one was, the selected item.</summary>
        internal static Dictionary<string, object> PlayNowAnswer(Dictionary<string, object> status,
            CastQueueReceipt receipt, string sessionId, string requestId)
        {
            // The status dictionary passed in is changed in place and also returned. The receipt
            // is nested under "receipt" beside the status fields.
            var data = new Dictionary<string, object>
            {
                ["requestId"] = requestId,
                ["sessionId"] = sessionId,
                ["sequence"] = receipt.Sequence,
            };
            // Duplicate maps to "duplicate" and every other decision to "accepted".
            data["decision"] = receipt.Decision == CastQueueDecision.Duplicate ? "duplicate" : "accepted";
            data["acknowledged"] = receipt.SelectionOutcome == CastSelectionOutcome.Acknowledged;
            // itemId is omitted when the receipt has no selected item or one of 0 or less, so
            // clients must treat it as optional.
            if (receipt.SelectedItemId is int itemId && itemId > 0)
                data["itemId"] = itemId;
            status["receipt"] = data;
            return status;
        }

        /// <summary>GET /receivers?rescan=1 forces a fresh SSDP scan;
        /// a bare GET answers the warm cache (at most one scan cycle stale).</summary>
        internal static bool WantsRescan(string query)
        {
            // A null or empty query means the warm cache is used.
            if (string.IsNullOrEmpty(query)) return false;
            // Url.Query keeps its leading '?', which is trimmed here. Names match without regard
            // to case, and nothing is URL-decoded.
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (!string.Equals(kv[0], "rescan", StringComparison.OrdinalIgnoreCase))
                    continue;
                string value = kv.Length > 1 ? kv[1] : "";
                // The first "rescan" pair decides. "?rescan=1" and "?rescan=TRUE" force a scan.
                // "?rescan", "?rescan=0" and "?rescan=0&rescan=1" do not.
                return value == "1"
                    || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Public entry point. All handling happens in HandleCoreAsync, and this method only adds
        /// timing and one log line per request, written even when an exception escapes.
        /// </summary>
        public async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            string method = request.HttpMethod;
            // A request without a Url is logged with an empty path rather than failing the log
            // line.
            string rawPath = request.Url?.AbsolutePath ?? "";
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await HandleCoreAsync(method, rawPath, request, response).ConfigureAwait(false);
            }
            finally
            {
                timer.Stop();
                long ms = timer.ElapsedMilliseconds;
                int status;
                // The status read is guarded so the finally block cannot throw; 0 is logged when
                // it cannot be read.
                try { status = response.StatusCode; } catch { status = 0; }
                string line = "HTTP " + method + " " + rawPath + " -> " + status + " (" + ms + "ms)";
                // Slow requests log at Info whatever their route, so the quieter levels below
                // apply only to requests within the threshold.
                if (TimedHttpHandler.IsSlow(ms, TimedHttpHandler.LocalSlowMs))
                    _log.Info(line + " [SLOW]");
                // The Move IPC channel polls every second, so a quiet route's
                // answer is debug material; a state change still logs per route.
                else if (rawPath == "/meta/cast/preferred")
                    _log.Trace(line);
                else
                    _log.Debug(line);
            }
        }

        private async Task HandleCoreAsync(string method, string rawPath,
            HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // The body is read once and the same bytes serve both the signature check and
                // every field read, so the parsers see exactly what was authenticated.
                byte[] body = SmtcEndpointHandler.ReadBodyBytes(request);
                byte[] secret = null;
                // A failure to read the secret is logged, and the request still goes to Gate with
                // the secret that TryCurrent left, which decides the outcome.
                try { ShellSacSecret.TryCurrent(_config, out secret); }
                catch (Exception e) { _log.Warn("SAC secret could not be read; refusing /meta/cast: {0}", e.Message); }
                var verdict = Gate(method, rawPath, body,
                    request.Headers[SacMac.HeaderName], secret, _nonces, DateTimeOffset.UtcNow);
                // A refused request is logged at Debug with the peer address and answered with the
                // verdict's status, code and message.
                if (!verdict.Allow)
                {
                    _log.Debug("/meta/cast refused {0} {1} from {2}: {3}", method, rawPath,
                        request.RemoteEndPoint?.Address?.ToString() ?? "(unknown peer)", verdict.ErrorCode);
                    SmtcEndpointHandler.SendError(response, verdict.StatusCode, verdict.ErrorCode,
                        verdict.Message);
                    return;
                }
                // The route is resolved only after authentication, so an unsigned request gets 401
                // even for a path that does not exist.
                string route = RouteFor(method, rawPath);
                if (route == null)
                {
                    SmtcEndpointHandler.SendError(response, 404, "NOT_FOUND", "unknown cast route");
                    return;
                }
                if (_host == null)
                {
                    SmtcEndpointHandler.SendError(response, 503, "CAST_UNAVAILABLE",
                        "casting did not start in this Shell; see zalrerio-shell.log");
                    return;
                }
                // The preferred route logs at Trace, matching the quieter request line in
                // HandleAsync.
                if (route == "preferred") _log.Trace("/meta/cast {0} {1}", method, route); else _log.Debug("/meta/cast {0} {1}", method, route);
                // The caller context comes from the same secret that passed the gate, so the host
                // can relate a confirmation to the caller that authenticated.
                await RunAsync(route, request, body, response,
                    AuthenticatedCallerContext(secret)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception not answered by a route, including a failure while parsing, ends
                // as a 500 with a fixed message. The details stay in the log.
                _log.Warn("/meta/cast {0} {1} failed: {2}", method, rawPath, ex.Message);
                // Sending can itself fail when the connection has closed, and that second failure
                // is dropped.
                try { SmtcEndpointHandler.SendError(response, 500, "INTERNAL_ERROR", "cast route failed"); }
                catch { /* the client is already gone */ }
            }
        }

        private async Task RunAsync(string route, HttpListenerRequest request, byte[] body,
            HttpListenerResponse response, string callerContext)
        {
            // The host was checked for null in HandleCoreAsync before this call.
            var host = _host;

            // Both expectation fields are read for every route, before the route branches, so
            // their checks apply uniformly.
            string expectedSession = ReadString(body, "expectedSession");
            string expectedDestination = ReadString(body, "expectedDestination");
            // expectedDestination is allowed only on stop and must be 32 lowercase hex characters.
            // Any other route that carries it is refused, even GET /receivers.
            if (expectedDestination != null
                && (route != "stop" || expectedDestination.Length != 32
                    || !Regex.IsMatch(expectedDestination, "\\A[a-f0-9]{32}\\z")))
            {
                BadRequest(response, "invalid expectedDestination");
                return;
            }
            // stop needs expectedSession unless it carries an expectedDestination, while volume
            // and mute always need it. For example, POST /stop with only a valid
            // expectedDestination passes, and PUT /volume {"level": 0.5} is refused.
            if ((route == "stop" || route == "volume" || route == "mute")
                && (route != "stop" || expectedDestination == null)
                && (string.IsNullOrWhiteSpace(expectedSession) || expectedSession.Length > 128))
            {
                BadRequest(response, route + " needs expectedSession from the displayed cast");
                return;
            }

            // Receivers, status and enqueue answer directly and return, so they never reach the
            // shared action tail.
            if (route == "receivers")
            {
                bool rescan = WantsRescan(request.Url?.Query);
                IReadOnlyList<CastReceiver> found;
                try
                {
                    // Scan failures are mapped with scanning set, so CastErrorMap can tell a
                    // discovery failure from a command failure.
                    found = await host.ReceiversAsync(rescan).ConfigureAwait(false);
                }
                catch (Exception ex) { Fail(response, route, ex, scanning: true); return; }
                // The timestamp is read after the scan finished. DateTime.MinValue means no scan
                // has completed yet and is sent as null.
                DateTime scannedAt = host.ScannedAtUtc;
                Ok(response, new Dictionary<string, object>
                {
                    ["receivers"] = found.Select(r => new Dictionary<string, object>
                    {
                        ["id"] = r.Id,
                        ["name"] = r.Name,
                        ["address"] = r.Address,
                        ["model"] = r.Model,
                        ["castBuild"] = r.CastBuild,
                    }).ToList(),
                    ["scannedAt"] = scannedAt == DateTime.MinValue ? null : scannedAt.ToString("o"),
                });
                return;
            }

            if (route == "status")
            {
                Ok(response, CastHubSeams.StatusPayload(host.Status));
                return;
            }

            // Enqueue is handled on its own because its receipt decision is turned into distinct
            // errors and its answer carries the receipt.
            if (route == "enqueue")
            {
                string sessionId, requestId;
                CastQueuePosition position;
                IReadOnlyList<CastQueueSource> sources;
                string error = EnqueueRequest(body, out sessionId, out requestId,
                    out position, out sources);
                if (error != null)
                {
                    BadRequest(response, error);
                    return;
                }
                try
                {
                    // Enqueue is synchronous. Its receipt is then checked decision by decision,
                    // inside the try, so each rejection below goes through Fail like any other
                    // exception.
                    var receipt = host.Enqueue(sessionId, requestId, position, sources);
                    if (receipt.Decision == CastQueueDecision.RequestConflict)
                        throw new CastQueueCommandException("CAST_REQUEST_CONFLICT",
                            "That request ID already names a different command.");
                    if (receipt.Decision == CastQueueDecision.Capacity)
                        throw new CastQueueCommandException("CAST_REQUEST_LIMIT",
                            "Too much Cast work remains unresolved. Wait for its result before adding more.");
                    if (receipt.Decision == CastQueueDecision.RequestExpired)
                        throw new CastQueueCommandException("CAST_REQUEST_EXPIRED",
                            "This request's retry history expired. It was not executed again; refresh the queue before a new action.");
                    if (receipt.Decision == CastQueueDecision.RequestInvalid)
                        throw new CastQueueCommandException("CAST_REQUEST_INVALID",
                            "Refresh Cast status and use its admissionSequence for a new request.");
                    // Any decision other than Accepted or Duplicate that was not named above is
                    // reported as a session change.
                    if (receipt.Decision != CastQueueDecision.Accepted
                        && receipt.Decision != CastQueueDecision.Duplicate)
                        throw new CastQueueCommandException("CAST_SESSION_CHANGED",
                            "The cast session changed. Refresh its queue.");
                    // The answer is fresh status with the receipt added. occurrenceIds keep the
                    // order of receipt.Occurrences.
                    var data = CastHubSeams.StatusPayload(host.Status);
                    data["receipt"] = new Dictionary<string, object>
                    {
                        ["requestId"] = requestId,
                        ["sequence"] = receipt.Sequence,
                        ["decision"] = receipt.Decision == CastQueueDecision.Duplicate
                            ? "duplicate" : "accepted",
                        ["occurrenceIds"] = receipt.Occurrences.Select(i => i.Id).ToArray(),
                        ["effectivePosition"] = receipt.EffectivePosition == CastQueuePosition.Last
                            ? "last" : "next",
                        ["remotePolicy"] = receipt.RemotePolicy == CastRemoteQueuePolicy.AlwaysTail
                            ? "always-tail" : receipt.RemotePolicy == CastRemoteQueuePolicy.Lifo
                            ? "lifo" : "fifo",
                    };
                    Ok(response, data);
                }
                catch (Exception ex) { Fail(response, route, ex, scanning: false); }
                return;
            }

            // Each case either answers on its own and returns, or sets action, which the shared
            // tail at the end runs and answers with fresh status.
            Func<Task> action;
            switch (route)
            {
                case "queue-config":
                {
                    string configurationToken, configurationRequestId, configurationSessionId;
                    CastQueueMode configurationMode;
                    CastRemoteQueuePolicy configurationPolicy;
                    string error = ConfigurationRequest(body, out configurationToken,
                        out configurationRequestId, out configurationSessionId,
                        out configurationMode, out configurationPolicy);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    // The validated values are captured by the lambda, so nothing is read from the
                    // body again when the action runs.
                    action = () => host.ConfigureQueueAsync(
                        configurationToken, configurationRequestId, configurationSessionId,
                        configurationMode, configurationPolicy);
                    break;
                }
                // Join reads only receiverId and the optional confirmation, and passes
                // joinExisting so the host attaches to a session already running on the receiver.
                case "join":
                {
                    string receiverId = ReadString(body, "receiverId");
                    if (string.IsNullOrWhiteSpace(receiverId))
                    {
                        BadRequest(response, "join needs a receiverId from GET /cast/receivers");
                        return;
                    }
                    string error = StartConfirmation(body, out string confirmation);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    action = () => host.StartAsync(receiverId, takeoverConfirmation: confirmation, joinExisting: true, callerContext: callerContext);
                    break;
                }
                // Checks run in this order: receiverId, queue configuration, confirmation, then
                // musicBeeOwned. The first failure is the one reported.
                case "start":
                {
                    string receiverId = ReadString(body, "receiverId");
                    if (string.IsNullOrWhiteSpace(receiverId))
                    {
                        BadRequest(response, "start needs {\"receiverId\": \"...\"} from GET /cast/receivers");
                        return;
                    }
                    CastQueueMode? mode;
                    CastRemoteQueuePolicy? policy;
                    string error = StartQueueConfiguration(body, out mode, out policy);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    string confirmation;
                    error = StartConfirmation(body, out confirmation);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    // musicBeeOwned is optional, and an absent value means false. A JSON null is
                    // rejected, since only true and false pass.
                    var musicBeeOwned = Field(body, "musicBeeOwned");
                    if (musicBeeOwned != null
                        && musicBeeOwned.Value.ValueKind != JsonValueKind.True
                        && musicBeeOwned.Value.ValueKind != JsonValueKind.False)
                    {
                        BadRequest(response, "musicBeeOwned must be a boolean");
                        return;
                    }
                    // When any queue field was present, StartQueueConfiguration has already
                    // required a non-blank token. When none was present, this reads null.
                    string configurationToken = ReadString(body, "configurationToken");
                    // ReadController and the startSource lookup run inside the lambda, so they
                    // parse the body only when the action executes.
                    action = () =>
                        host.StartAsync(receiverId, mode, policy,
                            configurationToken: configurationToken,
                            takeoverConfirmation: confirmation,
                            callerContext: callerContext,
                            musicBeeOwned: musicBeeOwned != null
                                && musicBeeOwned.Value.GetBoolean(),
                            controller: ReadController(body),
                            startSource: CastControllerIdentity.Source(ReadString(body, "startSource")));
                    break;
                }
                // Both expectation values were validated before the switch. expectedDestination is
                // null unless the caller used it.
                case "stop":
                    action = () => host.StopAsync(expectedSession, expectedDestination);
                    break;
                // Leave, pause, next and previous take no body fields. Whatever the body carries
                // is ignored.
                case "leave":
                    action = host.LeaveAsync;
                    break;
                case "play":
                {
                    // A non-string confirmation reads as null here and counts as absent, unlike
                    // start and join, which refuse it.
                    string confirmation = ReadString(body, "takeoverConfirmation");
                    if (confirmation != null && !System.Text.RegularExpressions.Regex
                        .IsMatch(confirmation, "\\A[a-f0-9]{64}\\z"))
                    {
                        BadRequest(response, "invalid takeover confirmation");
                        return;
                    }
                    // play gets the optional expectedSession without the presence check that stop,
                    // volume and mute apply.
                    action = () => host.PlayAsync(
                        confirmation, callerContext, expectedSession);
                    break;
                }
                case "pause":
                    action = host.PauseAsync;
                    break;
                case "next":
                    action = host.NextAsync;
                    break;
                case "previous":
                    action = host.PreviousAsync;
                    break;
                // The jump target is validated in full here. The host receives the session,
                // request and item id as given.
                case "jump":
                {
                    string sessionId, requestId;
                    int itemId;
                    string error = JumpRequest(body, out sessionId, out requestId, out itemId);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    action = () => host.JumpAsync(sessionId, requestId, itemId);
                    break;
                }
                case "seek":
                {
                    // Fractional positions are accepted, and the cast truncates: 42000.9 seeks to
                    // 42000.
                    double? position = ReadNumber(body, "positionMs");
                    if (position == null || position < 0)
                    {
                        BadRequest(response, "seek needs {\"positionMs\": n} with n >= 0");
                        return;
                    }
                    action = () => host.SeekAsync((long)position.Value);
                    break;
                }
                // Play-now is answered inline because its answer carries a receipt built from the
                // host's return value.
                case "playnow":
                {
                    string url;
                    int cueTrack;
                    long cueStartMs, cueDurMs;
                    string sessionId, requestId;
                    string error = PlayNowRequest(body, out sessionId, out requestId, out url, out cueTrack, out cueStartMs, out cueDurMs);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    try
                    {
                        // The session and request ids in the answer are the ones the host returns,
                        // not the ones read from the body.
                        var (receipt, answeredSession, answeredRequest) = await
                            host.PlayNowAsync(url, cueTrack, cueStartMs, cueDurMs,
                                sessionId, requestId).ConfigureAwait(false);
                        _log.Info("/meta/cast {0}: done", route);
                        Ok(response, PlayNowAnswer(CastHubSeams.StatusPayload(host.Status), receipt, answeredSession, answeredRequest));
                    }
                    catch (Exception ex) { Fail(response, route, ex, scanning: false); }
                    return;
                }
                // Observation needs no requestId, only a non-blank session of at most 128
                // characters and a positive Int32 item id.
                case "native-observe":
                {
                    string sessionId = ReadString(body, "sessionId");
                    var itemField = Field(body, "itemId");
                    int itemId;
                    if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128
                        || itemField == null || itemField.Value.ValueKind != JsonValueKind.Number
                        || !itemField.Value.TryGetInt32(out itemId) || itemId <= 0)
                    {
                        BadRequest(response, "native observation needs sessionId and a positive itemId");
                        return;
                    }
                    try
                    {
                        CastNativePlaybackObservation observed =
                            await host.ObserveNativePlaybackAsync(sessionId, itemId).ConfigureAwait(false);
                        Ok(response, new Dictionary<string, object>
                        {
                            ["sessionId"] = observed.SessionId,
                            ["itemId"] = observed.ItemId,
                            ["observation"] = observed.Observation,
                            ["physicalIndex"] = observed.PhysicalIndex,
                            ["sourceUrl"] = observed.SourceUrl,
                        });
                    }
                    catch (Exception ex) { Fail(response, route, ex, scanning: false); }
                    return;
                }
                // One parser serves both routes. Its play flag chooses the fields read, and number
                // holds either physicalIndex or positionMs.
                case "native-play":
                case "native-transport":
                {
                    string sessionId, requestId, detail;
                    long number;
                    int expectedItemId;
                    string error = NativePlaybackRequest(body, route == "native-play",
                        out sessionId, out requestId, out detail, out number, out expectedItemId);
                    if (error != null)
                    {
                        BadRequest(response, error);
                        return;
                    }
                    try
                    {
                        // physicalIndex was read with TryGetInt32, so casting it back to int loses
                        // nothing.
                        var outcome = route == "native-play"
                            ? await host.PlayNativeAsync(sessionId, requestId, detail, (int)number)
                                .ConfigureAwait(false)
                            : await host.ControlNativeAsync(sessionId, requestId, detail, number, expectedItemId)
                                .ConfigureAwait(false);
                        Ok(response, new Dictionary<string, object>
                        {
                            ["acknowledged"] = outcome.SelectionOutcome == CastSelectionOutcome.Acknowledged,
                            ["sessionId"] = sessionId,
                            ["requestId"] = requestId,
                            ["itemId"] = outcome.SelectedItemId,
                        });
                    }
                    catch (Exception ex) { Fail(response, route, ex, scanning: false); }
                    return;
                }
                case "preferred":
                {
                    // Required fields: a non-blank lifetime, string receiverId and receiverName
                    // (empty is allowed), an Int64 revision of any sign, boolean enabled and
                    // suppressed, a queueMode and a remoteQueuePolicy. connectRequested is
                    // optional but must be boolean when present.
                    string lifetime = ReadString(body, "lifetime");
                    string receiverId = ReadString(body, "receiverId");
                    string receiverName = ReadString(body, "receiverName");
                    var revision = Field(body, "revision");
                    long versionRevision;
                    var enabled = Field(body, "enabled");
                    var suppressed = Field(body, "suppressed");
                    var connectRequested = Field(body, "connectRequested");
                    string queueMode = ReadString(body, "queueMode");
                    string remotePolicy = ReadString(body, "remoteQueuePolicy");
                    // Nothing stored without every required field (§6.7.4):
                    // what this POST asks is the whole circuit, and a partial
                    // store would be what the network path later treats as
                    // authoritative.
                    if (string.IsNullOrWhiteSpace(lifetime)
                        || receiverId == null || receiverName == null
                        || revision == null || revision.Value.ValueKind != JsonValueKind.Number
                        || !revision.Value.TryGetInt64(out versionRevision)
                        || enabled == null || (enabled.Value.ValueKind != JsonValueKind.True
                            && enabled.Value.ValueKind != JsonValueKind.False)
                        || (suppressed == null || (suppressed.Value.ValueKind != JsonValueKind.True
                            && suppressed.Value.ValueKind != JsonValueKind.False))
                        || (connectRequested != null && connectRequested.Value.ValueKind != JsonValueKind.True
                            && connectRequested.Value.ValueKind != JsonValueKind.False)
                        || (queueMode != "shared" && queueMode != "dedicated")
                        || (remotePolicy != "fifo" && remotePolicy != "lifo"
                            && remotePolicy != "always-tail"))
                    {
                        BadRequest(response, "invalid preferred speaker configuration");
                        return;
                    }
                    // A promise to WAKE the preferred speaker once the
                    // replacement circuit below succeeds. A field that cannot
                    // be read as a time is no window at all (absent), so a
                    // malformed body cannot buy indefinite speaker polling any
                    // more than an absent one can.
                    DateTime? wakeWindow = WakeWindowFrom(ReadString(body, "wakeWindowUntil"),
                        DateTime.UtcNow);
                    // A missing or non-positive attemptNow becomes null and is never recorded.
                    long? attemptNow = AttemptNowFrom(body);
                    try
                    {
                        // An absent connectRequested counts as true. The controller identity is
                        // null when the body carries none or a malformed one.
                        var data = await host.ApplyPreferredAsync(new PreferredSpeakerRequest(
                            lifetime, versionRevision, enabled.Value.GetBoolean(),
                            receiverId, receiverName, suppressed.Value.GetBoolean(),
                            queueMode == "dedicated" ? CastQueueMode.Dedicated : CastQueueMode.Shared,
                            remotePolicy == "lifo" ? CastRemoteQueuePolicy.Lifo
                                : remotePolicy == "always-tail" ? CastRemoteQueuePolicy.AlwaysTail
                                : CastRemoteQueuePolicy.Fifo,
                            callerContext, connectRequested == null || connectRequested.Value.GetBoolean(),
                            ReadController(body))).ConfigureAwait(false);
                        // The wake window and the attempt are recorded only after
                        // ApplyPreferredAsync returns without throwing, so a failed apply leaves
                        // no hold behind.
                        if (wakeWindow != null) host.NotePreferredWakeWindow(wakeWindow.Value);
                        // The attempt is recorded against the request's lifetime string.
                        if (attemptNow != null) host.NotePreferredAttemptNow(lifetime, attemptNow.Value);
                        Ok(response, data);
                    }
                    catch (Exception ex) { Fail(response, route, ex, scanning: false); }
                    return;
                }
                // Both ends are inclusive, so 0 and 1 are valid. A string such as "0.5" is
                // rejected because ReadNumber reads only JSON numbers.
                case "volume":
                {
                    double? level = ReadNumber(body, "level");
                    if (level == null || level < 0 || level > 1)
                    {
                        BadRequest(response, "volume needs {\"level\": n} with 0 <= n <= 1");
                        return;
                    }
                    action = () => host.SetVolumeAsync(level.Value, expectedSession);
                    break;
                }
                case "mute":
                {
                    // Only JSON true or false counts. "true" as a string or 1 both give null and a
                    // 400.
                    bool? muted = ReadBool(body, "muted");
                    if (muted == null)
                    {
                        BadRequest(response, "mute needs {\"muted\": true|false}");
                        return;
                    }
                    action = () => host.SetMutedAsync(muted.Value, expectedSession);
                    break;
                }
                default:
                    // RouteFor returns only the names handled above; an
                    // unknown one is a wiring slip, not a caller's mistake -
                    // fail closed rather than fall through to an empty action.
                    SmtcEndpointHandler.SendError(response, 404, "NOT_FOUND", "unknown cast route");
                    return;
            }

            // Shared tail for the routes that set action. A host exception goes through Fail as a
            // command error, not a scan error.
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex) { Fail(response, route, ex, scanning: false); return; }
            _log.Info("/meta/cast {0}: done", route);
            // Success always returns the host's status read after the action finished.
            Ok(response, CastHubSeams.StatusPayload(host.Status));
        }

        /// <summary>
        /// Every success shares this envelope. The caller supplies only the data part.
        /// </summary>
        private static void Ok(HttpListenerResponse response, object data)
            => SmtcEndpointHandler.SendJson(response, 200, new Dictionary<string, object>
            {
                ["success"] = true,
                ["data"] = data,
            });

        /// <summary>
        /// Every validation message in this handler ends here as a 400 with code BAD_REQUEST.
        /// </summary>
        private static void BadRequest(HttpListenerResponse response, string message)
            => SmtcEndpointHandler.SendError(response, 400, "BAD_REQUEST", message);

        private static void Fail(HttpListenerResponse response, string route, Exception ex, bool scanning)
        {
            // CastErrorMap chooses the HTTP status, code, client message and optional reason. The
            // scanning flag lets it treat discovery failures apart from command failures.
            var (http, code, message, reason) = CastErrorMap.For(ex, scanning);
            // 5xx is a hub fault worth a warning; the expected few are routine.
            if (http >= 500)
                _log.Warn("/meta/cast {0}: {1} {2} ({3}: {4})", route, http, code,
                    ex.GetType().Name, ex.Message);
            else
                _log.Info("/meta/cast {0}: {1} {2} ({3})", route, http, code, ex.Message);
            var body = new Dictionary<string, object>
            {
                ["code"] = code,
                ["message"] = message,
            };
            // reason is included only when the map supplied one.
            if (reason != null)
                body["reason"] = reason;
            // A takeover error that carries a confirmation returns everything needed to retry: the
            // confirmation to send back as takeoverConfirmation, its expiry, whether joining is
            // possible, and the applications seen on the receiver.
            if (ex is CastTakeoverException takeover && takeover.Confirmation != null)
                body["takeover"] = new
                {
                    receiverId = takeover.ReceiverId,
                    confirmation = takeover.Confirmation,
                    expiresUtc = takeover.ExpiresUtc,
                    canJoin = takeover.Observation.CanJoin,
                    applications = takeover.Observation.Applications.Select(a =>
                        new { appId = a.AppId, name = a.DisplayName }).ToArray(),
                };
            // The HTTP status sent is the mapped one, and the error body mirrors the success
            // envelope with success false.
            SmtcEndpointHandler.SendJson(response, http, new Dictionary<string, object>
            {
                ["success"] = false,
                ["error"] = body,
            });
        }

        /// <summary>
        /// The body is decoded and parsed again on every call. Invalid JSON, a non-object root or
        /// an empty body gives null for every field, so the callers treat that as "absent" and
        /// report their own messages.
        /// </summary>
        private static JsonElement? Field(byte[] body, string name)
        {
            string text = NotifyGate.BodyText(body);
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return null;
                    JsonElement value;
                    // The element is cloned because the JsonDocument is disposed when the using
                    // block ends. An uncloned element could not be read after that.
                    return doc.RootElement.TryGetProperty(name, out value) ? value.Clone() : (JsonElement?)null;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static CastControllerIdentity ReadController(byte[] body)
        {
            // A controller counts only when it is an object with a string machineName and an Int32
            // port. Anything less gives null and the host receives no controller.
            var value = Field(body, "controller");
            if (value == null || value.Value.ValueKind != JsonValueKind.Object ||
                !value.Value.TryGetProperty("machineName", out var name) ||
                name.ValueKind != JsonValueKind.String ||
                !value.Value.TryGetProperty("port", out var port) ||
                port.ValueKind != JsonValueKind.Number || !port.TryGetInt32(out int parsedPort))
                return null;
            // address and displayName are optional. A non-string value for either is treated as
            // absent, not as an error.
            string address = value.Value.TryGetProperty("address", out var a) &&
                a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            string display = value.Value.TryGetProperty("displayName", out var d) &&
                d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            return CastControllerIdentity.Create(name.GetString(), address, parsedPort, display);
        }

        private static string ReadString(byte[] body, string name)
        {
            // Numbers, booleans and JSON null all read as null, the same as a missing field.
            var value = Field(body, name);
            return value != null && value.Value.ValueKind == JsonValueKind.String
                ? value.Value.GetString() : null;
        }

        private static double? ReadNumber(byte[] body, string name)
        {
            // Fractions are allowed, and any JSON number that reads as a double passes except NaN.
            var value = Field(body, name);
            double number;
            return value != null && value.Value.ValueKind == JsonValueKind.Number
                && value.Value.TryGetDouble(out number)
                && !double.IsNaN(number) ? number : (double?)null;
        }

        private static bool? ReadBool(byte[] body, string name)
        {
            // Strings and numbers give null, so callers can tell "not a boolean" apart from false.
            var value = Field(body, name);
            return value != null && (value.Value.ValueKind == JsonValueKind.True
                || value.Value.ValueKind == JsonValueKind.False)
                ? value.Value.GetBoolean() : (bool?)null;
        }
    }
}
