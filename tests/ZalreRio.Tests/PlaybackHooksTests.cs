/*
 * Runs the plugin in MusicBeeHost over four non-audio .mp3 files, each given a 10-minute duration.
 * The hub clock is replaced by _now, so tests move time by assigning seconds instead of waiting.
 * Host player calls (next, previous, play/pause) fire the plugin's hooks. The tests then read
 * engine state from the HubController, or shuffle state over REST on the hub's port. The class is
 * in the "Plugin start" collection, which runs its tests one at a time.
 */
using System.Reflection;
using System.Text.Json;
using MusicBeeStandIn;
using ZalreRio.Core;
using ZalreRio.Core.Stations;
using Xunit;

namespace ZalreRio.Tests;

// MusicBee's TrackChanged / PlayStateChanged through the plugin to the AutoQ run, the sleep timer and TrueShuffle,
// in the stand-in, on the hub's own clock (seconds the test moves on).
[Collection("Plugin start")]
public class PlaybackHooksTests
{
    /// <summary>
    /// Hub clock seconds. Reads go through Volatile, and one test also writes with Volatile.Write,
    /// so the clock delegate sees each new value on whatever thread calls it.
    /// </summary>
    private double _now;

    /// <summary>The plugin started in the stand-in over <paramref name="music"/>, its hub on a free port with <paramref name="settings"/> added to zalrerio.json.</summary>
    internal static (MusicBeeHost Host, HubController Controller, int Port) Start(string music, string settings, Func<double> clock = null)
    {
        string storage = Path.Combine(Path.GetTempPath(), "zalrerio-playback-" + Guid.NewGuid().ToString("N"));
        int port = TestNet.FreePort();
        Directory.CreateDirectory(Path.Combine(storage, "ZalreRio"));
        // settings is raw JSON text placed after discoveryEnabled, so it must be empty or start
        // with a comma.
        File.WriteAllText(HubSettings.PathFor(storage), "{\"restPort\":" + port + ",\"discoveryEnabled\":false" + settings + "}");
        var host = new MusicBeeHost(music, storage);
        // Every library track gets 600000 ms (10 minutes), so the moves of _now in these tests
        // stay inside a single track.
        foreach (var track in host.Library) track.DurationMs = 600000;
        LoadedPlugin plugin = host.LoadPlugin(typeof(HubSettings).Assembly.Location);
        // Reads the plugin's private _controller field. When a clock is given, it sets
        // HubController's non-public Clock before PluginStartup, so the hub uses the test clock
        // from the start.
        var controller = (HubController)plugin.Instance.GetType().GetField("_controller", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(plugin.Instance)!;
        if (clock != null) typeof(HubController).GetProperty("Clock", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, clock);
        host.Notify("PluginStartup");
        // Returns only after the log shows that startup finished.
        PluginStartTests.WaitForLog(storage, "Start sequence completed");
        return (host, controller, port);
    }

    private (MusicBeeHost Host, HubController Controller, int Port) StartPlaying(string settings)
    {
        string music = Path.Combine(Path.GetTempPath(), "zalrerio-music-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(music);
        foreach (string name in new[] { "a", "b", "c", "d" }) File.WriteAllText(Path.Combine(music, name + ".mp3"), "not audio");
        var started = Start(music, settings, () => Volatile.Read(ref _now));
        // Queues every library file and starts playback; the Assert requires Player_PlayPause to
        // succeed.
        started.Host.NowPlayingList_QueueFilesLast(started.Host.Library.Select(t => t.Url).ToArray());
        Assert.True(started.Host.Player_PlayPause());
        return started;
    }

    private static void WaitFor(Func<bool> done)
    {
        // Checks up to 40 times at 100 ms, about 4 seconds, then asserts once more.
        for (int i = 0; i < 40 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void A_program_moves_to_its_next_entry_and_Stop_after_stops_the_run_and_playback()
    {
        var (host, controller, _) = StartPlaying("");
        using var _host = host;
        var engine = controller.AutoQEngine;
        var stations = new StationStore(engine.DataFolder);
        // Two empty stations. The program's first entry dwells for one track, then moves to the
        // second station.
        string first = stations.Create("First", "smooth", new List<string>(), true, "")!.Id, second = stations.Create("Second", "smooth", new List<string>(), true, "")!.Id;
        var program = new ProgramStore(engine.DataFolder).Create("Show", new List<ProgramEntry>
            { new ProgramEntry { StationId = first, DwellTracks = 1 }, new ProgramEntry { StationId = second } });
        engine.PlayProgram(program);
        host.NowPlayingList_QueueFilesLast(host.Library.Select(t => t.Url).ToArray());
        // After 30 s of play, the next track moves the program to entry index 1, on the second
        // station.
        _now += 30;
        Assert.True(host.Player_PlayNextTrack());
        Assert.Equal((1, second), (engine.Radio.ProgramEntryIndex, engine.Radio.StationId));

        engine.StopRadio();
        // Radio restarts with a 1-minute budget. 50 s then next keeps the run going; 11 more
        // seconds (61 in all) then next stops both the run and playback.
        engine.SetRunBudgetMinutes(1);
        engine.StartRadio(RadioStartMode.Continue);
        host.NowPlayingList_QueueFilesLast(host.Library.Select(t => t.Url).ToArray());
        _now += 50;
        Assert.True(host.Player_PlayNextTrack());
        Assert.True(engine.IsRadioActive);
        _now += 11;
        Assert.True(host.Player_PlayNextTrack());
        Assert.False(engine.IsRadioActive);
        Assert.Equal("Stopped", host.Player_GetPlayState());
    }

    [Fact]
    public void With_stopPlaybackAfterMinutes_1_playback_stops_after_a_minute_played()
    {
        var (host, _, _) = StartPlaying(",\"stopPlaybackAfterMinutes\":1");
        using var _host = host;
        // At 59 s playback is still on after 600 ms; at 61 s it should stop within WaitFor's
        // limit.
        Volatile.Write(ref _now, 59);
        Thread.Sleep(600);
        Assert.Equal("Playing", host.Player_GetPlayState());
        Volatile.Write(ref _now, 61);
        WaitFor(() => host.Player_GetPlayState() == "Stopped");
    }

    [Fact]
    public void With_shuffle_enabled_a_track_played_past_the_threshold_counts_and_a_skipped_one_does_not()
    {
        var (host, _, port) = StartPlaying(",\"shuffle\":{\"enabled\":true}");
        using var _host = host;
        // The first track plays 301 s before next and counts as played. The second plays only 10 s
        // and does not, giving playedCount 1 of 4 with a.mp3 listed.
        _now += 301;
        Assert.True(host.Player_PlayNextTrack());
        _now += 10;
        Assert.True(host.Player_PlayNextTrack());
        var status = JsonDocument.Parse(TestNet.Call(port, "GET", "/shuffle/status").Body).RootElement.GetProperty("data");
        Assert.Equal((1, 4), (status.GetProperty("playedCount").GetInt32(), status.GetProperty("totalTracks").GetInt32()));
        Assert.Contains("a.mp3", TestNet.Call(port, "GET", "/shuffle/played").Body);
    }

    [Fact]
    public void With_shuffle_autoReset_a_cycle_all_played_starts_over()
    {
        var (host, _, port) = StartPlaying(",\"shuffle\":{\"enabled\":true,\"autoReset\":true,\"treatSkippedAsPlayed\":true}");
        using var _host = host;
        // With skipped tracks counted, three next calls give playedCount 3, and the previous-track
        // call that follows brings the count back to 0.
        for (int i = 0; i < 3; i++) Assert.True(host.Player_PlayNextTrack());
        Assert.Contains("\"playedCount\":3", TestNet.Call(port, "GET", "/shuffle/status").Body);
        host.Player_PlayPreviousTrack();
        Assert.Contains("\"playedCount\":0", TestNet.Call(port, "GET", "/shuffle/status").Body);
    }
}
