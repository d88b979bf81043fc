/*
 * Starts a RestServer with fresh HubSettings on a free loopback port. The tests talk to it with
 * hand-written HTTP/1.1 requests over raw TCP, so they can pick the source address and read
 * status, headers and body bytes exactly. They cover identity and capability answers, and cast
 * status and gated routes that refuse a caller not on 127.0.0.1. They also cover player and
 * library routes backed by a Moq IMusicBeeApi, byte-range streaming with its refusals, and ending
 * a stream in progress.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Moq;
using PRIVIVIK;
using ZalreRio.Core;
using ZalreRio.REST;
using Xunit;

namespace ZalreRio.Tests;

// The /system, /app, /player, /library/file and /stream routes through the hub's server on a loopback port.
public class HubRoutesTests
{
    /// <summary>
    /// The configure callback runs before the server is built, and each call gets a new HubId.
    /// </summary>
    static RestServer Start(Mock<IMusicBeeApi> api, Action<HubSettings> configure = null, PartyModeState party = null)
    {
        int port = TestNet.FreePort();
        var settings = new HubSettings { RestPort = port, HubId = Guid.NewGuid().ToString("N") };
        configure?.Invoke(settings);
        var server = new RestServer(settings, api.Object, party: party);
        server.Start();
        return server;
    }

    // One HTTP/1.1 exchange; the reply's status, headers and body bytes.
    static (int Status, string Head, byte[] Body) Raw(RestServer server, string method, string path, string from = "127.0.0.1",
        string body = null, params (string Name, string Value)[] headers)
    {
        using var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        tcp.Connect(IPAddress.Loopback, server.Settings.RestPort);
        var payload = Encoding.UTF8.GetBytes(body ?? "");
        // Connection: close makes the server end the socket after replying, so copying the stream
        // to its end collects the whole reply.
        var head = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n");
        // Content-Length is sent only with a body, and any extra headers follow it.
        if (body != null) head.Append($"Content-Type: application/json\r\nContent-Length: {payload.Length}\r\n");
        foreach (var (name, value) in headers) head.Append($"{name}: {value}\r\n");
        var stream = tcp.GetStream();
        // The blank line ends the header block, and the body bytes are written after it.
        var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
        stream.Write(bytes, 0, bytes.Length);
        stream.Write(payload, 0, payload.Length);
        var all = new MemoryStream();
        stream.CopyTo(all);
        var reply = all.ToArray();
        // Scans for the first CRLF CRLF, which separates headers from body, and the body starts
        // four bytes past it. The status is the second word of the status line, for example 206
        // from "HTTP/1.1 206 Partial Content".
        int split = 0;
        while (!(reply[split] == '\r' && reply[split + 1] == '\n' && reply[split + 2] == '\r' && reply[split + 3] == '\n')) split++;
        string headText = Encoding.ASCII.GetString(reply, 0, split);
        return (int.Parse(headText.Split(' ')[1]), headText, reply.Skip(split + 4).ToArray());
    }

    static JsonElement Json(byte[] body) => JsonDocument.Parse(body).RootElement;
    /// <summary>
    /// Reads error.code from the JSON error reply.
    /// </summary>
    static string Code(byte[] body) => Json(body).GetProperty("error").GetProperty("code").GetString();

    [Fact]
    public void SystemRoutesNameTheHubAndItsFeatures()
    {
        using var server = Start(new Mock<IMusicBeeApi>());
        var ping = Raw(server, "GET", "/api/v1/ping");
        Assert.True(PingIdentity.IsZalrerio(Encoding.UTF8.GetString(ping.Body)));
        var caps = Json(Raw(server, "GET", "/system/capabilities").Body).GetProperty("data");
        Assert.Contains("rest-api", caps.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
        var features = Json(Raw(server, "GET", "/system/features").Body).GetProperty("data");
        Assert.False(features.TryGetProperty("lanBase", out var lan) && lan.ValueKind == JsonValueKind.String); // remote connections are off
        Assert.False(features.GetProperty("transcode").GetBoolean());
        // The reply must start with the PNG signature bytes, and without a url parameter the route
        // answers 400.
        var qr = Raw(server, "GET", "/system/qr?url=" + Uri.EscapeDataString("http://hub.local:8080/"));
        Assert.Equal(200, qr.Status);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, qr.Body.Take(4).ToArray());
        Assert.Equal(400, Raw(server, "GET", "/system/qr").Status);
    }

    [Fact]
    public void CastStatusAdmitsTheSpeakerAndGatedRoutesRefuseAnUnsignedRemote()
    {
        using var server = Start(new Mock<IMusicBeeApi>(), s => s.AllowRemoteConnections = true);
        var speaker = IPAddress.Parse("127.0.0.9");
        // A caststatus from loopback that names a receiver admits that receiver's address for
        // stream requests.
        var on = Raw(server, "POST", "/system/events/caststatus", body: "{\"active\":true,\"receiver\":{\"name\":\"Den\",\"address\":\"127.0.0.9\"}}");
        Assert.True(Json(on.Body).GetProperty("data").GetProperty("speakerAdmitted").GetBoolean());
        Assert.True(server.CastAllowance.Allows(speaker, "GET", "/stream/x"));
        // Turning casting off withdraws the admission.
        var off = Raw(server, "POST", "/system/events/caststatus", body: "{\"active\":false,\"receiver\":{\"address\":\"127.0.0.9\"}}");
        Assert.False(Json(off.Body).GetProperty("data").GetProperty("speakerAdmitted").GetBoolean());
        Assert.False(server.CastAllowance.Allows(speaker, "GET", "/stream/x"));
        Assert.Equal(400, Raw(server, "POST", "/system/events/caststatus", body: "{not json").Status);

        foreach (var path in new[] { "/system/events/caststatus", SacGate.OpenSettingsRoute, SacGate.RestartRoute, SacGate.ExitRoute })
        {
            var remote = Raw(server, "POST", path, "127.0.0.2", "{\"active\":true,\"receiver\":{\"address\":\"127.0.0.2\"}}");
            Assert.True(remote.Status == 401 || remote.Status == 403, path + " answered " + remote.Status);
            Assert.Equal(SacGate.RequiredCode, Code(remote.Body));
        }
        // The refused caststatus admitted nobody.
        Assert.Null(server.CastAllowance.Current);

        // With no OpenSettings handler the route answers 503. Once a handler is set, it answers
        // 200 and calls the handler once.
        Assert.Equal(503, Raw(server, "POST", SacGate.OpenSettingsRoute, body: "{}").Status);
        int opened = 0;
        server.OpenSettings = () => opened++;
        Assert.Equal(200, Raw(server, "POST", SacGate.OpenSettingsRoute, body: "{}").Status);
        Assert.Equal(1, opened);
    }

    [Fact]
    public void PlayerRoutesPauseAndCountReportedPlays()
    {
        var api = new Mock<IMusicBeeApi>();
        // Only the calls set up here return data, and the mock gives default values for anything
        // else.
        api.Setup(a => a.Player_GetPlayState()).Returns(PlayState.Playing);
        api.Setup(a => a.Player_PlayPause()).Returns(true);
        api.Setup(a => a.Library_GetFileProperty("/m/a.mp3", FilePropertyType.Kind)).Returns("MPEG audio file");
        api.Setup(a => a.Library_GetFileProperty("/m/a.mp3", FilePropertyType.Duration)).Returns("3:05");
        api.Setup(a => a.Library_GetFileTag("/m/a.mp3", MetaDataType.TrackTitle)).Returns("Song");
        api.Setup(a => a.Player_UpdatePlayStatistics("/m/a.mp3", It.IsAny<PlayStatisticType>(), false)).Returns(true);
        using var server = Start(api);

        Assert.Equal("playing", Json(Raw(server, "GET", "/player/status").Body).GetProperty("data").GetProperty("state").GetString());
        // The pause route goes through Player_PlayPause, which must be called exactly once.
        Assert.Equal(200, Raw(server, "POST", "/player/pause", body: "{}").Status);
        api.Verify(a => a.Player_PlayPause(), Times.Once);

        var track = Json(Raw(server, "GET", "/library/file/" + Uri.EscapeDataString("/m/a.mp3")).Body).GetProperty("data");
        Assert.Equal("Song", track.GetProperty("title").GetString());
        // The duration property 3:05 is 185 s, reported as 185000 ms.
        Assert.Equal(185000, track.GetProperty("duration").GetInt64());
        Assert.Equal(404, Raw(server, "GET", "/library/file/" + Uri.EscapeDataString("/m/none.mp3")).Status);

        // 100000 ms heard of 185000 counts as a play.
        var heard = Json(Raw(server, "POST", "/player/report-play", body: "{\"url\":\"/m/a.mp3\",\"positionMs\":100000,\"durationMs\":185000}").Body);
        Assert.Equal("play", heard.GetProperty("data").GetProperty("counted").GetString());
        // An abandoned report at 5000 ms counts as a skip.
        var left = Json(Raw(server, "POST", "/player/report-play", body: "{\"url\":\"/m/a.mp3\",\"positionMs\":5000,\"durationMs\":185000,\"abandoned\":true}").Body);
        Assert.Equal("skip", left.GetProperty("data").GetProperty("counted").GetString());
        // The same early position without abandoned records nothing, which the Times.Once checks
        // below confirm.
        var early = Json(Raw(server, "POST", "/player/report-play", body: "{\"url\":\"/m/a.mp3\",\"positionMs\":5000,\"durationMs\":185000}").Body);
        Assert.False(early.GetProperty("data").GetProperty("recorded").GetBoolean());
        api.Verify(a => a.Player_UpdatePlayStatistics("/m/a.mp3", PlayStatisticType.IncreasePlayCount, false), Times.Once);
        api.Verify(a => a.Player_UpdatePlayStatistics("/m/a.mp3", PlayStatisticType.IncreaseSkipCount, false), Times.Once);
        // A body without url is refused with 400. With play-count updates disabled, even a full
        // report answers 403.
        Assert.Equal(400, Raw(server, "POST", "/player/report-play", body: "{}").Status);
        server.Settings.ApiDisablePlayCountUpdates = true;
        Assert.Equal(403, Raw(server, "POST", "/player/report-play", body: "{\"url\":\"/m/a.mp3\",\"positionMs\":100000}").Status);
    }

    [Fact]
    public void StreamServesRangesAndRefusesWhatItMayNotServe()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zr-stream-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "a b.mp3"), wma = Path.Combine(dir, "c.wma");
        // A 1000-byte file of i*7 wrapped to 0–255, so a wrong offset gives different bytes. The
        // space in "a b.mp3" checks that the escaped path is decoded.
        var content = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, content);
        File.WriteAllBytes(wma, content);
        var api = new Mock<IMusicBeeApi>();
        api.Setup(a => a.Library_GetFileProperty(file, FilePropertyType.Kind)).Returns("MPEG audio file");
        api.Setup(a => a.Library_GetFileProperty(wma, FilePropertyType.Kind)).Returns("Windows Media Audio");
        var party = new PartyModeState();
        using var server = Start(api, party: party);
        string path = "/stream/" + Uri.EscapeDataString(file);
        try
        {
            var whole = Raw(server, "GET", path);
            Assert.Equal(200, whole.Status);
            Assert.Equal(content, whole.Body);
            Assert.Contains("Accept-Ranges: bytes", whole.Head);

            // Range 10-19 is inclusive: ten bytes, status 206, Content-Range 10-19/1000.
            var middle = Raw(server, "GET", path, headers: ("Range", "bytes=10-19"));
            Assert.Equal(206, middle.Status);
            Assert.Contains("Content-Range: bytes 10-19/1000", middle.Head);
            Assert.Equal(content.Skip(10).Take(10).ToArray(), middle.Body);
            // A suffix range bytes=-5 gives the last five bytes, 995–999, and an end past the file
            // is cut back to 999.
            Assert.Equal(content.Skip(995).ToArray(), Raw(server, "GET", path, headers: ("Range", "bytes=-5")).Body);
            Assert.Equal(content.Skip(990).ToArray(), Raw(server, "GET", path, headers: ("Range", "bytes=990-5000")).Body);
            var outside = Raw(server, "GET", path, headers: ("Range", "bytes=1000-"));
            Assert.Equal(416, outside.Status);
            Assert.Contains("Content-Range: bytes */1000", outside.Head);
            Assert.Equal(200, Raw(server, "GET", path, headers: ("Range", "bytes=0-1,5-6")).Status); // several ranges: the whole file

            Assert.Equal(404, Raw(server, "GET", "/stream/" + Uri.EscapeDataString(Path.Combine(dir, "none.mp3"))).Status);
            // With compat=1 the WMA file answers 503 TRANSCODE_FAILED here, while the mp3 is
            // served as it is.
            var convert = Raw(server, "GET", "/stream/" + Uri.EscapeDataString(wma) + "?compat=1");
            Assert.Equal(503, convert.Status);
            Assert.Equal("TRANSCODE_FAILED", Code(convert.Body));
            Assert.Equal(200, Raw(server, "GET", path + "?compat=1").Status); // a file that needs no conversion plays as it is

            // While party mode runs, streaming is refused with 404 until PartyAllowStreaming is
            // set. After party mode stops, DisableStreaming refuses it as well.
            party.Start("1111", "2222");
            Assert.Equal(404, Raw(server, "GET", path).Status);
            server.Settings.PartyAllowStreaming = true;
            Assert.Equal(200, Raw(server, "GET", path).Status);
            party.Stop();
            server.Settings.DisableStreaming = true;
            Assert.Equal(404, Raw(server, "GET", path).Status);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ClientManagementEndsAStreamInProgress()
    {
        string file = Path.Combine(Path.GetTempPath(), "zr-end-" + Guid.NewGuid().ToString("N") + ".mp3");
        // 64 << 20 is 67108864 bytes, far more than one read returns, so the transfer is still
        // going when it is ended.
        File.WriteAllBytes(file, new byte[64 << 20]);
        var api = new Mock<IMusicBeeApi>();
        api.Setup(a => a.Library_GetFileProperty(file, FilePropertyType.Kind)).Returns("MPEG audio file");
        using var server = Start(api);
        try
        {
            using var tcp = new TcpClient("127.0.0.1", server.Settings.RestPort);
            var stream = tcp.GetStream();
            // Without Connection: close, the body is read in chunks rather than to the end in one
            // go.
            var get = Encoding.ASCII.GetBytes($"GET /stream/{Uri.EscapeDataString(file)} HTTP/1.1\r\nHost: localhost\r\n\r\n");
            stream.Write(get, 0, get.Length);
            var buffer = new byte[81920];
            // The first chunk must begin with the 200 status line.
            long read = stream.Read(buffer, 0, buffer.Length);
            Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(buffer));
            // What the dialog's "End current transfers" calls, once the stream shows in the client's row.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (server.Clients.EndCurrentTransfers("127.0.0.1") == 0 && DateTime.UtcNow < until) Thread.Sleep(50);
            // The poll above retries every 50 ms, for at most 10 s, while EndCurrentTransfers
            // returns 0.
            int n;
            // Reads until the socket closes or fails, and the total must fall short of the file's
            // size.
            try { while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) read += n; } catch (IOException) { }
            Assert.True(read < 64 << 20, read + " bytes read");
        }
        finally { File.Delete(file); }
    }
}
