/*
 * Starts a RestServer on a free loopback port with a mocked MusicBee API and drives it over raw
 * TCP, so each request can come from a chosen loopback source address. Start builds the settings,
 * lets a test change them before the server is built, and checks that it listens. Call writes one
 * HTTP/1.1 request, reads until the server closes the connection, and returns the status with the
 * parsed JSON body; Code reads error.code from that body. The tests cover refusals for remote,
 * banned, foreign-origin, read-only-key and unsigned callers, one route per handler group, the
 * WebSocket ticket and a broadcast push. HubServerTests instead loads the built plugin into
 * MusicBeeHost and checks that a queue edit made there reaches a /ws client.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Moq;
using ZalreRio.Core;
using ZalreRio.REST;
using ZalreRio.REST.Handlers;
using Xunit;

namespace ZalreRio.Tests;

// The hub's REST server on a loopback port: its pipeline's refusals, a route of each handler group,
// and the WebSocket push. A "remote" peer is a client bound to another loopback address (127.0.0.2).
public class RestServerTests
{

    /// <summary>
    /// The configure callback runs before the RestServer is constructed, so settings such as
    /// AllowRemoteConnections, BannedPeers or ApiKeys are in force from the first request; each
    /// call takes a fresh free port and a random HubId so servers from different tests don't share
    /// either.
    /// </summary>
    static RestServer Start(Action<HubSettings> configure = null)
    {
        var settings = new HubSettings { RestPort = TestNet.FreePort(), HubId = Guid.NewGuid().ToString("N") };
        configure?.Invoke(settings);
        var server = new RestServer(settings, new Mock<IMusicBeeApi>().Object);
        server.Start();
        Assert.True(server.IsListening);
        return server;
    }

    // One HTTP/1.1 exchange from the given loopback source address.
    static (int Status, JsonElement Body) Call(RestServer server, string method, string path, string from = "127.0.0.1",
        string body = null, params (string Name, string Value)[] headers)
    {
        using var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        tcp.Connect(IPAddress.Loopback, server.Settings.RestPort);
        var payload = Encoding.UTF8.GetBytes(body ?? "");
        // Connection: close makes the server end the connection after its reply, which is what
        // lets ReadToEnd below return with the whole response.
        var head = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: localhost:{server.Settings.RestPort}\r\nConnection: close\r\n");
        // The content headers are sent only when a body is given: a null body sends none, while an
        // empty string sends Content-Length: 0.
        if (body != null) head.Append($"Content-Type: application/json\r\nContent-Length: {payload.Length}\r\n");
        foreach (var (name, value) in headers) head.Append($"{name}: {value}\r\n");
        head.Append("\r\n");
        var stream = tcp.GetStream();
        var bytes = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(bytes, 0, bytes.Length);
        stream.Write(payload, 0, payload.Length);
        var reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        // The status is the second space-separated token of the status line, so a reply starting
        // "HTTP/1.1 403 Forbidden" gives 403.
        int status = int.Parse(reply.Split(' ')[1]);
        // The body begins after the first blank line; an empty body yields a default JsonElement,
        // and reading a property from that throws.
        var text = reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
        return (status, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>
    /// Reads error.code from the error envelope; it throws when the reply has no body or no error
    /// object, so it is used only on refused replies.
    /// </summary>
    static string Code((int Status, JsonElement Body) reply) => reply.Body.GetProperty("error").GetProperty("code").GetString();

    [Fact]
    public void RemoteCallsAreRefusedWhenRemoteIsOffOrThePeerIsBanned()
    {
        using (var server = Start())
        {
            Assert.Equal(200, Call(server, "GET", "/sync/status").Status);
            var remote = Call(server, "GET", "/sync/status", from: "127.0.0.2");
            Assert.Equal(403, remote.Status);
            Assert.Equal("REMOTE_DISABLED", Code(remote));
        }
        using (var server = Start(s => { s.AllowRemoteConnections = true; s.BannedPeers = new[] { "127.0.0.2" }; }))
        {
            var banned = Call(server, "GET", "/sync/status", from: "127.0.0.2");
            Assert.Equal(403, banned.Status);
            Assert.Equal("CLIENT_BANNED", Code(banned));
            Assert.Equal(200, Call(server, "GET", "/sync/status", from: "127.0.0.3").Status);
            // A POST carrying a foreign Origin header is refused even from a peer that is neither
            // local nor banned.
            var foreign = Call(server, "POST", "/sync/start", "127.0.0.3", "{}", ("Origin", "http://example.invalid"));
            Assert.Equal(403, foreign.Status);
            Assert.Equal("ORIGIN_REFUSED", Code(foreign));
        }
    }

    [Fact]
    public void ReadOnlyKeyMayReadButNotWriteAndAnUnkeyedRemoteIsChallenged()
    {
        // The record holds BasicAuthCredential.Hash of the secret, while the requests below send
        // the plain secret in X-Api-Key.
        var key = new ApiKeyRecord { Name = "viewer", Hash = BasicAuthCredential.Hash("ro-secret"), Capability = ApiKeyCapability.Read };
        using var server = Start(s => { s.AllowRemoteConnections = true; s.ApiKeys.Add(key); });

        Assert.Equal(200, Call(server, "GET", "/sync/status", "127.0.0.2", null, ("X-Api-Key", "ro-secret")).Status);
        // The same key on a write route gets API_KEY_READ_ONLY rather than an auth error, so the
        // key is recognised and only its Read capability is too narrow.
        var write = Call(server, "POST", "/sync/start", "127.0.0.2", "{}", ("X-Api-Key", "ro-secret"));
        Assert.Equal(403, write.Status);
        Assert.Equal("API_KEY_READ_ONLY", Code(write));
        // With no key at all the remote caller gets 401 AUTH_REQUIRED instead of 403, which asks
        // the client to supply credentials.
        var unkeyed = Call(server, "GET", "/sync/status", "127.0.0.2");
        Assert.Equal(401, unkeyed.Status);
        Assert.Equal("AUTH_REQUIRED", Code(unkeyed));
    }

    [Fact]
    public void UnsignedRemoteCallOnASacRouteNeverReachesItsHandler()
    {
        using var server = Start(s => s.AllowRemoteConnections = true);
        int ran = 0;
        // A counting handler on SacGate.ExitRoute shows whether the pipeline ever let the request
        // through to it.
        server.Routes.Post(SacGate.ExitRoute, (req, res) => { ran++; ResponseHelper.SendSuccess(res, "exiting"); });

        // The request uses the /api/v1-prefixed form of the route; the assertion accepts 401 or
        // 403 but requires SacGate.RequiredCode.
        var remote = Call(server, "POST", "/api/v1" + SacGate.ExitRoute, "127.0.0.2", "{}");
        Assert.True(remote.Status == 401 || remote.Status == 403);
        Assert.Equal(SacGate.RequiredCode, Code(remote));
        Assert.Equal(0, ran);
        // A local caller with no signature reaches the handler on the unprefixed path, so the
        // count goes from 0 to 1.
        Assert.Equal(200, Call(server, "POST", SacGate.ExitRoute, body: "{}").Status);
        Assert.Equal(1, ran);
    }

    [Fact]
    public void EachHandlerGroupAnswersThroughTheTable()
    {
        using var server = Start();
        // One GET per handler group, including one /api/v1 path; each reply must be something
        // other than 404 and carry a success property, whatever its value.
        foreach (var path in new[] { "/sync/status", "/shuffle/status", "/banlist", "/influences", "/actions", "/undo",
                     "/charms/capabilities", "/listen-here/holder", "/pending", "/settings/skin", "/debug/clouseau/status", "/search/history",
                     "/api/v1/sync/peers" })
        {
            var reply = Call(server, "GET", path);
            Assert.True(reply.Status != 404 && reply.Body.TryGetProperty("success", out _), path + " answered " + reply.Status);
        }
        var missing = Call(server, "GET", "/no/such/route");
        Assert.Equal(404, missing.Status);
        Assert.Equal("NOT_FOUND", Code(missing));
        // The ticket route gets an empty body, which Call still sends with Content-Length: 0, and
        // must answer a non-empty data.ticket.
        var ticket = Call(server, "POST", "/ws/ticket", body: "");
        Assert.False(string.IsNullOrEmpty(ticket.Body.GetProperty("data").GetProperty("ticket").GetString()));
    }

    [Fact]
    public async Task WebSocketClientReceivesBroadcastEvents()
    {
        using var server = Start();
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Settings.RestPort}/ws"), CancellationToken.None);
        // ConnectAsync can return before the server has registered the socket, so the count is
        // polled up to 100 times 20 ms apart, about two seconds, before broadcasting.
        for (int i = 0; i < 100 && server.Broadcaster.ConnectedClientCount == 0; i++) await Task.Delay(20);
        Assert.Equal(1, server.Broadcaster.ConnectedClientCount);

        server.Broadcaster.BroadcastEvent("QueueChanged", new { action = "add", index = 0, totalTracks = 3 });
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(5000);
        // One ReceiveAsync must hold the whole message in the 4096-byte buffer; the 5-second token
        // stops the test from hanging if nothing is pushed.
        var got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
        var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count)).RootElement;
        Assert.Equal("QueueChanged", message.GetProperty("event").GetString());
        Assert.Equal(3, message.GetProperty("data").GetProperty("totalTracks").GetInt32());
    }
}

// The server as the plugin starts it in the MusicBee stand-in: a queue edit in MusicBee reaches a /ws client.
[Collection("Plugin start")]
public class HubServerTests
{
    [Fact]
    public async Task ThePluginsServerAnswersAndPushesQueueEditsToItsSockets()
    {
        // Fresh temp folders for music and storage on each run; a.mp3 holds plain text, since only
        // its path is queued.
        string music = Path.Combine(Path.GetTempPath(), "zalrerio-music-" + Guid.NewGuid().ToString("N"));
        string storage = Path.Combine(Path.GetTempPath(), "zalrerio-hub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(music);
        File.WriteAllText(Path.Combine(music, "a.mp3"), "not audio");
        int port = TestNet.FreePort();
        // The settings are saved at HubSettings.PathFor(storage) so the plugin started from that
        // storage listens on the chosen free port.
        Assert.True(new HubSettings { RestPort = port }.Save(HubSettings.PathFor(storage)));

        using var host = new MusicBeeStandIn.MusicBeeHost(music, storage);
        var plugin = host.LoadPlugin(typeof(HubSettings).Assembly.Location);
        host.Notify("PluginStartup");
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        string storagePath = null;
        // The plugin's server may still be starting after PluginStartup, so the storage-path route
        // is retried up to 100 times, 100 ms apart, while the request fails.
        for (int i = 0; i < 100 && storagePath == null; i++)
        {
            try { storagePath = JsonDocument.Parse(await http.GetStringAsync("/api/v1/settings/storage-path")).RootElement.GetProperty("data").ToString(); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        // The reported path must contain the temp folder's name, showing the plugin took the
        // storage handed to MusicBeeHost.
        Assert.Contains(Path.GetFileName(storage), storagePath);

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), CancellationToken.None);
        // Queuing one file through the host must push a QueueChanged event whose totalTracks is 1.
        Assert.True(host.NowPlayingList_QueueFilesLast(new[] { Path.Combine(music, "a.mp3") }));
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(5000);
        var got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
        var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count)).RootElement;
        Assert.Equal("QueueChanged", message.GetProperty("event").GetString());
        Assert.Equal(1, message.GetProperty("data").GetProperty("totalTracks").GetInt32());

        host.Close();
        // Close is found by reflection and its enum argument is parsed from the name
        // MusicBeeClosing using the method's own parameter type, after the host itself is closed.
        var close = plugin.Instance.GetType().GetMethod("Close")!;
        close.Invoke(plugin.Instance, new[] { Enum.Parse(close.GetParameters()[0].ParameterType, "MusicBeeClosing") });
    }
}
