using System.Net;
using System.Net.Sockets;
using System.Text;
using PRIVIVIK;
using ZalreRio.Shell;
using ZalreRio.Shell.Smtc;
using Xunit;

namespace ZalreRio.Tests;

// The Shell's /meta gates as its listener joins them: who may end the Shell, and what /meta/notify takes.
public class ShellMetaGateTests
{
    /// <summary>
    /// The 32-byte signing key for the notify checks.
    /// </summary>
    static readonly byte[] Secret = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");

    // One raw HTTP request from a chosen local address: 127.0.0.5 is "remote" to a listener on 127.0.0.1.
    static (int Status, string Body) Send(string from, int port, string method, string path, string body)
    {
        // Binds the client to the chosen loopback address; port 0 lets the system pick.
        using var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        tcp.Connect(IPAddress.Loopback, port);
        var bytes = Encoding.UTF8.GetBytes(body);
        var stream = tcp.GetStream();
        // Connection: close makes the server end the stream, so ReadToEnd returns.
        var head = Encoding.ASCII.GetBytes($"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(bytes, 0, bytes.Length);
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        // The status is the second token of "HTTP/1.1 403 ...", and the body follows the first
        // blank line.
        return (int.Parse(text.Split(' ')[1]), text.Substring(text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
    }

    [Fact]
    public void ExitIsTakenFromLoopbackAndExitOrStartRefusedFromElsewhere()
    {
        var port = TestNet.FreePort();
        var config = new ShellConfig { Port = TestNet.FreePort() };
        config.Smtc.Port = port;
        using var bridge = new BridgeHost(config);
        using var server = new ShellServer(port, new SmtcEndpointHandler(config, bridge, () => null));
        server.Start();
        // The exit route signals this named event. ManualReset keeps it set once signalled.
        using var shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, Program.ShutdownEventName);

        var ping = Send("127.0.0.1", port, "GET", "/meta/ping", "");
        Assert.Equal(200, ping.Status);
        Assert.Contains("\"service\":\"ZalreRio.Shell\"", ping.Body);

        var start = Send("127.0.0.5", port, "POST", "/meta/app/start", "{}");
        Assert.Equal(403, start.Status);
        Assert.Contains("REMOTE_START_DISABLED", start.Body);

        var remote = Send("127.0.0.5", port, "POST", "/meta/app/exit", "{}");
        Assert.Equal(403, remote.Status);
        Assert.Contains("REMOTE_EXIT_DISABLED", remote.Body);
        // A refused remote exit must leave the event unset.
        Assert.False(shutdown.WaitOne(500));

        Assert.Equal(200, Send("127.0.0.1", port, "POST", "/meta/app/exit", "{}").Status);
        Assert.True(shutdown.WaitOne(3000));
    }

    [Fact]
    public void OneStartAtATimeUntilCleared()
    {
        var rules = new RemoteStartRules();
        // The first start is allowed and leaves one in flight. Others are refused as InFlight
        // until ClearInFlight.
        Assert.Equal(RemoteStartVerdict.Allowed, rules.TryBeginStart(false, true, true));
        Assert.Equal(RemoteStartVerdict.InFlight, rules.TryBeginStart(true, false, true));
        rules.ClearInFlight();
        Assert.Equal(RemoteStartVerdict.NoLocalMusicBee, rules.TryBeginStart(true, false, false));
        // Only the third argument changed: false gives NoLocalMusicBee, and that refusal leaves
        // nothing in flight.
        Assert.Equal(RemoteStartVerdict.Allowed, rules.TryBeginStart(true, false, true));
    }

    [Fact]
    public void NotifyTakesSignedRequestsOnceWhenPairedAndOnlyLoopbackWhenNot()
    {
        var now = DateTimeOffset.UtcNow;
        var book = new SacNonceBook();
        var body = Encoding.UTF8.GetBytes("{\"kind\":\"port-conflict\",\"port\":8080}");
        var signed = Header(body, now);

        // Paired and signed: accepted once, even from a non-loopback caller.
        Assert.True(NotifyGate.Decide(body, false, signed, Secret, book, now).Allow);
        var replay = NotifyGate.Decide(body, false, signed, Secret, book, now);
        Assert.Equal((401, "SAC_INVALID"), (replay.StatusCode, replay.ErrorCode));
        // Once paired, a loopback caller must sign too.
        var unsigned = NotifyGate.Decide(body, true, null, Secret, book, now);
        Assert.Equal((401, "SAC_REQUIRED"), (unsigned.StatusCode, unsigned.ErrorCode));
        // The MAC covers the body, so a signature over other bytes is refused.
        var tampered = NotifyGate.Decide(Encoding.UTF8.GetBytes("{\"kind\":\"grant-prompt\"}"), false, Header(body, now), Secret, book, now);
        Assert.Equal(401, tampered.StatusCode);

        // Unpaired: loopback passes with a warning, others get 403. A missing body gets 400 even
        // from loopback.
        var unpairedLocal = NotifyGate.Decide(body, true, null, null, book, now);
        Assert.True(unpairedLocal.Allow);
        Assert.NotNull(unpairedLocal.Warning);
        Assert.Equal(403, NotifyGate.Decide(body, false, null, null, book, now).StatusCode);
        Assert.Equal(400, NotifyGate.Decide(null, true, null, Secret, book, now).StatusCode);

        static string Header(byte[] b, DateTimeOffset at)
        {
            var nonce = SacNonce.MintAt(at);
            // Signs with the contract's method and path, the same ones the gate checks against.
            return SacMac.FormatHeader(nonce, SacMac.Compute(Secret, nonce, SacNotifyContract.Method, SacNotifyContract.Path, b));
        }
    }
}
