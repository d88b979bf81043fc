/*
 * Exposes HTTP endpoints that let client pages claim, report progress on, release and query a
 * single shared "Listen Here" audio ownership. Each request body is parsed as JSON and its holder
 * id is checked with ListenHereHolder.IsValidId; the request is then handed to one
 * ListenHereHolder instance, which keeps the ownership state for this handler. Accepted claims and
 * reports are also passed to the undo journal and ClientRequestActivity, together with the
 * holder's HubEpoch. When a claim changes the owner, a ListenHereClaimed event is broadcast, and
 * the previous owner's last reported position is returned so the new page can resume from there.
 */
using System;
using System.Net;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    public sealed class ListenHereHandler
    {
        /// <summary>
        /// Static, so every handler instance writes to the same "ListenHere" logger.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("ListenHere");

        /// <summary>
        /// Every use goes through ?., so a null broadcaster only means no ListenHereClaimed event
        /// is sent.
        /// </summary>
        private readonly IEventBroadcaster _broadcaster;
        /// <summary>
        /// Holds the ownership state behind every endpoint; abandonAfter is forwarded unchanged,
        /// including null when omitted.
        /// </summary>
        private readonly ListenHereHolder _holder;

        public ListenHereHandler(IEventBroadcaster broadcaster, Func<TimeSpan>? abandonAfter = null)
        {
            _broadcaster = broadcaster;
            _holder = new ListenHereHolder(abandonAfter);
        }

        public void Claim(HttpListenerRequest request, HttpListenerResponse response)
        {
            string? holder;
            string? page;
            // Only these start as null; holder and page are assigned on every path that leaves the
            // try block without returning.
            string? activation = null;
            ReportFields? fields = null;
            ListenHereHolder.Progress? progress = null;
            try
            {
                var data = ResponseHelper.ReadRequestBody(request);
                if (string.IsNullOrEmpty(data))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body");
                    return;
                }
                // The document is disposed when the try block ends, so every needed value is
                // copied out into strings or objects before then.
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Body must be a JSON object");
                    return;
                }
                // A holder that is present but not a string becomes null and fails validation
                // below as INVALID_HOLDER, not as INVALID_JSON.
                holder = root.TryGetProperty("holder", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                page = root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                activation = Text(root, "activation");
                fields = ReadFields(root);
                // Null unless the body has a string "url"; see ReadProgress.
                progress = ReadProgress(root);
            }
            catch (JsonException)
            {
                ResponseHelper.SendError(response, 400, "INVALID_JSON", "Body is not valid JSON");
                return;
            }

            if (!ListenHereHolder.IsValidId(holder))
            {
                ResponseHelper.SendError(response, 400, "INVALID_HOLDER",
                    "holder must be 1-64 characters of letters, digits, dash or underscore");
                return;
            }
            // Captured once so that the claim and the reportedAgeMs of the hand-off are measured
            // against the same instant.
            var now = DateTime.UtcNow;
            // Activation is optional: if it is absent the claim goes ahead, but a value that is
            // present must pass the same id check as holder.
            if (activation != null && !ListenHereHolder.IsValidId(activation))
            {
                ResponseHelper.SendError(response, 400, "INVALID_ACTIVATION", "Invalid activation id");
                return;
            }
            var claim = _holder.Claim(holder!, page, now, progress, activation);
            // The undo journal only sees playback from claims that were not refused, whereas the
            // ownership change and the playback report below are recorded either way.
            if (!claim.Refused) ObserveUndoPlayback(holder!, claim.OwnershipToken, fields.Observation, progress);
            ClientRequestActivity.RecordOwnership(request, claim.OwnershipChange);
            ClientRequestActivity.ReportPlayback(
                request,
                holder!,
                page,
                fields.Observation,
                progress,
                fields.Sink,
                claim.OwnershipToken,
                _holder.HubEpoch,
                fields.Readiness,
                fields.LanBase);
            var changed = claim.Changed;
            var current = claim.Current;
            object? transferred = null;
            // Changed means the claim moved ownership, so the other pages are told through the
            // broadcast to stop playing.
            if (changed)
            {
                _logger.Info("Listen Here audio taken by {Page} ({Holder}) from {Client} - telling every other page to let go",
                    current.Page, current.Holder, request?.RemoteEndPoint?.Address);
                _broadcaster?.BroadcastEvent("ListenHereClaimed", new { holder = current.Holder, page = current.Page });
                var previous = claim.Previous;
                if (previous != null)
                {
                    var last = previous.Progress;
                    // The previous owner's last progress is sent as resumeFrom; reportedAgeMs is
                    // clamped at zero, so a report 1500 ms before now gives 1500, and a timestamp
                    // later than now gives 0.
                    transferred = new
                    {
                        fromHolder = previous.Holder,
                        fromPage = previous.Page,
                        url = last?.Url,
                        positionMs = last?.PositionMs,
                        playing = last?.Playing,
                        reportedAgeMs = last == null ? (long?)null : Math.Max(0L, (long)(now - last.ReportedUtc).TotalMilliseconds),
                    };
                    if (last != null)
                        _logger.Info("Listen Here hand-off: {Was} was at {Pos}ms ({State}, reported {Age}ms ago) - {Now} is told, so it can pick up there",
                            previous.Page, last.PositionMs,
                            last.Playing ? "playing" : "paused",
                            (long)(now - last.ReportedUtc).TotalMilliseconds,
                            current.Page);
                    else
                        _logger.Debug("Listen Here hand-off: {Was} never reported a position - nothing to carry to {Now}",
                            previous.Page, current.Page);
                }
            }
            else if (progress != null)
            {
                _logger.Trace("Listen Here heartbeat from {Holder}: {Pos}ms {State}",
                    current.Holder, progress.PositionMs, progress.Playing ? "playing" : "paused");
            }
            else
            {
                _logger.Debug("Listen Here re-claimed by its holder {Holder} - no change", current.Holder);
            }

            // resumeFrom stays null unless ownership changed and there was a previous owner.
            ResponseHelper.SendSuccess(response, new
            {
                holder = current.Holder,
                page = current.Page,
                changed,
                resumeFrom = transferred,
                ownershipToken = claim.OwnershipToken,
            });
        }

        /// <summary>
        /// Records a position report only if ReportOwned accepts it for this holder and the
        /// ownershipToken from the body; rejected reports still get a success response with
        /// recorded false.
        /// </summary>
        public void Progress(HttpListenerRequest request, HttpListenerResponse response)
        {
            string? holder = null;
            ReportFields? fields = null;
            ListenHereHolder.Progress? progress = null;
            try
            {
                var data = ResponseHelper.ReadRequestBody(request);
                if (string.IsNullOrEmpty(data))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body");
                    return;
                }
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Body must be a JSON object");
                    return;
                }
                holder = root.TryGetProperty("holder", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                progress = ReadProgress(root);
                fields = ReadFields(root);
            }
            catch (JsonException)
            {
                ResponseHelper.SendError(response, 400, "INVALID_JSON", "Body is not valid JSON");
                return;
            }

            if (!ListenHereHolder.IsValidId(holder))
            {
                ResponseHelper.SendError(response, 400, "INVALID_HOLDER",
                    "holder must be 1-64 characters of letters, digits, dash or underscore");
                return;
            }
            // fields.Token is the body's "ownershipToken", which ReportOwned uses to decide
            // whether the report is accepted.
            var outcome = _holder.ReportOwned(holder!, progress, DateTime.UtcNow, fields.Token);
            var accepted = outcome.Accepted;
            // Only accepted reports reach the undo journal and ClientRequestActivity, so a
            // rejected report leaves nothing behind but the log line.
            if (accepted) ObserveUndoPlayback(holder!, outcome.OwnershipToken, fields.Observation, progress);
            if (accepted)
            {
                ClientRequestActivity.ReportPlayback(
                    request,
                    holder!,
                    outcome.Page,
                    fields.Observation,
                    progress,
                    fields.Sink,
                    outcome.OwnershipToken,
                    _holder.HubEpoch,
                    fields.Readiness,
                    fields.LanBase);
            }
            // Read after the report so the response names whoever holds the audio now, letting a
            // rejected client see who holds the audio instead.
            var current = _holder.Current();
            if (accepted)
                _logger.Trace("Listen Here check-in from {Holder}: {Pos}ms {State}",
                    holder, progress.PositionMs, progress.Playing ? "playing" : "paused");
            else
                _logger.Debug("Listen Here check-in from {Holder} not recorded - the audio is held by {Now}",
                    holder, current.Holder ?? "nobody");
            ResponseHelper.SendSuccess(response, new { recorded = accepted, holder = current.Holder, page = current.Page });
        }

        /// <summary>
        /// A string "url" is required or the result is null; positionMs is optional; playing is
        /// true only for the JSON literal true, so "true" or 1 count as paused.
        /// </summary>
        private static ListenHereHolder.Progress? ReadProgress(JsonElement root)
        {
            if (!root.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String) return null;
            double? positionMs = null;
            if (root.TryGetProperty("positionMs", out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetDouble(out var ms)) positionMs = ms;
            var playing = root.TryGetProperty("playing", out var pl) && pl.ValueKind == JsonValueKind.True;
            return ListenHereHolder.ProgressFrom(u.GetString(), positionMs, playing);
        }

        /// <summary>
        /// Missing properties and non-string values both give null.
        /// </summary>
        private static string? Text(JsonElement root, string name)
        { return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null; }

        /// <summary>
        /// Gathers the optional pass-through strings shared by Claim and Progress; every field is
        /// null when its property is absent or not a string.
        /// </summary>
        private static ReportFields ReadFields(JsonElement root) => new()
        {
            Observation = Text(root, "observation"),
            Sink = Text(root, "sink"),
            Token = Text(root, "ownershipToken"),
            Readiness = Text(root, "readiness"),
            LanBase = Text(root, "lanBase"),
        };

        /// <summary>
        /// The journal key is holder, token and observation joined by "|", with the url used when
        /// observation is null; a null token becomes an empty segment, e.g. holder "a", token null,
        /// observation "x" gives "a||x".
        /// </summary>
        private static void ObserveUndoPlayback(string holder, string? token, string? observation, ListenHereHolder.Progress? progress)
        {
            if (progress == null) return;
            UndoHandler.Journal?.ObserveRemotePlayback("listen-here", holder + "|" + token + "|" + (observation ?? progress.Url));
        }

        /// <summary>
        /// A plain carrier for the optional strings read by ReadFields.
        /// </summary>
        private sealed class ReportFields
        {
            internal string? Observation;
            internal string? Sink;
            internal string? Token;
            internal string? Readiness;
            internal string? LanBase;
        }

        /// <summary>
        /// Gives up ownership only when ListenHereHolder.Release accepts both the holder and the
        /// token; a refused release still returns success with released false and a reason.
        /// </summary>
        public void Release(HttpListenerRequest request, HttpListenerResponse response)
        {
            string? holder;
            string? token;
            try
            {
                var data = ResponseHelper.ReadRequestBody(request);
                // An empty body is parsed as "null", whose root is not an object, so it fails with
                // "Body must be a JSON object" instead of a separate missing-body error.
                using var doc = JsonDocument.Parse(string.IsNullOrEmpty(data) ? "null" : data);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Body must be a JSON object");
                    return;
                }
                holder = Text(doc.RootElement, "holder");
                token = Text(doc.RootElement, "ownershipToken");
            }
            catch (JsonException)
            {
                ResponseHelper.SendError(response, 400, "INVALID_JSON", "Body is not valid JSON");
                return;
            }
            // Both ids are required here; a missing token is rejected before the holder state is
            // consulted.
            if (!ListenHereHolder.IsValidId(holder) || !ListenHereHolder.IsValidId(token))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid ownership identity");
                return;
            }
            var outcome = _holder.Release(holder!, token!, DateTime.UtcNow);
            // Passing null to the journal ends the "listen-here" playback it was observing, and
            // this only happens when the release took effect.
            if (outcome.Released) UndoHandler.Journal?.ObserveRemotePlayback("listen-here", null);
            ClientRequestActivity.RecordOwnership(request, outcome.OwnershipChange);
            if (outcome.Released)
                _logger.Info("Listen Here ownership released by {Holder}", holder);
            else
                _logger.Debug("Listen Here ignored stale release from {Holder}", holder);
            ResponseHelper.SendSuccess(response, new { released = outcome.Released, reason = outcome.Reason });
        }

        /// <summary>
        /// A read-only view of the current owner; since uses the round-trip "o" format, and
        /// reportedAgeMs is measured against the time of this request and clamped at zero like the
        /// hand-off.
        /// </summary>
        public void Holder(HttpListenerRequest request, HttpListenerResponse response)
        {
            var snap = _holder.Current();
            ResponseHelper.SendSuccess(response, new
            {
                holder = snap.Holder,
                page = snap.Page,
                since = snap.SinceUtc?.ToString("o"),
                url = snap.Progress?.Url,
                positionMs = snap.Progress?.PositionMs,
                playing = snap.Progress?.Playing,
                reportedAgeMs = snap.Progress == null ? (long?)null : Math.Max(0L, (long)(DateTime.UtcNow - snap.Progress.ReportedUtc).TotalMilliseconds),
            });
        }
    }
}
