using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PRIVIVIK;
using PRIVIVIK.Cast;
using Xunit;

namespace ZalreRio.Tests;

// CastCoordinator driven through its Seams, as the Shell's CastHubSeams builds them, against a fake
// Default Media Receiver on loopback that answers the Cast v2 frames CastChannel/CastSession send.
public class CastTests
{
    /// <summary>
    /// Each accepted connection is served on its own task. The public fields are the receiver state
    /// that tests preset and then inspect.
    /// </summary>
    sealed class FakeReceiver : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Seen = new();
        public string State = "IDLE";
        public bool AppRunning, ForeignApp;
        public List<(int Id, string Url)> Queue = new();
        public int Current;
        public double Time;
        public string LoadRefusal;
        readonly object _gate = new();

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which Port reads back.
        /// </summary>
        public FakeReceiver() { _listener.Start(); _ = AcceptAsync(); }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public void Dispose() => _listener.Stop();

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                // Dispose stops the listener, which makes the pending accept throw and ends this
                // loop.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(client.GetStream()));
            }
        }

        void Serve(NetworkStream stream)
        {
            var buf = new byte[64 * 1024]; int len = 0; var chunk = new byte[16384];
            try
            {
                while (true)
                {
                    int k = stream.Read(chunk, 0, chunk.Length);
                    if (k <= 0) return;
                    Array.Copy(chunk, 0, buf, len, k); len += k;
                    while (CastMessageCodec.TryReadFrame(ref buf, ref len, out var m)) Answer(stream, m);
                }
            }
            catch (Exception) { }
        }

        void Send(Stream s, CastMessage asked, string json)
        {
            // A reply swaps source and destination and keeps the namespace, so it reaches the
            // asking sender on the same channel.
            var frame = CastMessageCodec.Frame(new CastMessage { SourceId = asked.DestinationId, DestinationId = asked.SourceId, Namespace = asked.Namespace, PayloadUtf8 = json });
            // Writes are serialized under _gate so two frames never interleave on a stream.
            lock (_gate) { s.Write(frame, 0, frame.Length); s.Flush(); }
        }

        /// <summary>
        /// The applications list holds the media app when AppRunning is set, else the foreign app
        /// when ForeignApp is set, else nothing, which reads as an idle speaker.
        /// </summary>
        string ReceiverStatus(int id) => "{\"type\":\"RECEIVER_STATUS\",\"requestId\":" + id + ",\"status\":{\"applications\":["
            + (AppRunning ? "{\"appId\":\"CC1AD845\",\"sessionId\":\"app-1\",\"transportId\":\"transport-1\",\"displayName\":\"Default Media Receiver\"}"
                : ForeignApp ? "{\"appId\":\"0F5096E8\",\"sessionId\":\"other-1\",\"transportId\":\"other-t\",\"displayName\":\"Another app\"}" : "")
            + "],\"volume\":{\"level\":0.5,\"muted\":false}}}";

        /// <summary>
        /// An empty queue gives an empty status array. Otherwise mediaSessionId is always 7, and
        /// contentId is the URL of the item whose id equals Current.
        /// </summary>
        string MediaStatus(int id) => "{\"type\":\"MEDIA_STATUS\",\"requestId\":" + id + ",\"status\":[" + (Queue.Count == 0 ? "" :
            "{\"mediaSessionId\":7,\"playerState\":\"" + State + "\",\"currentItemId\":" + Current + ",\"currentTime\":" + Time
            + ",\"supportedMediaCommands\":15,\"media\":{\"contentId\":\"" + Queue.Find(q => q.Id == Current).Url + "\",\"duration\":200},\"items\":["
            + string.Join(",", Queue.Select(q => "{\"itemId\":" + q.Id + ",\"media\":{\"contentId\":\"" + q.Url + "\"}}")) + "]}") + "]}";

        void Answer(Stream s, CastMessage m)
        {
            using var doc = JsonDocument.Parse(m.PayloadUtf8);
            var root = doc.RootElement;
            string type = root.GetProperty("type").GetString();
            // Messages without a requestId, such as PING, are answered with id 0.
            int id = root.TryGetProperty("requestId", out var r) ? r.GetInt32() : 0;
            Seen.Enqueue(type);
            switch (type)
            {
                case "PING": Send(s, m, "{\"type\":\"PONG\"}"); break;
                case "LAUNCH": AppRunning = true; ForeignApp = false; Send(s, m, ReceiverStatus(id)); break;
                // The receiver-namespace guards must come before the plain GET_STATUS and STOP
                // cases further down, which answer on the media namespace.
                case "GET_STATUS" when m.Namespace.EndsWith("receiver"): Send(s, m, ReceiverStatus(id)); break;
                case "STOP" when m.Namespace.EndsWith("receiver"): AppRunning = false; Queue.Clear(); Send(s, m, ReceiverStatus(id)); break;
                case "SET_VOLUME": Send(s, m, ReceiverStatus(id)); break;
                case "GET_STATUS": Send(s, m, MediaStatus(id)); break;
                case "QUEUE_LOAD":
                    if (LoadRefusal != null) { Send(s, m, "{\"type\":\"LOAD_FAILED\",\"requestId\":" + id + ",\"reason\":\"" + LoadRefusal + "\"}"); break; }
                    int n = 0;
                    // Item ids are numbered from 1 in load order and Current is set to 1, so the
                    // first item plays. currentTime is in seconds, so the 12000 ms seam position
                    // arrives as 12.0.
                    Queue = root.GetProperty("items").EnumerateArray().Select(i => (++n, i.GetProperty("media").GetProperty("contentId").GetString())).ToList();
                    Current = 1; State = "PLAYING"; Time = root.GetProperty("currentTime").GetDouble();
                    Send(s, m, MediaStatus(id)); break;
                case "PAUSE": State = "PAUSED"; Send(s, m, MediaStatus(id)); break;
                case "PLAY": State = "PLAYING"; Send(s, m, MediaStatus(id)); break;
                case "SEEK": Time = root.GetProperty("currentTime").GetDouble(); Send(s, m, MediaStatus(id)); break;
                case "QUEUE_UPDATE":
                    // The jump is counted from the current item's position. An explicit
                    // currentItemId wins over it, and a jump that lands outside the queue leaves
                    // Current unchanged.
                    int at = Queue.FindIndex(q => q.Id == Current) + (root.TryGetProperty("jump", out var j) ? j.GetInt32() : 0);
                    if (root.TryGetProperty("currentItemId", out var c)) Current = c.GetInt32();
                    else if (at >= 0 && at < Queue.Count) Current = Queue[at].Id;
                    Time = 0; Send(s, m, MediaStatus(id)); break;
                case "QUEUE_INSERT":
                    // New ids continue past the highest existing one, so an id is never reused
                    // after items are removed.
                    int next = Queue.Count == 0 ? 1 : Queue.Max(q => q.Id) + 1;
                    var added = root.GetProperty("items").EnumerateArray().Select(i => (next++, i.GetProperty("media").GetProperty("contentId").GetString())).ToList();
                    // Items go in before the insertBefore item. If that key is missing or the id
                    // is unknown, they are appended.
                    int before = root.TryGetProperty("insertBefore", out var b) ? Queue.FindIndex(q => q.Id == b.GetInt32()) : -1;
                    Queue.InsertRange(before < 0 ? Queue.Count : before, added);
                    // currentItemIndex indexes only the added items, not the whole queue.
                    if (root.TryGetProperty("currentItemIndex", out var ci)) { Current = added[ci.GetInt32()].Item1; Time = 0; State = "PLAYING"; }
                    Send(s, m, MediaStatus(id)); break;
                case "STOP": State = "IDLE"; Send(s, m, MediaStatus(id)); break;
                case "QUEUE_GET_ITEM_IDS": Send(s, m, "{\"type\":\"QUEUE_ITEM_IDS\",\"requestId\":" + id + ",\"itemIds\":[" + string.Join(",", Queue.Select(q => q.Id)) + "]}"); break;
                case "QUEUE_GET_ITEMS":
                    var ids = root.GetProperty("itemIds").EnumerateArray().Select(e => e.GetInt32()).ToList();
                    Send(s, m, "{\"type\":\"QUEUE_ITEMS\",\"requestId\":" + id + ",\"items\":[" + string.Join(",", Queue.Where(q => ids.Contains(q.Id))
                        .Select(q => "{\"itemId\":" + q.Id + ",\"media\":{\"contentId\":\"" + q.Url + "\"}}")) + "]}"); break;
            }
        }
    }

    /// <summary>
    /// The 200000 ms DurationMs matches the fake's reported duration of 200 seconds.
    /// </summary>
    static CastItem Track(int n) => new() { Url = "C:\\Music\\track" + n + ".mp3", Title = "Track " + n, DurationMs = 200000,
        StreamUrl = "http://127.0.0.1:8080/stream/track" + n, ContentType = MediaTypes.ContentTypeFor("track.mp3") };

    static (CastCoordinator coordinator, List<CastStatusSnapshot> broadcasts, List<string> log, List<CastPlayReport> plays) Build(FakeReceiver fake, int tracks)
        => Build(fake, tracks, out _);

    /// <summary>
    /// ReadMusicBeeQueue ignores from and take and always returns tracks 1..tracks. The position is
    /// fixed at 12000 ms. Leaving MusicBee on a track is logged into plays with a "left on "
    /// prefix, which keeps it apart from RecordPlay reports.
    /// </summary>
    static (CastCoordinator coordinator, List<CastStatusSnapshot> broadcasts, List<string> log, List<CastPlayReport> plays) Build(FakeReceiver fake, int tracks, out CastCoordinator.Seams seams)
    {
        var broadcasts = new List<CastStatusSnapshot>();
        var log = new List<string>();
        var plays = new List<CastPlayReport>();
        seams = new CastCoordinator.Seams
        {
            OpenStream = r => new TcpClient(r.Address, r.Port).GetStream(),
            ReadMusicBeeQueue = (from, take) => Enumerable.Range(1, tracks).Select(Track).ToList(),
            IsMusicBeePlaying = () => true,
            ReadMusicBeePositionMs = item => 12000,
            PauseMusicBee = () => { },
            LeaveMusicBeeOn = placement => { lock (plays) plays.Add(new CastPlayReport { Url = "left on " + placement.Url, PositionMs = placement.PositionMs }); },
            RecordPlay = report => { lock (plays) plays.Add(report); return true; },
            Broadcast = s => { lock (broadcasts) broadcasts.Add(s); },
            Now = () => DateTime.UtcNow,
        };
        var coordinator = new CastCoordinator(seams, line => { lock (log) log.Add(line); });
        return (coordinator, broadcasts, log, plays);
    }

    static CastReceiver Speaker(FakeReceiver fake) => new() { Id = "speaker-1", Name = "Kitchen", Address = "127.0.0.1", Port = fake.Port };

    [Fact]
    public async Task StartPlaysMusicBeesQueueOnTheSpeakerThenPauseResumeAndStop()
    {
        using var fake = new FakeReceiver();
        var (coordinator, broadcasts, log, _) = Build(fake, 3);

        await coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5));
        // The receiver's item ids are asked for on the pool once its first status names the queue.
        for (int i = 0; i < 100 && coordinator.Status.CurrentItem == null; i++) await Task.Delay(50);
        var status = coordinator.Status;
        Assert.True(coordinator.IsActive, string.Join("\n", log));
        Assert.Equal("PLAYING", status.PlayerState);
        Assert.Equal(3, fake.Queue.Count);
        // The 12000 ms seam position is sent in QUEUE_LOAD as 12.0 seconds.
        Assert.Equal(12.0, fake.Time);
        Assert.True("Track 1" == status.CurrentItem?.Title, string.Join("\n", log));
        Assert.Contains("LAUNCH", fake.Seen);
        Assert.True(coordinator.OwnsReceiver("speaker-1"));

        await coordinator.PauseAsync();
        Assert.Equal("PAUSED", fake.State);
        await coordinator.PlayAsync();
        Assert.Equal("PLAYING", fake.State);

        await coordinator.StopAsync();
        Assert.False(coordinator.IsActive);
        Assert.False(fake.AppRunning);
        Assert.NotEmpty(broadcasts);
    }

    /// <summary>
    /// The current item is known only after the receiver's item ids arrive, so this polls for up to
    /// 100 × 50 ms = 5 s.
    /// </summary>
    static async Task StartedAsync(CastCoordinator coordinator, FakeReceiver fake)
    {
        await coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5));
        for (int i = 0; i < 100 && coordinator.Status.CurrentItem == null; i++) await Task.Delay(50);
    }

    [Fact]
    public async Task NextReportsTheTrackLeftWhereItWasAndStopReportsTheCurrentOneAbandoned()
    {
        using var fake = new FakeReceiver();
        var (coordinator, _, log, plays) = Build(fake, 3);
        await StartedAsync(coordinator, fake);

        await coordinator.NextAsync();
        Assert.True("Track 2" == coordinator.Status.CurrentItem?.Title, string.Join("\n", log));
        var left = Assert.Single(plays);
        Assert.Equal(Track(1).Url, left.Url);
        Assert.False(left.Abandoned);
        // The position starts at 12000 ms and grows with wall time until Next, so only a range is
        // pinned.
        Assert.InRange(left.PositionMs, 12000, 20000);

        await coordinator.SeekAsync(30000);
        Assert.Equal(30.0, fake.Time);
        await coordinator.StopAsync();
        // There are three reports: track 1 left by Next, track 2 abandoned by Stop, and MusicBee
        // left on track 2.
        Assert.Equal(3, plays.Count);
        Assert.Equal(Track(2).Url, plays[1].Url);
        Assert.True(plays[1].Abandoned);
        Assert.InRange(plays[1].PositionMs, 30000, 40000);
        // MusicBee is left on the track the speaker played, where it stopped.
        Assert.Equal("left on " + Track(2).Url, plays[2].Url);
        Assert.InRange(plays[2].PositionMs, 30000, 40000);
    }

    // MusicBee's queue as the Shell's seams read it: rows, the current one, play order and the hydrated window.
    static NativeCastQueueObservation Native(List<int> tracks, int version, int offset, int take, int current = 0)
    {
        // Every row's second field is passed as an empty string.
        var rows = tracks.Select(n => new NativeCastQueueSource(Track(n).Url, "")).ToList();
        var order = Enumerable.Range(0, tracks.Count).ToList();
        // The current row comes first and the others follow in order, then offset and take apply.
        // For example, tracks {1,2,3} with current 2, offset 0 and take 2 give rows 2 and 0.
        var window = order.Where(i => i != current).Prepend(current).Skip(offset).Take(take);
        var items = window.Select(i => { var t = Track(tracks[i]); t.MbIndex = i; return t; }).ToList();
        return new NativeCastQueueObservation("obs-" + version, version, current, rows, order, offset, items);
    }

    [Fact]
    public async Task NativeStartLoadsMusicBeesQueueAndTheMirrorSendsARowAddedLater()
    {
        using var fake = new FakeReceiver();
        var (coordinator, _, log, _) = Build(fake, 0, out var seams);
        var tracks = new List<int> { 1, 2, 3 };
        int version = 1;
        // The lambda captures tracks and version, so changing them later changes what the next
        // read reports.
        seams.ReadNativeQueueObservation = (expected, offset, take) => Native(tracks, version, offset, take);
        await StartedAsync(coordinator, fake);
        Assert.Equal(new[] { Track(1).Url, Track(2).Url, Track(3).Url }, coordinator.Status.Items.Select(i => i.Url));
        Assert.Equal(3, fake.Queue.Count);
        Assert.Contains(log, l => l.StartsWith("cast: native startup captured 3"));

        tracks.Add(4); version = 2;
        await coordinator.OnMusicBeeQueueChangedAsync();
        // The mirror sends the new row asynchronously, so this polls for up to 5 s.
        for (int i = 0; i < 100 && fake.Queue.Count < 4; i++) await Task.Delay(50);
        Assert.True(fake.Queue.Count == 4, string.Join("\n", log));
        // Only the stream URL prefix is pinned.
        Assert.StartsWith(Track(4).StreamUrl, fake.Queue[3].Url);
    }

    [Fact]
    public async Task PlayingAMusicBeeRowSelectsItsCopyOnTheSpeaker()
    {
        using var fake = new FakeReceiver();
        var (coordinator, _, log, _) = Build(fake, 0, out var seams);
        var tracks = new List<int> { 1, 2, 3 };
        int current = 0;
        seams.ReadNativeQueueObservation = (expected, offset, take) => Native(tracks, 1, offset, take, current);
        await coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5), TimeSpan.Zero, musicBeeOwned: true);
        for (int i = 0; i < 100 && coordinator.Status.CurrentItem == null; i++) await Task.Delay(50);

        // current is captured by the seam lambda, so the next observation reports row 2 as
        // current.
        current = 2;   // MusicBee's user double-clicks the third row
        var status = coordinator.Status;
        string request = CastRequestId.Create(status.AdmissionSequence);
        var receipt = await coordinator.PlayNativeAsync(status.SessionId, request, "obs-1", 2);
        Assert.True(fake.Queue.Find(q => q.Id == fake.Current).Url.StartsWith(Track(3).StreamUrl), string.Join("\n", log));
        Assert.Equal(fake.Current, receipt.SelectedItemId);
        Assert.Equal(CastSelectionOutcome.Acknowledged, receipt.SelectionOutcome);
        // A row MusicBee has but the speaker has not yet is inserted after the current item and played.
        tracks.Add(7); current = 3;
        status = coordinator.Status;
        var inserted = await coordinator.PlayNativeAsync(status.SessionId, CastRequestId.Create(status.AdmissionSequence), "obs-1", 3);
        Assert.True(fake.Queue.Find(q => q.Id == fake.Current).Url.StartsWith(Track(7).StreamUrl), string.Join("\n", log));
        Assert.Equal(fake.Current, inserted.SelectedItemId);
        // The inserted item lands directly after the item selected by the previous request.
        Assert.Equal(fake.Queue.FindIndex(q => q.Id == receipt.SelectedItemId) + 1, fake.Queue.FindIndex(q => q.Id == fake.Current));

        // The same request again is answered from the ledger, not sent twice.
        var again = await coordinator.PlayNativeAsync(status.SessionId, request, "obs-1", 2);
        Assert.Equal(CastQueueDecision.Duplicate, again.Decision);
        Assert.Equal(receipt.SelectedItemId, again.SelectedItemId);
    }

    [Fact]
    public async Task AConnectedIdleSpeakerPlaysMusicBeesCurrentRowOnPlay()
    {
        using var fake = new FakeReceiver();
        var (coordinator, _, log, _) = Build(fake, 0, out var seams);
        var tracks = new List<int> { 5, 6 };
        seams.ReadNativeQueueObservation = (expected, offset, take) => Native(tracks, 1, offset, take);
        // connectOnly leaves the queue unloaded until Play, which then loads MusicBee's rows.
        await coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5), TimeSpan.Zero, connectOnly: true, musicBeeOwned: true);
        Assert.True(coordinator.Status.IdlePlaybackAvailable, string.Join("\n", log));
        Assert.Empty(fake.Queue);

        await coordinator.PlayAsync();
        Assert.True(fake.State == "PLAYING", string.Join("\n", log));
        Assert.Equal(2, fake.Queue.Count);
        Assert.StartsWith(Track(5).StreamUrl, fake.Queue[0].Url);
        Assert.False(coordinator.Status.IdlePlaybackAvailable);
    }

    [Fact]
    public async Task AnOccupiedSpeakerIsTakenOverOnlyWithItsConfirmationFromTheSameCaller()
    {
        // ForeignApp makes the fake report another app running, so a start must ask for
        // confirmation.
        using var fake = new FakeReceiver { ForeignApp = true };
        var (coordinator, _, log, _) = Build(fake, 2);

        var asked = await Assert.ThrowsAsync<CastTakeoverException>(() => coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5), TimeSpan.Zero, callerContext: "phone"));
        Assert.Equal("CAST_TAKEOVER_REQUIRED", asked.Code);
        Assert.NotNull(asked.Confirmation);
        Assert.DoesNotContain("LAUNCH", fake.Seen);
        Assert.False(coordinator.IsActive);

        // The confirmation was issued to caller "phone", so presenting it as "laptop" is refused
        // without launching.
        var other = await Assert.ThrowsAsync<CastTakeoverException>(() => coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5), TimeSpan.Zero,
            takeoverConfirmation: asked.Confirmation, callerContext: "laptop"));
        Assert.Equal("CAST_TAKEOVER_INVALID", other.Code);
        Assert.DoesNotContain("LAUNCH", fake.Seen);

        await coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5), TimeSpan.Zero, takeoverConfirmation: asked.Confirmation, callerContext: "phone");
        Assert.True(coordinator.IsActive, string.Join("\n", log));
        Assert.Equal(2, fake.Queue.Count);
    }

    [Fact]
    public async Task RefusedLoadEndsTheStartAndFreesTheCoordinator()
    {
        using var fake = new FakeReceiver { LoadRefusal = "INVALID_REQUEST" };
        var (coordinator, _, log, _) = Build(fake, 2);

        // LoadRefusal makes QUEUE_LOAD answer LOAD_FAILED, which must fail the start before any
        // QUEUE_UPDATE is sent.
        await Assert.ThrowsAnyAsync<Exception>(() => coordinator.StartAsync(Speaker(fake), TimeSpan.FromSeconds(5)));
        Assert.False(coordinator.IsActive, string.Join("\n", log));
        Assert.DoesNotContain("QUEUE_UPDATE", fake.Seen);
    }
}
