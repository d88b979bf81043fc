/*
 * Runs MBXCast's native actions against the Shell's Cast host and returns each outcome as a
 * dictionary. Every action first passes Admit, which checks that the bridge is still current and
 * that the fresh cast session has the given id. The action then posts a JSON body through the
 * injected shell request function, and Done checks the bridge again after the answer. Following
 * takes two calls that must come in order: FollowPrepareAsync stores one preparation under _gate,
 * keyed by session and request. FollowApplyAsync applies it only when both ids match that pair.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ZalreRio.REST.Handlers;

namespace ZalreRio.Core
{
    /// <summary>
    /// MBXCast's native playback through the Shell's Cast host (/meta/cast/native-*): play puts MusicBee's
    /// current queue row on the speaker, pause/seek/stop drive the speaker's item, attach adopts the
    /// speaker's item when it is MusicBee's current row, and following moves MusicBee to the row the
    /// speaker advanced to. Each call belongs to the observed cast session and the current bridge.
    /// </summary>
    public sealed class NativeCastPlayback
    {
        /// <summary>
        /// The only refusal code that TrySend reports as false instead of throwing, and only on the
        /// native-play path.
        /// </summary>
        private const string QueueChanged = "CAST_NATIVE_QUEUE_CHANGED";
        private readonly ClientActivityRegistry _clients;
        private readonly QueueHandlers _queue;
        /// <summary>
        /// Called as (method, path, JSON body, timeout ms) and returns (status, text); TrySend
        /// treats status 0 as the host not answering.
        /// </summary>
        private readonly Func<string, string, string?, int, (int, string?)> _shellRequest;
        /// <summary>
        /// Guards the three follow fields together, so apply reads a session, request and
        /// preparation that were all stored by one prepare.
        /// </summary>
        private readonly object _gate = new object();
        private string? _followSession;
        private string? _followRequest;
        /// <summary>
        /// Only the latest preparation is kept; a newer prepare replaces it, so applying an earlier
        /// request id then throws.
        /// </summary>
        private NativeCastFollowPreparation? _follow;

        public NativeCastPlayback(ClientActivityRegistry clients, QueueHandlers queue,
            Func<string, string, string?, int, (int, string?)> shellRequest)
        {
            _clients = clients ?? throw new ArgumentNullException(nameof(clients));
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _shellRequest = shellRequest ?? throw new ArgumentNullException(nameof(shellRequest));
        }

        /// <summary>Following runs MusicBee's queue transition on its UI thread, so it needs that context.</summary>
        public bool FollowAvailable => QueueHandlers.NativeProjectionUiContext != null;

        public Task<IReadOnlyDictionary<string, object?>> RunAsync(string action, string session, string request,
            string? source, long position, Func<bool> isCurrent, int expectedItemId = 0)
        {
            // The shell requests block, so the whole action runs on a pool thread instead of the
            // caller's thread.
            return Task.Run(() =>
            {
                CastClientSnapshot cast = Admit(session, isCurrent);
                var result = new Dictionary<string, object?>();
                JsonElement data;
                if (action == "play")
                {
                    // The captured row token and physical index go to the host, which refuses with
                    // QueueChanged when MusicBee's queue no longer matches them.
                    Tuple<string, int> row = _queue.CaptureNativePlayback(source);
                    if (!TrySend("/meta/cast/native-play", new Dictionary<string, object>
                        {
                            ["sessionId"] = session, ["requestId"] = request,
                            ["observation"] = row.Item1, ["physicalIndex"] = row.Item2
                        }, 15000, out data, out string? code))
                    {
                        // MusicBee's queue moved under the speaker: a refusal MBXCast may recheck, not a failure.
                        Done(isCurrent);
                        // A refusal keeps the success result's keys but adds refusalCode, which
                        // success results never carry.
                        result["sessionId"] = session;
                        result["requestId"] = request;
                        result["acknowledged"] = false;
                        result["itemId"] = null;
                        result["refusalCode"] = code;
                        return (IReadOnlyDictionary<string, object?>)result;
                    }
                }
                else if (action == "pause" || action == "seek" || action == "stop")
                {
                    var body = new Dictionary<string, object>
                    {
                        ["sessionId"] = session, ["requestId"] = request, ["action"] = action, ["positionMs"] = position
                    };
                    // Only seek names the item it expects; the caller's default is 0 when it gives
                    // none.
                    if (action == "seek")
                        body["expectedItemId"] = expectedItemId;
                    data = Send("/meta/cast/native-transport", body, 10000);
                }
                else if (action == "attach")
                {
                    // Attach needs the speaker's observed item; a snapshot without playback or
                    // without an item id stops here.
                    int item = cast.Playback?.ItemId
                        ?? throw new InvalidOperationException("The speaker's current item is not observed yet.");
                    JsonElement observed = Send("/meta/cast/native-observe",
                        new Dictionary<string, object> { ["sessionId"] = session, ["itemId"] = item }, 10000);
                    // MusicBee's row is captured against the source URL of the speaker's item, so
                    // both sides describe the same file.
                    Tuple<string, int> row = _queue.CaptureNativePlayback(observed.GetProperty("sourceUrl").GetString());
                    Done(isCurrent);
                    result["sessionId"] = session;
                    result["requestId"] = request;
                    result["itemId"] = item;
                    // Both the token and the index must match; the same token with index 3 on one
                    // side and 4 on the other gives false.
                    result["acknowledged"] = row.Item1 == observed.GetProperty("observation").GetString()
                        && row.Item2 == observed.GetProperty("physicalIndex").GetInt32();
                    return result;
                }
                else
                    throw new ArgumentOutOfRangeException(nameof(action));
                // Checking again after the answer means a bridge replaced during the request
                // throws instead of returning a result.
                Done(isCurrent);
                result["sessionId"] = data.GetProperty("sessionId").GetString();
                result["requestId"] = data.GetProperty("requestId").GetString();
                // Only a JSON true counts; false, null or any other value gives false.
                result["acknowledged"] = data.GetProperty("acknowledged").ValueKind == JsonValueKind.True;
                // itemId stays null unless the host sent a number.
                result["itemId"] = data.TryGetProperty("itemId", out JsonElement id) && id.ValueKind == JsonValueKind.Number
                    ? id.GetInt32() : (int?)null;
                return result;
            });
        }

        public Task<IReadOnlyDictionary<string, object?>> FollowPrepareAsync(string session, string request,
            int itemId, Func<bool> isCurrent)
        {
            return Task.Run(() =>
            {
                Admit(session, isCurrent);
                JsonElement observed = Send("/meta/cast/native-observe",
                    new Dictionary<string, object> { ["sessionId"] = session, ["itemId"] = itemId }, 10000);
                // The observed token, index and URL let the queue handler work out the row that
                // MusicBee should move to.
                NativeCastFollowPreparation preparation = _queue.PrepareNativeFollowing(
                    observed.GetProperty("observation").GetString(), observed.GetProperty("physicalIndex").GetInt32(),
                    observed.GetProperty("sourceUrl").GetString());
                // The session and request ids are stored together with the preparation, so
                // FollowApplyAsync can match them.
                lock (_gate)
                {
                    _followSession = session;
                    _followRequest = request;
                    _follow = preparation;
                }
                Done(isCurrent);
                return (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                {
                    ["sessionId"] = session, ["requestId"] = request, ["itemId"] = itemId,
                    ["physicalIndex"] = preparation.PhysicalIndex, ["rawSourceUrl"] = preparation.RawSourceUrl,
                    ["sourceUrl"] = preparation.SourceUrl, ["cueTrack"] = preparation.CueTrack,
                    ["cueStartMs"] = preparation.CueStartMs, ["durationMs"] = preparation.DurationMs
                };
            });
        }

        /// <summary>
        /// Runs Admit and the lookup synchronously on the caller's thread; only ApplyAsync is
        /// awaited.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, object?>> FollowApplyAsync(string session, string request,
            Func<bool> isCurrent)
        {
            Admit(session, isCurrent);
            NativeCastFollowPreparation? preparation;
            lock (_gate)
                preparation = _followSession == session && _followRequest == request ? _follow : null;
            if (preparation == null)
                throw new InvalidOperationException("Native following was not prepared for this request.");
            // The continuation does not need the caller's context; ApplyAsync itself receives
            // isCurrent for its own checks.
            NativeCastFollowResult applied = await preparation.ApplyAsync(isCurrent).ConfigureAwait(false);
            Done(isCurrent);
            return new Dictionary<string, object?>
            {
                ["sessionId"] = session, ["requestId"] = request, ["acknowledged"] = applied.PhysicalIndex != null,
                ["outcome"] = applied.Outcome, ["physicalIndex"] = applied.PhysicalIndex
            };
        }

        // Only the bridge that is still published may act, and only on the fresh session it names.
        private CastClientSnapshot Admit(string session, Func<bool> isCurrent)
        {
            // The bridge is checked before the snapshot is read, so a closed bridge never reaches
            // the session check.
            Done(isCurrent);
            CastClientSnapshot? cast = _clients.Snapshot().Cast;
            // A missing, stale or differently named session all give the same refusal; ids are
            // compared ordinally.
            if (cast == null || !cast.IsFresh || !string.Equals(cast.SessionId, session, StringComparison.Ordinal))
                throw new InvalidOperationException("The Cast session changed. Refresh its status before trying again.");
            return cast;
        }

        private static void Done(Func<bool> isCurrent)
        {
            if (!isCurrent())
                throw new InvalidOperationException("ZalreRio changed or closed. Refresh Cast status before trying again.");
        }

        // Every refusal throws here: only native play has a refusal that is an answer.
        private JsonElement Send(string path, Dictionary<string, object> body, int timeoutMs)
        {
            // Every call of Send in this class uses the observe or transport paths, so TrySend
            // either returns true or throws, and the code is discarded.
            TrySend(path, body, timeoutMs, out JsonElement data, out _);
            return data;
        }

        // True with the answer's data; false only for the queue-changed refusal of native play.
        private bool TrySend(string path, Dictionary<string, object> body, int timeoutMs,
            out JsonElement data, out string? code)
        {
            (int status, string? text) = _shellRequest("POST", path, JsonSerializer.Serialize(body), timeoutMs);
            string? message = null;
            code = null;
            data = default;
            try
            {
                // Null text becomes an empty string, which fails to parse; the catch then leads to
                // the status-based message.
                using (JsonDocument answer = JsonDocument.Parse(text ?? ""))
                {
                    JsonElement root = answer.RootElement;
                    // Success needs both status 200 and an object under data; a 200 without one
                    // falls through to the error handling.
                    if (status == 200 && root.TryGetProperty("data", out JsonElement value)
                        && value.ValueKind == JsonValueKind.Object)
                    {
                        // Clone detaches the element from the document, which is disposed when the
                        // using block ends.
                        data = value.Clone();
                        return true;
                    }
                    if (root.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.Object)
                    {
                        code = error.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
                        message = error.TryGetProperty("message", out JsonElement m) ? m.GetString() : null;
                    }
                }
            }
            catch (JsonException) { }
            // A QueueChanged code on any other path still throws.
            if (code == QueueChanged && path == "/meta/cast/native-play")
                return false;
            // The host's own message wins. Otherwise status 0 means no answer, and e.g. a 409 with
            // no message gives "The Cast controller answered 409 to /meta/cast/native-transport."
            throw new InvalidOperationException(message ?? (status == 0
                ? "The Shell's Cast host does not answer."
                : "The Cast controller answered " + status + " to " + path + "."));
        }
    }
}
