using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVIK;
using PRIVIVIK.Cast;
using ZalreRio.Core;
using Logger = ZalreRio.Core.Logger;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handles REST API requests for ZalreRio playback queue operations.
    /// Provides endpoints for queue management, track navigation, CUE sheet support, and playback control.
    /// </summary>
    public class QueueHandlers
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Queue");
        private readonly HubSettings _projectionSettings;
        /// <summary>
        /// Nonce store handed to SacGate.Evaluate together with each signed projection header; it
        /// is null when the constructor received none.
        /// </summary>
        private readonly SacNonceBook _projectionNonces;
        private readonly IMusicBeeApi _api;
        private readonly AccessControl _access;
        private readonly CueTrackResolver _cueResolver;
        /// <summary>
        /// Random per-instance value written first into every observation fingerprint. Replacing it
        /// makes every fingerprint issued before then stop matching, even for an unchanged queue.
        /// It is volatile so that request threads see a value replaced by the resolve callback.
        /// </summary>
        private volatile string _identityEpoch;

        /// <summary>
        /// Only api is required. Each optional dependency left null turns its feature off: no
        /// access checks, no CUE seek registration, no native following, and a null hub id when the
        /// projection key is looked up.
        /// </summary>
        public QueueHandlers(IMusicBeeApi api, AccessControl access = null, CueTrackResolver cueResolver = null,
            HubSettings settings = null, SacNonceBook projectionNonces = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _access = access;
            _cueResolver = cueResolver;
            _projectionSettings = settings;
            _projectionNonces = projectionNonces;
            // A fresh epoch per handler instance means a fingerprint issued by another instance
            // never matches one computed here.
            _identityEpoch = Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Query value of view that selects the play-order read; complete identity and physical
        /// windows are accepted only together with it.
        /// </summary>
        internal const string PlayView = "play";
        /// <summary>
        /// Returns the shared projection key for a hub id; it is called once per remote projection
        /// request, and an unset or throwing source leaves the key null.
        /// </summary>
        internal Func<string, byte[]> ProjectionSecretSource { get; set; }

        /// <summary>
        /// Local callers pass without any header. A remote caller needs a header, which SacGate
        /// checks against the method, the signed path, the signed form of the body, the key and the
        /// nonce book at the current UTC time; only SacDecision.Valid passes. A key lookup that
        /// throws is logged at debug level, and the check still runs with a null key.
        /// </summary>
        internal bool AuthenticateProjection(bool isLocal, string header, string method, string path, string body)
        {
            if (isLocal) return true;
            if (string.IsNullOrEmpty(header)) return false;
            byte[] key = null;
            try { key = ProjectionSecretSource?.Invoke(_projectionSettings?.HubId); }
            catch (Exception ex) { _logger.Debug("Native projection key unavailable: {Type}", ex.GetType().Name); }
            return SacGate.Evaluate(header, method, path, CastStatusTrust.SignedBodyBytes(body), key,
                _projectionNonces, DateTimeOffset.UtcNow) == SacDecision.Valid;
        }

        /// <summary>
        /// The plugin GUI thread's synchronization context.
        /// </summary>
        public static System.Threading.SynchronizationContext NativeProjectionUiContext { get; set; }

        /// <summary>
        /// Handles the native projection POST. It refuses browser and ticket callers, authenticates
        /// the rest, then dispatches on the body's operation. Stop placement is handed to PlayNow
        /// and resolve revokes earlier observations. Append, resolveAppend, remove and move each
        /// re-read the queue and require the caller's expectedObservation to equal a fresh
        /// fingerprint, so an edit is only attempted against the exact state the caller last read.
        /// </summary>
        public void ProjectNativeQueue(HttpListenerRequest request, HttpListenerResponse response)
        {
            // An Origin header marks a browser and the ticket header marks a charm caller; either
            // is refused before the body is read, even when the request is local.
            if (!string.IsNullOrEmpty(request.Headers["Origin"]) || !string.IsNullOrEmpty(request.Headers["X-ZalreRio-Ticket"]))
            {
                _logger.Warn("Native projection refused: browser or charm caller");
                ResponseHelper.SendError(response, 403, "NATIVE_ONLY",
                    "Native queue control is reserved for the local controller or paired Shell.", recoverable: false);
                return;
            }
            // The body is read once, with a limit of 1048576 bytes, because the signature check
            // and both parsers below all need the same text.
            string body = ResponseHelper.ReadRequestBody(request, 1048576);
            string header = request.Headers[SacMac.HeaderName];
            if (!AuthenticateProjection(request.IsLocal, header, request.HttpMethod,
                SacRequestGate.SignedPath(request), body))
            {
                _logger.Warn("Native projection refused: local or paired Shell required");
                // The error code tells the caller whether the header was absent (SAC_REQUIRED) or
                // present but rejected (SAC_INVALID).
                ResponseHelper.SendError(response, 403, string.IsNullOrEmpty(header) ? "SAC_REQUIRED" : "SAC_INVALID",
                    "Native queue projection requires a local caller or the paired Shell.", recoverable: false);
                return;
            }
            // Stop placement is tested first. A stopPlacement body that is malformed comes back as
            // true with a null placement and is answered 400 here, instead of falling through to
            // the edit parser.
            if (IsStopPlacement(body, out var stopPlacement))
            {
                if (stopPlacement == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Stop placement requires a source URL and nonnegative song position/segment values within the native player's range.",
                        recoverable: false);
                    return;
                }
                // Stop placement is gated by the playback category rather than a queue category;
                // PlayNow then applies its own queue-add check on top.
                if (_access != null && !_access.CheckAccess(ActionCategory.PlayerPlayback, request, response)) return;
                _logger.Info("Native Cast stop placement requested; source placement only");
                // The placement runs inside the cast queue authority's controller-placement scope,
                // which is disposed when PlayNow returns; with no settings the using holds null
                // and no scope is opened.
                using (_projectionSettings?.CastQueueAuthority.BeginControllerPlacement())
                    PlayNow(request, response, stopPlacement, pauseAfter: true);
                return;
            }
            // Any body that is neither stop placement nor one complete projection operation ends
            // here with 400 before any read of the queue.
            if (!TryReadProjection(body, out var operation, out var token, out var rows, out int index,
                out int[] moveIndices, out int? beforeIndex))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Provide expectedObservation and append rows, resolveAppend urls, a remove index, or move indices with beforeIndex (null means tail).",
                    recoverable: false);
                return;
            }
            // The journal is captured once. The version function throws if the static Journal is
            // replaced during the request, so one read cannot mix versions from two journals; with
            // no journal no version function is passed.
            var ownerJournal = Journal;
            Func<long> queueVersion = ownerJournal == null ? (Func<long>)null : () =>
            {
                if (!ReferenceEquals(ownerJournal, Journal)) throw new InvalidOperationException("Queue journal changed");
                return ownerJournal.QueueVersion;
            };
            // Resolve receives a callback that replaces the identity epoch, which invalidates
            // every fingerprint issued before it. Only a Superseded outcome that also carries an
            // observation counts as a confirmed recovery.
            if (operation == "resolve")
            {
                var recovery = NativeQueueTransaction.Resolve(NativeProjectionUiContext, _api, queueVersion,
                    () => _identityEpoch = Guid.NewGuid().ToString("N"),
                    line => _logger.Debug("{Projection}", line),
                    15000);
                // Any other outcome is answered 503 with no queue edit, and the epoch the caller
                // holds may or may not have been replaced.
                if (recovery.Outcome != NativeQueueTransactionOutcome.Superseded || recovery.Observation == null)
                {
                    _logger.Warn("Native projection recovery unconfirmed: {Outcome}; no queue edit", recovery.Outcome);
                    ResponseHelper.SendError(response, 503, "NATIVE_QUEUE_UNAVAILABLE",
                        "Native queue recovery is not confirmed; no queue edit was requested.");
                    return;
                }
                var recovered = recovery.Observation;
                _logger.Info("Native projection recovery confirmed; old prepared observations revoked without a queue edit");
                // The identity is fingerprinted after Resolve returns, so it uses whatever epoch
                // is current then; the caller prepares its next edit from this reply.
                ResponseHelper.SendSuccess(response, new
                {
                    outcome = "superseded", currentIndex = recovered.CurrentIndex,
                    total = recovered.Files.Count, playOrder = recovered.PlayOrder,
                    identity = CompleteNativeIdentity(recovered),
                });
                return;
            }
            // Append and resolveAppend share the add category, and move needs reorder. The
            // remaining case can only be remove, since the parser accepts no other name, so it
            // needs the remove category.
            bool append = operation == "append" || operation == "resolveAppend";
            if (append ? !CheckQueueAddAccess(request, response)
                : operation == "move" ? !CheckQueueReorderAccess(request, response)
                : !CheckQueueRemoveAccess(request, response)) return;
            // A failed read and a stale token both answer 409 QUEUE_CHANGED. The token must equal
            // the fingerprint of this fresh read, compared ordinally.
            if (!NativeQueueSnapshot.TryRead(_api, queueVersion, out var expected, out string readFailure, true)
                || !string.Equals(token, ObservationFingerprint(expected), StringComparison.Ordinal))
            {
                ProjectionChanged(response);
                return;
            }
            NativeCastQueueProjection moveProjection = null;
            if (operation == "move")
            {
                // The move is computed on an observation built from the snapshot, pairing each raw
                // URL with its raw track number and passing no cast items.
                var observation = new NativeCastQueueObservation(token, expected.QueueVersion,
                    expected.CurrentIndex, expected.Files.Select((url, i) =>
                        new NativeCastQueueSource(url, expected.RawTrackNumbers[i])).ToArray(),
                    expected.PlayOrder, 0, Array.Empty<CastItem>());
                // Move throws ArgumentException for indices it will not accept. The reply tells
                // the caller to pick distinct upcoming rows and a target that is not the current
                // row.
                try { moveProjection = NativeCastQueueProjection.Move(observation, moveIndices, beforeIndex); }
                catch (ArgumentException)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Move distinct upcoming rows before another upcoming row or to the tail; current playback is protected.", recoverable: false);
                    return;
                }
                if (NativeQueueProjection.LandsOnPlayingRow(moveProjection))
                {
                    // A row moved after the playing file is requeued by file identity,
                    // so it must resolve to its own plain file.
                    // Prove that resolution per moved file and refuse before any native lock.
                    var moveIdentities = new NativeQueueCueIdentity(null, null);
                    foreach (int moved in moveIndices)
                    {
                        // The CUE identity is resolved for each moved row separately; the first
                        // failure or CUE row refuses the whole move.
                        if (!moveIdentities.TryResolve(expected.Files[moved],
                            expected.RawTrackNumbers[moved], out var movedFile, out readFailure) || movedFile.IsCue)
                        {
                            _logger.Debug("Native projection refused: a CUE row cannot be queued next by file; no write");
                            ResponseHelper.SendError(response, 400, "UNSUPPORTED_NATIVE_SOURCE",
                                "This row cannot be moved after the playing track with verified native identity.", recoverable: false);
                            return;
                        }
                    }
                    // Rows moved after the playing track must also be next in play order,
                    // or the reply would report an order MusicBee never holds.
                    if (!NativeQueueProjection.RequeueKeepsPlayOrder(moveProjection))
                    {
                        _logger.Debug("Native projection refused: rows after the playing row would not play next; no write");
                        ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                            "Rows moved after the playing track must also be next in play order.", recoverable: false);
                        return;
                    }
                }
            }
            else if (append)
            {
                // resolveAppend rows arrive as bare URLs. Their track number is filled from the
                // library's TrackNo tag so that identity resolves the same way as for append rows;
                // a tag read that throws refuses with 503 before any write.
                if (operation == "resolveAppend")
                {
                    try { rows = rows.Select(row => new NativeCastQueueSource(row.RawUrl,
                        _api.Library_GetFileTag(row.RawUrl, MetaDataType.TrackNo))).ToArray(); }
                    catch (Exception ex)
                    {
                        _logger.Debug("Native append source tags unavailable: {Type}; no write", ex.GetType().Name);
                        ResponseHelper.SendError(response, 503, "NATIVE_QUEUE_UNAVAILABLE",
                            "Native source identity is unavailable; no queue edit started."); return;
                    }
                }
                // Every appended row must resolve to a plain file; one CUE row or one row that
                // does not resolve refuses the whole batch with 400.
                var identity = new NativeQueueCueIdentity(null, null);
                foreach (var row in rows)
                    if (!identity.TryResolve(row.RawUrl, row.RawTrackNo, out var appendIdentity, out readFailure)
                        || appendIdentity.IsCue)
                    {
                        ResponseHelper.SendError(response, 400, "UNSUPPORTED_NATIVE_SOURCE",
                            "This source cannot be appended with verified native identity.");
                        return;
                    }
                // resolveAppend never writes. It rechecks that the observation is still current
                // and returns the resolved rawUrl and rawTrackNo pairs under the same token, the
                // shape an append body takes.
                if (operation == "resolveAppend")
                {
                    if (!expected.IsCurrent(_api, queueVersion, out readFailure)) { ProjectionChanged(response); return; }
                    _logger.Debug("Native append sources resolved: count {Count}; no write", rows.Length);
                    ResponseHelper.SendSuccess(response, new
                    {
                        status = token,
                        sources = rows.Select(row => (object)new { rawUrl = row.RawUrl, rawTrackNo = row.RawTrackNo }).ToArray()
                    });
                    return;
                }
            }
            else if (index < 0 || index >= expected.Files.Count || index == expected.CurrentIndex
                || !expected.PlayOrder.Contains(index))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Removal must name one observed upcoming row."); return;
            }
            // The logged count is the number of rows for append, the number of moved indices for
            // move, and 1 for remove.
            _logger.Debug("Native projection requested: {Operation}, count {Count}", operation,
                rows != null ? rows.Length : (moveIndices != null ? moveIndices.Length : 1));
            Action<string> diag = line => _logger.Debug("{Projection}", line);
            // stillExpected rehashes the snapshot read above with the current identity epoch, so a
            // resolve that installs a new epoch during the edit makes it false.
            Func<bool> stillExpected = () => string.Equals(token, ObservationFingerprint(expected), StringComparison.Ordinal);
            // Each transaction receives the UI context, the expected snapshot, the version
            // function and the precomputed move, rows or index. A Changed outcome means the queue
            // moved under the edit and is answered 409 like a stale token.
            var transaction = operation == "move"
                ? NativeQueueProjection.Move(NativeProjectionUiContext, _api, expected, queueVersion, moveProjection, diag, stillExpected)
                : append ? NativeQueueProjection.Append(NativeProjectionUiContext, _api, expected, queueVersion, rows, diag, stillExpected)
                : NativeQueueProjection.Remove(NativeProjectionUiContext, _api, expected, queueVersion, index, diag, stillExpected);
            if (transaction.Outcome == NativeQueueTransactionOutcome.Changed)
            {
                ProjectionChanged(response);
                return;
            }
            // Applied and Unknown both continue. Unknown is reported as such and never retried
            // automatically, because the edit may or may not have landed; any other outcome means
            // the edit did not start.
            if (transaction.Outcome != NativeQueueTransactionOutcome.Applied
                && transaction.Outcome != NativeQueueTransactionOutcome.Unknown)
            {
                ResponseHelper.SendError(response, 503, "NATIVE_QUEUE_UNAVAILABLE",
                    "The native queue edit did not start; read the queue before trying again.");
                return;
            }
            var final = transaction.Observation;
            // The final observation is reported only while it is still current. Otherwise the
            // reply carries just the outcome, and the caller must read the queue again before its
            // next edit.
            if (final != null && !final.IsCurrent(_api, queueVersion, out readFailure)) final = null;
            bool confirmed = transaction.Outcome == NativeQueueTransactionOutcome.Applied;
            if (confirmed) _logger.Info("Native projection confirmed: {Operation}", operation);
            else _logger.Warn("Native projection outcome unknown: {Operation}; no automatic retry", operation);
            var reply = new Dictionary<string, object>
            {
                ["outcome"] = confirmed ? "applied" : "unknown",
            };
            if (final != null)
            {
                reply["currentIndex"] = final.CurrentIndex;
                reply["total"] = final.Files.Count;
                reply["playOrder"] = final.PlayOrder;
                reply["identity"] = CompleteNativeIdentity(final);
            }
            ResponseHelper.SendSuccess(response, reply);
        }

        /// <summary>
        /// How long stop placement polls for the player to leave the dedicated cast output before
        /// it refuses; it is internal and static, so it can be changed for all instances.
        /// </summary>
        internal static TimeSpan NativePlacementOutputWait = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The common 409 for a stale observation; it never writes and tells the caller to read the
        /// complete identity again.
        /// </summary>
        private static void ProjectionChanged(HttpListenerResponse response)
        {
            _logger.Debug("Native projection refused: expected observation changed; no write");
            ResponseHelper.SendError(response, 409, "QUEUE_CHANGED",
                "MusicBee's queue changed; read its complete identity before preparing another edit.");
        }

        /// <summary>
        /// Recognizes the one native shape of stop placement. A mixed or malformed
        /// payload must fail before every queue edit route, not enter ordinary playback.
        /// </summary>
        private static bool IsStopPlacement(string body, out Dictionary<string, object> placement)
        {
            // There are three results. False means this is not a stop placement, which includes
            // unparsable JSON. True with a placement means it is accepted. True with a null
            // placement means a stopPlacement body that must be refused.
            placement = null;
            if (string.IsNullOrWhiteSpace(body)) return false;
            try
            {
                using var document = JsonDocument.Parse(body);
                var top = document.RootElement;
                if (top.ValueKind != JsonValueKind.Object || !top.TryGetProperty("operation", out var op)
                    || op.ValueKind != JsonValueKind.String || op.GetString() != "stopPlacement")
                    return false;
                // A missing or blank url, or any property other than the six known names, still
                // returns true but leaves placement null, so an unknown field refuses rather than
                // entering another route.
                if (!top.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(url.GetString())
                    || top.EnumerateObject().Any(p => p.Name != "operation" && p.Name != "url"
                        && p.Name != "positionMs" && p.Name != "cueTrack" && p.Name != "cueStartMs"
                        && p.Name != "durationMs"))
                    return true;
                placement = new Dictionary<string, object> { ["url"] = url.GetString() };
                foreach (string name in new[] { "positionMs", "cueTrack", "cueStartMs", "durationMs" })
                {
                    if (!top.TryGetProperty(name, out var value)) continue;
                    // Each numeric field must be a JSON integer that fits in Int32 and is
                    // nonnegative. Values such as 1.5, -1 or "10" refuse the whole placement.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number)
                        || number < 0)
                    {
                        placement = null;
                        return true;
                    }
                    placement[name] = number;
                }
                // A complete segment position is meaningful only with its own bounds.
                if ((placement.ContainsKey("cueStartMs") || placement.ContainsKey("durationMs")
                    || placement.ContainsKey("cueTrack")) && !placement.ContainsKey("positionMs"))
                {
                    placement = null;
                    return true;
                }
                // positionMs beyond a positive durationMs refuses. With duration 1000, position
                // 1200 is refused and 1000 is kept; a duration of 0 disables this bound.
                if (placement.TryGetValue("positionMs", out var relative)
                    && placement.TryGetValue("durationMs", out var duration)
                    && (int)duration > 0 && (int)relative > (int)duration)
                    placement = null;
                return true;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Parses a projection body into one operation's fields. It returns false for unparsable
        /// JSON, a non-object, a missing or non-string operation or expectedObservation, a blank
        /// token, or any operation other than resolve, remove, resolveAppend, move or append with
        /// its required fields. Only the chosen operation's outputs are set; the others keep their
        /// defaults of -1 and null.
        /// </summary>
        private static bool TryReadProjection(string body, out string operation, out string token,
            out NativeCastQueueSource[] rows, out int index, out int[] moveIndices, out int? beforeIndex)
        {
            operation = token = null; rows = null; index = -1; moveIndices = null; beforeIndex = null;
            if (string.IsNullOrWhiteSpace(body)) return false;
            try
            {
                using var document = JsonDocument.Parse(body);
                var top = document.RootElement;
                if (top.ValueKind != JsonValueKind.Object || !top.TryGetProperty("operation", out var op)
                    || op.ValueKind != JsonValueKind.String || !top.TryGetProperty("expectedObservation", out var obs)
                    || obs.ValueKind != JsonValueKind.String) return false;
                operation = op.GetString(); token = obs.GetString();
                if (string.IsNullOrWhiteSpace(token)) return false;
                // resolve needs nothing besides the token.
                if (operation == "resolve") return true;
                // remove needs an Int32 index; its range is checked later against the fresh
                // snapshot, not here.
                if (operation == "remove") return top.TryGetProperty("index", out var value)
                    && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out index);
                if (operation == "resolveAppend")
                {
                    // urls must be a nonempty array of nonblank strings, and one bad element
                    // rejects the body. Track numbers stay null until the handler reads them from
                    // the library.
                    if (!top.TryGetProperty("urls", out var urls) || urls.ValueKind != JsonValueKind.Array
                        || urls.GetArrayLength() == 0) return false;
                    var sources = new List<NativeCastQueueSource>();
                    foreach (var item in urls.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                            return false;
                        sources.Add(new NativeCastQueueSource(item.GetString(), null));
                    }
                    rows = sources.ToArray(); return true;
                }
                if (operation == "move")
                {
                    // move needs a nonempty indices array and a beforeIndex property that is
                    // present. JSON null means the tail, anything else must be an Int32.
                    // Duplicates and ranges are left to NativeCastQueueProjection.Move.
                    if (!top.TryGetProperty("indices", out var indices) || indices.ValueKind != JsonValueKind.Array
                        || indices.GetArrayLength() == 0
                        || !top.TryGetProperty("beforeIndex", out var beforeElement)) return false;
                    if (beforeElement.ValueKind != JsonValueKind.Null)
                    {
                        if (beforeElement.ValueKind != JsonValueKind.Number
                            || !beforeElement.TryGetInt32(out int beforeNumber)) return false;
                        beforeIndex = beforeNumber;
                    }
                    var numbers = new List<int>();
                    foreach (var item in indices.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int number)) return false;
                        numbers.Add(number);
                    }
                    moveIndices = numbers.ToArray(); return true;
                }
                // append rows must each be objects with a nonblank rawUrl string and a rawTrackNo
                // that is present and either a string or null; a missing rawTrackNo rejects the
                // whole body.
                if (operation != "append" || !top.TryGetProperty("rows", out var rowValues)
                    || rowValues.ValueKind != JsonValueKind.Array || rowValues.GetArrayLength() == 0) return false;
                var appendRows = new List<NativeCastQueueSource>();
                foreach (var item in rowValues.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("rawUrl", out var raw)
                        || raw.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(raw.GetString())
                        || !item.TryGetProperty("rawTrackNo", out var track)
                        || (track.ValueKind != JsonValueKind.Null && track.ValueKind != JsonValueKind.String))
                        return false;
                    appendRows.Add(new NativeCastQueueSource(raw.GetString(),
                        track.ValueKind == JsonValueKind.Null ? null : track.GetString()));
                }
                rows = appendRows.ToArray(); return true;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Looks up a party request by id; while it is unset, every requestId is answered 404.
        /// </summary>
        internal Func<string, PartyMedia> ResolvePartyRequest { get; set; }

        /// <summary>
        /// Returns null when the body has no requestId, so callers fall back to url handling. A
        /// requestId must come alone: combining it with url, urls or cueTrack, or giving a blank id
        /// or one longer than 64 characters, throws a 400 PartyMediaException. An id the resolver
        /// does not know throws 404, and callers turn these into their own error replies.
        /// </summary>
        private PartyMedia ReadPartyRequest(Dictionary<string, object> body)
        {
            if (body == null || !body.ContainsKey("requestId")) return null;

            string requestId = PartyMediaResolver.ReadString(body["requestId"]);
            if (body.ContainsKey("url") || body.ContainsKey("urls")
                || body.ContainsKey("cueTrack") || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
                throw new PartyMediaException(400, "INVALID_REQUEST",
                    "Provide requestId without url, urls or cueTrack");

            var request = ResolvePartyRequest?.Invoke(requestId);
            if (request == null)
                throw new PartyMediaException(404, "REQUEST_NOT_FOUND",
                    "This party request is no longer available");
            return request;
        }

        /// <summary>
        /// AutoQ engine for provenance lookups.
        /// </summary>
        public AutoQEngine AutoQEngine { get; set; }
        /// <summary>
        /// The action journal: external mutations are stamped with this caller's
        /// registered source (browser / local tiles) before they run.
        /// Null in tests.
        /// </summary>
        public static ActionJournal Journal { get; set; }

        /// <summary>
        /// Provides the observed client name for journal stamps and the live cast ownership flag
        /// for native following; while it is null, names are omitted and following is unavailable.
        /// </summary>
        public static ClientActivityRegistry ClientRegistry { get; set; }

        /// <summary>
        /// Stamps the journal with the caller's source before a handler runs, so
        /// the external mutations it triggers are attributed to the touch.
        /// Best-effort: attribution never fails a queue operation.
        /// </summary>
        private static void StampSource(HttpListenerRequest request)
        {
            // The static journal is read once into a local, so the whole stamp goes to one
            // journal.
            var journal = Journal;
            if (journal == null) return;
            try
            {
                string origin = request?.Headers?["Origin"];
                var peer = request?.RemoteEndPoint?.Address;
                string address = peer == null ? null : ClientAccessRules.Canonical(peer);
                // A request without an Origin header is attributed to a paired device and one with
                // an Origin to the web UI. The canonical peer address, and the registry's observed
                // name for it, are added when known.
                journal.NextSource(string.IsNullOrEmpty(origin)
                        ? ActionSource.PairedDevice : ActionSource.WebUi,
                    address, address == null ? null : ClientRegistry?.ObservedName(address));
            }
            catch (Exception ex)
            {
                _logger.Debug("Queue source not stamped: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Adds the track's AutoQ provenance to its row when it has one.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> WithProvenance(
            System.Collections.Generic.Dictionary<string, object> track,
            string url, bool mayMutate)
        {
            // With no engine, or no entry for the URL, the row is returned unchanged. mayMutate
            // lets a caller that owns the row add provenance in place; otherwise a shallow copy
            // receives it.
            var entry = AutoQEngine?.ProvenanceFor(url);
            if (entry == null) return track;
            var output = mayMutate
                ? track
                : new System.Collections.Generic.Dictionary<string, object>(track);
            output["provenance"] = new System.Collections.Generic.Dictionary<string, object>
            {
                ["driver"] = entry.Value.Driver.ToString(),
                ["reason"] = entry.Value.Reason,
                ["whenUtc"] = entry.Value.WhenUtc.ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture)
            };
            return output;
        }

        /// <summary>Adding (queue or play) is one category, not two.</summary>
        private bool CheckQueueAddAccess(HttpListenerRequest request,
            HttpListenerResponse response) =>
            _access == null || _access.CheckAccess(ActionCategory.QueueAdd, request, response);
        private bool CheckQueueRemoveAccess(HttpListenerRequest request,
            HttpListenerResponse response) =>
            _access == null || _access.CheckAccess(ActionCategory.QueueRemove, request, response);
        private bool CheckQueueReorderAccess(HttpListenerRequest request,
            HttpListenerResponse response) =>
            _access == null || _access.CheckAccess(ActionCategory.QueueReorder, request, response);
        /// <summary>
        /// The broad Queue category, which in this class gates only Clear.
        /// </summary>
        private bool CheckQueueAccess(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_access == null) return true;
            return _access.CheckAccess(ActionCategory.Queue, request, response);
        }

        /// <summary>
        /// Sets no-store so that every read reaches the player. Only a NullReferenceException earns
        /// the single retry; any other exception, or a retry that fails, is answered 500.
        /// </summary>
        public void GetQueue(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";
            try
            {
                // Retry once on NullReferenceException; a second attempt usually succeeds.
                GetQueueInternal(request, response);
            }
            catch (NullReferenceException ex)
            {
                _logger.Warn(ex, "GetQueue NullReferenceException (retrying)");
                try
                {
                    GetQueueInternal(request, response);
                    _logger.Warn("GetQueue retry succeeded");
                }
                catch (Exception retryEx)
                {
                    _logger.Error(retryEx, "GetQueue retry failed");
                    ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                        retryEx.Message, retryEx);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetQueue failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Serves two shapes. view=play reads a NativeQueueSnapshot and hands it to SendPlayView.
        /// Otherwise the physical list is paged by offset and limit, with upcoming flags from the
        /// player's own advance order and CUE details for the page's rows.
        /// </summary>
        private void GetQueueInternal(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Pages default to 50 rows, and the limit is capped at 10000.
            var pagination = PaginationHelper.ParsePagination(request, defaultLimit: 50, maxLimit: 10000);
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            bool complete = query["identity"] == "complete";
            string expectedObservation = query["expectedObservation"];
            // The guard enforces four rules. identity may only be "complete", and then only with
            // view=play. expectedObservation needs complete identity and must be nonblank. window
            // may only be "physical" and needs complete identity, expectedObservation and no from.
            // Under complete identity, from or a nonzero offset needs expectedObservation. For
            // example, identity=complete&view=play&offset=50 is refused without
            // expectedObservation and accepted with it.
            if (query["identity"] != null && (!complete || query["view"] != PlayView)
                || expectedObservation != null && (!complete || string.IsNullOrWhiteSpace(expectedObservation))
                || query["window"] != null && (query["window"] != "physical" || !complete
                    || expectedObservation == null || query["from"] != null)
                || (complete && (query["from"] != null || pagination.Offset != 0) && expectedObservation == null))
            {
                _logger.Warn("GET /queue: invalid complete-identity window request");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Complete identity requires view=play; from, nonzero offset and a physical window require expectedObservation; physical windows use offset, not from");
                return;
            }
            if (query["view"] == PlayView)
            {
                // Same journal pinning as the projection path: the version function throws if the
                // static Journal is replaced during this read.
                var ownerJournal = Journal;
                Func<long> queueVersion = ownerJournal == null ? (Func<long>)null : () =>
                {
                    if (!ReferenceEquals(ownerJournal, Journal))
                        throw new InvalidOperationException("Queue journal changed during the read");
                    return ownerJournal.QueueVersion;
                };
                // complete is passed to the snapshot read. SendPlayView treats the result as
                // strict only when raw track numbers came back; a failed read is answered by
                // SendChangedPlayView.
                if (!NativeQueueSnapshot.TryRead(_api, queueVersion, out var snapshot, out var readFailure, complete))
                {
                    SendChangedPlayView(response, readFailure);
                    return;
                }
                SendPlayView(query, response, snapshot.Files.ToArray(), snapshot.CurrentIndex,
                    snapshot.CurrentPosition, snapshot.PlayOrder.ToArray(), new HashSet<int>(snapshot.PlayOrder),
                    pagination, snapshot, queueVersion);
                return;
            }
            string[] filesData;
            // An empty filter asks for the whole list, and a null result is treated as an empty
            // queue.
            ZalreRio.Core.CursorLock.NowPlayingListQueryFilesEx(_api, "", out filesData);
            filesData = filesData ?? new string[0];
            int currentIndex = _api.NowPlayingList_GetCurrentIndex();

            // The position is read only to pick a CUE track for a lone current row in
            // BuildCueTrackMap.
            int currentPosition = _api.Player_GetPosition();

            // The indices MusicBee plays next when it advances naturally, in its own
            // play order (shuffle, repeat) — the only upcoming set that is accurate.
            var upcomingIndexOrder = QueueAhead.UpcomingIndexOrder(_api, filesData.Length).ToArray();
            var upcomingIndices = new HashSet<int>(upcomingIndexOrder);

            // `total` is the queue's full length, not this page's count.
            var (pageFiles, total) = PaginationHelper.ApplyPagination(filesData, pagination);

            var queueResult = new List<object>();

            // Only this page's files are inspected for CUE
            var cueTrackMap = BuildCueTrackMap(filesData, currentIndex, currentPosition,
                QueueCueRuns.Detect(filesData, pagination.Offset, pagination.Offset + pageFiles.Length));

            // actualIndex converts the page slot back to the physical row, so upcoming flags and
            // CUE entries, which are keyed by physical row, line up with the page.
            for (int i = 0; i < pageFiles.Length; i++)
            {
                int actualIndex = pagination.Offset + i;
                queueResult.Add(QueueRow(actualIndex, pageFiles[i], cueTrackMap, upcomingIndices, false));
            }

            ResponseHelper.SendSuccess(response, new
            {
                currentIndex = currentIndex,
                total = total,
                upcomingCount = upcomingIndices.Count,
                // MusicBee's actual upcoming indices, in the order it plays them
                upcoming = upcomingIndexOrder,
                offset = pagination.Offset,
                limit = pagination.Limit,
                queue = queueResult
            });
        }

        /// <summary>
        /// Sends the queue in MusicBee's play order, or its physical rows when a
        /// complete-identity window is asked for.
        /// </summary>
        private void SendPlayView(System.Collections.Specialized.NameValueCollection query,
            HttpListenerResponse response, string[] files, int currentIndex, int currentPosition,
            int[] playOrder, HashSet<int> upcomingIndices, PaginationParams pagination,
            NativeQueueSnapshot capture, Func<long> readVersion)
        {
            // Sends one page of the play view, in play order or by physical row. Every early
            // return answers 400 or 409 without sending rows.
            int? from = null;
            string fromText = query["from"];
            // from names the physical row where the page starts, so it cannot be combined with
            // offset, and it must parse as a nonnegative integer.
            if (fromText != null)
            {
                if (query["offset"] != null)
                {
                    _logger.Warn("GET /queue view=" + PlayView + ": refused, from={From} and offset={Offset} together",
                        fromText, query["offset"]);
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "from and offset cannot be used together; from names the MusicBee row the page starts at");
                    return;
                }
                if (!int.TryParse(fromText, out int row) || row < 0)
                {
                    _logger.Warn("GET /queue view=" + PlayView + ": refused, from={From} is not a list index",
                        fromText);
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "from must be a MusicBee list index (a non-negative integer)");
                    return;
                }
                from = row;
            }

            // Current song first, then the upcoming rows in MusicBee's play order.
            var order = new List<int>();
            // order lists the current row first, then the play order, dropping repeats. An index
            // outside the file list means the list and the order were read at different moments,
            // so it is answered 409. With no current row (-1) the order stays empty even if the
            // play order is not.
            if (currentIndex >= 0)
            {
                var seen = new HashSet<int>();
                foreach (int i in new[] { currentIndex }.Concat(playOrder))
                {
                    if (i < 0 || i >= files.Length)
                    {
                        _logger.Warn("GET /queue view=" + PlayView + ": index {Index} is outside the {Count}-row list (current {Current}); QUEUE_CHANGED", i, files.Length, currentIndex);
                        ResponseHelper.SendError(response, 409, "QUEUE_CHANGED",
                            "MusicBee's queue changed during the read: index " + i + " is not in the "
                            + files.Length + "-row list; read it again");
                        return;
                    }
                    if (seen.Add(i)) order.Add(i);
                }
            }

            int offset = pagination.Offset;
            bool physical = query["window"] == "physical";
            // A physical window ignores play order and lists rows 0 to n-1, so offset then counts
            // physical rows.
            if (physical) order = Enumerable.Range(0, files.Length).ToList();
            if (from != null)
            {
                // from becomes an offset through its position in order. For example, with order
                // [4,5,0,1], from=0 gives offset 2; a row missing from the order is answered 409.
                offset = order.IndexOf(from.Value);
                if (offset < 0)
                {
                    _logger.Warn("GET /queue view=" + PlayView + ": from={From} is not in the {Count}-row play order (current {Current}); QUEUE_CHANGED", from.Value, order.Count, currentIndex);
                    ResponseHelper.SendError(response, 409, "QUEUE_CHANGED",
                        "MusicBee's queue changed: row " + from.Value
                        + " is not in its play order; read it again");
                    return;
                }
            }

            var page = order.Skip(offset).Take(pagination.Limit).ToList();
            // In strict mode, meaning raw track numbers were captured, each row's CUE identity is
            // resolved exactly and any failure refuses the page. Otherwise CUE details are
            // inferred from the sheet runs QueueCueRuns finds around the page's rows.
            bool strict = capture.RawTrackNumbers != null;
            string identityFingerprint = strict ? ObservationFingerprint(capture) : null;
            // A stale expectedObservation is refused before any row is built, using the same
            // fingerprint sent back in the identity block.
            if (strict && query["expectedObservation"] != null
                && !string.Equals(query["expectedObservation"], identityFingerprint, StringComparison.Ordinal))
            {
                SendChangedPlayView(response, "Expected native observation does not match");
                return;
            }
            var strictCue = strict ? new NativeQueueCueIdentity(null, null) : null;
            var cueTrackMap = strict ? null : BuildCueTrackMap(files, currentIndex, currentPosition,
                QueueCueRuns.Detect(files, new HashSet<int>(page)));
            var rows = new List<object>(page.Count);
            foreach (int actualIndex in page)
            {
                if (!strict)
                    rows.Add(QueueRow(actualIndex, files[actualIndex], cueTrackMap, upcomingIndices, true));
                else if (!strictCue.TryResolve(files[actualIndex], capture.RawTrackNumbers[actualIndex],
                    out var strictRow, out string strictFailure))
                {
                    _logger.Warn("GET /queue identity=complete: CUE identity unresolved at native row {Index}; {Reason}",
                        actualIndex, strictFailure);
                    ResponseHelper.SendError(response, 409, "CUE_IDENTITY_UNRESOLVED",
                        "MusicBee's CUE identity could not be resolved for native row " + actualIndex);
                    return;
                }
                else
                {
                    // url carries the resolved source, while rawUrl and rawTrackNo keep what the
                    // native list holds, so a caller can echo them back unchanged.
                    var row = QueueRow(actualIndex, strictRow.Url, null, upcomingIndices, true, strictRow);
                    row["rawUrl"] = files[actualIndex];
                    row["rawTrackNo"] = capture.RawTrackNumbers[actualIndex];
                    rows.Add(row);
                }
            }

            // The rows are sent only while the native observation is still current.
            if (!capture.IsCurrent(_api, readVersion, out var stableFailure))
            {
                SendChangedPlayView(response, stableFailure);
                return;
            }
            _logger.Debug("GET /queue view=" + PlayView + ": {Start} {Position}, limit {Limit}: {Returned} of {ViewTotal} row(s), current {Current}", from != null ? "from row " + from.Value + " at" : "offset", offset, pagination.Limit, rows.Count, order.Count, currentIndex);
            // The strict reply also carries the complete identity, using the fingerprint computed
            // before the rows were built, which the currency check above has just confirmed.
            if (strict)
            {
                _logger.Debug("GET /queue identity=complete: {Count} physical descriptors and {Window} hydrated rows", files.Length, rows.Count);
                ResponseHelper.SendSuccess(response, new
                {
                    view = PlayView,
                    window = physical ? "physical" : PlayView,
                    viewTotal = order.Count,
                    currentIndex = currentIndex,
                    total = files.Length,
                    currentPositionMs = capture.CurrentPosition,
                    upcomingCount = upcomingIndices.Count,
                    playOrder = playOrder,
                    offset = offset,
                    limit = pagination.Limit,
                    tracks = rows,
                    identity = CompleteNativeIdentity(capture, identityFingerprint)
                });
                return;
            }
            ResponseHelper.SendSuccess(response, new
            {
                view = PlayView,
                viewTotal = order.Count,
                currentIndex = currentIndex,
                total = files.Length,
                upcomingCount = upcomingIndices.Count,
                playOrder = playOrder,
                offset = offset,
                limit = pagination.Limit,
                tracks = rows
            });
        }

        /// <summary>
        /// Builds the identity block: schema version 1, complete set true, the fingerprint (reused
        /// when one is passed in), the queue version, and every physical row's raw URL and track
        /// number, not just the page.
        /// </summary>
        private Dictionary<string, object> CompleteNativeIdentity(NativeQueueSnapshot capture, string observation = null)
        {
            return new Dictionary<string, object>
            {
                ["schemaVersion"] = 1,
                ["complete"] = true,
                ["observation"] = observation ?? ObservationFingerprint(capture),
                ["queueVersion"] = capture.QueueVersion,
                ["rows"] = capture.Files.Select((url, index) => new Dictionary<string, object>
                {
                    ["rawUrl"] = url,
                    ["rawTrackNo"] = capture.RawTrackNumbers[index],
                }).ToArray(),
            };
        }

        /// <summary>
        /// One value pins the identity epoch, queue version, current song, full play
        /// order and exact source descriptors.
        /// </summary>
        private string ObservationFingerprint(NativeQueueSnapshot capture)
        {
            // Fields are written in a fixed order using BinaryWriter's length-prefixed strings,
            // with presence flags for the queue version and each raw track number. Two different
            // captures therefore never produce the same byte sequence by shifting text between
            // fields, and a null queue version writes only false.
            using (var bytes = new MemoryStream())
            using (var writer = new BinaryWriter(bytes, Encoding.UTF8, true))
            {
                writer.Write(_identityEpoch);
                writer.Write(capture.QueueVersion.HasValue);
                if (capture.QueueVersion.HasValue) writer.Write(capture.QueueVersion.Value);
                writer.Write(capture.CurrentIndex);
                writer.Write(capture.Files.Count);
                for (int i = 0; i < capture.Files.Count; i++)
                {
                    writer.Write(capture.Files[i]);
                    string raw = capture.RawTrackNumbers[i];
                    writer.Write(raw != null);
                    if (raw != null) writer.Write(raw);
                }
                writer.Write(capture.PlayOrder.Count);
                foreach (int index in capture.PlayOrder) writer.Write(index);
                // The SHA-256 digest is encoded as unpadded base64url: '+' becomes '-', '/'
                // becomes '_' and the trailing '=' is trimmed, leaving 43 characters that can
                // travel in a query string.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(bytes.ToArray())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// Between the queue list and MusicBee's play order (plus the player's
        /// position↔index confirmation reads) playback can advance, so "the queue
        /// changed during the read" is routine.
        /// </summary>
        private static void SendChangedPlayView(HttpListenerResponse response, string reason)
        {
            _logger.Warn("GET /queue view=" + PlayView + ": native observation refused; {Reason}", reason);
            // A mismatch between the playing track and the queue's current row gets its own code,
            // because reading again does not clear it; only a track change does.
            if (NativeQueueSnapshot.IsCurrentMismatch(reason))
            {
                ResponseHelper.SendError(response, 409, "QUEUE_CURRENT_MISMATCH",
                    "MusicBee is playing a different track than its queue's current row; this clears when MusicBee changes track");
                return;
            }
            ResponseHelper.SendError(response, 409, "QUEUE_CHANGED",
                "MusicBee's queue could not be read consistently; read it again");
        }

        /// <summary>
        /// Builds one row from the most exact source available: a strict CUE identity first, then a
        /// sheet-derived entry from the map, then the player's own tags. kind is added only for
        /// play-view rows, and provenance is added in place because every branch builds a new
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> QueueRow(int index, string fileUrl, Dictionary<int, CueTrackInfo> cueTrackMap,
            HashSet<int> upcomingIndices, bool withKind, NativeQueueCueIdentity.Resolved strictIdentity = null)
        {
            Dictionary<string, object> row;
            if (strictIdentity != null)
            {
                // For a plain file in strict mode, the tags and duration come from the now-playing
                // list at this index, while cueTrack and cueStartMs still come from the resolved
                // identity.
                row = new Dictionary<string, object>
                {
                    ["index"] = index,
                    ["url"] = fileUrl,
                    ["title"] = strictIdentity.IsCue ? strictIdentity.Title
                        : (_api.NowPlayingList_GetFileTag(index, MetaDataType.TrackTitle) ?? ""),
                    ["artist"] = strictIdentity.IsCue ? strictIdentity.Artist
                        : (_api.NowPlayingList_GetFileTag(index, MetaDataType.Artist) ?? ""),
                    ["album"] = strictIdentity.IsCue ? strictIdentity.Album
                        : (_api.NowPlayingList_GetFileTag(index, MetaDataType.Album) ?? ""),
                    ["duration"] = strictIdentity.IsCue ? strictIdentity.DurationMs
                        : TrackInfoBuilder.ParseDuration(_api.NowPlayingList_GetFileProperty(index, FilePropertyType.Duration)),
                    ["cueTrack"] = strictIdentity.TrackNumber,
                    ["cueStartMs"] = strictIdentity.StartMs,
                    ["upcoming"] = upcomingIndices.Contains(index)
                };
            }
            else if (cueTrackMap.TryGetValue(index, out var cueTrack))
            {
                // The url is passed through unchanged, fragment included, while title, artist,
                // album and timing come from the sheet entry.
                row = new Dictionary<string, object>
                {
                    ["index"] = index,
                    ["url"] = fileUrl, // carries the #N fragment downstream
                    ["title"] = cueTrack.Title,
                    ["artist"] = cueTrack.Artist,
                    ["album"] = cueTrack.Album,
                    ["duration"] = cueTrack.DurationMs,
                    ["cueTrack"] = cueTrack.TrackNumber,
                    ["cueStartMs"] = cueTrack.StartMs,
                    ["upcoming"] = upcomingIndices.Contains(index)
                };
            }
            else
            {
                // The track info is copied into a new dictionary before upcoming is set, so the
                // builder's result is never changed.
                row = new Dictionary<string, object>(
                    TrackInfoBuilder.GetQueueTrackInfo(_api, index, fileUrl))
                {
                    ["upcoming"] = upcomingIndices.Contains(index)
                };
            }
            if (withKind)
                row["kind"] = _api.NowPlayingList_GetFileProperty(index, FilePropertyType.Kind) ?? "";
            return WithProvenance(row, fileUrl, mayMutate: true);
        }

        /// <summary>
        /// Maps physical row index to CUE track details for the runs QueueCueRuns reports. In a run
        /// longer than one, the k-th row gets the sheet's k-th track, and rows beyond the sheet's
        /// track count are left out. A single row gets an entry only when it is the current row
        /// with a known position, from the track that contains that position.
        /// </summary>
        private Dictionary<int, CueTrackInfo> BuildCueTrackMap(string[] files, int currentIndex, int currentPosition,
            IEnumerable<QueueCueRuns.Run> runs)
        {
            var cueTrackMap = new Dictionary<int, CueTrackInfo>();

            if (files == null || files.Length == 0)
                return cueTrackMap;

            // One walk per directory for the sidecar probe, shared by all runs
            var directoryIndex = new CueDirectoryIndex();

            foreach (var run in runs)
            {
                var url = run.Url;
                int start = run.Start;
                int length = run.Length;

                // Look the sheet up only where a CUE disc is possible.
                CueSheet cueSheet = null;
                // The sheet is parsed only when NeedsCueLookup allows it and the directory holds
                // some .cue file; a single row additionally needs its own sidecar.
                if (QueueCueRuns.NeedsCueLookup(length, start, currentIndex, currentPosition)
                    && directoryIndex.HasAnyCue(url))
                {
                    // A run of occurrences, or a single file with its own .cue sidecar.
                    if (length > 1 || directoryIndex.HasSidecarCue(url))
                    {
                        var cuePath = CueParser.FindCueForAudioFile(url);
                        if (cuePath != null)
                            cueSheet = CueParser.Parse(cuePath);
                    }
                }

                // A sheet that failed to parse or has no tracks leaves the whole run without CUE
                // entries, so its rows fall back to the player's tags.
                if (cueSheet != null && cueSheet.Tracks.Count > 0)
                {
                    if (length > 1)
                    {
                        // Consecutive occurrences of one disc, numbered from the sheet's own tracks
                        for (int i = 0; i < length && i < cueSheet.Tracks.Count; i++)
                        {
                            var track = cueSheet.Tracks[i];
                            cueTrackMap[start + i] = new CueTrackInfo
                            {
                                TrackNumber = track.TrackNumber,
                                Title = track.Title ?? $"Track {track.TrackNumber}",
                                Artist = track.Performer ?? cueSheet.Performer ?? "",
                                Album = cueSheet.Title ?? "",
                                DurationMs = track.DurationMs,
                                StartMs = track.StartTimeMs
                            };
                        }
                    }
                    else
                    {
                        // A lone occurrence: the current position stands for it
                        CueTrack currentCueTrack = null;
                        // Only the current row has a position to go by; a lone row elsewhere in
                        // the queue gets no CUE entry.
                        if (start == currentIndex && currentPosition >= 0)
                        {
                            currentCueTrack = FindCueTrackByPosition(cueSheet, currentPosition);
                        }

                        if (currentCueTrack != null)
                        {
                            cueTrackMap[start] = new CueTrackInfo
                            {
                                TrackNumber = currentCueTrack.TrackNumber,
                                Title = currentCueTrack.Title ?? $"Track {currentCueTrack.TrackNumber}",
                                Artist = currentCueTrack.Performer ?? cueSheet.Performer ?? "",
                                Album = cueSheet.Title ?? "",
                                DurationMs = currentCueTrack.DurationMs,
                                StartMs = currentCueTrack.StartTimeMs
                            };
                        }
                    }
                }
            }

            return cueTrackMap;
        }

        /// <summary>
        /// Scanning from the end, it returns the last-listed track whose start is at or before the
        /// position. A position earlier than every start gets the first track. For example, starts
        /// 0, 180000 and 400000 with position 200000 give the second track.
        /// </summary>
        private CueTrack FindCueTrackByPosition(CueSheet cueSheet, int positionMs)
        {
            if (cueSheet == null || cueSheet.Tracks.Count == 0)
                return null;

            // Find the track that contains the current position
            // Iterate backwards to find the last track that starts before or at current position
            for (int i = cueSheet.Tracks.Count - 1; i >= 0; i--)
            {
                if (positionMs >= cueSheet.Tracks[i].StartTimeMs)
                {
                    return cueSheet.Tracks[i];
                }
            }

            // If position is before all tracks, return first track
            return cueSheet.Tracks[0];
        }

        /// <summary>
        /// Per-row CUE details produced by BuildCueTrackMap and copied field by field into a queue
        /// row.
        /// </summary>
        private class CueTrackInfo
        {
            public int TrackNumber { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
            public string Album { get; set; }
            public int DurationMs { get; set; }
            public int StartMs { get; set; }
        }

        /// <summary>
        /// Get current queue index.
        /// GET /api/queue/current
        /// </summary>
        public void GetCurrentIndex(HttpListenerResponse response)
        {
            // no-store keeps clients and proxies from replaying an index that changes with every
            // track.
            response.Headers["Cache-Control"] = "no-store";
            var currentIndex = _api.NowPlayingList_GetCurrentIndex();
            ResponseHelper.SendSuccess(response,
                new
                {
                    currentIndex = currentIndex
                });
        }

        /// <summary>
        /// Clear the queue.
        /// DELETE /api/queue
        /// </summary>
        public void Clear(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Clear uses the broad Queue category and stamps the journal before the call, so the
            // resulting change is attributed to this caller.
            if (!CheckQueueAccess(request, response)) return;
            StampSource(request);
            var success = _api.NowPlayingList_Clear();
            ResponseHelper.SendSuccess(response, new
            {
                success = success
            });
        }

        /// <summary>
        /// Add track(s) to the queue.
        /// POST /api/queue
        /// Body: { "url": "file:///path/to/file", "position": "next"|"last", "cueTrack": 14 }
        /// </summary>
        public void Add(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!CheckQueueAddAccess(request, response)) return;
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);

                if (body == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing request body");
                    return;
                }
                if (body.ContainsKey("requestId")
                    && !CheckQueueAddAccess(request, response)) return;
                // A party requestId replaces url handling: the resolver's URL, cue track and start
                // time are used instead, and the fragment inference and stripping below are
                // skipped.
                var partyMedia = ReadPartyRequest(body);

                // Support both single URL and array of URLs
                string[] urls;
                if (partyMedia != null)
                    urls = new[] { partyMedia.Url };
                else if (body.ContainsKey("urls"))
                    urls = ParameterHelper.ToStringArray(body["urls"]);
                else if (body.ContainsKey("url"))
                    urls = new[] { body["url"].ToString() };
                else
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'url' or 'urls' parameter");
                    return;
                }

                if (urls == null || urls.Length == 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'url' or 'urls' parameter");
                    return;
                }

                // Optional: cueTrack for CUE sheet virtual tracks (1-based track number)
                int cueTrack = partyMedia?.CueTrack ?? 0;
                if (body.ContainsKey("cueTrack"))
                    int.TryParse(body["cueTrack"]?.ToString(), out cueTrack);

                var position = body.ContainsKey("position")
                    ? body["position"].ToString().ToLowerInvariant()
                    : "last";

                // Only a single URL infers its track from a #N fragment, and only when no cueTrack
                // was given. All fragments are then stripped before the library check and the
                // queue calls.
                if (partyMedia == null && cueTrack == 0 && urls.Length == 1) cueTrack = CueParser.GetTrackIndexFromUrl(urls[0]);
                if (partyMedia == null) StripCueFragments(urls);
                if (RefuseIfNotInLibrary(response, "Queue add", urls)) return;
                StampSource(request);

                _logger.Debug("Queue add: {Count} URLs, position={Position}", urls.Length, position);

                // Use batch queue methods for better MusicBee behavior
                bool success;
                // Any position other than "next", including unknown values, queues last; the reply
                // echoes the lowercased value as given.
                if (urls.Length == 1)
                {
                    // Single URL - use single queue methods
                    success = position == "next"
                        ? _api.NowPlayingList_QueueNext(urls[0])
                        : _api.NowPlayingList_QueueLast(urls[0]);
                    _logger.Debug("Queue single URL result: {Result}, url={Url}", success, urls[0]);
                }
                else
                {
                    // Multiple URLs - use batch methods
                    success = position == "next"
                        ? _api.NowPlayingList_QueueFilesNext(urls)
                        : _api.NowPlayingList_QueueFilesLast(urls);
                    _logger.Debug("Queue multiple URLs result: {Result}", success);
                }

                // If cueTrack is specified and queue succeeded, pre-queue a seek
                // to the expected CUE track start position. This will be applied
                // when MusicBee plays the queued track.
                int seekPosition = 0;
                if (success && urls.Length == 1 && cueTrack > 0)
                {
                    // A party start time is used directly. Otherwise the sheet is parsed, and -1
                    // (no sheet or no such track) skips the seek. The last argument tells the
                    // resolver whether the file was queued next.
                    int cueStartMs = partyMedia?.StartTimeMs ?? CueStartMs(urls[0], cueTrack);
                    if (cueStartMs >= 0 && _cueResolver != null)
                    {
                        seekPosition = cueStartMs;
                        _cueResolver.RegisterQueuedSeek(urls[0], cueStartMs, position == "next");
                        _logger.Debug("Queue add: CUE track {Track} will start at {Pos}ms when it plays", cueTrack, cueStartMs);
                    }
                }

                ResponseHelper.SendSuccess(response, new
                {
                    success = success,
                    count = urls.Length,
                    position = position,
                    cueTrack = cueTrack,
                    seekPosition = seekPosition
                });
            }
            catch (PartyMediaException ex)
            {
                _logger.Debug("Party queue add refused: {Code}", ex.Code);
                ResponseHelper.SendError(response, ex.StatusCode, ex.Code, ex.Message, recoverable: false);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Add failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>Replays a file when it is already current, stopped, or outside the list.</summary>
        public void PlayNow(HttpListenerRequest request, HttpListenerResponse response)
            => PlayNow(request, response, null, false);

        /// <summary>
        /// Shared by the public endpoint and stop placement. With pauseAfter it must either leave
        /// the player paused on the source, optionally at positionMs, or stop it.
        /// parkOnMusicBeeOutput records whether a failure from that point on must run the fallback
        /// stop; it is cleared once the pause is confirmed or a stop has already been tried.
        /// </summary>
        private void PlayNow(HttpListenerRequest request, HttpListenerResponse response,
            Dictionary<string, object> body, bool pauseAfter)
        {
            if (!CheckQueueAddAccess(request, response)) return;
            bool parkOnMusicBeeOutput = false;
            string parkedStopUrl = null;
            try
            {
                // Stop placement supplies its parsed dictionary as the body; the public endpoint
                // reads the request body here.
                body = body ?? ResponseHelper.ReadJson<Dictionary<string, object>>(request);

                if (body?.ContainsKey("requestId") == true
                    && !CheckQueueAddAccess(request, response)) return;
                var partyMedia = ReadPartyRequest(body);
                if (body == null || (partyMedia == null && !body.ContainsKey("url")))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'url' parameter");
                    return;
                }

                // The party URL wins, then url. An explicit cueTrack overrides the party track,
                // and an unparsable one becomes 0.
                var source = partyMedia?.Url ?? body["url"].ToString();
                int cueTrack = partyMedia?.CueTrack ?? 0;
                if (body.ContainsKey("cueTrack"))
                    int.TryParse(body["cueTrack"]?.ToString(), out cueTrack);
                string url = source;

                // A URL may name a CUE track with a #N fragment (virtual-track model); PlayNow
                // must not receive the fragment or it resolves to the whole album
                if (partyMedia == null && url.Contains("#"))
                {
                    int trackFromFragment = CueParser.GetTrackIndexFromUrl(url);
                    if (trackFromFragment > 0)
                    {
                        string original = url;
                        if (cueTrack == 0) cueTrack = trackFromFragment;
                        // For example, album.flac#3 becomes album.flac with cueTrack 3, unless a
                        // cueTrack was already given.
                        url = url.Split('#')[0];
                        _logger.Debug(
                            "PlayNow stripped fragment: {Original} -> {Stripped}, cueTrack={CueTrack}",
                            original, url, cueTrack);
                    }
                }

                if (RefuseIfNotInLibrary(response, "PlayNow", new[] { url })) return;

                // A log-only caller description: the address, the referrer path and the first 40
                // characters of the user agent. Any failure here leaves "?".
                string who = "?";
                try
                {
                    string endpointHost = request.RemoteEndPoint?.Address?.ToString() ?? "?";
                    string ua = request.UserAgent ?? "";
                    string rp = request.UrlReferrer?.AbsolutePath ?? "";
                    who = endpointHost
                        + (rp.Length > 0 ? " " + rp : "")
                        + (ua.Length > 0 ? " [" + Trunc(ua, 40) + "]" : "");
                }
                catch { /* best-effort only */ }
                _logger.Info("PlayNow: {Url} cueTrack={CueTrack} from {Who}", url, cueTrack, who);
                // Placement refuses up front when native transactions have no UI context, or when
                // a requested position would collide with a CUE seek already pending for this
                // source's next track change.
                if (pauseAfter)
                {
                    if (NativeProjectionUiContext == null)
                    {
                        ResponseHelper.SendError(response, 503, "NATIVE_PLACEMENT_UNCONFIRMED",
                            "Native stop placement is unavailable; MusicBee was not moved.",
                            recoverable: false);
                        return;
                    }
                    if (body.ContainsKey("positionMs") && _cueResolver?.HasPendingSeekFor(url) == true)
                    {
                        _logger.Warn("Native Cast stop placement refused: an existing CUE seek owns this source's next TrackChanged");
                        ResponseHelper.SendError(response, 503, "NATIVE_PLACEMENT_UNCONFIRMED",
                            "A pending CUE seek prevents confirmed stop placement; MusicBee was not moved.",
                            recoverable: false);
                        return;
                    }
                }
                StampSource(request);
                // The source and the flag are recorded before any player call, so that from here
                // on every failure path knows to run the fallback stop.
                parkedStopUrl = url;
                parkOnMusicBeeOutput = pauseAfter;
                // While the selected output is the dedicated cast device, placement first waits up
                // to NativePlacementOutputWait for the player to leave it. If it never does,
                // nothing was started, so the flag is cleared and no stop is needed.
                if (pauseAfter && NativePlacementOutputIsTheCast())
                {
                    _logger.Info("Native Cast stop placement: MusicBee is still on the cast output; waiting for its own output before parking it");
                    if (!WaitForNativePlacementOutput())
                    {
                        parkOnMusicBeeOutput = false;
                        _logger.Warn("Native Cast stop placement: MusicBee stayed on the cast output; no playback was attempted");
                        ResponseHelper.SendError(response, 503, "NATIVE_PLACEMENT_UNCONFIRMED",
                            "MusicBee is still on the cast output. No playback was attempted; select a local output before retrying.",
                            recoverable: false);
                        return;
                    }
                }

                bool ok;
                // When the file is already next in the queue, asking MusicBee to play it
                // now queues a second occurrence. Advancing is the whole request in that case.
                if (!pauseAfter && cueTrack == 0 && IsTheNextTrack(url))
                {
                    ok = _api.Player_PlayNextTrack();
                    _logger.Info("PlayNow: {Url} is already next; advanced to it instead of queueing a copy (result={Result})", url, ok);
                }
                else
                {
                    ok = _api.NowPlayingList_PlayNow(url);
                    _logger.Debug("PlayNow result: {Result}", ok);
                }
                // A refused play call runs the fallback stop once during placement; clearing the
                // flag keeps the catch blocks from running it again.
                if (!ok && parkOnMusicBeeOutput)
                {
                    StopUnconfirmedNativePlacement(parkedStopUrl);
                    parkOnMusicBeeOutput = false;
                }
                if (PlayNowRefused(response, url, ok)) return;

                // PlayNow can leave the player paused when it starts a track, and remote
                // playback should start when asked.
                if (!pauseAfter) LeaveThePausedState();

                // Register a pending seek if cueTrack is specified
                int seekPosition = 0;
                // Only the normal path registers a CUE seek: party media uses its start time
                // directly, and otherwise the track's start is read from the sheet. A track number
                // not found in the sheet registers nothing.
                if (!pauseAfter && ok && cueTrack > 0 && partyMedia != null)
                {
                    seekPosition = partyMedia.StartTimeMs;
                    _cueResolver?.RegisterPendingSeek(url, seekPosition);
                }
                else if (!pauseAfter && ok && cueTrack > 0)
                {
                    var cuePath = CueParser.FindCueForAudioFile(url);
                    if (cuePath != null)
                    {
                        var cueSheet = CueParser.Parse(cuePath);
                        if (cueSheet != null)
                        {
                            var targetTrack = cueSheet.Tracks.Find(t => t.TrackNumber == cueTrack);
                            if (targetTrack != null)
                            {
                                seekPosition = targetTrack.StartTimeMs;
                                _logger.Info("CUE seek pending: track {Track} -> {Position}ms on next TrackChanged",
                                    cueTrack, seekPosition);
                                _cueResolver?.RegisterPendingSeek(url, seekPosition);
                            }
                        }
                    }
                }
                if (pauseAfter)
                {
                    // Placement proves the pause first; that helper stops the player itself on
                    // failure. When positionMs was given, it then seeks and proves that position,
                    // and the reply reports the position the player actually holds.
                    bool paused = ConfirmNativePlacementPaused(url);
                    parkOnMusicBeeOutput = false;
                    if (!paused)
                    {
                        ResponseHelper.SendError(response, 503, "NATIVE_PLACEMENT_UNCONFIRMED",
                            "MusicBee did not confirm paused placement. Check its native player.",
                            recoverable: false);
                        return;
                    }
                    // cueStartMs defaults to 0 when absent, and it must equal the resolved
                    // identity's start for the position to be accepted.
                    int? confirmedPosition = body.TryGetValue("positionMs", out object positionObject)
                        ? (int?)Convert.ToInt32(positionObject) : null;
                    if (confirmedPosition.HasValue && !ConfirmNativePlacementPosition(url, cueTrack,
                        body.TryGetValue("cueStartMs", out object cueStartObject) ? Convert.ToInt32(cueStartObject) : 0,
                        confirmedPosition.Value, out confirmedPosition))
                    {
                        ResponseHelper.SendError(response, 503, "NATIVE_PLACEMENT_UNCONFIRMED",
                            "MusicBee did not confirm the same song paused at the requested position. Check its native player.",
                            recoverable: false);
                        return;
                    }
                    ResponseHelper.SendSuccess(response, new
                    {
                        result = ok,
                        url = url,
                        cueTrack = cueTrack,
                        seekPosition = seekPosition,
                        state = "paused",
                        positionMs = confirmedPosition
                    });
                }
                else
                    ResponseHelper.SendSuccess(response, new
                    {
                        success = ok,
                        url = url,
                        cueTrack = cueTrack,
                        seekPosition = seekPosition
                    });
            }
            catch (PartyMediaException ex)
            {
                // Any failure after the flag was set stops the player, so a requested stop is
                // never left playing.
                if (parkOnMusicBeeOutput)
                    StopUnconfirmedNativePlacement(parkedStopUrl);
                _logger.Debug("Party play-now refused: {Code}", ex.Code);
                ResponseHelper.SendError(response, ex.StatusCode, ex.Code, ex.Message, recoverable: false);
            }
            catch (Exception ex)
            {
                if (parkOnMusicBeeOutput)
                    StopUnconfirmedNativePlacement(parkedStopUrl);
                _logger.Warn(ex, "PlayNow failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// True only when the output list reads successfully and the selected device is the
        /// dedicated cast output by exact ordinal match. Unreadable outputs count as not on the
        /// cast output.
        /// </summary>
        private bool NativePlacementOutputIsTheCast()
        {
            try
            {
                bool current = _api.Player_GetOutputDevices(out var names, out var selected);
                return current && string.Equals(selected, "MBXCast (Dedicated)", StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                _logger.Debug("Native Cast stop placement: outputs unreadable ({Error})", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Polls every 50 ms; with the default 3 s wait that is about 60 checks before it gives up.
        /// </summary>
        private bool WaitForNativePlacementOutput()
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < NativePlacementOutputWait)
            {
                if (!NativePlacementOutputIsTheCast())
                {
                    _logger.Info("Native Cast stop placement: MusicBee's own output is back after {Ms}ms", stopwatch.ElapsedMilliseconds);
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        // MusicBee updates PlayState asynchronously after successful play-now/pause calls.
        private bool ConfirmNativePlacementPaused(string url)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                bool pauseRequested = false;
                // Within 2 s, Paused confirms after checking that the placed source is still
                // current, a check that throws if it was replaced. Playing triggers one pause
                // transaction, Loading or Playing otherwise waits 25 ms, and any other state gives
                // up.
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(2))
                {
                    var state = _api.Player_GetPlayState();
                    if (state == PlayState.Paused)
                    {
                        // The paused player must still hold the placed source.
                        CaptureNativePlacementSource(url, out _);
                        return true;
                    }
                    if (state == PlayState.Playing && !pauseRequested)
                    {
                        pauseRequested = true;
                        _logger.Debug("Native Cast stop placement loaded; requesting pause once");
                        bool pauseAccepted = false;
                        var expected = CaptureNativePlacementSource(url, out var version);
                        // The pause runs as a transaction against a fresh capture of the placed
                        // source. It counts as applied only if the player accepted the toggle, now
                        // reports Paused and the capture is still current. The extra condition
                        // requires the player to still be Playing with the capture current.
                        var transaction = NativeQueueTransaction.Run(
                            NativeProjectionUiContext, _api, expected, version,
                            () => { PlaybackTransitionTracker.NoteRestCommand(); return pauseAccepted = _api.Player_PlayPause(); },
                            actual => pauseAccepted && _api.Player_GetPlayState() == PlayState.Paused
                                && expected.IsCurrent(_api, version, out _),
                            line => _logger.Debug("{Placement}", line), 15000,
                            () => _api.Player_GetPlayState() == PlayState.Playing
                                && expected.IsCurrent(_api, version, out _),
                            "Player_PlayPause");
                        // Applied returns at once. Busy clears pauseRequested so the next pass
                        // tries the pause again, and any other outcome leaves the loop for the
                        // fallback stop.
                        if (transaction.Outcome == NativeQueueTransactionOutcome.Applied)
                            return true;
                        if (transaction.Outcome != NativeQueueTransactionOutcome.Busy)
                            break;
                        // Another native edit owned the lock; try pausing again.
                        pauseRequested = false;
                        _logger.Debug("Native Cast stop placement: native lock busy at the pause; retrying");
                        Thread.Sleep(50);
                    }
                    else if (state == PlayState.Loading || state == PlayState.Playing)
                        Thread.Sleep(25);
                    else
                        break;
                }
                _logger.Warn("Native Cast stop placement did not confirm a paused player; cancelling playback");
            }
            catch (Exception ex)
            {
                // A requested stop must not be reported as a still-playing player.
                _logger.Warn(ex, "Native Cast stop placement pause verification failed; cancelling playback");
            }
            // Reached after a timeout, an unexpected state, a failed transaction or an exception;
            // each of these ends in the fallback stop.
            StopUnconfirmedNativePlacement(url);
            return false;
        }

        /// <summary>Reads the native queue and proves its current song is the placed source.</summary>
        private NativeQueueSnapshot CaptureNativePlacementSource(string url, out Func<long> version)
        {
            // The current row must equal the url directly or, as a CUE row, resolve to it. A
            // missing current row, a different source or a snapshot that is no longer current
            // throws, and every caller treats that as unconfirmed.
            var owner = Journal;
            version = owner == null ? (Func<long>)null : () =>
            {
                if (!ReferenceEquals(owner, Journal)) throw new InvalidOperationException("Native queue journal changed.");
                return owner.QueueVersion;
            };
            if (!NativeQueueSnapshot.TryRead(_api, version, out var native, out string reason, capture: true)
                || native.CurrentIndex < 0)
                throw new InvalidOperationException(reason ?? "No native current song.");
            string raw = native.Files[native.CurrentIndex];
            if (!PathComparer.Instance.Equals(raw, url))
            {
                var identity = new NativeQueueCueIdentity(null, null);
                if (!identity.TryResolve(raw, native.RawTrackNumbers[native.CurrentIndex], out var resolved, out reason)
                    || !PathComparer.Instance.Equals(resolved.Url, url))
                    throw new InvalidOperationException(reason ?? "Native source was replaced; leave its player alone.");
            }
            if (!native.IsCurrent(_api, version, out reason)) throw new InvalidOperationException(reason);
            return native;
        }

        /// <summary>
        /// Checks that the source and CUE segment are unchanged: the track number and start must
        /// match the request, and the position must not exceed a positive duration. It then seeks
        /// inside a transaction that accepts only a paused player within 250 ms of the target. For
        /// example, a request of 90000 confirms for any reported position from 89750 to 90250.
        /// </summary>
        private bool ConfirmNativePlacementPosition(string url, int cueTrack, int cueStartMs, int requested, out int? confirmed)
        {
            confirmed = null;
            try
            {
                var native = CaptureNativePlacementSource(url, out var version);
                var identity = new NativeQueueCueIdentity(null, null);
                if (!identity.TryResolve(native.Files[native.CurrentIndex],
                    native.RawTrackNumbers[native.CurrentIndex], out var resolved, out string reason)
                    || !PathComparer.Instance.Equals(resolved.Url, url)
                    || resolved.TrackNumber != cueTrack || resolved.StartMs != cueStartMs
                    || resolved.DurationMs > 0 && requested > resolved.DurationMs)
                    throw new InvalidOperationException(reason ?? "Native source or CUE segment differs from the stopped song.");
                bool seekAccepted = false;
                var stopwatch = Stopwatch.StartNew();
                NativeQueueTransactionResult transaction;
                // Busy outcomes retry every 50 ms until 2 s have passed; the last outcome must be
                // Applied, or the fallback stop runs.
                while (true)
                {
                    transaction = NativeQueueTransaction.Run(NativeProjectionUiContext, _api, native, version,
                        () => seekAccepted = _api.Player_SetPosition(requested),
                        actual => seekAccepted && actual.CurrentPosition >= 0
                            && Math.Abs(actual.CurrentPosition - requested) <= 250
                            && _api.Player_GetPlayState() == PlayState.Paused
                            && native.IsCurrent(_api, version, out _),
                        line => _logger.Debug("{Placement}", line), 15000,
                        () => _api.Player_GetPlayState() == PlayState.Paused
                            && _cueResolver?.HasPendingSeekFor(url) != true
                            && native.IsCurrent(_api, version, out _),
                        "Player_SetPosition");
                    if (transaction.Outcome != NativeQueueTransactionOutcome.Busy
                        || stopwatch.Elapsed >= TimeSpan.FromSeconds(2))
                        break;
                    _logger.Debug("Native Cast stop placement: native lock busy at the seek; retrying");
                    Thread.Sleep(50);
                }
                if (transaction.Outcome != NativeQueueTransactionOutcome.Applied)
                    throw new InvalidOperationException("Native seek was not confirmed paused at the requested position: " + transaction.Outcome);
                // The confirmed value is the position the player reports, which may differ from
                // the request by up to 250 ms.
                confirmed = transaction.Observation.CurrentPosition;
                _logger.Info("Native Cast stop placement confirmed paused at {Position}ms within the song", confirmed);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Native Cast stop position verification failed; cancelling playback");
            }
            StopUnconfirmedNativePlacement(url);
            return false;
        }

        /// <summary>Stops MusicBee when it did not confirm paused placement.</summary>
        private void StopUnconfirmedNativePlacement(string url)
        {
            // Runs a Player_Stop transaction that accepts Stopped or Paused while the placed
            // source is still current, retrying Busy for up to 500 ms. It never throws: every
            // failure, including a capture that shows a replaced source, is logged, and the player
            // is then left alone.
            try
            {
                var native = CaptureNativePlacementSource(url, out var version);
                bool accepted = false;
                var stopwatch = Stopwatch.StartNew();
                NativeQueueTransactionResult result;
                while (true)
                {
                    result = NativeQueueTransaction.Run(NativeProjectionUiContext, _api, native, version,
                        () => { PlaybackTransitionTracker.NoteRestCommand(); return accepted = _api.Player_Stop(); },
                        actual => accepted && (_api.Player_GetPlayState() == PlayState.Stopped
                            || _api.Player_GetPlayState() == PlayState.Paused)
                            && native.IsCurrent(_api, version, out _),
                        line => _logger.Debug("{Placement}", line), 15000, null, "Player_Stop");
                    if (result.Outcome != NativeQueueTransactionOutcome.Busy
                        || stopwatch.Elapsed >= TimeSpan.FromMilliseconds(500))
                        break;
                    _logger.Debug("Native Cast stop placement: native lock busy at the fallback stop; retrying");
                    Thread.Sleep(50);
                }
                if (result.Outcome == NativeQueueTransactionOutcome.Applied)
                    _logger.Warn("Native Cast stop placement unconfirmed; fallback stop confirmed");
                else
                    _logger.Error("Native Cast stop placement unconfirmed; fallback stop not confirmed (accepted={Accepted}, outcome={Outcome})", accepted, result.Outcome);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Native Cast stop placement unconfirmed; fallback stop failed");
            }
        }

        /// <summary>
        /// Out-of-library files are never handed to MusicBee.
        /// </summary>
        /// <returns>true when the request was refused (response already sent).</returns>
        private bool RefuseIfNotInLibrary(HttpListenerResponse response, string verb, string[] urls)
        {
            // A library entry is recognised by a nonempty title tag; the first URL without one
            // refuses the whole request with 404.
            foreach (var url in urls)
                if (string.IsNullOrEmpty(_api.Library_GetFileTag(url, MetaDataType.TrackTitle)))
                {
                    _logger.Info("{Verb} refused: not a library entry: {Url}", verb, url);
                    ResponseHelper.SendError(response, 404, "NOT_FOUND",
                        "File not in library: " + url);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// A #N fragment is the virtual-track model's identity; it is stripped
        /// before the urls reach MusicBee.
        /// </summary>
        private static void StripCueFragments(string[] urls)
        {
            // Strips in place, so callers see the stripped array. Only a fragment that yields a
            // track number above 0 is removed, and a URL without '#' is never touched.
            for (int i = 0; i < urls.Length; i++)
            {
                if (urls[i].Contains("#") && CueParser.GetTrackIndexFromUrl(urls[i]) > 0)
                {
                    string original = urls[i];
                    urls[i] = urls[i].Split('#')[0];
                    _logger.Debug("Stripped CUE fragment: {Original} -> {Stripped}", original, urls[i]);
                }
            }
        }

        /// <summary>True when this url is the next track in the queue.</summary>
        private bool IsTheNextTrack(string url)
        {
            // Compares the row at the player's next index with the url using PathComparer. Any
            // failure, or a negative next index, answers false, and the caller then falls back to
            // a normal play now.
            try
            {
                int next = _api.NowPlayingList_GetNextIndex(1);
                if (next < 0) return false;
                var nextUrl = _api.NowPlayingList_GetListFileUrl(next);
                return !string.IsNullOrEmpty(nextUrl) && PathComparer.Instance.Equals(nextUrl, url);
            }
            catch { return false; }
        }

        /// <summary>
        /// MusicBee refused the track: answer 500 PLAYBACK_REJECTED so the remote
        /// does not report a track MusicBee is not playing.
        /// </summary>
        private static bool PlayNowRefused(HttpListenerResponse response, string url, bool result)
        {
            // A true result passes silently; false sends the 500 reply and tells the caller to
            // return at once.
            if (result) return false;
            _logger.Warn("PlayNow: NowPlayingList_PlayNow returned false for url={Url}", url);
            ResponseHelper.SendError(response, 500, "PLAYBACK_REJECTED",
                "MusicBee rejected the track. Path may be stale, unsupported, or MB is not ready. url=" + url);
            return true;
        }

        /// <summary>
        /// Player_PlayPause is a toggle, so it is called only when the player is
        /// not already playing.
        /// </summary>
        private void LeaveThePausedState()
        {
            // Every state other than Playing, Stopped included, gets exactly one toggle.
            if (_api.Player_GetPlayState() != PlayState.Playing)
                _api.Player_PlayPause();
        }

        /// <summary>
        /// Play a list of tracks from a clicked tile.
        /// POST /api/queue/playlist
        /// Body: { "urls": ["file1", "file2"], "position": "replace"|"next"|"last" }
        /// replace (default) plays the first track and queues the rest after it.
        /// </summary>
        public void PlayList(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Needs both add and remove permission, because replace may clear the list.
            if (!PlayListAllowed(request, response)) return;

            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                var urls = body != null && body.ContainsKey("urls")
                    ? ParameterHelper.ToStringArray(body["urls"])
                    : null;

                if (urls == null || urls.Length == 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'urls' parameter");
                    return;
                }

                // A missing position defaults to replace; any other value, or a JSON null, is
                // refused with 400.
                var position = ReadPosition(body);
                if (position == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "position must be replace, next or last");
                    return;
                }

                StripCueFragments(urls);
                if (RefuseIfNotInLibrary(response, "PlayList", urls)) return;

                PlayResolvedList(urls, position, request, response);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "PlayList failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>One gate for every path into a list expansion (and its queue edits).</summary>
        internal bool PlayListAllowed(HttpListenerRequest request, HttpListenerResponse response)
            => CheckQueueAddAccess(request, response) && CheckQueueRemoveAccess(request, response);

        /// <summary>
        /// Lowercases the value, so "Next" is accepted as "next"; an unknown or null value returns
        /// null.
        /// </summary>
        internal static string ReadPosition(Dictionary<string, object> body)
        {
            string position = body != null && body.ContainsKey("position")
                ? body["position"]?.ToString().ToLowerInvariant()
                : "replace";
            if (position != "replace" && position != "next" && position != "last")
                return null;
            return position;
        }

        /// <summary>
        /// The queue work of PlayList once urls are resolved and checked.
        /// </summary>
        internal void PlayResolvedList(string[] urls, string position,
            HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // Stripping again keeps this method correct for any caller; an array that is
                // already stripped is left as it is.
                StripCueFragments(urls);
                StampSource(request);

                _logger.Info("PlayList: {Count} tracks, position={Position}, first {Url} from {Who}",
                    urls.Length, position, urls[0],
                    request.RemoteEndPoint?.Address?.ToString() ?? "?");

                bool success;
                // replace clears the list first only when the first URL already appears in it. It
                // then plays that URL, queues the remaining URLs last, and reports the queue
                // call's result when there is one; a refused play stops before anything else is
                // queued.
                if (position == "replace")
                {
                    string[] cur;
                    CursorLock.NowPlayingListQueryFilesEx(_api, "", out cur);
                    if (cur != null && cur.Any(u => PathComparer.Instance.Equals(u, urls[0])))
                        _api.NowPlayingList_Clear();

                    success = _api.NowPlayingList_PlayNow(urls[0]);
                    if (PlayNowRefused(response, urls[0], success)) return;
                    if (urls.Length > 1)
                        success = _api.NowPlayingList_QueueFilesLast(urls.Skip(1).ToArray());
                    LeaveThePausedState();
                }
                else
                {
                    // next and last queue the whole array without playing anything.
                    success = position == "next"
                        ? _api.NowPlayingList_QueueFilesNext(urls)
                        : _api.NowPlayingList_QueueFilesLast(urls);
                }

                _logger.Debug("PlayList result: {Result}", success);
                ResponseHelper.SendSuccess(response, new
                {
                    success,
                    count = urls.Length,
                    position
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "PlayList failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// Play track at index.
        /// POST /api/queue/play
        /// Body: { "index": 5, "cueTrack": 3 } (cueTrack is optional 1-based)
        /// </summary>
        public void PlayAtIndex(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The index reads the row's URL, and an empty URL means no such row (404). cueTrack
            // comes from the body, then from a #N fragment in the stored URL, then from the row's
            // place in a run of the same file.
            if (!CheckQueueAddAccess(request, response)) return;
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);

                if (body == null || !body.ContainsKey("index"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'index' parameter");
                    return;
                }

                var index = ResponseHelper.ToInt32(body["index"]);
                var url = _api.NowPlayingList_GetListFileUrl(index);

                if (string.IsNullOrEmpty(url))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND",
                        $"No track at index {index}");
                    return;
                }

                // Optional: cueTrack — plays a specific CUE track number within the file.
                int cueTrack = 0;
                if (body.ContainsKey("cueTrack"))
                    int.TryParse(body["cueTrack"]?.ToString(), out cueTrack);

                if (url.Contains("#"))
                {
                    int n = CueParser.GetTrackIndexFromUrl(url);
                    if (n > 0)
                    {
                        if (cueTrack == 0) cueTrack = n;
                        url = url.Split('#')[0];
                    }
                }

                int seekPosition = 0;
                // Without a cueTrack, infer the virtual track from this row's place in
                // its run of consecutive occurrences of the same file.
                if (cueTrack == 0)
                {
                    ZalreRio.Core.CursorLock.NowPlayingListQueryFilesEx(_api, "", out var files);
                    // The list is read again here, so the run is measured on the list as it is
                    // now, not as the caller last saw it.
                    cueTrack = DetectVirtualTrackFromQueue(index, url, files);
                }

                StampSource(request);
                bool result = _api.NowPlayingList_PlayNow(url);
                // Register the CUE track's start as a pending seek for the next TrackChanged.
                if (result && cueTrack > 0)
                {
                    var cuePath = CueParser.FindCueForAudioFile(url);
                    if (cuePath != null)
                    {
                        var cueSheet = CueParser.Parse(cuePath);
                        if (cueSheet != null)
                        {
                            var targetTrack = cueSheet.Tracks.Find(t => t.TrackNumber == cueTrack);
                            if (targetTrack != null)
                            {
                                seekPosition = targetTrack.StartTimeMs;
                                _logger.Info("Virtual Track seek pending: track {Track} -> {Position}ms on next TrackChanged",
                                    cueTrack, seekPosition);
                                _cueResolver?.RegisterPendingSeek(url, seekPosition);
                            }
                        }
                    }
                }

                ResponseHelper.SendSuccess(response, new
                {
                    success = result,
                    index = index,
                    url = url,
                    cueTrack = cueTrack,
                    seekPosition = seekPosition
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "PlayAtIndex failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// Virtual track number from list position: the row's offset within its run
        /// of consecutive occurrences of the same file, when that file has a CUE sheet.
        /// </summary>
        private int DetectVirtualTrackFromQueue(int index, string url, string[] files)
        {
            // Returns 0 for a missing list, an index past its end, or a file without a sheet. For
            // example, if rows 7, 8 and 9 hold the same sheet-backed file, index 9 walks back to 7
            // and returns 3. Rows are compared with ordinal string equality.
            if (files == null || index >= files.Length)
                return 0;

            // Walk back to the first occurrence of this url.
            int runStart = index;
            while (runStart > 0 && files[runStart - 1] == url)
                runStart--;

            // No CUE sheet for the file: it is one song; nothing to infer.
            if (CueParser.FindCueForAudioFile(url) == null)
                return 0;

            return index - runStart + 1;
        }

        /// <summary>
        /// Schedule a single deferred SetPosition for CUE seeks on separate queue items.
        /// Waits for MusicBee to load the track before seeking.
        /// </summary>
        private void ScheduleDeferredSeek(int seekPosition, string label)
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(100);
                    _api.Player_SetPosition(seekPosition);
                }
                catch (Exception ex)
                {
                    _logger.Warn("{Label} deferred SetPosition failed: {Msg}", label, ex.Message);
                }
            });
        }

        /// <summary>
        /// Remove a track at the given queue index.
        /// DELETE /api/queue/{index}
        /// </summary>
        public void RemoveAt(int index, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Removes by physical index without any observation check; the reply echoes the
            // player's result.
            if (!CheckQueueRemoveAccess(request, response)) return;
            StampSource(request);
            var success = _api.NowPlayingList_RemoveAt(index);
            ResponseHelper.SendSuccess(response, new
            {
                success = success,
                index = index
            });
        }

        /// <summary>
        /// Move track(s) from one index to another.
        /// POST /api/queue/move
        /// Body: { "from": 5, "to": 10 }
        /// </summary>
        public void Move(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!CheckQueueReorderAccess(request, response)) return;
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);

                if (body == null || !body.ContainsKey("from") || !body.ContainsKey("to"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing 'from' or 'to' parameter");
                    return;
                }

                // 'from' can be a single int or array
                int[] from = ParameterHelper.ToIntArray(body["from"]);
                if (from == null)
                {
                    from = new[] { ResponseHelper.ToInt32(body["from"]) };
                }
                int to = ResponseHelper.ToInt32(body["to"]);

                // A single track moved to next-up is requeued by url so it lands next.
                int currentIdx = _api.NowPlayingList_GetCurrentIndex();
                StampSource(request);

                bool success;
                // A single row moved to or before the slot after the current one is removed and
                // queued next by URL. For example, with current row 4, moving row 9 to 5 takes
                // this path, while moving it to 6 uses MoveFiles.
                if (to <= currentIdx + 1 && from.Length == 1)
                {
                    var songUrl = _api.NowPlayingList_GetListFileUrl(from[0]);
                    _api.NowPlayingList_RemoveAt(from[0]);
                    success = _api.NowPlayingList_QueueNext(songUrl);
                    _logger.Trace("Move next-up: from={From} to={To} currentIndex={Current}, result={Result}",
                        from[0], to, currentIdx, success);
                }
                else
                {
                    success = _api.NowPlayingList_MoveFiles(from, to);
                    _logger.Trace("Move: from=[{From}] to={To} currentIndex={Current}, result={Result}",
                        string.Join(",", from), to, currentIdx, success);
                }

                ResponseHelper.SendSuccess(response, new
                {
                    success = success,
                    from = from,
                    to = to
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Move failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// Get next queue index.
        /// GET /api/queue/next?offset=1
        /// </summary>
        public void GetNextIndex(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";
            try
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                // A missing or non-integer offset defaults to 1.
                var offset = int.TryParse(query["offset"], out int parsedOffset) ? parsedOffset : 1;

                var nextIndex = _api.NowPlayingList_GetNextIndex(offset);

                ResponseHelper.SendSuccess(response, new
                {
                    offset = offset,
                    nextIndex = nextIndex
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetNextIndex failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                    ex.Message, ex);
            }
        }

        /// <summary>
        /// Check if there are tracks before current.
        /// GET /api/queue/has-prior
        /// </summary>
        public void HasPriorTracks(HttpListenerResponse response)
        {
            // no-store because the answer changes whenever playback moves.
            response.Headers["Cache-Control"] = "no-store";
            var hasPrior = _api.NowPlayingList_IsAnyPriorTracks();
            ResponseHelper.SendSuccess(response,
                new
                {
                    hasPriorTracks = hasPrior
                });
        }

        /// <summary>
        /// Check if there are tracks after current.
        /// GET /api/queue/has-following
        /// </summary>
        public void HasFollowingTracks(HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";
            var hasFollowing = _api.NowPlayingList_IsAnyFollowingTracks();
            ResponseHelper.SendSuccess(response,
                new
                {
                    hasFollowingTracks = hasFollowing
                });
        }

        /// <summary>
        /// Get file URL at index.
        /// GET /api/queue/file?index=5
        /// </summary>
        public void GetFileUrl(int index, HttpListenerResponse response)
        {
            // An empty URL is treated as no row at that index.
            var url = _api.NowPlayingList_GetListFileUrl(index);

            if (string.IsNullOrEmpty(url))
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    $"No track at queue index {index}");
                return;
            }

            ResponseHelper.SendSuccess(response,
                new
                {
                    index = index,
                    url = url
                });
        }

        /// <summary>
        /// Get file tag at index.
        /// GET /api/queue/file/tag?index=5&field=TrackTitle
        /// </summary>
        public void GetFileTag(int index, HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                // field defaults to TrackTitle and is matched case-insensitively against
                // MetaDataType names.
                var field = query["field"] ?? "TrackTitle";

                if (!Enum.TryParse<MetaDataType>(field, true, out var metaDataType))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid metadata field");
                    return;
                }

                var value = _api.NowPlayingList_GetFileTag(index, metaDataType);

                ResponseHelper.SendSuccess(response,
                    new
                    {
                        index = index,
                        field = metaDataType.ToString(),
                        value = value
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetFileTag failed at index {Index}", index);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                    ex.Message, ex);
            }
        }

        /// <summary>
        /// Get file property at index.
        /// GET /api/queue/file/property?index=5&type=Url
        /// </summary>
        public void GetFileProperty(int index, HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                // type defaults to Url and is matched case-insensitively; the error lists every
                // valid name.
                var type = query["type"] ?? "Url";

                if (!Enum.TryParse<FilePropertyType>(type, true, out var propType))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        $"Invalid property type. Valid: {string.Join(", ", Enum.GetNames(typeof(FilePropertyType)))}");
                    return;
                }

                var value = _api.NowPlayingList_GetFileProperty(index, propType);

                ResponseHelper.SendSuccess(response,
                    new
                    {
                        index = index,
                        type = propType.ToString(),
                        value = value
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetFileProperty failed at index {Index}", index);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Play entire library shuffled.
        /// POST /api/queue/shuffle-library
        /// </summary>
        public void PlayLibraryShuffled(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The add category gates this, although it replaces what plays.
            if (!CheckQueueAddAccess(request, response)) return;
            StampSource(request);
            var success = _api.NowPlayingList_PlayLibraryShuffled();
            ResponseHelper.SendSuccess(response, new
            {
                success = success
            });
        }

        /// <summary>First CUE segment start for url/track; -1 when not a known track.</summary>
        private static int CueStartMs(string url, int cueTrack)
        {
            // Parses the sheet on every call; a sheet that fails to parse also gives -1.
            string sheet = CueParser.FindCueForAudioFile(url);
            if (sheet == null) return -1;
            var parsed = CueParser.Parse(sheet);
            var track = parsed?.Tracks.Find(t => t.TrackNumber == cueTrack);
            return track == null ? -1 : track.StartTimeMs;
        }

        /// <summary>
        /// Appends an ellipsis after the first max characters; null or empty input is returned as
        /// it is.
        /// </summary>
        private static string Trunc(string v, int max)
        {
            if (string.IsNullOrEmpty(v)) return v;
            return v.Length <= max ? v : v.Substring(0, max) + "…";
        }

        /// <summary>Prepares playing one exact native row after the controller's observed read.</summary>
        public NativeCastFollowPreparation PrepareNativeFollowing(
            string expectedObservation, int physicalIndex, string sourceFileUrl)
        {
            // Validates now and returns a preparation whose callback performs the switch later.
            // The observation must still equal the caller's, and the row must resolve to
            // sourceFileUrl and be selectable. The current row needs no call, the first play-order
            // row uses PlayNextTrack, and any other row uses PlayNow by raw URL, which is allowed
            // only when that raw URL occurs once in the list.
            if (string.IsNullOrWhiteSpace(expectedObservation) || physicalIndex < 0
                || string.IsNullOrWhiteSpace(sourceFileUrl))
                throw new ArgumentException("Native following requires the controller's exact observation, row and source.");
            if (!NativeFollowingModeAvailable())
                throw new InvalidOperationException("Native following requires confirmed Dedicated mode.");
            var owner = Journal;
            Func<long> version = owner == null ? (Func<long>)null : () =>
            {
                if (!ReferenceEquals(owner, Journal)) throw new InvalidOperationException("Native queue journal changed.");
                return owner.QueueVersion;
            };
            if (!NativeQueueSnapshot.TryRead(_api, version, out var expected, out string failure, capture: true)
                || physicalIndex >= expected.Files.Count
                || ObservationFingerprint(expected) != expectedObservation)
                throw new InvalidOperationException(failure ?? "MusicBee's queue changed before native following preparation.");
            string raw = expected.Files[physicalIndex];
            var identities = new NativeQueueCueIdentity(null, null);
            if (!identities.TryResolve(raw, expected.RawTrackNumbers[physicalIndex], out var source, out failure)
                || !PathComparer.Instance.Equals(source.Url, sourceFileUrl))
                throw new InvalidOperationException(failure ?? "The receiver source does not identify that native row.");
            bool current = expected.CurrentIndex == physicalIndex;
            // next means the row the player advances to first, the head of its play order, not
            // simply the following physical row.
            bool next = !current && expected.PlayOrder.Count > 0 && expected.PlayOrder[0] == physicalIndex;
            if (!current && !next && expected.Files.Count(file => PathComparer.Instance.Equals(file, raw)) != 1)
                throw new InvalidOperationException("MusicBee cannot select this duplicate occurrence directly. Follow the exact next row instead.");
            if (!expected.IsCurrent(_api, version, out failure)) throw new InvalidOperationException(failure);
            _logger.Debug("Native Cast follow prepared: row {Row}, operation {Operation}", physicalIndex,
                current ? "current" : (next ? "next" : "playnow"));
            // The preparation carries the resolved source and segment, so the receiver can be set
            // up before the callback runs.
            return new NativeCastFollowPreparation(physicalIndex, raw, source.Url,
                source.TrackNumber, source.StartMs, source.DurationMs, isCurrent =>
                {
                    // stillEligible and the applied check both re-test the caller's liveness, the
                    // mode, the fingerprint and the output device when the callback runs, so a
                    // change after preparation refuses the switch instead of making it.
                    Func<bool> stillEligible = () => isCurrent() && NativeFollowingModeAvailable()
                        && ObservationFingerprint(expected) == expectedObservation && NativeFollowingOutputSelected();
                    // One source transition shares one settlement deadline.
                    var transition = NativeQueueTransaction.Run(
                        NativeProjectionUiContext, _api, expected, version,
                        () => current ? true : next ? _api.Player_PlayNextTrack() : _api.NowPlayingList_PlayNow(raw),
                        actual => actual.CurrentIndex == physicalIndex
                            && actual.Files.SequenceEqual(expected.Files, StringComparer.Ordinal)
                            && actual.RawTrackNumbers.SequenceEqual(expected.RawTrackNumbers, StringComparer.Ordinal)
                            && actual.IsCurrent(_api, version, out _) && isCurrent() && NativeFollowingModeAvailable()
                            && NativeFollowingOutputSelected(),
                        line => _logger.Debug("{NativeCastFollowing}", line),
                        15000, stillEligible, current ? null : next ? "Player_PlayNextTrack" : "NowPlayingList_PlayNow");
                    string receiverOutcome = transition.Outcome.ToString().ToLowerInvariant();
                    _logger.Debug("Native Cast follow result: row {Row}, outcome {Outcome}", physicalIndex, receiverOutcome);
                    bool confirmed = transition.Outcome == NativeQueueTransactionOutcome.Applied;
                    // On confirmation the result carries the row and the fingerprint of the
                    // observed result, so the caller can pin its next read; otherwise both are
                    // null.
                    return new NativeCastFollowResult(receiverOutcome, confirmed ? (int?)physicalIndex : null,
                        confirmed ? ObservationFingerprint(transition.Observation) : null);
                });
        }

        /// <summary>
        /// Requires settings, cast not explicitly disabled (a null Enabled counts as on), the
        /// registry reporting a live cast owned by this player, and no queue authority change in
        /// progress.
        /// </summary>
        private bool NativeFollowingModeAvailable()
            => _projectionSettings != null
                && _projectionSettings.Cast?.Enabled != false
                && ClientRegistry?.LiveCastMusicBeeOwned == true
                && !_projectionSettings.CastQueueAuthority.Changing;

        /// <summary>
        /// The same exact ordinal output-name check as placement uses; unreadable outputs count as
        /// not selected.
        /// </summary>
        private bool NativeFollowingOutputSelected()
        {
            try
            {
                return _api.Player_GetOutputDevices(out _, out string selected)
                    && string.Equals(selected, "MBXCast (Dedicated)", StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                _logger.Debug("Native Cast follow output unavailable: {Type}", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>Reads MusicBee's current queue row for a playback callback and the observation that pins it.</summary>
        public Tuple<string, int> CaptureNativePlayback(string sourceFileUrl)
        {
            // Returns the fingerprint and physical index of the current row after proving that the
            // row is sourceFileUrl, directly or through its CUE identity. The fingerprint is
            // computed before the currency check, so a queue change between the two throws instead
            // of returning a stale pair.
            if (string.IsNullOrWhiteSpace(sourceFileUrl)) throw new ArgumentException("Native playback source is missing.");
            var owner = Journal;
            Func<long> version = owner == null ? (Func<long>)null : () =>
            {
                if (!ReferenceEquals(owner, Journal)) throw new InvalidOperationException("Native queue journal changed.");
                return owner.QueueVersion;
            };
            if (!NativeQueueSnapshot.TryRead(_api, version, out var native, out string failure, capture: true)
                || native.CurrentIndex < 0)
                throw new InvalidOperationException(failure ?? "MusicBee has no selected queue entry.");
            int index = native.CurrentIndex;
            string raw = native.Files[index];
            if (!PathComparer.Instance.Equals(raw, sourceFileUrl))
            {
                var cueIdentity = new NativeQueueCueIdentity(null, null);
                if (!cueIdentity.TryResolve(raw, native.RawTrackNumbers[index],
                    out var identity, out failure) || !PathComparer.Instance.Equals(identity.Url, sourceFileUrl))
                    throw new InvalidOperationException("MusicBee's playback callback no longer matches its current queue entry.");
            }
            string observation = ObservationFingerprint(native);
            if (!native.IsCurrent(_api, version, out failure))
                throw new InvalidOperationException("MusicBee's queue changed during playback capture.");
            return Tuple.Create(observation, index);
        }
    }
}
