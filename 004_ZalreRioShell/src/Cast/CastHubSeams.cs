/*
 * Connects the cast coordinator to the hub over HTTP. Build creates one SeamState whose methods
 * become the coordinator's seam delegates, and each seam hands off to a static helper here that
 * runs hub calls synchronously through Run. Queue reads first fetch /system/features for the LAN
 * base and conversion settings, then fetch a /queue play view and check it strictly against its
 * own counts, play order and, for guarded reads, an expected observation, mapping each row to a
 * CastItem. Native queue edits send one projection request and sort the answer into an outcome
 * without resending. Listen Here ownership and ordered status posts share CastHubState's Gate
 * lock, OwnershipEffects semaphore and LatestAttempt generation, plus SeamState's single task
 * chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVIK;
using PRIVIVIK.Cast;
using ZalreRio.Shell.Models;

namespace ZalreRio.Shell.Cast
{
    /// <summary>
    /// Builds the coordinator's seams for the hub: the hub's own calls, the
    /// TLS opener, the play-order read, and conversion in advance.
    /// </summary>
    public static class CastHubSeams
    {
        /// <summary>
        /// Passed by OpenStream to CastTls.Connect as the limit for opening one TLS connection to a
        /// receiver.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// The hub's read ceiling for one metadata page; the coordinator asks
        /// for no more than this in one read.
        /// </summary>
        public const int QueuePageCap = 10000;

        /// <summary>
        /// The FormatException message ItemsFromPlayQueueData throws when an answer does not report
        /// view "play", so a hub without play-order reads always surfaces the same text.
        /// </summary>
        public const string UnsupportedHub =
            "The hub does not support Cast play-order queue reads; update the hub.";
        /// <summary>
        /// Thrown by ReadNativeIdentity when the answer has no identity property or its
        /// schemaVersion is not 1, as opposed to a malformed identity, which gets its own message.
        /// </summary>
        public const string UnsupportedNativeObservation =
            "The hub does not support complete Cast queue observations; update the hub.";

        /// <summary>
        /// Log prefix CheckIn uses on the first loss of a streak; it ends in an open parenthesis
        /// because CheckIn appends the verdict and the re-claim text after it.
        /// </summary>
        internal const string OwnershipLost = "cast hub: Listen Here ownership lost (";
        /// <summary>
        /// Followed by the holder id when a re-claim in CheckIn or a repeated ask in AskWhenWanted
        /// installs a new token.
        /// </summary>
        internal const string OwnershipRecovered = "cast hub: Listen Here ownership recovered as ";
        /// <summary>
        /// Prefix of the InvalidOperationException ReadOneItem throws when the track answer does
        /// not parse; the parser's own message follows it.
        /// </summary>
        internal const string TrackUnreadable = "could not read the track from the hub: ";
        /// <summary>
        /// Logged by Claim with PostClaim's reason appended when the claim returned no ownership
        /// token, so the cast goes on playing without the hold.
        /// </summary>
        internal const string NoOwnership = "cast is playing without Listen Here ownership: ";

        /// <summary>
        /// Pure parser and verifier for one complete native metadata window.
        /// </summary>
        public static NativeCastQueueObservation NativeQueueObservationFromJson(
            string queueJson,
            string lanBase,
            int? fromMbIndex,
            int take,
            NativeCastQueueObservation expectedObservation = null,
            int startOffset = 0,
            bool transcodeReady = false,
            string transcodeFormat = null,
            IDictionary<string, string> kinds = null,
            bool physicalWindow = false)
        {
            // The request shape is checked before any JSON is parsed, under the same rules
            // ReadNativeQueueObservation applies before sending, so a parse can never accept a
            // window its read would have refused.
            ValidateObservationRequest(
                fromMbIndex, take, expectedObservation, startOffset, physicalWindow);

            using JsonDocument doc = JsonDocument.Parse(queueJson);
            // The identity manifest, source rows and play order are read first because every
            // metadata row below is matched against those rows by index.
            JsonElement data = DataOf(doc);
            (string observation, long? queueVersion, int currentIndex,
                List<NativeCastQueueSource> rows, List<int> playOrder) =
                ReadNativeIdentity(data);
            // The hub must echo the exact limit that was asked for; take 80 answered with limit 50
            // is refused as a different window rather than trimmed.
            if (RequiredInt(data, "limit") != take)
            {
                throw new FormatException(
                    "the hub's complete native observation answered a different metadata limit");
            }
            // A guarded read must repeat the expected context exactly: observation id, queue
            // version, current row, play order and every source row's rawUrl and rawTrackNo,
            // position by position. Any difference is a CastQueueChangedException, not a format
            // error, so callers treat it as a moved queue; offset and items are not compared.
            if (expectedObservation != null
                && (observation != expectedObservation.Observation
                    || queueVersion != expectedObservation.QueueVersion
                    || currentIndex != expectedObservation.CurrentIndex
                    || !playOrder.SequenceEqual(expectedObservation.PlayOrder)
                    || rows.Count != expectedObservation.Rows.Count
                    || rows.Where((source, i) =>
                        source.RawUrl != expectedObservation.Rows[i].RawUrl
                        || source.RawTrackNo != expectedObservation.Rows[i].RawTrackNo).Any()))
            {
                throw new CastQueueChangedException(
                    "the hub's complete native observation does not match the expected source context (QUEUE_CHANGED)");
            }
            // The tracks array holds metadata rows only; it is walked twice, once here for
            // identity and CUE checks and once by ItemsFromPlayQueueData for play order and item
            // mapping.
            if (!data.TryGetProperty("tracks", out JsonElement tracks)
                || tracks.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException(
                    "the hub's complete native observation has no tracks array");
            }
            foreach (JsonElement metadata in tracks.EnumerateArray())
            {
                if (metadata.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException(
                        "the hub's complete native observation has a non-object metadata row");
                }
                // Each metadata row names a physical source index that must lie inside rows and
                // repeat that row's rawUrl and rawTrackNo exactly; a null rawTrackNo matches only
                // a null one.
                int sourceIndex = RequiredInt(metadata, "index");
                if (sourceIndex < 0 || sourceIndex >= rows.Count
                    || RequiredSourceString(metadata, "rawUrl") != rows[sourceIndex].RawUrl
                    || RequiredNullableSourceString(metadata, "rawTrackNo")
                        != rows[sourceIndex].RawTrackNo)
                {
                    throw new FormatException(
                        "the hub's complete native observation has a metadata row from a different source descriptor");
                }
                // CUE fields must both be present non-negative integers, and cueTrack 0 means no
                // CUE track, so its start must be 0: cueTrack 0 with cueStartMs 1500 is refused,
                // while cueTrack 3 with cueStartMs 0 is accepted.
                if (!metadata.TryGetProperty("cueStartMs", out JsonElement metadataCueStart)
                    || metadataCueStart.ValueKind != JsonValueKind.Number
                    || !metadataCueStart.TryGetInt64(out long metadataCueStartMs)
                    || metadataCueStartMs < 0
                    || !metadata.TryGetProperty("cueTrack", out JsonElement metadataCueTrack)
                    || metadataCueTrack.ValueKind != JsonValueKind.Number
                    || !metadataCueTrack.TryGetInt32(out int metadataCueTrackNumber)
                    || metadataCueTrackNumber < 0
                    || (metadataCueTrackNumber == 0 && metadataCueStartMs != 0))
                {
                    throw new FormatException(
                        "the hub's complete native observation has unresolved or malformed CUE identity fields");
                }
            }
            // The same answer is then mapped to items through the play-order parser, which checks
            // window kind, offset, row count and row order; its viewTotal and currentIndex outputs
            // are dropped because the identity already holds them.
            IReadOnlyList<CastItem> items = ItemsFromPlayQueueData(
                data, lanBase, fromMbIndex, take, transcodeReady, transcodeFormat,
                kinds, startOffset, out _, out _, physicalWindow);
            // The offset stored is the hub's echoed offset, which ItemsFromPlayQueueData has
            // already required to equal the start the read asked for.
            return new NativeCastQueueObservation(
                observation, queueVersion, currentIndex, rows, playOrder,
                RequiredInt(data, "offset"), items);
        }

        /// <summary>
        /// Reads the identity shared by complete observations and projection answers: schema 1
        /// marked complete, a non-blank observation id, a queueVersion that is null or an integer,
        /// exactly total source rows with non-blank rawUrl values, a current row from -1 to
        /// total-1, and a playOrder of in-range physical indexes. Any other shape is a
        /// FormatException.
        /// </summary>
        private static (string Observation, long? QueueVersion, int CurrentIndex,
            List<NativeCastQueueSource> Rows, List<int> PlayOrder) ReadNativeIdentity(
            JsonElement data)
        {
            if (data.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException(
                    "the hub's complete native observation is not an object");
            }
            if (!data.TryGetProperty("identity", out JsonElement identity))
            {
                // A missing identity and a schema other than 1 both give the update-the-hub
                // message, while a present but malformed identity gets a specific one.
                throw new FormatException(UnsupportedNativeObservation);
            }
            if (identity.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException(
                    "the hub's complete native observation has no identity object");
            }
            if (RequiredInt(identity, "schemaVersion") != 1)
            {
                throw new FormatException(UnsupportedNativeObservation);
            }
            if (!identity.TryGetProperty("complete", out JsonElement complete)
                || complete.ValueKind != JsonValueKind.True)
            {
                throw new FormatException(
                    "the hub's complete native observation has no supported complete identity manifest");
            }
            string observation = RequiredSourceString(identity, "observation");
            if (string.IsNullOrWhiteSpace(observation))
            {
                throw new FormatException(
                    "the hub's complete native observation has an empty observation");
            }
            // Because && binds tighter than ||, this refuses a missing queueVersion, or one that
            // is neither null nor an integer that fits a long: null and 42 pass, 3.5 and "42" are
            // refused.
            if (!identity.TryGetProperty("queueVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Null
                && (version.ValueKind != JsonValueKind.Number
                    || !version.TryGetInt64(out _)))
            {
                throw new FormatException(
                    "the hub's complete native observation has no nullable integer queueVersion");
            }
            long? queueVersion = version.ValueKind == JsonValueKind.Null
                ? null : version.GetInt64();
            if (!identity.TryGetProperty("rows", out JsonElement sourceRows)
                || sourceRows.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException(
                    "the hub's complete native observation has no source rows array");
            }
            int total = RequiredInt(data, "total");
            int currentIndex = RequiredInt(data, "currentIndex");
            // total fixes the membership: a total of 3 needs exactly three source rows and a
            // current row of -1, 0, 1 or 2, where -1 means nothing is current.
            if (total < 0 || sourceRows.GetArrayLength() != total
                || currentIndex < -1 || currentIndex >= total)
            {
                throw new FormatException(
                    "the hub's complete native observation has inconsistent physical membership or current row");
            }
            var rows = new List<NativeCastQueueSource>(total);
            // Each source row must be an object with a string rawUrl; rawTrackNo may be explicitly
            // null but must be present.
            foreach (JsonElement source in sourceRows.EnumerateArray())
            {
                string rawUrl = RequiredSourceString(source, "rawUrl");
                if (string.IsNullOrWhiteSpace(rawUrl))
                {
                    throw new FormatException(
                        "the hub's complete native observation has an empty rawUrl");
                }
                rows.Add(new NativeCastQueueSource(
                    rawUrl, RequiredNullableSourceString(source, "rawTrackNo")));
            }
            if (!data.TryGetProperty("playOrder", out JsonElement order)
                || order.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException(
                    "the hub's complete native observation has no playOrder array");
            }
            // Entries here must be integers in 0 to total-1; repeats are kept as given and the
            // length is not tied to total, unlike the play order ItemsFromPlayQueueData builds.
            var playOrder = new List<int>(order.GetArrayLength());
            foreach (JsonElement entry in order.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Number
                    || !entry.TryGetInt32(out int physicalIndex)
                    || physicalIndex < 0 || physicalIndex >= total)
                {
                    throw new FormatException(
                        "the hub's complete native observation has an invalid playOrder index");
                }
                playOrder.Add(physicalIndex);
            }
            return (observation, queueVersion, currentIndex, rows, playOrder);
        }

        /// <summary>
        /// Asks the hub, without editing the queue, to turn the file URLs of a pending append into
        /// native source rows under the expected observation. ProjectNativeQueue refuses any
        /// request that still carries AppendFileUrls, so this resolution has to come first.
        /// </summary>
        private static IReadOnlyList<NativeCastQueueSource> ReadNativeAppendSources(
            HubClient hub, NativeCastQueueProjection request, Action<string> log)
        {
            // Only a request that carries AppendFileUrls can be resolved; a null request or one
            // without URLs is an ArgumentException.
            if (request?.AppendFileUrls == null)
                throw new ArgumentException(
                    "File append preparation is required", nameof(request));
            var body = new System.Text.Json.Nodes.JsonObject
            {
                ["operation"] = "resolveAppend",
                ["expectedObservation"] = request.Expected.Observation,
                ["urls"] = new System.Text.Json.Nodes.JsonArray(request.AppendFileUrls
                    .Select(url => (System.Text.Json.Nodes.JsonNode)url).ToArray())
            };
            (int resolveStatus, string resolveBody) = Run(() =>
                hub.ProjectNativeQueueAsync(body));
            try { log($"cast hub: read-only native append preparation HTTP {resolveStatus}"); }
            catch { /* a preparation read must keep its outcome despite a sink fault */ }
            // A 409 QUEUE_CHANGED becomes CastQueueChangedException so the caller handles it like
            // any other identity change; every other non-200 answer, including no answer, is the
            // generic InvalidOperationException below.
            if (resolveStatus == 409 && ErrorCodeOf(resolveBody) == "QUEUE_CHANGED")
                throw new CastQueueChangedException(
                    "native append preparation changed");
            if (resolveStatus != 200)
                throw new InvalidOperationException(
                    "native append source preparation was unavailable or refused");

            using JsonDocument resolved = JsonDocument.Parse(resolveBody);
            // HTTP 200 alone is not enough; the body must carry a JSON true success flag before
            // its data object is read.
            if (!resolved.RootElement.TryGetProperty(
                    "success", out JsonElement resolveSuccess)
                || resolveSuccess.ValueKind != JsonValueKind.True)
                throw new FormatException(
                    "native append preparation did not succeed");
            JsonElement prepared = DataOf(resolved);
            // The answer must echo the same expected observation and give exactly one row per
            // requested URL, so a count mismatch is refused before any row is read.
            if (RequiredSourceString(prepared, "expectedObservation")
                    != request.Expected.Observation
                || !prepared.TryGetProperty("rows", out JsonElement rows)
                || rows.ValueKind != JsonValueKind.Array
                || rows.GetArrayLength() != request.AppendFileUrls.Count)
                throw new FormatException(
                    "native append preparation changed the requested context");
            var sources = new List<NativeCastQueueSource>();
            foreach (JsonElement row in rows.EnumerateArray())
            {
                string rawUrl = RequiredSourceString(row, "rawUrl");
                // Rows are matched by position: the n-th row must carry the n-th requested URL
                // verbatim, while its rawTrackNo is taken as the hub gave it, null included.
                if (rawUrl != request.AppendFileUrls[sources.Count])
                    throw new FormatException(
                        "native append preparation changed a source");
                sources.Add(new NativeCastQueueSource(
                    rawUrl, RequiredNullableSourceString(row, "rawTrackNo")));
            }
            // Returned read-only so the resolved sources keep the order and contents checked
            // above.
            return sources.AsReadOnly();
        }

        /// <summary>
        /// Sends one guarded native queue edit and sorts the hub's answer into an outcome plus,
        /// where the hub returned one, a fresh identity observation. The edit is sent once; every
        /// unclear answer becomes Unknown rather than a second attempt.
        /// </summary>
        private static NativeCastQueueProjectionResult ProjectNativeQueue(
            HubClient hub, NativeCastQueueProjection request, Action<string> log)
        {
            // A throwing log sink is swallowed so that, once the edit is sent, logging cannot turn
            // its outcome into an exception.
            void SafeLog(string line)
            {
                try { log(line); }
                catch { }
            }
            if (request == null) throw new ArgumentNullException(nameof(request));
            var body = new System.Text.Json.Nodes.JsonObject
            {
                ["expectedObservation"] = request.Expected.Observation
            };
            // An append must already hold resolved rows from ReadNativeAppendSources; raw file
            // URLs are refused here before anything is sent.
            if (request.AppendFileUrls != null)
                throw new InvalidOperationException(
                    "resolve native append sources before writing");
            // The operation is chosen in a fixed order: move if MoveIndices is set, else remove if
            // RemoveIndex is set, else append, so a request that sets both move and remove fields
            // is sent as a move.
            if (request.MoveIndices != null)
            {
                body["operation"] = "move";
                body["indices"] = new System.Text.Json.Nodes.JsonArray(
                    request.MoveIndices.Select(i => (System.Text.Json.Nodes.JsonNode)i)
                        .ToArray());
                // A null BeforeIndex is written as an explicit JSON null rather than left out of
                // the body.
                body["beforeIndex"] = request.BeforeIndex == null
                    ? null : (System.Text.Json.Nodes.JsonNode)request.BeforeIndex.Value;
            }
            else if (request.RemoveIndex != null)
            {
                body["operation"] = "remove";
                body["index"] = request.RemoveIndex.Value;
            }
            else
            {
                // The append branch reads AppendRows, so it must be set here; Select throws on a
                // null list before the request is sent.
                body["operation"] = "append";
                body["rows"] = new System.Text.Json.Nodes.JsonArray(request.AppendRows
                    .Select(row => (System.Text.Json.Nodes.JsonNode)
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["rawUrl"] = row.RawUrl,
                            ["rawTrackNo"] = row.RawTrackNo
                        }).ToArray());
            }

            SafeLog("cast hub: native projection " + body["operation"]
                + " sending once");
            (int status, string answerBody) = Run(() =>
                hub.ProjectNativeQueueAsync(body));
            // The outcome starts as Unknown and only the specific answers below move it, so any
            // status or code not listed, including status 0, stays Unknown.
            var outcome = NativeCastProjectionOutcome.Unknown;
            NativeCastQueueObservation observation = null;
            try
            {
                if (status == 200)
                {
                    using JsonDocument doc = JsonDocument.Parse(answerBody);
                    // A 200 must carry an object root with a JSON true success flag, or it is
                    // treated as a malformed answer and caught below.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object
                        || !doc.RootElement.TryGetProperty("success", out JsonElement success)
                        || success.ValueKind != JsonValueKind.True)
                        throw new FormatException(
                            "the hub did not confirm a successful projection response");
                    JsonElement data = DataOf(doc);
                    string hubOutcome = RequiredSourceString(data, "outcome");
                    // Only "applied" and "unknown" are recognized; any other outcome word is a
                    // format error and ends as Unknown.
                    if (hubOutcome != "applied" && hubOutcome != "unknown") throw new
                        FormatException("unrecognized projection outcome");
                    // The identity is optional in a 200 answer; without it the outcome stays
                    // Unknown even when the hub says applied, since no observation can be checked.
                    if (data.TryGetProperty("identity", out _))
                    {
                        (string expected, long? version, int currentIndex,
                            List<NativeCastQueueSource> rows, List<int> playOrder) =
                            ReadNativeIdentity(data);
                        observation = new NativeCastQueueObservation(
                            expected, version, currentIndex, rows, playOrder, 0,
                            Array.Empty<CastItem>());
                        // Applied needs both the hub's word and the request's own MatchesResult
                        // check on the fresh observation; an applied answer whose observation does
                        // not match stays Unknown but still returns that observation.
                        if (hubOutcome == "applied" && request.MatchesResult(observation))
                            outcome = NativeCastProjectionOutcome.Applied;
                    }
                }
                else
                {
                    // Error answers map as follows: 409 QUEUE_CHANGED is Changed; 409 with a mode
                    // or dedicated-queue code is Refused; 503 NATIVE_QUEUE_UNAVAILABLE is
                    // Unavailable; 403, or 400 with INVALID_REQUEST or UNSUPPORTED_NATIVE_SOURCE,
                    // is Refused. For example, 409 with code CAST_DEDICATED gives Refused.
                    string code = ErrorCodeOf(answerBody);
                    if (status == 409 && code == "QUEUE_CHANGED")
                        outcome = NativeCastProjectionOutcome.Changed;
                    else if (status == 409 && (code == "CAST_MODE_CHANGING"
                        || code == "CAST_DEDICATED" || code == "CAST_QUEUE_CHANGED"))
                        outcome = NativeCastProjectionOutcome.Refused;
                    else if (status == 503 && code == "NATIVE_QUEUE_UNAVAILABLE")
                        outcome = NativeCastProjectionOutcome.Unavailable;
                    else if (status == 403 || (status == 400
                        && (code == "INVALID_REQUEST"
                            || code == "UNSUPPORTED_NATIVE_SOURCE")))
                        outcome = NativeCastProjectionOutcome.Refused;
                }
            }
            catch (Exception ex) when (ex is FormatException
                || ex is System.Text.Json.JsonException
                || ex is InvalidOperationException)
            {
                // No fresh observation exists. The receiver might still have
                // applied the bounded request, but this Shell never repeats it.
                outcome = NativeCastProjectionOutcome.Unknown;
                observation = null;
            }
            // Every path ends with one log line naming the status and outcome, whether or not an
            // observation came back.
            SafeLog($"cast hub: native projection HTTP {status} outcome={outcome}; no automatic retry");
            return new NativeCastQueueProjectionResult(outcome, observation);
        }

        /// <summary>
        /// Recovers from an edit with no clear outcome: asks the hub once to supersede the
        /// observation the edit was prepared against, then reads fresh metadata guarded by the new
        /// observation. Success returns Superseded with that fresh observation; any handled failure
        /// returns Unknown with none, and the edit itself is never resent.
        /// </summary>
        private static NativeCastQueueProjectionResult ResolveNativeProjection(
            HubClient hub, NativeCastQueueProjection request, CastConversionState conversion,
            Action<string> log)
        {
            void SafeLog(string line)
            {
                try { log(line); }
                catch { }
            }
            if (request == null) throw new ArgumentNullException(nameof(request));
            var body = new System.Text.Json.Nodes.JsonObject
            {
                ["operation"] = "resolve",
                ["expectedObservation"] = request.Expected.Observation
            };
            // The resolve request carries only the expected observation, so it fences the old
            // context without changing queue rows.
            SafeLog("cast hub: requesting native projection recovery fence once; no queue edit");
            (int status, string answerBody) = Run(() =>
                hub.ProjectNativeQueueAsync(body));
            try
            {
                // Any non-200, including no answer, is raised here so the catch below turns it
                // into an Unknown result.
                if (status != 200)
                    throw new InvalidOperationException(
                        "native recovery HTTP " + status);
                using JsonDocument doc = JsonDocument.Parse(answerBody);
                if (!doc.RootElement.TryGetProperty(
                        "success", out JsonElement success)
                    || success.ValueKind != JsonValueKind.True)
                    throw new FormatException(
                        "native recovery did not confirm success");
                JsonElement data = DataOf(doc);
                // The hub must confirm "superseded"; any other outcome word means the fence was
                // not established.
                if (RequiredSourceString(data, "outcome") != "superseded")
                    throw new FormatException(
                        "native recovery fence was not confirmed");
                (string superseded, long? queueVersion, int currentIndex,
                    List<NativeCastQueueSource> rows, List<int> playOrder) =
                    ReadNativeIdentity(data);
                // The superseding observation must differ from the prepared one; an unchanged id
                // means the old context was not replaced, so the result stays Unknown.
                if (superseded == request.Expected.Observation)
                    throw new FormatException(
                        "native recovery did not replace the prepared observation");
                // This observation exists only to guard the follow-up read, so it carries offset 0
                // and no items.
                var expected = new NativeCastQueueObservation(
                    superseded, queueVersion, currentIndex, rows, playOrder, 0,
                    Array.Empty<CastItem>());
                // The fresh read takes the first 80 play-order rows from offset 0 under the new
                // observation and goes through the same conversion bookkeeping as any other read;
                // its FormatException and InvalidOperationException failures fall into the catch
                // below.
                var observation = ReadNativeQueueObservation(
                    path => Run(() => hub.GetForBodyAsync(path)),
                    SafeLog, conversion, null, 80, expected, 0);
                SafeLog("cast hub: native projection superseded by confirmed recovery fence and fresh metadata");
                return new NativeCastQueueProjectionResult(
                    NativeCastProjectionOutcome.Superseded, observation);
            }
            catch (Exception ex) when (ex is FormatException
                || ex is System.Text.Json.JsonException
                || ex is InvalidOperationException)
            {
                // The exception type name is logged so an unconfirmed recovery can be told apart
                // from a refused one.
                SafeLog($"cast hub: native projection recovery remains unconfirmed ({ex.GetType().Name}); no edit replay");
                return new NativeCastQueueProjectionResult(
                    NativeCastProjectionOutcome.Unknown, null);
            }
        }

        /// <summary>
        /// Reads one complete native observation page: checks the request, fetches /system/features
        /// for the LAN base and conversion settings, sends the identity=complete /queue read,
        /// parses and verifies it, then records source kinds and conversion log state. get maps a
        /// path to a status and body synchronously, so answers can be supplied without a live hub.
        /// </summary>
        internal static NativeCastQueueObservation ReadNativeQueueObservation(
            Func<string, (int Status, string Body)> get, Action<string> log,
            CastConversionState conversion,
            int? fromMbIndex, int take,
            NativeCastQueueObservation expectedObservation = null,
            int? offset = null,
            bool physicalWindow = false)
        {
            try
            {
                // fromMbIndex and offset cannot both be given; here even an offset of 0 counts,
                // unlike ValidateObservationRequest, which only sees the value and so only refuses
                // a nonzero one.
                if (fromMbIndex != null && offset != null)
                    throw new InvalidOperationException(
                        "complete native observation cannot request both a native row and an offset");
                ValidateObservationRequest(
                    fromMbIndex, take, expectedObservation, offset ?? 0,
                    physicalWindow);
            }
            catch (InvalidOperationException ex)
            {
                // Refusals are logged before the rethrow so the log shows the read was never sent.
                log($"cast hub: complete native observation read refused before it was sent: {ex.Message}");
                throw;
            }
            // A row-anchored read starts at play-order place 0 as far as the request goes, because
            // the hub positions it at that row; otherwise the offset is used, and a missing offset
            // means 0.
            int startOffset = fromMbIndex == null ? offset ?? 0 : 0;
            string where = fromMbIndex == null ? $"offset={startOffset}"
                : "from=" + fromMbIndex.Value;
            // For take 80 from offset 0 with no guard the path is
            // /queue?view=play&identity=complete&offset=0&limit=80; a physical read adds
            // window=physical and a guarded read adds the escaped observation id.
            string path = $"/queue?view=play&identity=complete&{where}&limit={take}"
                + (physicalWindow ? "&window=physical" : "")
                + (expectedObservation == null ? ""
                    : "&expectedObservation="
                        + Uri.EscapeDataString(expectedObservation.Observation));
            log($"cast hub: reading complete native observation ({where}, limit={take}, guarded={expectedObservation != null})");
            (int features, string featuresBody) = get("/system/features");
            if (features != 200)
                throw new InvalidOperationException("the hub is not reachable");
            // A LAN base is required because every item's stream and artwork URLs are built from
            // it for the receiver to fetch.
            string lanBase = LanBaseFrom(featuresBody);
            if (string.IsNullOrEmpty(lanBase))
                throw new InvalidOperationException(
                    "the hub has no LAN address (remote connections are off), so a receiver cannot fetch its tracks");

            (int status, string queueJson) = get(path);
            // A complete read protects identity instead of a moving page offset,
            // so the same exact unguarded request is read once more. There is
            // deliberately no fallback to the legacy page.
            if (status == 409 && ErrorCodeOf(queueJson) == "QUEUE_CHANGED"
                && expectedObservation == null)
            {
                log("cast hub: complete native observation changed during the initial read (409 QUEUE_CHANGED); reading it again");
                (status, queueJson) = get(path);
            }
            // Reached for a guarded 409, a second unguarded 409, or any other non-200 answer.
            if (status != 200)
            {
                string code = ErrorCodeOf(queueJson);
                // status 0 is reported as "no answer", anything else as its HTTP status, followed
                // by the error code and message, for example "HTTP 503 NATIVE_QUEUE_UNAVAILABLE:
                // ...".
                string refusal = (status == 0 ? "no answer" : $"HTTP {status}")
                    + " " + code + ": " + ErrorMessageOf(queueJson);
                log($"cast hub: complete native observation read refused ({where}, limit={take}): {refusal}");
                // Only 409 QUEUE_CHANGED becomes CastQueueChangedException so callers can restart
                // from a new observation; other refusals are InvalidOperationException.
                if (status == 409 && code == "QUEUE_CHANGED")
                    throw new CastQueueChangedException(
                        "could not read MusicBee's queue from the hub: " + refusal);
                throw new InvalidOperationException(
                    "could not read MusicBee's queue from the hub: " + refusal);
            }
            // Conversion settings come from the same features answer as the LAN base, so every
            // item on the page is judged against one snapshot of them.
            bool transcodeReady = TranscodeReadyFrom(featuresBody);
            string transcodeFormat = TranscodeFormatFrom(featuresBody);
            // kinds collects url-to-kind pairs while rows are parsed; they reach the shared
            // conversion state only after the whole answer has been verified.
            var kinds = new Dictionary<string, string>();
            NativeCastQueueObservation observation;
            try
            {
                observation = NativeQueueObservationFromJson(
                    queueJson, lanBase, fromMbIndex, take, expectedObservation,
                    startOffset, transcodeReady, transcodeFormat, kinds, physicalWindow);
            }
            catch (Exception ex) when (ex is FormatException
                || ex is System.Text.Json.JsonException
                || ex is CastQueueChangedException)
            {
                // Parse and verification failures are logged with the read's place and limit, then
                // rethrown unchanged.
                log($"cast hub: complete native observation answer refused ({where}, limit={take}): {ex.Message}");
                throw;
            }
            IReadOnlyList<CastItem> items = observation.Items;
            foreach (KeyValuePair<string, string> kind in kinds)
                conversion.RememberSourceKind(kind.Key, kind.Value);
            log($"cast hub: complete native observation read {observation.Rows.Count} source rows, {items.Count} hydrated item(s), MusicBee's current row {observation.CurrentIndex}");
            // Counts the items whose stream URL ends with the compat query, for the summary line
            // and for conversion.Remember.
            int speakerFiles = items.Count(i => i.StreamUrl != null && i.StreamUrl.EndsWith(
                "?compat=1", StringComparison.Ordinal));
            // A format word with no known content type is logged at most once per cast, as
            // FirstUnknownFormatThisCast decides.
            if (transcodeReady && transcodeFormat != null
                && ConvertedContentType(transcodeFormat) == null
                && conversion.FirstUnknownFormatThisCast())
                log($"cast hub: the hub converts to '{transcodeFormat}', which the Shell has no content type for; conversion is refused for this cast and items go to the speaker as they are");
            // With conversion on and a blank or missing format word, the line reads like "3 of the
            // next 80 item(s) go to the speaker converted in advance (?compat=1, audio/flac)",
            // since ConvertedContentType maps no word to audio/flac.
            string line = $"{speakerFiles} of the next {items.Count} item(s) go to the speaker converted in advance ("
                + (transcodeReady ? "?compat=1, " + (ConvertedContentType(transcodeFormat) ?? transcodeFormat)
                    : "conversion is off on the hub") + ")";
            // conversion.Remember decides whether the summary is logged at info level, debug
            // level, or not at all; any other value it returns logs nothing.
            switch (conversion.Remember(transcodeReady, transcodeFormat, kinds, speakerFiles))
            {
                case ConversionLine.Info: log("cast: " + line); break;
                case ConversionLine.Debug: log("cast hub: " + line); break;
            }
            return observation;
        }

        private static void ValidateObservationRequest(
            int? fromMbIndex, int take, NativeCastQueueObservation expected,
            int offset, bool physicalWindow = false)
        {
            // A physical window counts physical rows from an offset, so it needs an expected
            // observation and cannot be anchored to a row.
            if (physicalWindow && (expected == null || fromMbIndex != null))
                throw new InvalidOperationException(
                    "a physical metadata window requires an expected native observation and an offset");
            // A row-anchored read cannot also carry a nonzero offset; an offset of 0 with a row is
            // accepted here.
            if (fromMbIndex != null && offset != 0)
                throw new InvalidOperationException(
                    "complete native observation cannot request both a native row and a nonzero offset");
            // Limits the width to 1 to QueuePageCap and the place to nonnegative values; a null
            // fromMbIndex compares false here, so only a negative row fails. take 0 and take 10001
            // are both refused.
            if (take < 1 || take > QueuePageCap || offset < 0 || fromMbIndex < 0)
                throw new InvalidOperationException(
                    "complete native observation needs a nonnegative place and 1 to "
                    + QueuePageCap + " metadata rows");
            // Only the first page, neither row-anchored nor offset, may be read unguarded; every
            // later page must name the observation it continues.
            if ((fromMbIndex != null || offset != 0) && expected == null)
                throw new InvalidOperationException(
                    "a follow-up complete native observation read requires its expected observation context");
            // A guarded read needs a non-blank observation id, because the id is sent as the guard
            // in the query.
            if (expected != null && string.IsNullOrWhiteSpace(expected.Observation))
                throw new InvalidOperationException(
                    "the expected complete native observation has no observation identifier");
        }

        /// <summary>
        /// Accepts only a JSON string property on an object; an empty string passes, so callers
        /// check blankness where it matters.
        /// </summary>
        private static string RequiredSourceString(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object
                || !obj.TryGetProperty(name, out JsonElement value)
                || value.ValueKind != JsonValueKind.String
                || value.GetString() is not string text)
                throw new FormatException(
                    "the hub's complete native observation has no string " + name);
            return text;
        }

        /// <summary>
        /// An explicit null gives null, but a missing property is still refused through
        /// RequiredSourceString: {"rawTrackNo":null} gives null while {} throws.
        /// </summary>
        private static string RequiredNullableSourceString(JsonElement obj, string name)
        {
            if (obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.Null)
                return null;
            return RequiredSourceString(obj, name);
        }

        /// <summary>The machine code in a hub error body, if it has one.</summary>
        private static string ErrorCodeOf(string body)
        {
            // Any body that is not JSON, or has no error object with a string code, gives null, so
            // callers fall through to their generic branch.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out JsonElement err)
                    && err.ValueKind == JsonValueKind.Object
                        ? Str(err, "code") : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Maps the hub's /queue play answer to cast's own items: view=play
        /// gives MusicBee's one current row and its play order, currentIndex
        /// is -1 when MusicBee has no current row, and every track belongs to
        /// the shown window. Pure, so the whole thing is tested.
        /// </summary>
        public static IReadOnlyList<CastItem> ItemsFromPlayQueueJson(
            string queueJson, string lanBase, int? fromMbIndex, int take,
            bool transcodeReady = false, string transcodeFormat = null,
            IDictionary<string, string> kinds = null)
        {
            using JsonDocument doc = JsonDocument.Parse(queueJson);
            // The public form always starts at offset 0 and discards the read counts.
            return ItemsFromPlayQueueData(
                DataOf(doc), lanBase, fromMbIndex, take, transcodeReady,
                transcodeFormat, kinds, 0, out _, out _);
        }

        /// <summary>
        /// This overload also takes a start offset and returns the answer's viewTotal and
        /// currentIndex, which ReadPlayQueue puts in its log line.
        /// </summary>
        internal static IReadOnlyList<CastItem> ItemsFromPlayQueueJson(
            string queueJson, string lanBase, int? fromMbIndex, int take,
            bool transcodeReady, string transcodeFormat,
            IDictionary<string, string> kinds, int startOffset,
            out int viewTotalRead, out int currentIndexRead)
        {
            using JsonDocument doc = JsonDocument.Parse(queueJson);
            return ItemsFromPlayQueueData(
                DataOf(doc), lanBase, fromMbIndex, take, transcodeReady,
                transcodeFormat, kinds, startOffset, out viewTotalRead,
                out currentIndexRead);
        }

        /// <summary>
        /// Verifies a play-order answer and maps its tracks to items: checks the view and window
        /// kind, rebuilds the play order with the current row first, requires viewTotal to match
        /// it, locates the start place, and then demands exactly the expected rows in that order,
        /// each mapped through ItemFromPlayQueueRow.
        /// </summary>
        private static IReadOnlyList<CastItem> ItemsFromPlayQueueData(
            JsonElement data, string lanBase, int? fromMbIndex, int take,
            bool transcodeReady, string transcodeFormat,
            IDictionary<string, string> kinds, int startOffset,
            out int viewTotalRead, out int currentIndexRead,
            bool physicalWindow = false)
        {
            // Trailing slashes are trimmed so the stream and artwork routes appended later never
            // produce a doubled slash.
            string rawLan = (lanBase ?? "").TrimEnd('/');

            if (!data.TryGetProperty("view", out JsonElement view)
                || view.ValueKind != JsonValueKind.String
                || view.GetString() != "play")
                throw new FormatException(UnsupportedHub);
            // The window property is optional for play reads, but when present it must say "play",
            // and a physical read must have it saying "physical".
            bool hadWindow = data.TryGetProperty("window", out JsonElement window);
            if ((physicalWindow && !hadWindow)
                || (hadWindow && (window.ValueKind != JsonValueKind.String
                    || window.GetString() != (physicalWindow ? "physical" : "play"))))
                throw new FormatException(
                    "the hub answered a different native metadata window kind");

            int currentIndex = RequiredInt(data, "currentIndex");
            int total = RequiredInt(data, "total");
            int viewTotal = RequiredInt(data, "viewTotal");
            int offset = RequiredInt(data, "offset");
            if (!data.TryGetProperty("playOrder", out JsonElement order)
                || order.ValueKind != JsonValueKind.Array)
                throw new FormatException(
                    "the hub's play-order answer has no playOrder array");
            if (!data.TryGetProperty("tracks", out JsonElement tracks)
                || tracks.ValueKind != JsonValueKind.Array)
                throw new FormatException(
                    "the hub's play-order answer has no tracks array");

            // The play order as the hub handed it over: the current row leads,
            // and every other listed physical row follows once, in order.
            var playOrder = new List<int>();
            // With a current row of -1 the play order stays empty, so a non-physical answer then
            // needs viewTotal 0 and cannot list tracks.
            if (currentIndex >= 0)
            {
                var claimed = new HashSet<int>();
                if (currentIndex >= total)
                    throw new FormatException(
                        "the hub's play-order answer names current row " + currentIndex
                        + " of a " + total + "-row list");
                // The current row leads whatever its place in the array: currentIndex 2 with
                // playOrder [0,2,1] becomes [2,0,1].
                playOrder.Add(currentIndex);
                claimed.Add(currentIndex);
                foreach (JsonElement entry in order.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Number
                        || !entry.TryGetInt32(out int mb)
                        || mb < 0 || mb >= total)
                        throw new FormatException(
                            "the hub's play-order answer has a playOrder entry that is not a row of its " + total + "-row list");
                    // A repeated playOrder value is taken once.
                    if (!claimed.Add(mb)) continue;
                    playOrder.Add(mb);
                }
            }
            // A physical window replaces the play order with every physical row in index order,
            // for example [0,1,2,3] for total 4, so its offsets count physical rows; the
            // play-order entries above were still checked when a current row exists.
            if (physicalWindow)
                playOrder = Enumerable.Range(0, total).ToList();
            // viewTotal is compared with the order after repeats were dropped: currentIndex 1 with
            // playOrder [1,0,1] gives [1,0], so viewTotal must be 2.
            if (viewTotal != playOrder.Count)
                throw new FormatException(
                    "the hub's play-order answer says viewTotal " + viewTotal
                    + " for a play order of " + playOrder.Count);
            // This read's own consistency, for whoever asks what MusicBee was
            // playing when it answered.
            viewTotalRead = viewTotal;
            currentIndexRead = currentIndex;

            // A negative start offset is treated as 0.
            int start = Math.Max(0, startOffset);
            if (fromMbIndex is int from)
            {
                // A row anchor is turned into its play-order place: order [2,0,1] with row 0 gives
                // start 1.
                start = playOrder.IndexOf(from);
                if (start < 0)
                    throw new FormatException(
                        "the hub answered a page for row " + from
                        + ", which is not in its own play order");
            }
            // The hub's offset must equal the place computed here, so a page that started
            // elsewhere is refused rather than shifted.
            if (offset != start)
                throw new FormatException(
                    "the hub's play-order answer starts at offset " + offset
                    + "; the read asked for " + start);
            // The rows due are the play order from the start for up to take entries: order
            // [2,0,1], start 1, take 80 gives [0,1].
            List<int> expected = playOrder.Skip(start).Take(Math.Max(0, take)).ToList();

            // The track count must be exactly the due count, neither short nor long.
            if (tracks.GetArrayLength() != expected.Count)
                throw new FormatException(
                    "the hub's play-order answer has " + tracks.GetArrayLength()
                    + " row(s) where " + expected.Count + " were due");
            var items = new List<CastItem>(expected.Count);
            int n = 0;
            foreach (JsonElement row in tracks.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                    throw new FormatException(
                        "the hub's play-order answer has a row that is not an object");
                // Each track's index must equal the due row at its position, so two swapped rows
                // are refused even if both are due.
                if (!row.TryGetProperty("index", out JsonElement index)
                    || index.ValueKind != JsonValueKind.Number
                    || !index.TryGetInt32(out int mbIndex)
                    || mbIndex != expected[n])
                    throw new FormatException(
                        "the hub's play-order answer has row " + n
                        + " out of play order (expected MusicBee row " + expected[n] + ")");
                items.Add(ItemFromPlayQueueRow(
                    row, rawLan, transcodeReady, transcodeFormat, kinds, mbIndex));
                n++;
            }
            return items;
        }

        /// <summary>
        /// One /queue play row into a CastItem: kind is remembered per url,
        /// /stream/{url} and /library/file/{url}/artwork are the hub's own
        /// routes, and the converted form is used where one applies.
        /// </summary>
        internal static CastItem ItemFromPlayQueueRow(
            JsonElement row, string lanBase, bool transcodeReady,
            string transcodeFormat, IDictionary<string, string> kinds,
            int? mbIndex = null)
        {
            string lan = (lanBase ?? "").TrimEnd('/');
            string url = OptionalStr(row, "url");
            if (string.IsNullOrEmpty(url))
                throw new FormatException(
                    mbIndex == null
                        ? "the hub's track answer has no url"
                        : "the hub's play-order answer has no url for MusicBee row "
                            + mbIndex);
            string kind = OptionalStr(row, "kind");
            // A row's kind is recorded under its url, so a later row with the same url overwrites
            // it.
            if (kinds != null && !string.IsNullOrEmpty(kind))
                kinds[url] = kind;
            // Missing numbers become 0 and missing strings null; the whole url is escaped as one
            // path segment, so "C:\a b.flac" becomes "C%3A%5Ca%20b.flac" in both routes, and the
            // content type is judged from the source url.
            var item = new CastItem
            {
                Url = url,
                MbIndex = mbIndex,
                CueStartMs = OptionalLong(row, "cueStartMs"),
                CueTrack = (int)OptionalLong(row, "cueTrack"),
                Title = OptionalStr(row, "title"),
                Artist = OptionalStr(row, "artist"),
                Album = OptionalStr(row, "album"),
                DurationMs = OptionalLong(row, "duration"),
                StreamUrl = lan + "/stream/" + Uri.EscapeDataString(url),
                ArtworkUrl = lan + "/library/file/" + Uri.EscapeDataString(url)
                    + "/artwork",
                ContentType = MediaTypes.ContentTypeFor(url)
            };
            // ConvertedForm returns null when no conversion applies, in which case the plain item
            // is returned.
            return ConvertedForm(item, kind, transcodeReady, transcodeFormat)
                ?? item;
        }

        /// <summary>
        /// The property must be a JSON number that TryGetInt32 accepts; a missing, string or
        /// out-of-range value is a FormatException naming the property.
        /// </summary>
        private static int RequiredInt(JsonElement o, string name)
        {
            if (!o.TryGetProperty(name, out JsonElement v)
                || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int i))
                throw new FormatException(
                    "the hub's play-order answer has no integer " + name);
            return i;
        }

        /// <summary>
        /// Missing and null both give null, while any other non-string kind is refused, so a
        /// numeric title is a format error rather than silently ignored.
        /// </summary>
        private static string OptionalStr(JsonElement o, string name)
        {
            if (!o.TryGetProperty(name, out JsonElement v) || v.ValueKind == JsonValueKind.Null)
                return null;
            if (v.ValueKind != JsonValueKind.String)
                throw new FormatException(
                    "the hub's play-order answer has a " + name + " that is not a string");
            return v.GetString();
        }

        /// <summary>
        /// Missing and null give 0; a number that is not a whole long is truncated toward zero
        /// through double, so 1234.9 gives 1234.
        /// </summary>
        private static long OptionalLong(JsonElement o, string name)
        {
            if (!o.TryGetProperty(name, out JsonElement v) || v.ValueKind == JsonValueKind.Null)
                return 0;
            if (v.ValueKind != JsonValueKind.Number)
                throw new FormatException(
                    "the hub's play-order answer has a " + name + " that is not a number");
            return v.TryGetInt64(out long i) ? i : (long)v.GetDouble();
        }

        /// <summary>
        /// Whether a track plays through conversion in advance: by its file
        /// name, or by MusicBee's reported codec class for the file.
        /// </summary>
        public static bool NeedsConversion(string url, string kind)
            => PathValidator.NeedsTranscode(url)
                || MediaTypes.NeedsTranscodeByCodec(kind);

        /// <summary>
        /// The content type of what the hub converts to, as announced in
        /// /system/features. No format word means FLAC. Null is a format word
        /// the Shell has no content type for; conversion is then refused.
        /// </summary>
        public static string ConvertedContentType(string format)
        {
            // A blank or missing format word means FLAC without asking MediaTypes.
            if (string.IsNullOrWhiteSpace(format)) return "audio/flac";
            // The format is put on a placeholder file name so MediaTypes.ContentTypeFor judges it
            // by extension, for example "x.aac" for "aac".
            string ct = MediaTypes.ContentTypeFor("x." + format.Trim());
            // The generic octet-stream type means the format is unknown, and null then makes
            // ConvertedForm refuse conversion.
            return ct == "application/octet-stream" ? null : ct;
        }

        /// <summary>
        /// The compat-routed form of an item for a space receiver: same identity,
        /// stream rewritten to the hub's conversion, content type the converted
        /// bytes'. Null when the item need not be converted, the hub is not
        /// ready to convert, or the hub cannot say what it makes.
        /// </summary>
        public static CastItem ConvertedForm(
            CastItem item, string kind, bool transcodeReady, string transcodeFormat)
        {
            // No conversion for a null item, when the hub is not ready, or when neither the file
            // name nor the reported kind calls for it.
            if (item == null || !transcodeReady || !NeedsConversion(item.Url, kind))
                return null;
            string ct = ConvertedContentType(transcodeFormat);
            if (ct == null) return null;
            // A new item is built so the caller's item is left unchanged; every field but the
            // stream URL and content type is copied.
            return new CastItem
            {
                Url = item.Url,           // source identity, unchanged
                CueStartMs = item.CueStartMs, CueTrack = item.CueTrack,
                Title = item.Title, Artist = item.Artist, Album = item.Album,
                ArtworkUrl = item.ArtworkUrl, DurationMs = item.DurationMs,
                ReceiverItemId = item.ReceiverItemId, MbIndex = item.MbIndex,
                ReceiverOccurrenceToken = item.ReceiverOccurrenceToken,
                // ?compat=1 turns the hub's conversion on.
                StreamUrl = CastItem.WithStreamQueryParameter(item.StreamUrl, "compat", "1"),
                ContentType = ct
            };
        }

        private static JsonElement DataOf(JsonDocument doc)
        {
            // The root must be an object with a data object; anything else is a FormatException.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("data", out JsonElement data)
                || data.ValueKind != JsonValueKind.Object)
                throw new FormatException("the /queue answer has no data object");
            return data;
        }

        /// <summary>
        /// Whether a check-in is owed: while the cast is active, what it claims
        /// is re-confirmed at least every <see cref="CheckInEvery"/>.
        /// </summary>
        public static bool CheckInDue(DateTime lastCheckInUtc, DateTime nowUtc, bool active)
            => active && nowUtc - lastCheckInUtc >= CheckInEvery;

        /// <summary>How often an active cast's claim is re-confirmed.</summary>
        public static readonly TimeSpan CheckInEvery = TimeSpan.FromSeconds(10);

        /// <summary>How long a hold refused as held-other is left alone before
        /// asking again.</summary>
        public static readonly TimeSpan ForeignHolderRetry = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The coordinator's body for one check-in: the holder, our own
        /// position, our own playing state. Null if there is nothing to report.
        /// </summary>
        public static string ProgressBody(
            PRIVIVIK.Cast.CastStatusSnapshot s, string holder, string token)
        {
            // Nothing is reported without a token and holder, for a missing, inactive or joined
            // snapshot, or when there is no current item with a url.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(holder)
                || s == null || !s.Active || s.Joined
                || s.CurrentItem == null || string.IsNullOrEmpty(s.CurrentItem.Url))
                return null;
            // playing is true only when the player state is exactly "PLAYING".
            return new System.Text.Json.Nodes.JsonObject
            {
                ["holder"] = holder,
                ["url"] = s.CurrentItem.Url,
                ["positionMs"] = s.PositionMs,
                ["playing"] = s.PlayerState == "PLAYING",
                ["ownershipToken"] = token
            }.ToJsonString();
        }

        /// <summary>
        /// Wires the coordinator's seams to the hub: reads, queue edits,
        /// holder claims, status posts and conversion probes.
        /// </summary>
        internal static CastCoordinator.Seams Build(
            Func<HubClient> hub, Action<string> log, CastHubState held,
            Func<DateTime> utcNow = null)
        {
            // One SeamState per Build holds everything its seams share; the injected clock, when
            // given, drives only the status heartbeat's timing.
            var state = new SeamState
            {
                hub = hub,
                log = log,
                held = held,
                chainGate = new object(),
                chain = Task.CompletedTask,
                clock = utcNow ?? (() => DateTime.UtcNow),
                lastStatusQueued = DateTime.MinValue,
                lastSequenceQueued = 0,
                publishedActive = false,
                publishedSession = null,
                publishedReceiver = null,
                publishedAddress = null
            };
            // held's flush and heartbeat hooks are pointed at this state's chain, so the most
            // recent Build's chain is the one they use.
            state.held.FlushStatus = state.FlushStatus;
            state.held.StatusHeartbeat = state.StatusHeartbeat;
            // Conversion state comes from held, so it is shared with anything else that reads
            // held.Conversion.
            state.conversion = state.held.Conversion;
            // NeedsPrepare looks for "compat=1" anywhere in the stream URL, and Now reads
            // DateTime.UtcNow directly rather than the injected clock.
            return new CastCoordinator.Seams
            {
                NativeTraceEnabled = () => ShellLog.IsTraceEnabled,
                NativeTrace = line => ShellLog.GetLogger("Cast").Trace(line),
                OpenStream = state.OpenStream,
                ProjectNativeQueue = state.ProjectNativeQueue,
                ResolveNativeProjection = state.ResolveNativeProjection,
                ReadNativeAppendSources = state.ReadNativeAppendSources,
                ReadQueueSource = state.ReadQueueSource,
                ReadNativeQueueUpdate = state.ReadNativeQueueUpdate,
                ReadNativeQueuePhysicalWindow = state.ReadNativeQueuePhysicalWindow,
                ReadNativeQueueObservation = state.ReadNativeQueueObservation,
                ReadMusicBeeQueue = state.ReadMusicBeeQueue,
                ReadMusicBeeQueueAt = state.ReadMusicBeeQueueAt,
                ConvertedForm = state.ConvertedForm,
                ConversionReady = state.ConversionReady,
                WouldConvert = state.WouldConvert,
                IsMusicBeePlaying = state.IsMusicBeePlaying,
                ReadMusicBeePositionMs = state.ReadMusicBeePositionMs,
                PauseMusicBee = state.PauseMusicBee,
                LeaveMusicBeeOn = state.LeaveMusicBeeOn,
                RecordPlay = state.RecordPlay,
                ClaimHolder = state.ClaimHolder,
                ActivateHolder = state.ActivateHolder,
                ReleaseHolder = state.ReleaseHolder,
                Broadcast = state.Broadcast,
                Announce = state.Announce,
                NeedsPrepare = item => item?.StreamUrl != null
                    && item.StreamUrl.Contains("compat=1"),
                Prepare = state.Prepare,
                Now = () => DateTime.UtcNow
            };
        }

        /// <summary>
        /// The state one set of seams shares: the hub, the log, the holder
        /// state, and the chain that keeps status posts in order.
        /// </summary>
        private sealed class SeamState
        {
            // Waiting for the hub to observe the latest queued snapshot first
            // makes this a hard rate ceiling rather than a timer-only hope.
            public DateTime lastStatusQueued = DateTime.MinValue;
            /// <summary>
            /// Time source for the heartbeat gap; Build sets it to the injected clock or to
            /// DateTime.UtcNow.
            /// </summary>
            public Func<DateTime> clock;
            /// <summary>
            /// Highest PublishSequence queued so far; Broadcast and Announce drop snapshots with a
            /// lower nonzero sequence.
            /// </summary>
            public long lastSequenceQueued;
            /// <summary>
            /// The session, receiver id and address of the last queued snapshot; the heartbeat
            /// repeats only while the current snapshot still matches all of them.
            /// </summary>
            public bool publishedActive;
            public string publishedSession;
            public string publishedReceiver;
            public string publishedAddress;
            /// <summary>
            /// Lock guarding chain and the published fields, so reading the tail and appending to
            /// it happen together.
            /// </summary>
            public object chainGate;
            /// <summary>
            /// Tail of the ordered post chain: each status post or announce continues from it and
            /// replaces it.
            /// </summary>
            public Task chain;
            public Func<HubClient> hub;
            public Action<string> log;
            public CastConversionState conversion;
            public CastHubState held;
            /// <summary>
            /// Created on first use by IsMusicBeePlaying; a delegate assigned beforehand is used as
            /// it is.
            /// </summary>
            public Func<Task<PlayerStatus>> playerStatusRead;
            /// <summary>
            /// Created on first use by ReadMusicBeePositionMs, in the same way as playerStatusRead.
            /// </summary>
            public Func<Task<(int Status, string Body)>> startPositionRead;

            /// <summary>
            /// Called only while chainGate is held; the stored sequence never goes down, while the
            /// published identity always takes the snapshot's values.
            /// </summary>
            public void NoteQueued(
            PRIVIVIK.Cast.CastStatusSnapshot snapshot)
        {
            lastStatusQueued = clock();
            if (snapshot.PublishSequence > lastSequenceQueued)
                lastSequenceQueued = snapshot.PublishSequence;
            publishedActive = snapshot.Active;
            publishedSession = snapshot.SessionId;
            publishedReceiver = snapshot.Receiver?.Id;
            publishedAddress = snapshot.Receiver?.Address;
        }

        /// <summary>
        /// Returns the current tail, so awaiting it waits for every post queued before the call.
        /// </summary>
        public Task FlushStatus()
        {
            lock (chainGate) return chain;
        }

        public Task StatusHeartbeat(
            Func<PRIVIVIK.Cast.CastStatusSnapshot> readCurrent)
        {
            lock (chainGate)
            {
                // Skips when nothing active was published, a post is still running, or less than
                // CheckInEvery passed since the last queue: queued at 12:00:00 and asked at
                // 12:00:07, nothing is sent.
                if (!publishedActive || !chain.IsCompleted
                    || clock() - lastStatusQueued < CastHubSeams.CheckInEvery)
                    return Task.CompletedTask;
                // readCurrent runs while chainGate is held, so it must not call back into
                // Broadcast, Announce or this heartbeat.
                PRIVIVIK.Cast.CastStatusSnapshot current = readCurrent();
                // A heartbeat only repeats the published session on the same receiver; a changed
                // session, receiver id or address is left to the next Broadcast.
                if (current == null || !current.Active
                    || !string.Equals(current.SessionId, publishedSession,
                        StringComparison.Ordinal)
                    || !string.Equals(current.Receiver?.Id, publishedReceiver,
                        StringComparison.Ordinal)
                    || !string.Equals(current.Receiver?.Address, publishedAddress,
                        StringComparison.Ordinal))
                    return Task.CompletedTask;
                HubClient h = hub();
                Dictionary<string, object> payload =
                    CastHubSeams.StatusPayload(current);
                NoteQueued(current);
                // The post continues the chain whether the previous post succeeded or failed, and
                // Unwrap makes the chain complete only when the post itself does.
                chain = chain.ContinueWith<Task>(_ =>
                        h.PostEventAsync("CastStatus", payload), TaskScheduler.Default)
                    .Unwrap();
                return chain;
            }
        }

        public Stream OpenStream(CastReceiver r)
        {
            // Opens the receiver connection through CastTls with the fixed connect timeout,
            // logging through the shared log.
            return PRIVIVIK.Cast.CastTls.Connect(r.Address, r.Port, CastHubSeams.ConnectTimeout, log);
        }

        public NativeCastQueueProjectionResult ProjectNativeQueue(
            NativeCastQueueProjection request)
        {
            // A fresh HubClient is taken from the factory on every call.
            return CastHubSeams.ProjectNativeQueue(hub(), request, log);
        }

        public NativeCastQueueProjectionResult ResolveNativeProjection(
            NativeCastQueueProjection request)
        {
            return CastHubSeams.ResolveNativeProjection(
                hub(), request, conversion, log);
        }

        public IReadOnlyList<NativeCastQueueSource> ReadNativeAppendSources(
            NativeCastQueueProjection request)
        {
            return CastHubSeams.ReadNativeAppendSources(hub(), request, log);
        }

        public CastItem ReadQueueSource(
            CastQueueSource source)
        {
            // The CUE track, start and duration come from the queue source, so the item plays only
            // that part of the file.
            return CastHubSeams.ReadOneItem(hub(), log, source.Url,
                source.CueTrack, source.CueStartMs, source.CueDurationMs, conversion);
        }

        /// <summary>
        /// Reads the unguarded first page from offset 0 and, unlike ReadNativeQueueObservation
        /// below, does not start a new conversion episode.
        /// </summary>
        public NativeCastQueueObservation ReadNativeQueueUpdate(int take)
        {
            var h = hub();
            return CastHubSeams.ReadNativeQueueObservation(
                path => CastHubSeams.Run(() => h.GetForBodyAsync(path)),
                log, conversion, null, take);
        }

        /// <summary>
        /// A physical window always needs the expected observation, which
        /// ValidateObservationRequest enforces.
        /// </summary>
        public NativeCastQueueObservation ReadNativeQueuePhysicalWindow(
            NativeCastQueueObservation expected, int offset, int take)
        {
            var h = hub();
            return CastHubSeams.ReadNativeQueueObservation(
                path => CastHubSeams.Run(() => h.GetForBodyAsync(path)),
                log, conversion, null, take, expected, offset, physicalWindow: true);
        }

        public NativeCastQueueObservation ReadNativeQueueObservation(
            NativeCastQueueObservation expected, int offset, int take)
        {
            // Only page one starts a new Cast conversion-noise episode; the
            // continuation pages must not make the log claim again.
            var h = hub();
            if (expected == null && offset == 0) conversion.NewCast();
            return CastHubSeams.ReadNativeQueueObservation(
                path => CastHubSeams.Run(() => h.GetForBodyAsync(path)),
                log, conversion, null, take, expected, offset);
        }

        /// <summary>
        /// With no offset, a first-page read of take 80 re-arms the conversion log lines inside
        /// ReadPlayQueue.
        /// </summary>
        public IReadOnlyList<CastItem> ReadMusicBeeQueue(int? fromMbIndex, int take)
        {
            var h = hub();
            return CastHubSeams.ReadPlayQueue(
                path => CastHubSeams.Run(() => h.GetForBodyAsync(path)),
                log, conversion, fromMbIndex, take, null);
        }

        /// <summary>
        /// An offset read never re-arms the conversion log lines, because ReadPlayQueue checks for
        /// a missing offset.
        /// </summary>
        public IReadOnlyList<CastItem> ReadMusicBeeQueueAt(int offset, int take)
        {
            var h = hub();
            return CastHubSeams.ReadPlayQueue(
                path => CastHubSeams.Run(() => h.GetForBodyAsync(path)),
                log, conversion, null, take, offset);
        }

        public CastItem ConvertedForm(CastItem item)
        {
            // Uses the shared conversion state, so earlier reads' remembered source kinds and
            // format apply.
            return conversion.ConvertedForm(item);
        }

        public bool ConversionReady()
        {
            return conversion.Ready;
        }

        public bool WouldConvert(CastItem item)
        {
            return conversion.WouldConvert(item);
        }

        public bool IsMusicBeePlaying()
        {
            // Run blocks until the status task completes; a null status counts as not playing.
            var status = CastHubSeams.Run(playerStatusRead ??= ReadPlayerStatus);
            if (status == null)
            {
                log("cast hub: player status unreadable; treating MusicBee as not playing");
                return false;
            }
            // Only a state of "playing", in any letter case, counts as playing.
            return string.Equals(status.State, "playing", StringComparison.OrdinalIgnoreCase);
        }

        public Task<PlayerStatus> ReadPlayerStatus()
        {
            return hub().GetPlayerStatusAsync();
        }

        public long ReadMusicBeePositionMs(CastItem item)
        {
            // Cast has already read its own current song. This guard then asks
            // MusicBee for its current source identity and CUE metadata, and
            // takes the position only when both still match.
            var guarded = CastHubSeams.Run(startPositionRead ??= ReadStartPosition);
            int status = guarded.Status;
            string queueJson = guarded.Body;
            log($"cast hub: read native start position HTTP {status}");
            // Any 409 means the current song changed during the read, so Cast start must be
            // retried.
            if (status == 409)
                throw new CastQueueChangedException(
                    "MusicBee changed while reading its starting position; retry Cast start.");
            if (status != 200)
                throw new InvalidOperationException(
                    "MusicBee's current position could not be read; retry Cast start.");

            using JsonDocument doc = JsonDocument.Parse(queueJson);
            JsonElement data = DataOf(doc);
            // Only a complete identity with schema 1 gives a guarded position; other answers ask
            // for an updated hub.
            if (!data.TryGetProperty("identity", out JsonElement identity)
                || identity.ValueKind != JsonValueKind.Object
                || !identity.TryGetProperty("complete", out JsonElement complete)
                || complete.ValueKind != JsonValueKind.True
                || !identity.TryGetProperty("schemaVersion", out JsonElement schemaJson)
                || !schemaJson.TryGetInt32(out int schemaVersion)
                || schemaVersion != 1)
                throw new InvalidOperationException(
                    "The hub did not provide a guarded native position; update the hub.");
            // The limit-1 read must return exactly one row, the current one; an empty answer means
            // there is no current song to start from.
            if (!data.TryGetProperty("tracks", out JsonElement tracks)
                || tracks.ValueKind != JsonValueKind.Array
                || tracks.GetArrayLength() != 1)
                throw new CastQueueChangedException(
                    "MusicBee's current song is unavailable; retry Cast start.");
            JsonElement current = tracks[0];
            // The position is taken only when the hub's row is current and still matches the item:
            // same index as currentIndex and as the item's MbIndex when set, same url ignoring
            // case, and same CUE track and start. A row with cueTrack 2 against an item with
            // CueTrack 0 is refused.
            if (!data.TryGetProperty("currentIndex", out JsonElement currentIndexJson)
                || !currentIndexJson.TryGetInt32(out int currentIndex)
                || currentIndex < 0
                || OptionalLong(current, "index") != currentIndex
                || (item.MbIndex is int expectedIndex && expectedIndex != currentIndex)
                || !string.Equals(OptionalStr(current, "url"), item.Url,
                    StringComparison.OrdinalIgnoreCase)
                || OptionalLong(current, "cueTrack") != item.CueTrack
                || OptionalLong(current, "cueStartMs") != item.CueStartMs)
                throw new CastQueueChangedException(
                    "MusicBee's current song changed while preparing Cast; start again from its current song.");
            // The position must be a nonnegative integer that fits a long.
            if (!data.TryGetProperty("currentPositionMs", out JsonElement positionJson)
                || !positionJson.TryGetInt64(out long positionMs)
                || positionMs < 0)
                throw new InvalidOperationException(
                    "MusicBee did not report a valid current position; retry Cast start.");
            log($"cast hub: confirmed native start position {positionMs} ms within the selected song");
            return positionMs;
        }

        internal Task<(int Status, string Body)> ReadStartPosition()
        {
            // No offset, row or guard is sent, so the hub answers from its current row with one
            // metadata row.
            return hub().GetForBodyAsync(
                "/queue?view=play&identity=complete&limit=1");
        }

        public void PauseMusicBee()
        {
            Pause(hub(), log);
        }

        public void LeaveMusicBeeOn(CastStopPlacement placement)
        {
            // While the Shell is exiting the player is left as it is and no request is sent.
            if (held.Exiting)
            {
                log("cast hub: Shell exiting; MusicBee left where it is");
                return;
            }
            HubClient h = hub();
            // The stop placement names the source, CUE identity and position at which the player
            // should be left paused.
            var body = new System.Text.Json.Nodes.JsonObject
            {
                ["operation"] = "stopPlacement",
                ["url"] = placement.Url,
                ["positionMs"] = placement.PositionMs,
                ["cueTrack"] = placement.CueTrack,
                ["cueStartMs"] = placement.CueStartMs,
                ["durationMs"] = placement.DurationMs,
            };
            (int status, string answerBody) = CastHubSeams.Run(
                () => h.ProjectNativeQueueAsync(body));
            using var doc = System.Text.Json.JsonDocument.Parse(answerBody);
            // The hub must confirm success, result true, state "paused" and a nonnegative position
            // within 250 ms of the asked one: asked 60000, 60180 is accepted and 60300 is refused.
            if (status != 200 || !doc.RootElement.TryGetProperty(
                    "success", out System.Text.Json.JsonElement success)
                || success.ValueKind != System.Text.Json.JsonValueKind.True
                || !CastHubSeams.DataOf(doc).TryGetProperty(
                    "result", out System.Text.Json.JsonElement result)
                || result.ValueKind != System.Text.Json.JsonValueKind.True
                || !CastHubSeams.DataOf(doc).TryGetProperty(
                    "state", out System.Text.Json.JsonElement state)
                || state.GetString() != "paused"
                || !CastHubSeams.DataOf(doc).TryGetProperty(
                    "positionMs", out System.Text.Json.JsonElement position)
                || !position.TryGetInt64(out long actualPosition)
                || actualPosition < 0
                || Math.Abs(actualPosition - placement.PositionMs) > 250)
                throw new InvalidOperationException(
                    "the hub did not confirm paused native Cast stop placement");
            log("cast hub: native Cast stop source placement confirmed paused; duplicate occurrence selection is not claimed");
        }

        public bool RecordPlay(CastPlayReport r)
        {
            // CUE tracks report their start offset and a flag, so the hub can attribute the play
            // to the track rather than the whole file.
            string body = new System.Text.Json.Nodes.JsonObject
            {
                ["url"] = r.Url,
                ["positionMs"] = r.PositionMs,
                ["durationMs"] = r.DurationMs,
                ["cueStartMs"] = r.CueStartMs,
                ["cue"] = r.IsCueTrack,
                ["abandoned"] = r.Abandoned
            }.ToJsonString();
            HubClient h = hub();
            // The report runs in the background and its answer is only logged, so RecordPlay
            // returns true before the hub has answered.
            _ = Task.Run(async () =>
            {
                (int createdStatus, string createdBody) =
                    await h.PostJsonForBodyAsync(
                        "/player/report-play", body).ConfigureAwait(false);
                log($"cast hub: report-play for {r.Url} answered {createdStatus} "
                    + Clip(createdBody));
            });
            return true;
        }

        public CastHolderLease ClaimHolder(
            string name, int generation)
        {
            // A fresh HubClient is used for the claim; generation orders competing start attempts.
            return CastHubSeams.Claim(
                hub(), name, generation, held, log);
        }

        public void ActivateHolder(CastHolderLease lease)
        {
            CastHubSeams.Activate(lease, held);
        }

        public void ReleaseHolder(CastHolderLease lease)
        {
            CastHubSeams.Release(
                hub(), lease, held, log);
        }

        public void Broadcast(
            PRIVIVIK.Cast.CastStatusSnapshot snapshot)
        {
            HubClient h = hub();
            Dictionary<string, object> payload = CastHubSeams.StatusPayload(snapshot);
            lock (chainGate)
            {
                // Sequence 0 skips the ordering check; a lower nonzero sequence is dropped, and an
                // equal one is posted again. With 7 last queued, 6 is dropped and 7 is posted.
                if (snapshot.PublishSequence > 0
                    && snapshot.PublishSequence < lastSequenceQueued)
                {
                    log($"cast hub: status snapshot {snapshot.PublishSequence} arrived after {lastSequenceQueued}; not posted");
                    return;
                }
                NoteQueued(snapshot);
                // Queued behind every earlier post, so the hub sees snapshots in queue order.
                chain = chain.ContinueWith<Task>(_ =>
                        h.PostEventAsync("CastStatus", payload), TaskScheduler.Default)
                    .Unwrap();
            }
            // The check-in runs after the post is queued and outside chainGate, because it may
            // take held.Gate and start network work.
            CastHubSeams.CheckIn(h, snapshot, held, log);
        }

        public Task<bool> Announce(
            PRIVIVIK.Cast.CastStatusSnapshot snapshot)
        {
            HubClient h = hub();
            lock (chainGate)
            {
                if (snapshot.PublishSequence > 0
                    && snapshot.PublishSequence < lastSequenceQueued)
                {
                    log($"cast hub: announce snapshot {snapshot.PublishSequence} arrived after {lastSequenceQueued}; not posted");
                    return Task.FromResult(false);
                }
                NoteQueued(snapshot);
                // The announce joins the chain like any post, so it waits for earlier posts and
                // later ones wait for it; the task's result is the admission answer.
                Task<bool> announced = chain.ContinueWith<Task<bool>>(_ =>
                        CastHubSeams.AnnounceAsync(
                            h, snapshot, CastCoordinator.AnnounceTimeout),
                        TaskScheduler.Default)
                    .Unwrap();
                chain = announced;
                return announced;
            }
        }

        public async Task<CastPrepareResult> Prepare(
            CastItem item, TimeSpan wait, CancellationToken ct)
        {
            string name = item?.Title ?? item?.Url;
            // Only an absolute http or https stream URL can be probed; anything else is Unknown
            // and the item loads as it is.
            if (!Uri.TryCreate(item?.StreamUrl, UriKind.Absolute, out Uri streamUri)
                || (streamUri.Scheme != Uri.UriSchemeHttp
                    && streamUri.Scheme != Uri.UriSchemeHttps))
            {
                log($"cast start: preparing {name} has no stream url to ask for (Unknown) - loading it as it is");
                return CastPrepareResult.Unknown;
            }
            (int status, string body) = await hub().ProbeConvertedAsync(
                streamUri.PathAndQuery, wait, ct).ConfigureAwait(false);
            // A cancellation during the probe ends in an exception rather than a verdict.
            ct.ThrowIfCancellationRequested();
            CastPrepareResult verdict = CastHubSeams.PrepareVerdict(status, body);
            log($"cast start: preparing {name}"
                + (status == 0 ? " had no answer" : $" answered {status}")
                + $" ({verdict})" + (verdict == CastPrepareResult.Unknown
                    ? " - loading it as it is" : ""));
            return verdict;
        }
    }

        /// <summary>
        /// Preparing a file, read off its own answer. 200 (206 for a file
        /// already prepared) is READY; the hub's own 503 with reason
        /// TRANSCODE_FAILED is the fault case - the hub tried and could not.
        /// Every other answer is UNKNOWN, and the cast loads the item as it is.
        /// </summary>
        public static CastPrepareResult PrepareVerdict(int status, string body)
        {
            // 206 counts as Ready too, as does plain 200.
            if (status == 200 || status == 206) return CastPrepareResult.Ready;
            // Failed needs both 503 and the quoted token "TRANSCODE_FAILED" somewhere in the body;
            // a 503 without it is Unknown.
            if (status == 503 && body != null && body.Contains("\"TRANSCODE_FAILED\""))
                return CastPrepareResult.Failed;
            return CastPrepareResult.Unknown;
        }

        // Posts one status snapshot and reads whether the hub admitted the
        // speaker; a post that merely succeeded does not count as admission.
        internal static async Task<bool> AnnounceAsync(
            HubClient h, CastStatusSnapshot snapshot, TimeSpan cap)
        {
            // The cap cancels the post through its token once it elapses.
            using var cts = new CancellationTokenSource(cap);
            (int status, string answerBody) = await h.PostEventForBodyAsync(
                "CastStatus", StatusPayload(snapshot), cts.Token).ConfigureAwait(false);
            // Admission needs a 2xx status and a JSON true speakerAdmitted; a 204 with an empty
            // body is not admission.
            return status >= 200 && status < 300 && SpeakerAdmitted(answerBody);
        }

        /// <summary>Reads the delivery receipt's own admission bool. HTTP
        /// success without a readable true never admits a speaker.</summary>
        internal static bool SpeakerAdmitted(string answerJson)
        {
            // An empty or missing body never admits.
            if (string.IsNullOrEmpty(answerJson)) return false;
            try
            {
                // Only a JSON true under data counts; "true" as a string or the number 1 does not,
                // and any parse failure gives false.
                return System.Text.Json.Nodes.JsonNode.Parse(answerJson)?["data"]
                        ?["speakerAdmitted"] is System.Text.Json.Nodes.JsonValue v
                    && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The full cast status as the hub sees it: playback now, queue, online.
        /// </summary>
        public static Dictionary<string, object> StatusPayload(
            PRIVIVIK.Cast.CastStatusSnapshot s)
        {
            // The snapshot must not be null; the receiver and current item may be, and become JSON
            // nulls in the payload.
            PRIVIVIK.Cast.CastReceiver r = s.Receiver;
            PRIVIVIK.Cast.CastItem cur = s.CurrentItem;
            // Times use the round-trip "O" format, a missing Items or Skipped list becomes an
            // empty list, and any remote policy other than AlwaysTail or Lifo is written as
            // "fifo".
            var d = new Dictionary<string, object>
            {
                ["active"] = s.Active,
                ["musicBeeOwned"] = s.MusicBeeOwned,
                ["controller"] = s.Controller?.ToPayload(),
                ["startSource"] = s.StartSource,
                ["connectedIdleVersion"] = s.ConnectedIdleVersion,
                ["destinationId"] = s.DestinationId,
                ["idlePlaybackAvailable"] = s.IdlePlaybackAvailable,
                ["joined"] = s.Joined,
                ["resumeUntilUtc"] = s.ResumeUntilUtc?.ToString("O"),
                ["mediaAccessUntilUtc"] = s.MediaAccessUntilUtc?.ToString("O"),
                ["sessionId"] = s.SessionId,
                ["admissionSequence"] = s.AdmissionSequence,
                ["queueMode"] = s.QueueMode == PRIVIVIK.Cast.CastQueueMode.Dedicated
                    ? "dedicated" : "shared",
                ["remoteQueuePolicy"] = s.RemoteQueuePolicy
                    == PRIVIVIK.Cast.CastRemoteQueuePolicy.AlwaysTail
                    ? "always-tail"
                    : s.RemoteQueuePolicy == PRIVIVIK.Cast.CastRemoteQueuePolicy.Lifo
                        ? "lifo" : "fifo",
                ["queueModeChanging"] = s.QueueModeChanging,
                ["queueConfiguration"] = new Dictionary<string, object>
                {
                    ["token"] = s.QueueConfigurationToken,
                    ["requestId"] = s.QueueConfigurationRequestId,
                    ["outcome"] = s.QueueConfigurationOutcome,
                    ["errorCode"] = s.QueueConfigurationErrorCode,
                    ["error"] = s.QueueConfigurationError
                },
                ["receiver"] = r == null ? null : new Dictionary<string, object>
                {
                    ["id"] = r.Id,
                    ["name"] = r.Name,
                    ["address"] = r.Address
                },
                ["playerState"] = s.PlayerState,
                ["currentItem"] = cur == null ? null : WithMbIndex(new Dictionary<string, object>
                {
                    ["url"] = cur.Url,
                    ["title"] = cur.Title,
                    ["artist"] = cur.Artist,
                    ["album"] = cur.Album,
                    ["artworkUrl"] = cur.ArtworkUrl,
                    ["cueStartMs"] = cur.CueStartMs,
                    ["durationMs"] = cur.DurationMs,
                    ["itemId"] = cur.ReceiverItemId,
                    ["streamUrl"] = cur.StreamUrl
                }, cur),
                ["positionMs"] = s.PositionMs,
                ["durationMs"] = s.DurationMs,
                ["canSeek"] = s.CanSeek,
                ["items"] = (s.Items ?? new List<PRIVIVIK.Cast.CastItem>()).Select(i => WithMbIndex(
                    new Dictionary<string, object>
                    {
                        ["url"] = i.Url,
                        ["title"] = i.Title,
                        ["artist"] = i.Artist,
                        ["album"] = i.Album,
                        ["cueStartMs"] = i.CueStartMs,
                        ["itemId"] = i.ReceiverItemId,
                        ["streamUrl"] = i.StreamUrl
                    }, i)).ToList(),
                ["volume"] = s.Volume,
                ["muted"] = s.Muted,
                ["lastError"] = s.LastError,
                ["phase"] = s.Phase,
                ["skipped"] = (s.Skipped ?? new List<PRIVIVIK.Cast.CastSkip>()).Select(k =>
                    new Dictionary<string, object>
                        { ["url"] = k.Url, ["title"] = k.Title, ["reason"] = k.Reason })
                    .ToList(),
                ["updatedUtc"] = s.UpdatedUtc
            };
            // The dictionary is returned to be serialized by the hub client's post.
            return d;
        }

        /// <summary>MusicBee's queue row for this track, where there is one:
        /// with two identical physical rows, "now playing" is the row, not the file.</summary>
        private static Dictionary<string, object> WithMbIndex(
            Dictionary<string, object> d, PRIVIVIK.Cast.CastItem item)
        {
            // mbIndex is added only when known, so an item with no queue row has no mbIndex key at
            // all.
            if (item.MbIndex != null) d["mbIndex"] = item.MbIndex.Value;
            return d;
        }

        /// <summary>
        /// A sanitized holder id: 1-64 characters of [A-Za-z0-9_-]. A device's
        /// display name can be anything, so every other character becomes '-'
        /// - deterministically, so every claim and check-in of one run maps to
        /// the same holder.
        /// </summary>
        internal static string HolderId(string name)
        {
            // Only ASCII letters, digits, '-' and '_' are kept, so "Living Room #2" becomes
            // "Living-Room--2" and non-ASCII letters also become '-'.
            string id = new string((name ?? "").Select(c =>
                (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' ? c : '-').ToArray());
            // A null or empty name gives "cast".
            if (id.Length == 0) id = "cast";
            // Longer ids are cut to their first 64 characters, so two names sharing those can map
            // to one holder.
            return id.Length <= 64 ? id : id.Substring(0, 64);
        }

        /// <summary>
        /// Reads one page of the hub's play-order answer and leaves ONLY its
        /// items; the asked width is what comes back, in play order.
        /// </summary>
        internal static IReadOnlyList<CastItem> ReadPlayQueue(
            Func<string, (int Status, string Body)> get, Action<string> log,
            CastConversionState conversion, int? fromMbIndex,
            int take, int? offset = null)
        {
            // The width is checked before any request, matching the hub's page of 1 to
            // QueuePageCap rows.
            if (take < 1 || take > QueuePageCap)
            {
                log($"cast hub: a read of {take} rows was refused before it was sent: the hub's page is 1 to {QueuePageCap} rows");
                throw new InvalidOperationException(
                    $"could not read MusicBee's queue from the hub: {take} rows is outside the hub's page of 1 to {QueuePageCap}");
            }
            (int features, string featuresBody) = get("/system/features");
            // Every read fetches features again, so a change in LAN base or conversion settings is
            // picked up.
            if (features != 200)
                throw new InvalidOperationException("the hub is not reachable");
            string lanBase = LanBaseFrom(featuresBody);
            if (string.IsNullOrEmpty(lanBase))
                throw new InvalidOperationException(
                    "the hub has no LAN address (remote connections are off), so a receiver cannot fetch its tracks");

            // A row anchor always starts at place 0 in the request; otherwise the offset is
            // clamped to at least 0.
            int startOffset = fromMbIndex != null ? 0 : Math.Max(0, offset ?? 0);
            string where = fromMbIndex != null ? "from=" + fromMbIndex.Value
                : $"offset={startOffset}";
            // This read has no identity part, so pages are positioned only by row or offset.
            string path = $"/queue?view=play&{where}&limit={take}";
            (int status, string queueJson) = get(path);
            // Any 409 is read once more whatever its code; a second 409 in a row is a
            // CastQueueChangedException.
            if (status == 409)
            {
                log($"cast hub: MusicBee's queue changed during the read ({where}, limit={take}; 409 QUEUE_CHANGED: {ErrorMessageOf(queueJson)}); reading it again");
                (status, queueJson) = get(path);
                if (status == 409)
                {
                    log($"cast hub: the hub refused MusicBee's queue read ({where}, limit={take}) with 409 QUEUE_CHANGED again ({ErrorMessageOf(queueJson)})");
                    throw new CastQueueChangedException(
                        "could not read MusicBee's queue from the hub: it changed during two reads in a row (409 QUEUE_CHANGED: "
                        + ErrorMessageOf(queueJson) + ")");
                }
            }
            // Any other non-200 is refused, with status 0 reported as no answer.
            if (status != 200)
                throw new InvalidOperationException(
                    "could not read MusicBee's queue from the hub ("
                    + (status == 0 ? "no answer" : $"HTTP {status}") + ")");
            bool transcodeReady = TranscodeReadyFrom(featuresBody);
            string transcodeFormat = TranscodeFormatFrom(featuresBody);
            var kinds = new Dictionary<string, string>();
            IReadOnlyList<CastItem> items;
            try
            {
                // The answer's viewTotal and currentIndex are taken only for the log line.
                items = ItemsFromPlayQueueJson(queueJson, lanBase, fromMbIndex, take,
                    transcodeReady, transcodeFormat, kinds, startOffset,
                    out int viewTotal, out int currentIndex);
                // The log names the read's anchor: a row, a play-order place, or the current row
                // when neither was given.
                log($"cast hub: MusicBee's queue read {(fromMbIndex != null ? "from row " + fromMbIndex.Value : offset != null ? "from play-order place " + startOffset : "from its current row")}, {take} asked, {items.Count} item(s) in play order of {viewTotal}, MusicBee's current row {currentIndex}, on {lanBase}");
            }
            catch (Exception ex) when (ex is FormatException
                || ex is System.Text.Json.JsonException)
            {
                log($"cast hub: the hub's answer to MusicBee's queue read ({where}, limit={take}) was refused: {ex.Message}");
                throw;
            }
            // A fresh page one is a new cast: re-arm the hub's conversion log
            // lines.
            if (fromMbIndex == null && offset == null && take == 80)
                conversion.NewCast();
            // The items that go to the speaker converted in advance.
            IReadOnlyList<CastItem> speakerFiles = items
                .Where(i => i.StreamUrl != null && i.StreamUrl.EndsWith(
                    "?compat=1", StringComparison.Ordinal))
                .ToList();
            // A format word the Shell has no content type for is refused whole
            // for the cast, and said once.
            if (transcodeReady && transcodeFormat != null
                && ConvertedContentType(transcodeFormat) == null
                && conversion.FirstUnknownFormatThisCast())
                log($"cast hub: the hub converts to '{transcodeFormat}', which the Shell has no content type for; conversion is refused for this cast and items go to the speaker as they are");
            // The same summary form as the native read, counted from the compat items of this
            // page.
            string line = $"{speakerFiles.Count} of the next {items.Count} item(s) go to the speaker converted in advance (" +
                (transcodeReady ? "?compat=1, " + (ConvertedContentType(transcodeFormat) ?? transcodeFormat)
                    : "conversion is off on the hub") + ")";
            // conversion.Remember chooses the log level, or silence, for the summary.
            switch (conversion.Remember(transcodeReady, transcodeFormat, kinds, speakerFiles.Count))
            {
                case ConversionLine.Info: log("cast: " + line); break;
                case ConversionLine.Debug: log("cast hub: " + line); break;
            }
            return items;
        }

        /// <summary>
        /// Metadata and LAN base for ONE track, read the same way the queue read
        /// reads its metadata. One of these per track, not a whole-queue refetch.
        /// </summary>
        internal static CastItem ReadOneItem(
            Func<string, (int Status, string Body)> get, Action<string> log, string url,
            int cueTrack, long cueStartMs, long cueDurMs,
            CastConversionState conversion = null)
        {
            (int features, string featuresBody) = get("/system/features");
            // Features are read first, so a hub without a LAN base is refused before the track is
            // asked for.
            if (features != 200)
                throw new InvalidOperationException("the hub is not reachable");
            string lanBase = LanBaseFrom(featuresBody);
            if (string.IsNullOrEmpty(lanBase))
                throw new InvalidOperationException(
                    "the hub has no LAN address (remote connections are off), so a receiver cannot fetch its tracks");

            (int status, string trackJson) = get(
                "/library/file/" + Uri.EscapeDataString(url));
            // 404 means the hub has no such track, and is kept apart from other failures.
            if (status == 404)
                throw new InvalidOperationException("no such track on the hub: " + url);
            // Status 0 means no answer and is reported as an unreachable hub.
            if (status == 0)
                throw new InvalidOperationException("the hub is not reachable");
            if (status != 200)
            {
                log($"cast hub: the hub answered HTTP {status} to the track read for {url}; refused");
                throw new InvalidOperationException(
                    $"could not read the track from the hub: HTTP {status} for " + url);
            }
            bool transcodeReady = TranscodeReadyFrom(featuresBody);
            string transcodeFormat = TranscodeFormatFrom(featuresBody);
            CastItem item;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(trackJson);
                // The track answer has the same data-object envelope as /queue, and its data
                // object is mapped like one play-order row with no queue index.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("data", out JsonElement data)
                    || data.ValueKind != JsonValueKind.Object)
                    throw new FormatException("the hub's track answer has no data object");
                // Kinds are gathered in a local map and stored in the shared conversion state only
                // when one was given and parsing succeeded.
                var kinds = new Dictionary<string, string>();
                item = ItemFromPlayQueueRow(
                    data, lanBase, transcodeReady, transcodeFormat, kinds);
                if (conversion != null)
                    foreach (KeyValuePair<string, string> kind in kinds)
                        conversion.RememberSourceKind(kind.Key, kind.Value);
            }
            catch (Exception ex) when (ex is FormatException
                || ex is System.Text.Json.JsonException)
            {
                log($"cast hub: the hub's answer for the track {url} was refused: {ex.Message}");
                // Parse errors are wrapped in InvalidOperationException with the TrackUnreadable
                // prefix, keeping the original as the inner exception.
                throw new InvalidOperationException(
                    CastHubSeams.TrackUnreadable + ex.Message, ex);
            }
            if (cueTrack > 0)
            {
                // A CUE track plays from its start offset within the whole file.
                long whole = item.DurationMs;
                item.CueTrack = cueTrack;
                item.CueStartMs = cueStartMs;
                // A given CUE duration wins; otherwise the rest of the file after the start is
                // used: whole 600000 ms with start 420000 ms gives 180000 ms, and an unknown whole
                // length gives 0.
                item.DurationMs = cueDurMs > 0 ? cueDurMs
                    : whole > 0 ? Math.Max(0, whole - cueStartMs) : 0;
            }
            // A converting transport rewrites item.StreamUrl after this read, so
            // the log must say here what the listener was actually to hear.
            log($"cast hub: read requested source {url}"
                + (cueTrack > 0
                    ? $" (CUE track {cueTrack} at {cueStartMs} ms for {cueDurMs} ms)"
                    : "")
                + (item.StreamUrl.EndsWith("?compat=1", StringComparison.Ordinal)
                    ? ", converted in advance" : "")
                + ", on " + lanBase);
            // The item keeps its source url, so its identity stays the file while the CUE fields
            // pick the part.
            return item;
        }

        /// <summary>
        /// The HubClient form of the same read, for the seam that already
        /// holds one (ReadQueueSource).
        /// </summary>
        internal static CastItem ReadOneItem(
            HubClient h, Action<string> log, string url,
            int cueTrack, long cueStartMs, long cueDurMs, CastConversionState conversion)
            => ReadOneItem(path => Run(() => h.GetForBodyAsync(path)), log, url,
                cueTrack, cueStartMs, cueDurMs, conversion);

        private static string LanBaseFrom(string featuresJson)
        {
            try
            {
                // Any missing data, a non-string lanBase, or a body that is not JSON gives null,
                // which callers refuse.
                return System.Text.Json.Nodes.JsonNode.Parse(featuresJson)
                        ?["data"]?["lanBase"] is System.Text.Json.Nodes.JsonValue v
                    && v.TryGetValue<string>(out string lan) ? lan : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>Whether the hub will convert tracks in advance.</summary>
        public static bool TranscodeReadyFrom(string featuresJson)
        {
            try
            {
                // Only a JSON true transcode flag counts; a missing flag, a string or a parse
                // failure gives false.
                return System.Text.Json.Nodes.JsonNode.Parse(featuresJson)
                        ?["data"]?["transcode"] is System.Text.Json.Nodes.JsonValue v
                    && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>What the hub converts to ("aac", or "flac"); null when the
        /// hub names no format.</summary>
        public static string TranscodeFormatFrom(string featuresJson)
        {
            try
            {
                // A blank or non-string format gives null, which ConvertedContentType treats as
                // FLAC.
                return System.Text.Json.Nodes.JsonNode.Parse(featuresJson)
                        ?["data"]?["transcodeFormat"] is System.Text.Json.Nodes.JsonValue v
                    && v.TryGetValue<string>(out string fmt)
                    && !string.IsNullOrWhiteSpace(fmt) ? fmt : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Pauses MusicBee for the duration of the cast, so the music does not
        /// come out of two outputs; a refusal is logged.
        /// </summary>
        private static void Pause(HubClient h, Action<string> log)
        {
            // A false result from the pause post is logged, and the cast goes on.
            if (!Run(() => h.PostJsonAsync("/player/pause", "{}")))
                log("cast hub: pausing MusicBee failed (the hub did not accept /player/pause)");
        }

        /// <summary>Claims Listen Here for a start attempt; a later start's
        /// attempt is never overtaken by an earlier one.</summary>
        private static CastHolderLease Claim(
            HubClient h, string name, int generation, CastHubState held, Action<string> log)
        {
            // The sanitized id is the holder name sent to the hub, so every claim from one name
            // maps to the same holder.
            string holder = HolderId(name);
            // OwnershipEffects lets only one claim, release or re-claim talk to the hub at a time.
            held.OwnershipEffects.Wait();
            try
            {
                lock (held.Gate)
                {
                    // Publication order is the grant order; a later start's
                    // network response must not make an earlier start current.
                    if (generation < held.LatestAttempt)
                        return new CastHolderLease(holder, null, generation);
                    // The attempt's generation is recorded before the network call: if attempt 5
                    // is already recorded, attempt 4 gets a lease with no token and sends nothing.
                    held.LatestAttempt = generation;
                }
                // The claim runs outside Gate but inside OwnershipEffects, so other readers of
                // held are not blocked by the network call.
                string token = PostClaim(h, holder, out string why);
                if (token == null)
                    log(NoOwnership + why);
                else
                    log($"cast hub: Listen Here claimed as {holder}");
                // The lease is not current yet; it takes effect only when Activate sees it is
                // still the latest attempt.
                return new CastHolderLease(holder, token, generation);
            }
            finally { held.OwnershipEffects.Release(); }
        }

        /// <summary>Makes a live cast own the Listen Here hold.</summary>
        private static void Activate(CastHolderLease lease, CastHubState held)
        {
            // A null lease changes nothing.
            if (lease == null) return;
            lock (held.Gate)
            {
                // A stale permit does not become current merely because the
                // older cast stream has finished. The change in
                // LatestAttempt is the cancellation fence.
                if (lease.Generation != held.LatestAttempt) return;
                // A tokened lease sets the confirmed holder and clears the wanted id; a tokenless
                // lease keeps only the wanted id for AskWhenWanted to ask for.
                held.StartLease = lease;
                held.Id = lease.OwnershipToken == null ? null : lease.Holder;
                held.Token = lease.OwnershipToken;
                held.WantedId = lease.OwnershipToken == null
                    ? lease.Holder : null;
                held.LastCheckInLog = DateTime.MinValue;
                // A tokenless start stamps the recovery time now, so AskWhenWanted waits
                // ForeignHolderRetry, 60 s, before asking again; a tokened start leaves recovery
                // due at once.
                held.LastRecoveryUtc = lease.OwnershipToken == null
                    ? DateTime.UtcNow : DateTime.MinValue;
                held.Recovering = false;
            }
        }

        /// <summary>
        /// POST /listen-here/claim, read back. Returns the ownership token, or
        /// null with the reason in <paramref name="why"/>.
        /// </summary>
        private static string PostClaim(HubClient h, string id, out string why)
        {
            // Each claim carries a fresh activation id, so two claims from one holder are told
            // apart.
            string body = new System.Text.Json.Nodes.JsonObject
            {
                ["holder"] = id,
                ["page"] = "cast",
                ["activation"] = Guid.NewGuid().ToString("N")
            }.ToJsonString();
            (int status, string claimBody) = Run(() =>
                h.PostJsonForBodyAsync("/listen-here/claim", body));
            // A non-200 claim gives no token, with the status and a clipped body as the reason.
            if (status != 200)
            {
                why = "the claim for " + id + " answered " + status + " " + Clip(claimBody);
                return null;
            }
            string held = null, token = null;
            try
            {
                System.Text.Json.Nodes.JsonNode data =
                    System.Text.Json.Nodes.JsonNode.Parse(claimBody)?["data"];
                held = data?["holder"] is System.Text.Json.Nodes.JsonValue h2
                    && h2.TryGetValue<string>(out string hv) ? hv : null;
                token = data?["ownershipToken"] is System.Text.Json.Nodes.JsonValue t
                    && t.TryGetValue<string>(out string tv) ? tv : null;
            }
            catch (System.Text.Json.JsonException) { }
            // The reply must name this holder; a reply naming "Kitchen" yields the reason "the
            // audio is held by Kitchen".
            if (held != id)
            {
                why = "the audio is held by " + (held ?? "(unknown)");
                return null;
            }
            // Holding the hold without a token is treated as no claim, because check-ins and
            // releases need the token.
            if (token == null)
            {
                why = "the claim for " + id + " answered no ownership token";
                return null;
            }
            why = "";
            return token;
        }

        /// <summary>
        /// Drops the claim - only if this cast made it. A lease that holds no
        /// token has nothing to release, and says so.
        /// </summary>
        private static void Release(
            HubClient h, CastHolderLease lease, CastHubState held, Action<string> log)
        {
            // A null lease releases nothing.
            if (lease == null) return;
            held.OwnershipEffects.Wait();
            try
            {
                string holder = lease.Holder;
                string token = lease.OwnershipToken;
                lock (held.Gate)
                {
                    // Held state is cleared only when this lease is the current start lease, and
                    // the token sent is held.Token, which a re-claim may have replaced since the
                    // lease was made.
                    if (held.StartLease != null
                        && held.StartLease.Generation == lease.Generation
                        && held.StartLease.Holder == lease.Holder
                        && held.StartLease.OwnershipToken == lease.OwnershipToken)
                    {
                        token = held.Token;
                        held.StartLease = null; held.Id = null; held.Token = null;
                        held.WantedId = null;
                    }
                    // Moving LatestAttempt past this generation makes any running check-in or
                    // later Activate for it stop at its generation check.
                    if (held.LatestAttempt == lease.Generation)
                        held.LatestAttempt++;
                }
                // A lease that never held a token, or whose held token was cleared, has nothing to
                // send.
                if (token == null)
                {
                    log("cast hub: " + holder + " holds no Listen Here token; nothing to release");
                    return;
                }
                string body = new System.Text.Json.Nodes.JsonObject
                {
                    ["holder"] = holder,
                    ["ownershipToken"] = token
                }.ToJsonString();
                (int status, string answer) = Run(() =>
                    h.PostJsonForBodyAsync("/listen-here/release", body));
                // A non-200 release throws after the held state has already been cleared.
                if (status != 200)
                    throw new InvalidOperationException(
                        "the hub answered " + status + " to /listen-here/release");
                log("cast hub: Listen Here release for " + holder + " answered " + Clip(answer));
            }
            finally { held.OwnershipEffects.Release(); }
        }

        /// <summary>Runs a task synchronously, for the transport seams the
        /// Coordinator owns and calls from its own workers.</summary>
        private static T Run<T>(Func<Task<T>> call)
            => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// One check-in judged: 200 plus acceptance is confirmation, held-other
        /// or vacant is recovery, anything else is logged.
        /// </summary>
        internal static Task CheckIn(
            HubClient h, CastStatusSnapshot s, CastHubState held, Action<string> log)
        {
            // Joined casts and missing snapshots never check in.
            if (s == null || s.Joined) return Task.CompletedTask;
            string id, token;
            int generation;
            lock (held.Gate)
            {
                // The current start lease's generation, or 0 without one, must still be the latest
                // attempt, or this check-in is stale.
                generation = held.StartLease?.Generation ?? 0;
                if (generation != held.LatestAttempt) return Task.CompletedTask;
                id = held.Id; token = held.Token;
            }
            if (id == null)
            {
                // No confirmed holder yet: what we WANT is asked for, so a hub
                // that slept through the first ask hears the second one.
                return AskWhenWanted(h, s, held, log);
            }
            // ProgressBody gives null when there is nothing to report, so nothing is sent then.
            string body = ProgressBody(s, id, token);
            if (body == null)
                return Task.CompletedTask; // inactive, joined, or no current address yet
            // The check-in time is stamped before sending, and only if the hold is still the same
            // id and token.
            lock (held.Gate)
            {
                if (generation == held.LatestAttempt && held.Id == id && held.Token == token)
                    held.LastCheckInUtc = DateTime.UtcNow;
            }
            // The post and any recovery run on the thread pool; the returned task completes when
            // both are done.
            return Task.Run(async () =>
            {
                (int status, string answerJson) = await h.PostJsonForBodyAsync(
                    "/listen-here/progress", body).ConfigureAwait(false);
                // A 200 is only OUR word while the answer confirms we still hold
                // the hold: the hub can drop us at any moment.
                RecoveryVerdict verdict = OnCheckInAnswer(status, answerJson, id);
                if (verdict == RecoveryVerdict.Accepted)
                {
                    return; // confirmed
                }
                // Deciding the claim and WRITING it are not the same transaction:
                // the hold is checked again under the ownership gate before the
                // re-claim is sent.
                bool claim = false;
                // firstLoss picks the wording of the first re-claim line in a streak of losses.
                bool firstLoss = false;
                lock (held.Gate)
                {
                    // RecoveryDue gates re-claims: Vacant after CheckInEvery, held by another or
                    // refused after ForeignHolderRetry, Unreachable never; the hold must also be
                    // unchanged.
                    if (generation == held.LatestAttempt && held.Id == id && held.Token == token
                        && RecoveryDue(verdict, held.LastRecoveryUtc, DateTime.UtcNow))
                    {
                        // The recovery time is reserved before the network call, so parallel
                        // check-ins do not both re-claim.
                        held.LastRecoveryUtc = DateTime.UtcNow;
                        claim = true;
                        firstLoss = !held.Recovering;
                        held.Recovering = true;
                    }
                }
                if (claim)
                {
                    // Waiting asynchronously for OwnershipEffects keeps this thread-pool task from
                    // blocking on a running claim or release.
                    await held.OwnershipEffects.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        lock (held.Gate)
                        {
                            // The hold is checked again after the wait, because a release or new
                            // start may have happened while waiting.
                            if (generation != held.LatestAttempt || held.Id != id || held.Token != token)
                                return;
                        }
                        log(firstLoss
                            ? OwnershipLost + verdict.ToString() + "); re-claiming as " + id
                            : "cast hub: Listen Here re-claim as " + id + " (" + verdict.ToString() + ")");
                        string token2 = PostClaim(h, id, out string why);
                        bool recovered = false;
                        lock (held.Gate)
                        {
                            // The new token is installed only if the hold is still the one the
                            // check-in saw.
                            if (token2 != null && generation == held.LatestAttempt
                                && held.Id == id && held.Token == token)
                            {
                                held.Token = token2;
                                held.Recovering = false;
                                held.LastCheckInLog = DateTime.MinValue;
                                recovered = true;
                            }
                        }
                        if (recovered)
                        {
                            log(CastHubSeams.OwnershipRecovered + id);
                            return;
                        }
                        // A failed re-claim leaves the old id and token in place, and the next due
                        // check-in tries again.
                        if (token2 == null)
                        {
                            log("cast hub: Listen Here re-claim as " + id
                                + " did not take (" + why + "); a later check-in asks again");
                            return;
                        }
                        log("cast hub: the cast's hold changed while re-claiming as " + id
                            + "; the new hold is not kept");
                        // A token won after the hold changed is released at once, so this run does
                        // not keep a hold nothing tracks.
                        ReleaseToken(h, id, token2, log);
                    }
                    finally { held.OwnershipEffects.Release(); }
                    return;
                }
                // Anything else is said on the line, at most once a minute.
                lock (held.Gate)
                {
                    // Other answers are logged at most once a minute, and only while the hold is
                    // unchanged.
                    if (generation != held.LatestAttempt || held.Id != id
                        || held.Token != token) return;
                    DateTime now = DateTime.UtcNow;
                    if (now - held.LastCheckInLog < TimeSpan.FromMinutes(1)) return;
                    held.LastCheckInLog = now;
                }
                log("cast hub: Listen Here check-in for " + id + " not recorded: "
                    + status + " " + Clip(answerJson));
            });
        }

        /// <summary>
        /// ASK for the hold this cast wants, at the recovery cadence. The
        /// cadence is RecoveryDue's gate, reserved BEFORE the network call.
        /// </summary>
        private static Task AskWhenWanted(
            HubClient h, CastStatusSnapshot s, CastHubState held, Action<string> log)
        {
            // Only an active cast asks for the hold it wants.
            if (s == null || !s.Active) return Task.CompletedTask;
            int generation;
            string want;
            lock (held.Gate)
            {
                generation = held.StartLease?.Generation ?? 0;
                want = held.WantedId;
                // Asks only for the latest attempt, when an id is wanted, none is confirmed yet,
                // and 60 s have passed since the last recovery stamp.
                if (generation != held.LatestAttempt
                    || want == null || held.Id != null
                    || !RecoveryDue(RecoveryVerdict.HeldByOther,
                        held.LastRecoveryUtc, DateTime.UtcNow))
                    return Task.CompletedTask;
                // The stamp is set under Gate before the task starts, so only one ask per interval
                // is sent.
                held.LastRecoveryUtc = DateTime.UtcNow;
            }
            return Task.Run(() =>
            {
                // Blocks a thread-pool thread until no other ownership effect is running.
                held.OwnershipEffects.Wait();
                try
                {
                lock (held.Gate)
                {
                    // The wanted hold is checked again after the wait, as a release or new start
                    // may have changed it.
                    if (generation != held.LatestAttempt || held.WantedId != want || held.Id != null)
                        return;
                }
                log("cast hub: Listen Here claim as " + want
                    + " asked again (no claim has held it since the cast started)");
                string token = PostClaim(h, want, out string why);
                bool accepted = false;
                lock (held.Gate)
                {
                    // The token is accepted only if the same attempt still wants the same id and
                    // nothing has been confirmed meanwhile.
                    if (token != null && generation == held.LatestAttempt
                        && held.WantedId == want && held.Id == null)
                    {
                        // The wanted id becomes the confirmed holder with its token, so later
                        // check-ins post progress instead of asking.
                        held.Id = want; held.Token = token; held.WantedId = null;
                        held.Recovering = false;
                        held.LastCheckInLog = DateTime.MinValue;
                        accepted = true;
                    }
                }
                if (accepted)
                {
                    log(CastHubSeams.OwnershipRecovered + want);
                    return;
                }
                // A refused ask leaves the wanted id in place for the next interval.
                if (token == null)
                {
                    log("cast hub: Listen Here claim as " + want
                        + " did not take (" + why + "); asking again in a minute");
                    return;
                }
                log("cast hub: the cast stopped while claiming as " + want
                    + "; the new hold is not kept");
                // A token won after the cast stopped wanting it is released at once.
                ReleaseToken(h, want, token, log);
                }
                finally { held.OwnershipEffects.Release(); }
            });
        }

        /// <summary>One best-effort release of a hold this run is giving up.</summary>
        private static void ReleaseToken(
            HubClient h, string id, string token, Action<string> log)
        {
            // Failures are logged and not thrown, and the release answer's status is only logged.
            try
            {
                string body = new System.Text.Json.Nodes.JsonObject
                {
                    ["holder"] = id,
                    ["ownershipToken"] = token
                }.ToJsonString();
                (int status, string answer) = Run(() =>
                    h.PostJsonForBodyAsync("/listen-here/release", body));
                log("cast hub: released the hold " + id
                    + " will not keep: " + status + " " + Clip(answer));
            }
            catch (Exception ex)
            {
                log("cast hub: releasing the hold " + id
                    + " will not keep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a check-in answer: accepted, vacant, held by another holder,
        /// ours but refused, or unreachable.
        /// </summary>
        public static RecoveryVerdict OnCheckInAnswer(int status, string answerJson, string ourId)
        {
            // A non-200 answer or an empty body counts as Unreachable, which never triggers a
            // re-claim.
            if (status != 200 || string.IsNullOrEmpty(answerJson))
                return RecoveryVerdict.Unreachable;
            System.Text.Json.Nodes.JsonNode data;
            try
            {
                data = System.Text.Json.Nodes.JsonNode.Parse(answerJson)?["data"];
            }
            catch (Exception) { return RecoveryVerdict.Unreachable; }
            // A body that does not parse, or whose data is not an object, is Unreachable too.
            if (data is not System.Text.Json.Nodes.JsonObject)
                return RecoveryVerdict.Unreachable;
            // Only a JSON boolean true accepted confirms the hold.
            if (data["accepted"] is System.Text.Json.Nodes.JsonValue acceptedValue
                && acceptedValue.TryGetValue<bool>(out bool accepted) && accepted)
                return RecoveryVerdict.Accepted;
            // When not accepted, the holder decides: none or empty is Vacant, another id is
            // HeldByOther, and this id is OursButRefused. For example accepted false with holder
            // "" gives Vacant.
            string holder = data["holder"] is System.Text.Json.Nodes.JsonValue holderValue
                && holderValue.TryGetValue<string>(out string hv) ? hv : null;
            if (string.IsNullOrEmpty(holder))
                return RecoveryVerdict.Vacant;
            if (holder != ourId)
                return RecoveryVerdict.HeldByOther;
            return RecoveryVerdict.OursButRefused;
        }

        /// <summary>
        /// Whether a re-claim is due: a vacant hold after
        /// <see cref="CheckInEvery"/>, a refused one after
        /// <see cref="ForeignHolderRetry"/>, anything else never.
        /// </summary>
        public static bool RecoveryDue(RecoveryVerdict verdict, DateTime lastRecoveryUtc, DateTime nowUtc)
        {
            // Vacant waits CheckInEvery, 10 s; held by another or refused waits
            // ForeignHolderRetry, 60 s; other verdicts get no wait and are never due.
            TimeSpan? wait = verdict == RecoveryVerdict.Vacant ? CheckInEvery
                : verdict == RecoveryVerdict.HeldByOther || verdict == RecoveryVerdict.OursButRefused
                    ? ForeignHolderRetry
                    : (TimeSpan?)null;
            // Vacant stamped at 12:00:00 is due at 12:00:10 or later; held by another stamped then
            // is due from 12:01:00.
            return wait.HasValue && nowUtc - lastRecoveryUtc >= wait.Value;
        }

        /// <summary>Bounds an answer body for the log.</summary>
        private static string Clip(string s)
            => s == null ? "" : s.Length > 200 ? s.Substring(0, 200) + "..." : s;

        /// <summary>
        /// The error object's string message is preferred; otherwise the clipped body is logged.
        /// </summary>
        private static string ErrorMessageOf(string body)
        {
            try
            {
                // A body that is not JSON, or has no string message, falls back to the first 200
                // characters of the body.
                return System.Text.Json.Nodes.JsonNode.Parse(body)?["error"]?["message"]
                        is System.Text.Json.Nodes.JsonValue v
                    && v.TryGetValue<string>(out string msg) ? msg : Clip(body);
            }
            catch (System.Text.Json.JsonException) { return Clip(body); }
        }

        /// <summary>
        /// Used by ErrorCodeOf: gives a string property's value, or null for a missing or
        /// non-string one.
        /// </summary>
        private static string Str(JsonElement o, string name)
            => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;

        private static long Long(JsonElement o, string name, long fallback)
        {
            if (!o.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.Number)
                return fallback;
            if (v.TryGetInt64(out long i)) return i;
            return v.TryGetDouble(out double d) ? (long)d : fallback;
        }
    }
}
