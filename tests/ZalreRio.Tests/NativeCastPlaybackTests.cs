/*
 * Covers the plugin side of native Cast playback. The first test starts the plugin in MusicBeeHost
 * with casting off and reads its bridge through BridgeClient: the bridge is published and playback
 * capable, refuses playback while disabled, and is gone after Close. The second test drives
 * NativeCastPlayback directly, using a ClientActivityRegistry on a test clock and a send delegate
 * that records each request. It checks what a call must match before anything is sent to
 * "/meta/cast/native-transport", and how a Shell refusal comes back. The third publishes an idle
 * connected speaker with no item yet and shows that PlayToDevice still plays on it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MBXCast;
using Moq;
using MusicBeeStandIn;
using Xunit;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.Tests;

public class NativeCastPlaybackTests
{
    private static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "zalrerio-cast-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void The_started_plugin_publishes_playback_to_MBXCast_refuses_it_while_casting_is_off_and_revokes_it_at_close()
    {
        string storage = NewFolder();
        Directory.CreateDirectory(Path.Combine(storage, "ZalreRio"));
        // Writes zalrerio.json before loading, so the hub takes a free port, skips discovery and
        // starts with cast.enabled set to false.
        File.WriteAllText(HubSettings.PathFor(storage),
            "{\"restPort\":" + TestNet.FreePort() + ",\"discoveryEnabled\":false,\"cast\":{\"enabled\":false}}");
        using var client = new BridgeClient(storage);
        using var host = new MusicBeeHost(NewFolder(), storage);
        LoadedPlugin plugin = host.LoadPlugin(typeof(HubSettings).Assembly.Location);
        host.Notify("PluginStartup");
        BridgeState state = client.Read();
        // The publication may appear after Notify returns, so the test polls up to 100 times at
        // 100 ms, about 10 seconds.
        for (int i = 0; i < 100 && !state.Available; i++)
        {
            Thread.Sleep(100);
            state = client.Read();
        }

        Assert.True(state.Available);
        Assert.True(state.PlaybackCapable);
        Assert.False(state.Enabled);
        Assert.False(state.Active);
        // The bridge exposes its callbacks in Current, keyed by name. "playback" is cast to its
        // delegate shape: action, session, request, source and position.
        var playback = (Func<string, string, string, string, long, Task<IReadOnlyDictionary<string, object>>>)
            CastNativeOutputBridge.Current["playback"];
        // A pause with no source is refused while casting is disabled, and the exception message
        // contains "disabled".
        var refused = Assert.Throws<InvalidOperationException>(() => playback("pause", "session-1", "1:r", null, 0).GetAwaiter().GetResult());
        Assert.Contains("disabled", refused.Message);

        host.Close();
        // The plugin's Close takes an enum. The value "MusicBeeClosing" is parsed from the
        // parameter's own type, so the test needs no reference to that enum.
        var close = plugin.Instance.GetType().GetMethod("Close")!;
        close.Invoke(plugin.Instance, new[] { Enum.Parse(close.GetParameters()[0].ParameterType, "MusicBeeClosing") });
        Assert.False(client.Read().Available);
    }

    [Fact]
    public async Task Playback_goes_to_the_Shell_only_for_the_current_bridge_and_the_fresh_observed_session()
    {
        DateTime now = DateTime.UtcNow;
        // The registry reads the local now, so moving now ages the cast report made on the next
        // line.
        var clients = new ClientActivityRegistry(utcNow: () => now);
        clients.ReportCast(true, "127.0.0.1", "Speaker", "rx", "session-1", "PLAYING");
        var sent = new List<(string Path, JsonElement Body)>();
        (int, string?) answer = (200, "{\"success\":true,\"data\":{\"acknowledged\":true,\"sessionId\":\"session-1\",\"requestId\":\"2:r\",\"itemId\":5}}");
        var playback = new NativeCastPlayback(clients, new QueueHandlers(new Mock<IMusicBeeApi>().Object),
            (method, path, body, timeout) =>
            {
                sent.Add((path, JsonDocument.Parse(body!).RootElement.Clone()));
                return answer;
            });
        bool current = true;

        // The final argument, 5, is the expected item id. It is sent as expectedItemId with action
        // and positionMs, and the returned dictionary carries the Shell's data fields.
        var seek = await playback.RunAsync("seek", "session-1", "2:r", "/m/a.mp3", 42000, () => current, 5);
        Assert.Equal("/meta/cast/native-transport", sent.Single().Path);
        Assert.Equal("seek", sent[0].Body.GetProperty("action").GetString());
        Assert.Equal(42000, sent[0].Body.GetProperty("positionMs").GetInt64());
        Assert.Equal(5, sent[0].Body.GetProperty("expectedItemId").GetInt32());
        Assert.Equal(true, seek["acknowledged"]);
        Assert.Equal(5, seek["itemId"]);
        Assert.Equal("2:r", seek["requestId"]);

        // A stale session, a cast no longer fresh and a revoked bridge send nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => playback.RunAsync("pause", "session-0", "3:r", null, 0, () => current));
        // One minute later the session-1 report is no longer fresh; the clock is put back before
        // the next case.
        now = now.AddMinutes(1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => playback.RunAsync("pause", "session-1", "3:r", null, 0, () => current));
        now = now.AddMinutes(-1);
        // current false stands for a revoked bridge, and both RunAsync and FollowApplyAsync are
        // refused.
        current = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => playback.RunAsync("pause", "session-1", "3:r", null, 0, () => current));
        await Assert.ThrowsAsync<InvalidOperationException>(() => playback.FollowApplyAsync("session-1", "3:r", () => current));
        // Of all the calls above, only the seek was sent.
        Assert.Single(sent);

        // The Shell's refusal comes back as its message; following needs its own prepared request.
        current = true;
        // A 409 reply with an error body; the exception carries the error's message text.
        answer = (409, "{\"success\":false,\"error\":{\"code\":\"CAST_ITEM_CHANGED\",\"message\":\"The speaker advanced.\"}}");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => playback.RunAsync("pause", "session-1", "4:r", null, 0, () => current));
        Assert.Equal("The speaker advanced.", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => playback.FollowApplyAsync("session-1", "4:r", () => current));
    }

    [Fact]
    public async Task MBXCast_plays_onto_a_connected_idle_speaker_that_has_no_item_yet()
    {
        string storage = NewFolder();
        // playbackAvailable is false, but connectedIdleVersion, destinationId and
        // idlePlaybackAvailable describe a connected idle speaker with admissionSequence 0 and no
        // item.
        var status = new Dictionary<string, object?>
        {
            ["enabled"] = true, ["active"] = true, ["fresh"] = true, ["pending"] = false, ["mode"] = "dedicated",
            ["policy"] = "fifo", ["receivedUtcTicks"] = DateTime.UtcNow.Ticks, ["receiverName"] = "Speaker",
            ["receiverAddress"] = "127.0.0.1", ["playerState"] = "IDLE", ["message"] = null, ["musicBeeOwned"] = true,
            ["sessionId"] = "session-1", ["admissionSequence"] = 0L, ["playbackCapable"] = true, ["playbackAvailable"] = false,
            ["connectedIdleVersion"] = 1, ["destinationId"] = Guid.NewGuid().ToString("N"), ["idlePlaybackAvailable"] = true,
        };
        var played = new List<string>();
        // Hands out a fresh copy of status on every read.
        IReadOnlyDictionary<string, object?> Status() => new Dictionary<string, object?>(status);
        using var client = new BridgeClient(storage);
        using var adapter = new NativeOutputAdapter(client.Read, client.PlaybackAsync, () => false);
        using (CastNativeOutputBridge.Publish(storage, Status, () => Task.CompletedTask, (m, p) => Task.FromResult(Status()),
            () => Task.FromResult(Status()), control: (a, s, v) => Task.FromResult(Status()),
            playback: (action, session, request, source, position) =>
            {
                played.Add(action + " " + source);
                return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>
                {
                    ["sessionId"] = session, ["requestId"] = request, ["itemId"] = 1, ["acknowledged"] = true,
                });
            }))
        {
            Assert.True(adapter.SetActiveRenderingDevice(NativeOutputAdapter.DeviceName));
            // Runs on a thread-pool thread because the UI-thread check is false here; the play
            // reaches the callback exactly once.
            Assert.True(await Task.Run(() => adapter.PlayToDevice("/m/a.mp3", 1)));
            Assert.Equal(new[] { "play /m/a.mp3" }, played);
        }
    }
}
