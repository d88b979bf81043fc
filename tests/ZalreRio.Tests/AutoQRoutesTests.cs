/*
 * Drives the /autoq REST routes through a running RestServer on a loopback port, and checks the
 * engine's reaction, ban and connect rules directly. NewEngine builds a library of numbered tracks
 * with matching mood catalog entries and settings kept inside a temp folder. Call sends a raw
 * HTTP/1.1 request over a TcpClient and returns the status code and parsed JSON body. Route tests
 * give each server a free port and a new HubId before Start, then read results from the fake list,
 * the fake's tags and the response data.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZalreRio.Core;
using ZalreRio.REST;
using Xunit;

namespace ZalreRio.Tests;

// The /autoq routes through the hub's server, and the reaction rules the engine keeps.
public class AutoQRoutesTests
{
    static (AutoQEngine Engine, FakeAutoQApi Api, HubSettings Settings) NewEngine(int tracks)
    {
        string folder = Path.Combine(Path.GetTempPath(), "zalrerio-autoqr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var api = new FakeAutoQApi();
        var moods = new Dictionary<string, object>();
        for (int i = 0; i < tracks; i++)
        {
            // Even indices are Rock and odd ones Jazz, so t0 and t2 are Rock while t1 and t3 are
            // Jazz.
            api.Add("t" + i + ".mp3", "Artist " + i, i % 2 == 0 ? "Rock" : "Jazz");
            // Valence rises by 0.1 per track while arousal stays at 0.5, so the tracks differ in
            // mood only along valence.
            moods["t" + i + ".mp3"] = new Dictionary<string, object> { ["valence"] = 0.1 * i, ["arousal"] = 0.5, ["bpm"] = 120 };
        }
        File.WriteAllText(Path.Combine(folder, "mbxmoods.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["origin"] = new Dictionary<string, object> { ["generation"] = 1 }, ["tracks"] = moods
        }));
        // SettingsPath points into the temp folder so any settings the routes save stay inside it.
        var settings = new HubSettings { AutoQ = new AutoQSettings { Enabled = true }, SettingsPath = Path.Combine(folder, "settings.json") };
        return (new AutoQEngine(api, settings, folder, rng: new Random(3)), api, settings);
    }

    static (int Status, JsonElement Body) Call(RestServer server, string method, string path, string body = null)
    {
        // Binding to port 0 lets the system choose the local port.
        using var tcp = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
        tcp.Connect(IPAddress.Loopback, server.Settings.RestPort);
        var payload = Encoding.UTF8.GetBytes(body ?? "");
        // "Connection: close" makes the server end the stream after replying, which lets CopyTo
        // read to the end; Content-Length is the UTF-8 byte count of the body.
        var head = $"{method} {path} HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\n\r\n";
        var stream = tcp.GetStream();
        var bytes = Encoding.ASCII.GetBytes(head);
        stream.Write(bytes, 0, bytes.Length);
        stream.Write(payload, 0, payload.Length);
        var all = new MemoryStream();
        stream.CopyTo(all);
        var text = Encoding.UTF8.GetString(all.ToArray());
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // A status line such as "HTTP/1.1 200 OK" splits on spaces into "200" at index 1, and the
        // JSON body starts after the first blank line.
        return (int.Parse(text.Split(' ')[1]), JsonDocument.Parse(text.Substring(split + 4)).RootElement);
    }

    [Fact]
    public void Start_queues_from_the_library_status_reports_the_run_and_stop_ends_it()
    {
        var (engine, api, settings) = NewEngine(12);
        settings.RestPort = TestNet.FreePort();
        settings.HubId = Guid.NewGuid().ToString("N");
        // The engine is handed to the server through AutoQEngine before Start.
        using var server = new RestServer(settings, api) { AutoQEngine = engine };
        server.Start();

        var start = Call(server, "POST", "/autoq/start", "{\"mode\":\"autopilot\"}");
        Assert.Equal(200, start.Status);
        Assert.Equal("autopilot", start.Body.GetProperty("data").GetProperty("mode").GetString());
        Assert.Equal(5, api.List.Count);
        Assert.All(api.List, u => Assert.True(api.Library.ContainsKey(u)));

        var status = Call(server, "GET", "/autoq/status").Body.GetProperty("data");
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.Equal("autopilot", status.GetProperty("mode").GetString());
        // Twelve tracks minus the five just queued leaves seven.
        Assert.Equal(7, status.GetProperty("eligibleCount").GetInt32()); // the five queued are gated out

        Assert.Equal(200, Call(server, "POST", "/autoq/stop").Status);
        var after = Call(server, "GET", "/autoq/status").Body.GetProperty("data");
        Assert.False(after.GetProperty("enabled").GetBoolean());
        Assert.Equal("off", after.GetProperty("mode").GetString());
    }

    [Fact]
    public void Dice_rolls_an_album_from_the_library_index_the_server_hands_on()
    {
        var (engine, api, settings) = NewEngine(3);
        // Every track shares the album "Loop", so any roll must return it.
        foreach (var tags in api.Library.Values) tags["Album"] = "Loop";
        settings.RestPort = TestNet.FreePort();
        settings.HubId = Guid.NewGuid().ToString("N");
        using var server = new RestServer(settings, api) { AutoQEngine = engine };
        server.Start();

        var dice = Call(server, "POST", "/autoq/dice", "{}"); // the first roll starts the index build
        // Up to 50 retries 100 ms apart, about five seconds, give the index build time to finish.
        for (int i = 0; i < 50 && dice.Status != 200; i++) { Thread.Sleep(100); dice = Call(server, "POST", "/autoq/dice", "{}"); }
        Assert.Equal(200, dice.Status);
        Assert.Equal("Loop", dice.Body.GetProperty("data").GetProperty("album").GetString());
        // 'default' is a documented value for each knob: it falls back like an absent one.
        Assert.Equal(200, Call(server, "POST", "/autoq/dice", "{\"scope\":\"default\",\"onPress\":\"default\",\"rolls\":\"default\"}").Status);
    }

    [Fact]
    public void Clear_mood_tags_erases_the_mood_field_only_while_the_circuit_breaker_lets_tags_be_written()
    {
        var (engine, api, settings) = NewEngine(2);
        foreach (var tags in api.Library.Values) tags["Mood"] = "Calm";
        settings.AutoQ.MoodTagField = "Mood";
        // With tag writes disabled, the clear route is expected to report zero and leave every
        // Mood tag as it was.
        settings.MoodTagWriteDisabled = true;
        settings.RestPort = TestNet.FreePort();
        settings.HubId = Guid.NewGuid().ToString("N");
        using var server = new RestServer(settings, api) { AutoQEngine = engine };
        server.Start();

        Assert.Equal(0, Call(server, "POST", "/autoq/clear-mood-tags", "{}").Body.GetProperty("data").GetProperty("tagsCleared").GetInt32());
        Assert.All(api.Library.Values, tags => Assert.Equal("Calm", tags["Mood"]));

        settings.MoodTagWriteDisabled = false;
        // Once writes are allowed again, both tracks' Mood tags are cleared to empty strings.
        Assert.Equal(2, Call(server, "POST", "/autoq/clear-mood-tags", "{}").Body.GetProperty("data").GetProperty("tagsCleared").GetInt32());
        Assert.All(api.Library.Values, tags => Assert.Equal("", tags["Mood"]));
    }

    [Fact]
    public void Reactions_ban_count_per_guest_and_move_the_artist_and_genre()
    {
        var (engine, _, _) = NewEngine(4);

        double before = engine.ScoreTrack("t2.mp3");
        engine.OnReaction("t2.mp3", ReactionType.Fire, "Ann");
        // The reaction influence lifts both the artist and the genre, so Rock's t0 is expected to
        // outscore Jazz's t1.
        engine.AddReactionInfluence(ReactionType.Fire, "Artist 2", "Rock");
        Assert.True(engine.ScoreTrack("t2.mp3") > before);
        Assert.True(engine.ScoreTrack("t0.mp3") > engine.ScoreTrack("t1.mp3")); // same genre as the liked track

        // A single Ban reaction from one guest is enough to ban t3, while t2, which only drew
        // Fire, stays unbanned.
        engine.OnReaction("t3.mp3", ReactionType.Ban, "Bo");
        engine.OnReaction("t3.mp3", ReactionType.Dislike, "Ann");
        Assert.True(engine.IsTrackBanned("t3.mp3"));
        Assert.False(engine.IsTrackBanned("t2.mp3"));
        // Three reactions in all: Fire from Ann, Ban from Bo and Dislike from Ann.
        Assert.Equal(3, engine.TotalReactionCount);
        var guests = engine.GetGuestStats();
        Assert.Equal(2, guests["Ann"].TotalReactions);
        Assert.Equal(1, guests["Ann"].DislikeCount);
        Assert.Equal(1, guests["Bo"].BanCount);
        // t3 leads with two reactions against t2's one.
        Assert.Equal(("t3.mp3", 2), engine.GetTopTracks(1)[0]);
        Assert.Equal(new[] { "t3.mp3", "t3.mp3" }, engine.GetReactions("t3.mp3", 10).Select(r => r.TrackUrl));
    }

    [Fact]
    public void Connect_fills_between_two_or_three_queued_tracks_and_refuses_other_shapes()
    {
        var (engine, api, _) = NewEngine(10);
        // With t0 current, only t9 lies ahead, which is not a shape the connect accepts, and the
        // list is left unchanged.
        api.List.AddRange(new[] { "t0.mp3", "t9.mp3" });
        api.Current = 0;
        Assert.Equal("QUEUE_SHAPE", engine.ConnectFromQueue(null, 5, null).ErrorCode); // one track ahead
        Assert.Equal(new[] { "t0.mp3", "t9.mp3" }, api.List);

        // Current stays 0, so t5 becomes the playing track, with t0 and t9 as the two ends of the
        // bridge.
        api.List.Insert(0, "t5.mp3"); // playing t5; t0 and t9 ahead
        var outcome = engine.ConnectFromQueue(null, 5, null);
        Assert.Null(outcome.ErrorCode);
        // Five tracks run from t0 to t9, so the connect is expected to report the two original
        // tracks as replaced.
        Assert.Equal(2, outcome.Replaced);
        Assert.Equal(api.List.Skip(1), outcome.Tracks.Select(t => t.Url));
        Assert.Equal(5, api.List.Count - 1);
        Assert.Equal("t0.mp3", api.List[1]);
        Assert.Equal("t9.mp3", api.List.Last());
        // The playing track is never reused inside the bridge.
        Assert.DoesNotContain("t5.mp3", api.List.Skip(1));
    }
}
