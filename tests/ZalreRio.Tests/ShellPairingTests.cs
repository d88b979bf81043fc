/*
 * Runs ShellPairing.PairAsync against a fake hub whose replies are queued in order, checking which
 * PairResult each reply gives and whether ShellSacSecret then finds a stored secret. The hub task
 * serves exactly four requests, recording each path and body, and then finishes. A fifth call,
 * made after the listener stops, covers the unreachable case. The secret store lives under a
 * GUID-named temp root that Dispose removes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PRIVIVIK;
using ZalreRio.Shell;
using ZalreRio.Shell.Sac;
using Xunit;

namespace ZalreRio.Tests;

// The Shell's pairing step against a hub's /system/sac/pair: each answer named, only a usable secret stored.
public class ShellPairingTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "pair-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    [Fact]
    public async Task EachHubAnswerIsNamedAndOnlyAGoodSecretIsStored()
    {
        int port = TestNet.FreePort();
        // A freshly minted secret, returned base64url-encoded in the fourth reply, so the value
        // read back later can be compared with it.
        var secret = SacStore.Mint();
        // The third reply carries a secret that isn't usable, so it must give Unusable and store
        // nothing.
        var answers = new Queue<(int Status, string Body)>(new[]
        {
            (403, "{\"success\":false,\"error\":{\"code\":\"SAC_PAIRING_CLOSED\"}}"),
            (403, "{\"success\":false,\"error\":{\"code\":\"SAC_PAIRING_REFUSED\"}}"),
            (200, "{\"success\":true,\"data\":{\"secret\":\"c2hvcnQ\",\"hubId\":\"hub-1\"}}"),
            (200, "{\"success\":true,\"data\":{\"secret\":\"" + SacStore.ToBase64Url(secret) + "\",\"hubId\":\"hub-1\"}}"),
        });
        var tokens = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var hub = Task.Run(async () =>
        {
            while (answers.Count > 0)
            {
                var ctx = await listener.GetContextAsync();
                // Each request is recorded as "path body" so the first one can be checked after
                // the run.
                using (var reader = new StreamReader(ctx.Request.InputStream)) tokens.Add(ctx.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                var (status, body) = answers.Dequeue();
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        var config = new ShellConfig { Host = "127.0.0.1", Port = port };

        // The spaces around the code are trimmed before sending; tokens[0] shows a bare 123456.
        Assert.Equal(PairResult.Closed, await ShellPairing.PairAsync(config, " 123456 ", _root));
        Assert.Equal(PairResult.Refused, await ShellPairing.PairAsync(config, "123456", _root));
        Assert.Equal(PairResult.Unusable, await ShellPairing.PairAsync(config, "123456", _root));
        // After Closed, Refused and Unusable, still no secret has been stored.
        Assert.False(ShellSacSecret.TryCurrent(config, out _, _root));
        Assert.Equal(PairResult.Paired, await ShellPairing.PairAsync(config, "123456", _root));
        // Awaiting the hub task ensures all four requests were served before tokens is read.
        await hub;
        Assert.True(ShellSacSecret.TryCurrent(config, out var stored, _root));
        Assert.Equal(secret, stored);
        Assert.Equal("/system/sac/pair {\"token\":\"123456\"}", tokens[0]);

        listener.Stop();
        // Once the listener is stopped the connection fails, and PairAsync reports Unreachable
        // instead of throwing.
        Assert.Equal(PairResult.Unreachable, await ShellPairing.PairAsync(config, "123456", _root));
    }
}
