/*
 * Drives NativeOutputAdapter against a CastNativeOutputBridge publication made in the test. Hub
 * publishes a status dictionary plus playback and control callbacks under a storage folder, and a
 * BridgeClient over the same folder reads them for the adapter. The tests check that the output
 * device is listed only while a publication in that folder is enabled and playback capable. They
 * also check that PlayToDevice refuses on a thread reported as the UI thread, and that the handoff
 * watcher moves the active output onto the Cast device and back as "active" changes.
 */
using MBXCast;
using Xunit;
using Bridge = ZalreRio.Core.CastNativeOutputBridge;

namespace ZalreRio.Tests;

// The native Cast bridge is one AppDomain slot: these run alone, one after another.
[CollectionDefinition("Cast bridge", DisableParallelization = true)]
public class CastBridgeCollection
{
}

[Collection("Cast bridge")]
public class MBXCastTests
{
    private sealed class Hub
    {
        /// <summary>
        /// Tests change entries such as "enabled", "playbackCapable" and "active" while published.
        /// The status delegate copies this dictionary on every call, so the next read sees each
        /// change.
        /// </summary>
        public readonly Dictionary<string, object?> Status = new()
        {
            ["enabled"] = true, ["active"] = true, ["fresh"] = true, ["pending"] = false,
            ["mode"] = "dedicated", ["policy"] = "fifo", ["receivedUtcTicks"] = DateTime.UtcNow.Ticks,
            ["receiverName"] = "Cast Speaker", ["receiverAddress"] = "127.0.0.1", ["playerState"] = "IDLE",
            ["message"] = null, ["messageError"] = false, ["castMode"] = "dedicated", ["musicBeeOwned"] = true,
            ["queueDriver"] = null, ["sessionId"] = "session-1", ["admissionSequence"] = 1L, ["playbackCapable"] = true,
            ["playbackAvailable"] = true, ["attachmentCapable"] = true, ["itemId"] = 7, ["positionMs"] = 0L,
            ["estimatedPositionMs"] = 0L, ["durationMs"] = 20000L, ["cueStartMs"] = 0L, ["autoHandoff"] = true,
        };
        /// <summary>
        /// Holds one "action source" string per playback call. Writes are locked because the
        /// adapter may call from a worker thread.
        /// </summary>
        public readonly List<string> Played = new();

        /// <summary>
        /// The returned Publication is disposed by the using blocks, and after that the adapter
        /// lists no device again.
        /// </summary>
        public Bridge.Publication Publish(string storage) => Bridge.Publish(storage, () => new Dictionary<string, object?>(Status),
            () => Task.CompletedTask, (m, p) => Task.FromResult<IReadOnlyDictionary<string, object?>>(Status),
            () => Task.FromResult<IReadOnlyDictionary<string, object?>>(Status),
            playback: (action, session, request, source, position) =>
            {
                lock (Played) Played.Add(action + " " + source);
                // Acknowledges with the session and request ids it received and item 7, the same
                // itemId that Status reports.
                return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>
                {
                    ["sessionId"] = session, ["requestId"] = request, ["itemId"] = 7, ["acknowledged"] = true,
                });
            },
            control: (action, session, value) => Task.FromResult<IReadOnlyDictionary<string, object?>>(Status));
    }

    private static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "mbxcast-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void TheOutputIsListedOnlyWhileTheBridgeOfThisInstanceCanPlay()
    {
        string storage = NewFolder();
        var hub = new Hub();
        using var client = new BridgeClient(storage);
        // The third argument tells the adapter whether the caller is on the UI thread; here it is
        // always false.
        using var adapter = new NativeOutputAdapter(client.Read, client.PlaybackAsync, () => false);
        Assert.Empty(adapter.GetRenderingDevices());
        // A publication under a different folder is not seen by this client, so the list stays
        // empty.
        using (hub.Publish(NewFolder()))
            Assert.Empty(adapter.GetRenderingDevices());
        using (hub.Publish(storage))
        {
            Assert.Equal(new[] { NativeOutputAdapter.DeviceName }, adapter.GetRenderingDevices());
            // Status edits take effect without publishing again, because each read copies the
            // current dictionary.
            hub.Status["enabled"] = false;
            Assert.Empty(adapter.GetRenderingDevices());
            hub.Status["enabled"] = true;
            hub.Status["playbackCapable"] = false;
            Assert.Empty(adapter.GetRenderingDevices());
        }
        Assert.Empty(adapter.GetRenderingDevices());
    }

    [Fact]
    public async Task PlayToDeviceSendsThePlayFromAWorkerAndRefusesOnTheUiThread()
    {
        string storage = NewFolder();
        var hub = new Hub();
        bool uiThread = true;
        using var client = new BridgeClient(storage);
        using var adapter = new NativeOutputAdapter(client.Read, client.PlaybackAsync, () => uiThread);
        using (hub.Publish(storage))
        {
            Assert.True(adapter.SetActiveRenderingDevice(NativeOutputAdapter.DeviceName));
            // While uiThread is true the play is refused and nothing reaches the playback
            // callback.
            Assert.False(adapter.PlayToDevice("file:///music/one.flac", 1));
            Assert.DoesNotContain(hub.Played, p => p.StartsWith("play"));
            uiThread = false;
            // Task.Run moves the call onto a thread-pool thread. With uiThread now false the play
            // goes through to the callback.
            Assert.True(await Task.Run(() => adapter.PlayToDevice("file:///music/one.flac", 2)));
            Assert.Contains("play file:///music/one.flac", hub.Played);
        }
    }

    [Fact]
    public void AMusicBeeOwnedCastMovesMusicBeeOntoTheOutputAndItsEndMovesItBack()
    {
        string storage = NewFolder();
        var hub = new Hub();
        string active = "Speakers";
        var outputs = new[] { "Speakers", NativeOutputAdapter.DeviceName };
        using var client = new BridgeClient(storage);
        // readOutputs and setOutput swap the player's output list and current choice for the local
        // array and variable, so the test can see which output the watcher selects.
        using var adapter = new NativeOutputAdapter(client.Read, client.PlaybackAsync, () => false,
            readOutputs: () => (outputs, active), setOutput: name => { active = name; return true; });
        using (hub.Publish(storage))
        {
            adapter.StartHandoffWatcher();
            // The watcher runs in the background, so SpinUntil waits up to 10 seconds for it to
            // pick the Cast device while Status shows an active, MusicBee-owned cast.
            Assert.True(SpinWait.SpinUntil(() => active == NativeOutputAdapter.DeviceName, 10000));
            // Marking the cast inactive should make the watcher return to the earlier output,
            // "Speakers".
            hub.Status["active"] = false;
            Assert.True(SpinWait.SpinUntil(() => active == "Speakers", 10000));
        }
    }
}
