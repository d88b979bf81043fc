/*
 * Checks the Shell's JSON settings file three ways: a full save then load, an in-place change to a
 * hand-written file, and loading when the file is absent or not JSON. Each test uses its own temp
 * folder named with a fresh GUID, and Dispose removes it. The first test also passes the saved
 * file to HttpReservations and OobeDecision, so it checks that those readers see the values the
 * Shell writes.
 */
using System.Text.Json;
using PRIVIVIK;
using ZalreRio.Shell;
using Xunit;

namespace ZalreRio.Tests;

// The Shell's zalrerio-shell.json as the Shell writes it and as PRIVIVIK's readers of the same file read it.
public class ShellConfigTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "shellcfg-" + Guid.NewGuid().ToString("N"));
    string File1 => Path.Combine(_dir, "zalrerio-shell.json");

    /// <summary>
    /// The existence check lets Dispose run after a test that never created the folder, since
    /// Directory.Delete throws on a missing path.
    /// </summary>
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void SavedConfigLoadsBackAndItsReadersAgree()
    {
        var c = new ShellConfig { Port = 8084, OobeDismissed = true, OverlayBounds = new[] { 1, 2, 300, 400 } };
        c.Smtc.Port = 8085;
        c.Tray.DisableAutoLaunchMusicBee = true;
        c.OverlayWindowBounds["rail"] = new[] { 5, 6, 70, 80 };
        c.Save(File1);

        var back = ShellConfig.Load(File1);
        Assert.Equal((8084, 8085, true, true), (back.Port, back.Smtc.Port, back.OobeDismissed, back.Tray.DisableAutoLaunchMusicBee));
        Assert.Equal(new[] { 1, 2, 300, 400 }, back.OverlayBounds);
        Assert.Equal(new[] { 5, 6, 70, 80 }, back.OverlayWindowBounds["rail"]);

        // OobeDecision is given the raw JSON text, not the path, so the file is read once here.
        var json = File.ReadAllText(File1);
        // 8084 and 8085 are the ports just saved, so the PRIVIVIK reader must return the SMTC port
        // that ShellConfig wrote.
        Assert.Equal(8085, HttpReservations.ResolveSmtcPort(8084, File1));
        Assert.True(OobeDecision.ShellSetupDismissed(json));
    }

    [Fact]
    public void MutateChangesOneFieldAndKeepsUnknownKeys()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(File1, "{ \"port\": 8082, \"smtc\": { \"port\": 8083 }, \"overlay.sets.enabled\": true, \"future\": { \"x\": 1 } }");

        // The asserts below show that Mutate rewrites oobeDismissed and leaves both port and the
        // unrecognised "future" object in the file.
        ShellConfig.Mutate(File1, c => c.OobeDismissed = true);

        using var doc = JsonDocument.Parse(File.ReadAllText(File1));
        var root = doc.RootElement;
        Assert.True(root.GetProperty("oobeDismissed").GetBoolean());
        Assert.Equal(8082, root.GetProperty("port").GetInt32());
        Assert.Equal(1, root.GetProperty("future").GetProperty("x").GetInt32());

        // Retired keys ride the unknown-key bag, where RolledOverlayKeys strips them.
        var loaded = ShellConfig.Load(File1);
        // Strip returns the names it removed; "future" is not one of them, so it stays in Extra.
        Assert.Equal(new[] { "overlay.sets.enabled" }, RolledOverlayKeys.Strip(loaded.Extra));
        Assert.True(loaded.Extra.ContainsKey("future"));
    }

    [Fact]
    public void MissingOrDamagedFileGivesDefaults()
    {
        // This Load runs before the folder exists, so it covers a missing file; the second Load
        // covers a file that isn't JSON, and both give 8080, 8081 and false.
        Assert.Equal((8080, 8081, false), Read(ShellConfig.Load(File1)));
        Directory.CreateDirectory(_dir);
        File.WriteAllText(File1, "{ not json");
        Assert.Equal((8080, 8081, false), Read(ShellConfig.Load(File1)));

        static (int, int, bool) Read(ShellConfig c) => (c.Port, c.Smtc.Port, c.OobeDismissed);
    }
}
