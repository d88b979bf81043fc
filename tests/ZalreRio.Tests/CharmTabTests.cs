/*
 * Tests the Charm Manager tab's rows and the plugin's runtime grant prompt. The first two tests
 * build rows with CharmManagerViewModel.Rows over a temp registry, letting
 * SystemHandlers.OffersSettings decide whether a charm's settings are offered. They check labels,
 * verbs, scope states, setting bounds and the effect of a ban. The third test points SacPaths at
 * the temp folder and saves hub settings whose ShellAddress is a local HttpListener. It loads the
 * plugin in a MusicBeeHost and asks GrantPrompt three times. The listener checks each request's
 * MAC and answers in turn with a signed trust, a signed not-now, and a trust signed with a
 * different key.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MusicBeePlugin;
using MusicBeeStandIn;
using PRIVIVIK;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;
using Xunit;

namespace ZalreRio.Tests;

// The Charm Manager tab's rows over the charm registry, and the runtime grant prompt the plugin asks through the Shell.
[Collection("Plugin start")]
public class CharmTabTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-charmtab-" + Guid.NewGuid().ToString("N"));

    public CharmTabTests() => Directory.CreateDirectory(_dir);

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// Three scopes and one int setting bounded from 0 to 10 with a default of 3; the tests below
    /// refuse 11 and accept 7 against these bounds.
    /// </summary>
    static CharmManifest Manifest() => new CharmManifest
    {
        Id = "com.example.lamp", Label = "Lamp", Kind = "proc", Publisher = "Example", Version = "2",
        Scopes = new List<string> { "proxy:lan", "audio:tap", "settings" },
        Settings = new List<CharmSetting> { new CharmSetting { Key = "level", Type = "int", Min = 0, Max = 10, Default = "3" } },
    };

    /// <summary>
    /// Rows are built with the same OffersSettings check that the settings tests pass as offers,
    /// using hub-1 and the current time.
    /// </summary>
    IReadOnlyList<CharmRow> Rows() => CharmManagerViewModel.Rows(_dir, null, m => SystemHandlers.OffersSettings(m, "hub-1", DateTime.UtcNow));

    [Fact]
    public void ARegisteredCharmIsListedWithItsScopesAndSettingsAndMovesFromDismissToRevoke()
    {
        CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        var row = Assert.Single(Rows());
        Assert.Equal(("com.example.lamp", "proc", "Example", "pending", "nothing"), (row.Id, row.Kind, row.PublisherLabel, row.StatusLabel, row.GrantedLabel));
        // While the charm is pending its remove verb is Dismiss; after approval the same row
        // offers Revoke.
        Assert.Equal("Dismiss", row.RevokeVerb);
        Assert.True(row.CanApprove && row.IsRegistered && row.ManifestOnFile);
        Assert.True(row.Scopes.Single(s => s.Scope == "proxy:lan").CanGrant);
        // audio:tap is listed but cannot be granted, and the row gives a reason that starts with
        // not available yet.
        var reserved = row.Scopes.Single(s => s.Scope == "audio:tap");
        Assert.False(reserved.CanGrant);
        Assert.StartsWith("not available yet", reserved.CannotGrantReason);
        // Nothing has been saved yet, so the current value is the manifest default of 3.
        Assert.Equal(3, Assert.Single(row.Settings).Current);

        Assert.True(CharmManagerViewModel.Approve(_dir, row.Id, new[] { "proxy:lan", "settings" }, row.ManifestHash).Ok);
        row = Assert.Single(Rows());
        // After approving proxy:lan and settings, the granted label joins them with a comma, and
        // the first scope row shows granted.
        Assert.Equal(("active", "proxy:lan, settings", "Revoke", "granted"), (row.StatusLabel, row.GrantedLabel, row.RevokeVerb, row.Scopes[0].State));
    }

    [Fact]
    public void SettingsOutsideTheirBoundsAreNotSavedAndAnApprovedCharmIsNotDismissed()
    {
        CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        var row = Rows().Single();
        CharmManagerViewModel.Approve(_dir, row.Id, new[] { "settings" }, row.ManifestHash);
        Func<CharmManifest, bool> offers = m => SystemHandlers.OffersSettings(m, "hub-1", DateTime.UtcNow);
        var entry = Rows().Single().Settings.Single();

        // 11 is above the setting's maximum of 10, so nothing is saved.
        Assert.False(CharmManagerViewModel.ApplySettings(_dir, row.Id, new Dictionary<string, object> { { entry.Key, 11 } }, offers).Ok);
        // With an offers check that says no, even the in-range value 7 is refused.
        Assert.False(CharmManagerViewModel.ApplySettings(_dir, row.Id, new Dictionary<string, object> { { entry.Key, 7 } }, m => false).Ok);
        // ChangedSettings turns the edited entry with the decimal 7 into the map that
        // ApplySettings accepts.
        var changed = CharmManagerViewModel.ChangedSettings(new[] { new KeyValuePair<SchemaEntry, object>(entry, 7m) });
        Assert.True(CharmManagerViewModel.ApplySettings(_dir, row.Id, changed, offers).Ok);
        Assert.Equal(7, Rows().Single().Settings.Single().Current);
        // Once 7 is saved, the same value no longer counts as a change, so ChangedSettings gives
        // nothing.
        Assert.Empty(CharmManagerViewModel.ChangedSettings(new[] { new KeyValuePair<SchemaEntry, object>(Rows().Single().Settings.Single(), 7m) }));

        // An approved charm cannot be dismissed; it is banned instead.
        Assert.False(CharmManagerViewModel.Dismiss(_dir, row.Id).Ok);
        Assert.True(CharmManagerViewModel.BanCharm(_dir, row.Id, "test").Ok);
        row = Rows().Single();
        Assert.False(row.CanApprove || row.CanBan);
        // ListRows shows the banned charm with Unban as its verb.
        Assert.Equal("Unban", Assert.Single(CharmManagerViewModel.ListRows(_dir)).Verb);
    }

    // The plugin's asker posts a signed grant-prompt to the Shell at shellAddress and takes only an answer signed back.
    [Fact]
    public async Task ThePluginsAskerTakesTheShellsSignedAnswerAndRefusesAForgedOne()
    {
        // The resolver is static, so it is kept here and put back in the finally block.
        var resolver = SacPaths.LocalAppDataResolver;
        SacPaths.LocalAppDataResolver = () => _dir;
        int port = TestNet.FreePort();
        string storage = Path.Combine(_dir, "storage");
        Assert.True(new HubSettings { HubId = "hub-1", ShellAddress = "127.0.0.1:" + port }.Save(HubSettings.PathFor(storage)));
        // The listener verifies each request against this rotated secret for hub-1, and the first
        // two answers are signed with it.
        byte[] secret = SacSecret.Rotate("hub-1");
        // The third answer is signed with a freshly minted key that does not match the secret, so
        // the plugin must not take it.
        var answers = new Queue<(string Answer, byte[] Key)>(new[] { ("trust", secret), ("not-now", secret), ("trust", SacStore.Mint()) });
        using var shell = new HttpListener();
        shell.Prefixes.Add($"http://127.0.0.1:{port}/");
        shell.Start();
        var served = Task.Run(async () =>
        {
            // Serves exactly one request per queued answer, three in all, and then returns.
            while (answers.Count > 0)
            {
                var ctx = await shell.GetContextAsync();
                var body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                Assert.True(SacMac.TryParseHeader(ctx.Request.Headers[SacMac.HeaderName], out var nonce, out var mac));
                // Each prompt must carry a MAC header that verifies over POST /meta/notify and the
                // exact request body.
                Assert.True(SacMac.Verify(secret, mac, nonce, "POST", "/meta/notify", body.ToArray()));
                NotifyPayload.TryParse(Encoding.UTF8.GetString(body.ToArray()), out var payload);
                var (answer, key) = answers.Dequeue();
                // The reply echoes the prompt's nonce with the answer and a MAC computed from the
                // queued key, nonce and answer.
                var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { nonce = payload.Nonce, answer, mac = SacMac.ComputeAnswer(key, payload.Nonce, answer) }));
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        });
        Directory.CreateDirectory(Path.Combine(_dir, "music"));
        using var host = new MusicBeeHost(Path.Combine(_dir, "music"), storage);
        // The plugin is loaded from the assembly that holds HubSettings, with the storage folder
        // holding the settings saved above.
        var plugin = host.LoadPlugin(typeof(HubSettings).Assembly.Location);
        try
        {
            GrantPromptRequest Request() => new GrantPromptRequest { CharmId = "com.example.lamp", Capability = "proxy:lan", Nonce = GrantPrompt.NewNonce(), TimeoutMs = 5000 };
            Assert.Equal(GrantPromptOutcome.Trusted, GrantPrompt.Ask(Request()));
            Assert.Equal(GrantPromptOutcome.NotNow, GrantPrompt.Ask(Request()));
            // An answer whose MAC was made with the wrong key gives NotAsked rather than Trusted.
            Assert.Equal(GrantPromptOutcome.NotAsked, GrantPrompt.Ask(Request()));
            // Awaiting the listener task brings any assertion that failed inside it into this
            // test.
            await served;
        }
        finally
        {
            host.Close();
            var close = plugin.Instance.GetType().GetMethod("Close")!;
            // Close is found by reflection and given MusicBeeClosing, parsed from the type of its
            // first parameter.
            close.Invoke(plugin.Instance, new[] { Enum.Parse(close.GetParameters()[0].ParameterType, "MusicBeeClosing") });
            // GrantPrompt.Asker and the resolver are static, so both are reset here so that they
            // cannot reach other tests.
            GrantPrompt.Asker = null;
            SacPaths.LocalAppDataResolver = resolver;
        }
    }
}
