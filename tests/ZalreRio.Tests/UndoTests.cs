using MusicBeeStandIn;
using ZalreRio.Core;
using Xunit;

// The REST handlers keep the journal and the undo performer in statics that each started RestServer sets,
// so tests that start servers must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreRio.Tests;

// Through the plugin in the MusicBee stand-in: a queue edit MusicBee notifies is listed on /actions and POST /undo/last
// puts the queue back, once; a volume change MusicBee notifies is undone the same way, and a skip plays the track again where it was left.
[Collection("Plugin start")]
public class UndoTests
{
    [Fact]
    public void QueueEditVolumeAndSkipAreListedAndUndone()
    {
        string music = Path.Combine(Path.GetTempPath(), "zalrerio-music-" + Guid.NewGuid().ToString("N"));
        string storage = Path.Combine(Path.GetTempPath(), "zalrerio-hub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(music);
        string[] urls = new[] { "a.mp3", "b.mp3", "c.mp3" }.Select(name => Path.Combine(music, name)).ToArray();
        foreach (string url in urls) File.WriteAllText(url, "not audio");
        int port = TestNet.FreePort();
        // The settings are saved before the plugin loads, so its server listens on this port.
        Assert.True(new HubSettings { RestPort = port }.Save(HubSettings.PathFor(storage)));
        using var host = new MusicBeeHost(music, storage);
        // Ten-minute tracks keep position 5000 inside the first track.
        foreach (var track in host.Library) track.DurationMs = 600000;
        host.LoadPlugin(typeof(HubSettings).Assembly.Location);
        host.Notify("PluginStartup");
        // The REST calls wait until start-up has finished and the server is up.
        PluginStartTests.WaitForLog(storage, "Start sequence completed");
        host.NowPlayingList_QueueFilesLast(urls);
        host.Player_PlayPause();

        Assert.Equal(200, TestNet.Call(port, "DELETE", "/queue/1").Status);
        Assert.Contains("removed 1 from the queue", TestNet.Call(port, "GET", "/actions").Body);
        Assert.Equal(200, TestNet.Call(port, "POST", "/undo/last", "{}").Status);
        Assert.Equal(urls, host.NowPlaying);
        // An action is undone once. A second undo answers 409.
        Assert.Equal(409, TestNet.Call(port, "POST", "/undo/last", "{}").Status);

        // The volume change is made on the host side, not over REST, and is still journaled.
        host.Player_SetVolume(0.5f);
        Assert.Equal(200, TestNet.Call(port, "POST", "/undo/last", "{}").Status);
        Assert.Equal(1f, host.Player_GetVolume());

        // Playback is paused and resumed at 5 s, then skipped. Undo must return to urls[0], at or
        // after 5000 ms; the 60000 bound allows for time played since.
        host.Player_SetPosition(5000);
        host.Player_PlayPause();
        host.Player_PlayPause();
        host.Player_PlayNextTrack();
        Assert.Equal(200, TestNet.Call(port, "POST", "/undo/last", "{}").Status);
        Assert.Equal(urls[0], host.NowPlaying_GetFileUrl());
        Assert.InRange(host.Player_GetPosition(), 5000, 60000);
    }
}
