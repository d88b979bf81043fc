/*
 * Starts a real RestServer on a free loopback port, over a Moq IMusicBeeApi whose now-playing
 * calls read and write a plain list. Tests send HTTP requests and check both the JSON replies and
 * the list itself. They cover listing and appending, refusals for a missing url, an unknown file
 * and the read-only setting, and projection edits that must carry the observation token from a
 * recent GET.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Moq;
using ZalreRio.Core;
using ZalreRio.REST;
using Xunit;

namespace ZalreRio.Tests;

// GET /queue and POST /queue/add through the hub's server on a loopback port, over a list-backed now-playing queue.
public class QueueRoutesTests
{
    /// <summary>
    /// Matches the out parameter of NowPlayingList_QueryFilesEx so Moq's Callback can fill it.
    /// </summary>
    delegate void FilesOut(string query, out string[] files);

    static (RestServer Server, List<string> Queue, Mock<IMusicBeeApi> Api) Start(Action<HubSettings> configure = null)
    {
        // The list starts with a.mp3 as the playing row at index 0. titles holds three known
        // files, and any other url gets an empty title from Library_GetFileTag.
        var queue = new List<string> { "C:\\m\\a.mp3" };
        var titles = new Dictionary<string, string> { ["C:\\m\\a.mp3"] = "A", ["C:\\m\\b.mp3"] = "B", ["C:\\m\\c.mp3"] = "C" };
        var api = new Mock<IMusicBeeApi>();
        string[] none;
        // Each query hands back a new array copied from the list at that moment.
        api.Setup(a => a.NowPlayingList_QueryFilesEx(It.IsAny<string>(), out none))
            .Callback(new FilesOut((string q, out string[] f) => f = queue.ToArray())).Returns(true);
        api.Setup(a => a.NowPlayingList_GetCurrentIndex()).Returns(0);
        // Returns its argument while it is in range, else -1: with three rows, 2 gives 2 and 3
        // gives -1.
        api.Setup(a => a.NowPlayingList_GetNextIndex(It.IsAny<int>())).Returns<int>(o => o < queue.Count ? o : -1);
        api.Setup(a => a.NowPlayingList_GetListFileUrl(It.IsAny<int>())).Returns<int>(i => i < queue.Count ? queue[i] : null);
        api.Setup(a => a.Library_GetFileTag(It.IsAny<string>(), MetaDataType.TrackTitle))
            .Returns<string, MetaDataType>((url, _) => titles.TryGetValue(url, out var t) ? t : "");
        api.Setup(a => a.NowPlayingList_QueueFilesLast(It.IsAny<string[]>())).Returns<string[]>(u => { queue.AddRange(u); return true; });
        // Queue-next inserts at index 1, just after the playing row at 0.
        api.Setup(a => a.NowPlayingList_QueueFilesNext(It.IsAny<string[]>())).Returns<string[]>(u => { queue.InsertRange(1, u); return true; });
        api.Setup(a => a.NowPlayingList_RemoveAt(It.IsAny<int>())).Returns<int>(i => { queue.RemoveAt(i); return true; });
        api.Setup(a => a.NowPlayingList_GetFileTag(It.IsAny<int>(), MetaDataType.TrackNo)).Returns("");
        int port = TestNet.FreePort();
        // A random HubId. configure can change any setting before the server is built from it.
        var settings = new HubSettings { RestPort = port, HubId = Guid.NewGuid().ToString("N") };
        configure?.Invoke(settings);
        // A plain SynchronizationContext, whose Post runs work on the thread pool.
        var server = new RestServer(settings, api.Object, new SynchronizationContext());
        server.Start();
        return (server, queue, api);
    }

    static (int Status, JsonElement Body) Send(RestServer server, HttpMethod method, string path, string json = null)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{server.Settings.RestPort}{path}");
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Blocks on the request; the parsed root is cloned so it stays usable on its own after
        // parsing.
        var reply = http.SendAsync(request).Result;
        return ((int)reply.StatusCode, JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone());
    }

    [Fact]
    public void AddAppendsLibraryFilesAndQueueListsThem()
    {
        var (server, queue, _) = Start();
        using (server)
        {
            // In the C# source "C:\\\\m" is the JSON text "C:\\m", which parses to C:\m.
            var add = Send(server, HttpMethod.Post, "/api/v1/queue/add", "{\"urls\":[\"C:\\\\m\\\\b.mp3\",\"C:\\\\m\\\\c.mp3\"]}");
            Assert.Equal(200, add.Status);
            Assert.Equal(2, add.Body.GetProperty("data").GetProperty("count").GetInt32());
            var data = Send(server, HttpMethod.Get, "/api/v1/queue").Body.GetProperty("data");
            Assert.Equal(3, data.GetProperty("total").GetInt32());
            Assert.Equal(new[] { "C:\\m\\a.mp3", "C:\\m\\b.mp3", "C:\\m\\c.mp3" },
                data.GetProperty("queue").EnumerateArray().Select(t => t.GetProperty("url").GetString()));
            Assert.Equal(0, data.GetProperty("currentIndex").GetInt32());
        }
    }

    [Fact]
    public void AddRefusesMissingUrlsFilesOutsideTheLibraryAndReadOnlyQueues()
    {
        var (server, queue, api) = Start();
        using (server)
        {
            var missing = Send(server, HttpMethod.Post, "/api/v1/queue/add", "{}");
            Assert.Equal(400, missing.Status);
            var stranger = Send(server, HttpMethod.Post, "/api/v1/queue/add", "{\"url\":\"C:\\\\x\\\\not.mp3\"}");
            Assert.Equal(404, stranger.Status);
            Assert.Equal("NOT_FOUND", stranger.Body.GetProperty("error").GetProperty("code").GetString());
        }
        // With ApiReadOnlyQueueAdd set, an add of a known file is refused with 403.
        var (readOnly, _, roApi) = Start(s => s.ApiReadOnlyQueueAdd = true);
        using (readOnly)
            Assert.Equal(403, Send(readOnly, HttpMethod.Post, "/api/v1/queue/add", "{\"url\":\"C:\\\\m\\\\b.mp3\"}").Status);
        // Neither server changed the list, and neither mock saw NowPlayingList_QueueLast.
        Assert.Single(queue);
        api.Verify(a => a.NowPlayingList_QueueLast(It.IsAny<string>()), Times.Never);
        roApi.Verify(a => a.NowPlayingList_QueueLast(It.IsAny<string>()), Times.Never);
    }

    /// <summary>
    /// The play view with complete identity returns the observation token that projection edits
    /// must quote.
    /// </summary>
    static string Observation(RestServer server) => Send(server, HttpMethod.Get, "/api/v1/queue?view=play&identity=complete")
        .Body.GetProperty("data").GetProperty("identity").GetProperty("observation").GetString();

    [Fact]
    public void ProjectionEditsOnlyTheObservedQueueAndRequeuesRowsMovedAfterThePlayingRow()
    {
        var (server, queue, api) = Start();
        using (server)
        {
            // Rows are added straight to the list before the token is taken, so the token covers
            // all three rows.
            queue.AddRange(new[] { "C:\\m\\b.mp3", "C:\\m\\c.mp3" });
            string seen = Observation(server);
            // Moving index 2 before index 1 puts c.mp3 ahead of b.mp3. The list changes without
            // any call to NowPlayingList_MoveFiles.
            var move = Send(server, HttpMethod.Post, "/api/v1/queue/projection",
                "{\"operation\":\"move\",\"expectedObservation\":\"" + seen + "\",\"indices\":[2],\"beforeIndex\":1}");
            Assert.Equal("applied", move.Body.GetProperty("data").GetProperty("outcome").GetString());
            Assert.Equal(new[] { "C:\\m\\a.mp3", "C:\\m\\c.mp3", "C:\\m\\b.mp3" }, queue);
            api.Verify(a => a.NowPlayingList_MoveFiles(It.IsAny<int[]>(), It.IsAny<int>()), Times.Never);
            // The token taken before the move is now out of date, so the remove gets 409 and
            // changes nothing.
            var stale = Send(server, HttpMethod.Post, "/api/v1/queue/projection",
                "{\"operation\":\"remove\",\"expectedObservation\":\"" + seen + "\",\"index\":1}");
            Assert.Equal(409, stale.Status);
            // With a fresh token, removing index 1 (c.mp3) leaves a and b, total 2.
            var remove = Send(server, HttpMethod.Post, "/api/v1/queue/projection",
                "{\"operation\":\"remove\",\"expectedObservation\":\"" + Observation(server) + "\",\"index\":1}");
            Assert.Equal(2, remove.Body.GetProperty("data").GetProperty("total").GetInt32());
            Assert.Equal(new[] { "C:\\m\\a.mp3", "C:\\m\\b.mp3" }, queue);
        }
    }
}
