/*
 * Opens the Cast conversation with a receiver and keeps the state it learns under _gate: the
 * application session and transport ids, the latest media session id, and the launched, owned,
 * retired, leaving and end-requested flags. StartAsync must run first; it connects to the receiver
 * platform and stores the observation that InspectTransportAsync later marks. LaunchAsync,
 * TransportAsync or ReattachAsync must set TransportId before any media command, because
 * Transport() throws until then. Every media reply and push goes through Apply, which records Last
 * and the media session id and raises StatusChanged and MediaEnded. StopAsync, LeaveAsync and
 * Retire end the session; OnReceived turns receiver status pushes into the ownership events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One Cast session over a CastChannel: inspects the receiver, launches or joins the Default Media
    /// Receiver, loads and edits its queue, sends the media commands and turns the receiver's pushes
    /// into events. Answers that are not the expected type come back as CastRefusedException, whose
    /// message carries the receiver's reply.
    /// </summary>
    public sealed class CastSession
    {
        /// <summary>The most item JSON one queue message carries, below the 64 KiB frame ceiling.</summary>
        public const int RetainedBytesMax = 49152;
        /// <summary>
        /// Internal so the coordinator can match a resumable application against the id LaunchAsync
        /// starts.
        /// </summary>
        internal const string DefaultMediaReceiver = "CC1AD845";
        private const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
        /// <summary>
        /// Destination for receiver-platform messages such as GET_STATUS, LAUNCH, SET_VOLUME and
        /// the application STOP.
        /// </summary>
        private const string ReceiverId = "receiver-0";
        /// <summary>
        /// Bounds media commands, volume, STOP and queue reads that are given no timeout of their
        /// own.
        /// </summary>
        private static readonly TimeSpan CommandWait = TimeSpan.FromSeconds(10);

        private readonly CastChannel _channel;
        private readonly Action<string> _log;
        private readonly object _gate = new object();
        private CastReceiverObservation _observation;
        /// <summary>
        /// _launched marks an application this session started, so it may stop it. _owned means it
        /// holds the media. _leaving silences the ownership events. _endRequested is set by a stop
        /// and cleared by the next successful load.
        /// </summary>
        private bool _launched, _owned, _retired, _leaving, _endRequested;
        /// <summary>
        /// The last positive media session id seen in a status. WithMediaSession adds it to queue
        /// messages, and CapturePlaybackStop captures it for STOP.
        /// </summary>
        private int _mediaSessionId;

        public CastSession(CastChannel channel, Action<string> log)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            // A missing log becomes a no-op, so later log calls need no null check.
            _log = log ?? (_ => { });
            // Pushes reach OnReceived from construction on. They only count once a transport is
            // known and ownership is held.
            _channel.Received += OnReceived;
        }

        /// <summary>
        /// Raised from Apply outside _gate, so handlers may call back into the session.
        /// </summary>
        public event Action<CastMediaStatus> StatusChanged;
        public event Action MediaEnded;
        public event Action ApplicationEnded;
        /// <summary>
        /// Carries a reason: another application took the receiver, or the receiver closed the
        /// connection.
        /// </summary>
        public event Action<string> OwnershipLost;
        public event Action<double, bool> ReceiverVolume;

        /// <summary>The receiver application session and its transport, once launched or joined.</summary>
        public string SessionId { get; private set; }
        public string TransportId { get; private set; }
        /// <summary>
        /// Left untouched once the session is retired, because Apply stops storing statuses then.
        /// </summary>
        public CastMediaStatus Last { get; private set; }
        public bool IsOpen => _channel.IsOpen && !IsRetired;
        public bool IsRetired { get { lock (_gate) return _retired; } }
        public bool HasMediaOwnership { get { lock (_gate) return _owned && !_retired; } }
        public bool MediaEndWasRequested { get { lock (_gate) return _endRequested; } }
        /// <summary>Only an application this session launched is ours to stop.</summary>
        public bool CanStopApplication { get { lock (_gate) return _launched && SessionId != null && !_retired; } }

        // ---- receiver: inspection, launch, join

        /// <summary>Connects to the receiver and reads which applications it runs.</summary>
        public async Task<CastReceiverObservation> StartAsync(TimeSpan timeout)
        {
            // The platform connection must exist before the ask. A reply of any type other than
            // RECEIVER_STATUS becomes a CastRefusedException.
            _channel.Connect(ReceiverId);
            var reply = await AskAsync(ReceiverId, ReceiverNamespace, "{\"type\":\"GET_STATUS\"}", timeout, "RECEIVER_STATUS").ConfigureAwait(false);
            var observation = CastReceiverObservation.Parse(reply);
            ReadVolume(reply);
            // Kept so InspectTransportAsync can mark the same observation it returned.
            lock (_gate) _observation = observation;
            return observation;
        }

        /// <summary>Reads the media status behind an application seen by StartAsync, so the observation
        /// knows whether there is live playback to join.</summary>
        public async Task InspectTransportAsync(string sessionId, string transportId, string ns, TimeSpan timeout)
        {
            // A temporary connection to look behind the application; the finally closes it whether
            // the ask succeeds or fails.
            _channel.Connect(transportId);
            try
            {
                var reply = await AskAsync(transportId, ns, "{\"type\":\"GET_STATUS\"}", timeout, "MEDIA_STATUS").ConfigureAwait(false);
                // Parsed directly rather than through Apply, so Last, the media session id and the
                // events are left alone by an inspection.
                var status = CastMediaStatus.Parse(reply);
                lock (_gate)
                {
                    // The result is dropped when StartAsync has not run or the application is no
                    // longer in its observation.
                    if (_observation == null || !_observation.Applications.Any(a => a.SessionId == sessionId)) return;
                    _observation.MediaInspectionConfirmed = true;
                    // An IDLE or unreadable status gives 0, meaning no live playback to join.
                    _observation.JoinMediaSessionId = status != null && status.PlayerState != "IDLE" ? status.MediaSessionId : 0;
                }
            }
            finally { try { _channel.CloseConnection(transportId, null); } catch (Exception) { } }
        }

        public async Task LaunchAsync(TimeSpan timeout)
        {
            var reply = await AskAsync(ReceiverId, ReceiverNamespace, "{\"type\":\"LAUNCH\",\"appId\":\"" + DefaultMediaReceiver + "\"}", timeout, "RECEIVER_STATUS").ConfigureAwait(false);
            // The LAUNCH answer is a receiver status. Without the media application in it, the
            // launch fails with LAUNCH_ERROR and the whole reply.
            var app = CastReceiverObservation.Parse(reply).Applications.FirstOrDefault(a => a.AppId == DefaultMediaReceiver)
                ?? throw new CastRefusedException("LAUNCH_ERROR", "the receiver did not start the media application: " + reply);
            _channel.Connect(app.TransportId);
            // Both flags are set, so CanStopApplication becomes true and StopAsync will stop this
            // application.
            lock (_gate) { SessionId = app.SessionId; TransportId = app.TransportId; _launched = true; _owned = true; }
            _log("cast session: launched " + app.DisplayName + " (" + app.SessionId + ")");
        }

        /// <summary>Attaches to an application someone else started, only while it still plays the expected media session.</summary>
        public Task TransportAsync(string sessionId, string transportId, int expectedMedia, TimeSpan timeout)
            => AttachAsync(sessionId, transportId, expectedMedia, false, timeout);

        /// <summary>
        /// A resumed cast this side had launched (not Joined) regains _launched, so a later stop
        /// ends the application again.
        /// </summary>
        internal Task ReattachAsync(CastCoordinator.RetainedCast resume, TimeSpan timeout)
            => AttachAsync(resume.Application, resume.Transport, resume.Media, !resume.Joined, timeout);

        private async Task AttachAsync(string sessionId, string transportId, int expectedMedia, bool launched, TimeSpan timeout)
        {
            _channel.Connect(transportId);
            // The ids are set before the status read because MediaStatusAsync depends on
            // Transport().
            lock (_gate) { SessionId = sessionId; TransportId = transportId; }
            var status = await MediaStatusAsync(timeout).ConfigureAwait(false);
            // For example, expecting media 5 and finding 7 refuses with MEDIA_CHANGED. The status
            // has already passed through Apply, and ownership stays unset.
            if (status == null || status.MediaSessionId != expectedMedia)
                throw new CastRefusedException("MEDIA_CHANGED", "the receiver's media session is not the one inspected (expected "
                    + expectedMedia + ", found " + (status?.MediaSessionId ?? 0) + ")");
            lock (_gate) { _launched = launched; _owned = true; }
        }

        /// <summary>Takes over the live media session of the joined application.</summary>
        public async Task JoinMediaAsync(TimeSpan timeout)
        {
            // Needs TransportId already set by an attach; _launched stays as it was.
            var status = await MediaStatusAsync(timeout).ConfigureAwait(false);
            if (status == null || status.MediaSessionId <= 0)
                throw new CastRefusedException("NO_MEDIA", "the receiver has no media session to join");
            lock (_gate) _owned = true;
        }

        /// <summary>True for the application this session launched and has not stopped.</summary>
        internal bool IsOwnUnreleasedApplication(CastReceiverObservation.Application app)
        {
            // A stop already asked for means the application no longer counts as ours.
            lock (_gate) return _launched && !_endRequested && app.SessionId == SessionId && app.TransportId == TransportId;
        }

        // ---- media

        public async Task<CastMediaStatus> LoadAsync(List<CastItem> items, double startSeconds, TimeSpan timeout)
        {
            // Always starts at the first item with repeat off. currentTime goes through Number, so
            // 12.3456 becomes "12.346". No mediaSessionId is added here.
            var json = "{\"type\":\"QUEUE_LOAD\",\"items\":[" + string.Join(",", items.Select(ItemJson))
                + "],\"startIndex\":0,\"repeatMode\":\"REPEAT_OFF\",\"currentTime\":" + Number(startSeconds) + "}";
            var reply = await AskAsync(Transport(), CastChannel.MediaNamespace, json, timeout, "MEDIA_STATUS").ConfigureAwait(false);
            // A successful load starts new media, so an earlier stop request no longer applies.
            lock (_gate) _endRequested = false;
            return Apply(reply);
        }

        public async Task GetStatusAsync() => await MediaStatusAsync(CommandWait).ConfigureAwait(false);

        /// <summary>
        /// Each command below goes through MediaAsync, which adds the known media session id and
        /// applies the MEDIA_STATUS reply. The unsuffixed names just forward.
        /// </summary>
        public Task PlayAsync() => MediaAsync("{\"type\":\"PLAY\"}");
        public Task Play() => PlayAsync();
        public Task PauseAsync() => MediaAsync("{\"type\":\"PAUSE\"}");
        public Task Pause() => PauseAsync();
        public Task SeekAsync(double seconds) => MediaAsync("{\"type\":\"SEEK\",\"currentTime\":" + Number(seconds) + "}");
        public Task Seek(double seconds) => SeekAsync(seconds);
        /// <summary>
        /// A relative move through the receiver's queue; 1 advances one item, as the coordinator
        /// does at the end of a CUE track.
        /// </summary>
        public Task JumpAsync(int jump) => MediaAsync("{\"type\":\"QUEUE_UPDATE\",\"jump\":" + jump + "}");
        public Task JumpToItemAsync(int itemId) => MediaAsync("{\"type\":\"QUEUE_UPDATE\",\"currentItemId\":" + itemId + "}");

        /// <summary>Inserts before a receiver item (null appends); a currentItemIndex plays that inserted item.</summary>
        public Task QueueInsertAsync(List<CastItem> items, int? before, int? currentItemIndex)
            => MediaAsync("{\"type\":\"QUEUE_INSERT\",\"items\":[" + string.Join(",", items.Select(ItemJson)) + "]"
                + (before.HasValue ? ",\"insertBefore\":" + before.Value : "")
                + (currentItemIndex.HasValue ? ",\"currentItemIndex\":" + currentItemIndex.Value : "") + "}");

        /// <summary>
        /// The ids are comma-joined into the array, so { 3, 4 } sends [3,4].
        /// </summary>
        public Task QueueRemoveAsync(IEnumerable<int> itemIds)
            => MediaAsync("{\"type\":\"QUEUE_REMOVE\",\"itemIds\":[" + string.Join(",", itemIds) + "]}");

        /// <summary>
        /// With no before value, the insertBefore field is left out entirely.
        /// </summary>
        public Task QueueReorderAsync(IEnumerable<int> itemIds, int? before)
            => MediaAsync("{\"type\":\"QUEUE_REORDER\",\"itemIds\":[" + string.Join(",", itemIds) + "]"
                + (before.HasValue ? ",\"insertBefore\":" + before.Value : "") + "}");

        /// <summary>
        /// The answer must be QUEUE_ITEM_IDS, and it must parse, or the call throws with the raw
        /// reply.
        /// </summary>
        public async Task<IReadOnlyList<int>> QueueGetItemIdsAsync()
        {
            var reply = await AskAsync(Transport(), CastChannel.MediaNamespace, WithMediaSession("{\"type\":\"QUEUE_GET_ITEM_IDS\"}"), CommandWait, "QUEUE_ITEM_IDS").ConfigureAwait(false);
            return CastMediaStatus.ParseItemIds(reply) ?? throw new CastRefusedException("QUEUE_ITEM_IDS", "the receiver's item id answer is not readable: " + reply);
        }

        /// <summary>
        /// The coordinator asks for these a page of ids at a time. Each answer must be QUEUE_ITEMS
        /// and must parse.
        /// </summary>
        public async Task<List<CastItem>> QueueGetMetadataAsync(IEnumerable<int> itemIds, TimeSpan? timeout)
        {
            var reply = await AskAsync(Transport(), CastChannel.MediaNamespace,
                WithMediaSession("{\"type\":\"QUEUE_GET_ITEMS\",\"itemIds\":[" + string.Join(",", itemIds) + "]}"), timeout ?? CommandWait, "QUEUE_ITEMS").ConfigureAwait(false);
            return CastMediaStatus.ParseQueueMetadata(reply) ?? throw new CastRefusedException("QUEUE_ITEMS", "the receiver's queue items answer is not readable: " + reply);
        }

        /// <summary>Sets the receiver's master volume; <paramref name="beforeWrite"/> may still refuse it just before it is sent.</summary>
        public Task SetVolumeAsync(double level, Action beforeWrite)
            => VolumeAsync("\"level\":" + Number(Math.Max(0, Math.Min(1, level))), beforeWrite);

        /// <summary>
        /// Like SetVolumeAsync, it goes through VolumeAsync and the same beforeWrite hook.
        /// </summary>
        public Task SetMutedAsync(bool muted, Action beforeWrite)
            => VolumeAsync("\"muted\":" + (muted ? "true" : "false"), beforeWrite);

        private async Task VolumeAsync(string field, Action beforeWrite)
        {
            // Sent straight over the channel so beforeWrite runs just before the write; an
            // exception from it stops the send. Any reply is accepted here, and Expect then
            // demands RECEIVER_STATUS.
            var reply = await _channel.RequestAsync(ReceiverId, ReceiverNamespace, "{\"type\":\"SET_VOLUME\",\"volume\":{" + field + "}}",
                _ => true, CommandWait, _ => beforeWrite?.Invoke()).ConfigureAwait(false);
            Expect(reply, "SET_VOLUME", "RECEIVER_STATUS");
            // Reports the level and mute the receiver actually settled on.
            ReadVolume(reply);
        }

        // ---- ending

        /// <summary>Stops the media only; the application and this session stay.</summary>
        public Task StopPlaybackAsync() => CapturePlaybackStop()();

        /// <summary>Captures the media session now, for a STOP sent later.</summary>
        public Func<Task> CapturePlaybackStop()
        {
            int media; string transport;
            // Read now, so a later status that changes the media session id does not change which
            // media the returned STOP targets.
            lock (_gate) { media = _mediaSessionId; transport = TransportId; }
            return async () =>
            {
                // Marked even when nothing is sent, so MediaEndWasRequested reflects the intent.
                lock (_gate) _endRequested = true;
                // With no transport or no known media session, no message goes out.
                if (transport == null || media <= 0) return;
                var reply = await _channel.RequestAsync(transport, CastChannel.MediaNamespace, "{\"type\":\"STOP\",\"mediaSessionId\":" + media + "}",
                    _ => true, CommandWait).ConfigureAwait(false);
                // The STOP answer must be a MEDIA_STATUS, which then goes through Apply like any
                // other status.
                Apply(Expect(reply, "STOP", "MEDIA_STATUS"));
            };
        }

        /// <summary>Stops our own application (or, joined, just the media). The session stays ours, so
        /// the stop's own end of the application is no loss of ownership.</summary>
        public async Task StopAsync()
        {
            string app;
            // Leaving is set first, so the receiver status that shows our application gone raises
            // neither ApplicationEnded nor OwnershipLost.
            lock (_gate) { _endRequested = true; _leaving = true; app = _launched ? SessionId : null; }
            // Only an application this session launched is stopped by its session id; a joined one
            // only has its media stopped.
            if (app != null)
                Expect(await _channel.RequestAsync(ReceiverId, ReceiverNamespace, "{\"type\":\"STOP\",\"sessionId\":\"" + app + "\"}", _ => true, CommandWait).ConfigureAwait(false),
                    "STOP", "RECEIVER_STATUS");
            else await StopPlaybackAsync().ConfigureAwait(false);
        }

        /// <summary>Marks a leave; true when media we dispatched may still be playing from our streams.</summary>
        public bool BeginLeave()
        {
            lock (_gate)
            {
                _leaving = true;
                // True when a media session id is known and the last status is not IDLE. Nothing
                // is closed here.
                return _mediaSessionId > 0 && Last != null && Last.PlayerState != "IDLE";
            }
        }

        /// <summary>Closes our connections and leaves the receiver's application and media as they are.</summary>
        public Task LeaveAsync()
        {
            lock (_gate) _leaving = true;
            // No message reaches the receiver apart from the connection closes, so its application
            // and media keep playing.
            Retire();
            return Task.CompletedTask;
        }

        private void Retire()
        {
            string transport;
            // Runs once; later calls return at once. Ownership is dropped with retirement.
            lock (_gate) { if (_retired) return; _retired = true; _owned = false; transport = TransportId; }
            // Each close has its own try, so a failure on the transport still lets the platform
            // connection close.
            try { if (transport != null) _channel.CloseConnection(transport, null); } catch (Exception) { }
            try { _channel.CloseConnection(ReceiverId, null); } catch (Exception) { }
        }

        // ---- queue message sizes

        /// <summary>The bytes one item adds to a queue message.</summary>
        public static long ProspectiveItemBytes(CastItem item) => Encoding.UTF8.GetByteCount(ItemJson(item));

        /// <summary>Consecutive runs of items, each within <paramref name="limit"/> bytes (a larger item goes alone).</summary>
        public static List<List<CastItem>> Chunk(List<CastItem> items, long limit)
        {
            var chunks = new List<List<CastItem>>();
            List<CastItem> current = null;
            long size = 0;
            foreach (var item in items)
            {
                // The extra byte counts the comma between items. With limit 100 and three 40-byte
                // items (41 each), the sizes run 41 and 82, and the third would make 123, so it
                // starts a new chunk. An item over the limit enters an empty chunk alone, and the
                // next item finds no room. Empty input gives no chunks.
                long bytes = ProspectiveItemBytes(item) + 1;
                if (current == null || current.Count > 0 && size + bytes > limit)
                {
                    current = new List<CastItem>();
                    chunks.Add(current);
                    size = 0;
                }
                current.Add(item);
                size += bytes;
            }
            return chunks;
        }

        /// <summary>The top-level "type" of a JSON message, or null.</summary>
        public static string TopLevelType(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Anything other than an object with a string "type" gives null, as does malformed
                // JSON.
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("type", out var t)
                    && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            }
            catch (JsonException) { return null; }
        }

        private static string ItemJson(CastItem item)
        {
            // The stream URL wins over the library URL as the contentId, and the content type
            // falls back to audio/mpeg.
            var media = new Dictionary<string, object>
            {
                ["contentId"] = item.StreamUrl ?? item.Url,
                ["streamType"] = "BUFFERED",
                ["contentType"] = item.ContentType ?? "audio/mpeg",
            };
            // Milliseconds become seconds: 215000 gives 215. An unknown or zero length is left
            // out.
            if (item.DurationMs > 0) media["duration"] = item.DurationMs / 1000.0;
            var metadata = new Dictionary<string, object> { ["metadataType"] = 3 };
            if (item.Title != null) metadata["title"] = item.Title;
            if (item.Artist != null) metadata["artist"] = item.Artist;
            if (item.Album != null) metadata["albumName"] = item.Album;
            if (item.ArtworkUrl != null) metadata["images"] = new[] { new Dictionary<string, object> { ["url"] = item.ArtworkUrl } };
            media["metadata"] = metadata;
            var entry = new Dictionary<string, object> { ["media"] = media, ["autoplay"] = true };
            // A CUE track's offset into its file, for example 90500 ms becomes a startTime of
            // 90.5.
            if (item.CueStartMs > 0) entry["startTime"] = item.CueStartMs / 1000.0;
            // Only CUE tracks with a known length carry playbackDuration; whole files play to
            // their end.
            if (item.CueTrack > 0 && item.DurationMs > 0) entry["playbackDuration"] = item.DurationMs / 1000.0;
            return JsonSerializer.Serialize(entry);
        }

        // ---- wire helpers

        private string Transport()
        {
            // Every media command depends on this, so all of them throw until a launch or attach
            // has set the transport.
            lock (_gate) return TransportId ?? throw new InvalidOperationException("no receiver application is attached");
        }

        private string WithMediaSession(string json)
        {
            int media;
            lock (_gate) media = _mediaSessionId;
            // Splices the id in before the closing brace, so {"type":"PLAY"} with media 7 becomes
            // {"type":"PLAY","mediaSessionId":7}. This relies on the message ending in "}". With
            // no known id, the message goes out unchanged.
            return media > 0 ? json.Substring(0, json.Length - 1) + ",\"mediaSessionId\":" + media + "}" : json;
        }

        private async Task MediaAsync(string json)
        {
            var reply = await AskAsync(Transport(), CastChannel.MediaNamespace, WithMediaSession(json), CommandWait, "MEDIA_STATUS").ConfigureAwait(false);
            Apply(reply);
        }

        private async Task<CastMediaStatus> MediaStatusAsync(TimeSpan timeout)
        {
            var reply = await AskAsync(Transport(), CastChannel.MediaNamespace, "{\"type\":\"GET_STATUS\"}", timeout, "MEDIA_STATUS").ConfigureAwait(false);
            return Apply(reply);
        }

        /// <summary>
        /// Any reply is accepted by the channel. Expect then checks its type against the one
        /// wanted, naming the request by its own type.
        /// </summary>
        private async Task<string> AskAsync(string destination, string ns, string json, TimeSpan timeout, string answer)
            => Expect(await _channel.RequestAsync(destination, ns, json, _ => true, timeout).ConfigureAwait(false), CastChannel.TypeOf(json), answer);

        private static string Expect(string reply, string asked, string answer)
        {
            var type = TopLevelType(reply);
            if (type == answer) return reply;
            string reason = null;
            try
            {
                using var doc = JsonDocument.Parse(reply);
                if (doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String) reason = r.GetString();
            }
            catch (JsonException) { }
            // The code is the reply's reason, else its type, else UNKNOWN. A LOAD_FAILED reply
            // with no reason gives the code LOAD_FAILED.
            throw new CastRefusedException(reason ?? type ?? "UNKNOWN", "the receiver refused " + asked + ": " + reply);
        }

        /// <summary>
        /// Invariant culture and at most three decimals, so 2 gives "2" and 0.5 gives "0.5"
        /// whatever the machine's locale.
        /// </summary>
        private static string Number(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // A media status answer or push: remembered, passed on, and an end of the media reported.
        private CastMediaStatus Apply(string json)
        {
            var status = CastMediaStatus.Parse(json);
            if (status == null) return null;
            lock (_gate)
            {
                // A retired session still returns the parsed status but stores nothing and raises
                // no events.
                if (_retired) return status;
                Last = status;
                // Only a positive id replaces the one kept, so a status without media does not
                // erase it.
                if (status.MediaSessionId > 0) _mediaSessionId = status.MediaSessionId;
            }
            StatusChanged?.Invoke(status);
            // Only IDLE with FINISHED or CANCELLED counts as an end; other idle reasons raise no
            // MediaEnded.
            if (status.PlayerState == "IDLE" && (status.IdleReason == "FINISHED" || status.IdleReason == "CANCELLED"))
                MediaEnded?.Invoke();
            return status;
        }

        private void ReadVolume(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Reported only when status.volume.level is a number; muted is true only for a
                // literal JSON true.
                if (doc.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object
                    && s.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Object
                    && v.TryGetProperty("level", out var level) && level.ValueKind == JsonValueKind.Number)
                    ReceiverVolume?.Invoke(level.GetDouble(), v.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True);
            }
            catch (JsonException) { }
        }

        private void OnReceived(CastMessage message)
        {
            var type = TopLevelType(message.PayloadUtf8);
            // Answers to our own requests are applied by the request; pushes carry no requestId.
            bool push = CastChannel.RequestIdOf(message.PayloadUtf8) == 0;
            string transport; bool owned, leaving;
            lock (_gate) { transport = TransportId; owned = _owned && !_retired; leaving = _leaving; }
            // Only pushes from our own transport are applied here. Answers carry a requestId and
            // are applied by the request that sent them.
            if (message.Namespace == CastChannel.MediaNamespace && type == "MEDIA_STATUS" && push && message.SourceId == transport)
                Apply(message.PayloadUtf8);
            else if (message.Namespace == ReceiverNamespace && type == "RECEIVER_STATUS" && message.SourceId == ReceiverId)
            {
                // The volume is read from every receiver status, even after ownership is gone or
                // while leaving.
                ReadVolume(message.PayloadUtf8);
                if (!owned || leaving) return;
                CastReceiverObservation seen;
                try { seen = CastReceiverObservation.Parse(message.PayloadUtf8); }
                catch (FormatException) { return; }
                catch (JsonException) { return; }
                // Our application is still listed, so ownership stands.
                if (seen.Applications.Any(a => a.SessionId == SessionId)) return;
                lock (_gate) { _owned = false; }
                // An empty application list means our application ended; any other application
                // means it was replaced.
                if (seen.Applications.Count == 0) { _log("cast session: the receiver's application ended"); ApplicationEnded?.Invoke(); }
                else OwnershipLost?.Invoke("another application took the receiver");
            }
            else if (message.Namespace == "urn:x-cast:com.google.cast.tp.connection" && type == "CLOSE" && message.SourceId == transport && owned && !leaving)
            {
                // A CLOSE from our transport while we own the media and are not leaving counts as
                // losing it.
                lock (_gate) { _owned = false; }
                OwnershipLost?.Invoke("the receiver closed our connection");
            }
        }
    }
}
