using System.Net;
using System.Net.Sockets;
using System.Text;
using Moq;
using ZalreRio.Core;
using ZalreRio.REST;
using Xunit;

// The REST handlers keep the journal and the undo performer in statics that each started RestServer sets,
// so tests that start servers must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreRio.Tests;

// Through the running hub: a journalled queue edit is listed on /actions and POST /undo/last puts the queue back, once.
public class UndoTests
{
    [Fact]
    public void QueueEditIsListedAndUndoneOnce()
    {
        // MusicBee's now-playing list: a.mp3 playing, b.mp3 was next, then c.mp3 was queued in front of it.
        var list = new List<string> { "a.mp3", "c.mp3", "b.mp3" };
        var api = new Mock<IMusicBeeApi>();
        api.Setup(a => a.NowPlayingList_GetCurrentIndex()).Returns(0);
        api.Setup(a => a.NowPlaying_GetFileUrl()).Returns("a.mp3");
        api.Setup(a => a.NowPlayingList_GetNextIndex(It.IsAny<int>())).Returns((int offset) => offset < list.Count ? offset : -1);
        api.Setup(a => a.NowPlayingList_GetListFileUrl(It.IsAny<int>())).Returns((int i) => list[i]);
        api.Setup(a => a.NowPlayingList_RemoveAt(It.IsAny<int>())).Returns((int i) => { list.RemoveAt(i); return true; });
        api.Setup(a => a.NowPlayingList_QueueFilesNext(It.IsAny<string[]>())).Returns((string[] urls) => { list.InsertRange(1, urls); return true; });

        int port = TestNet.FreePort();
        using var server = new RestServer(new HubSettings { RestPort = port, HubId = "hub-1" }, api.Object);
        server.Start();
        server.Journal.Record(ActionEntry.Queue(new[] { "b.mp3" }, "queued c.mp3 next", ActionOrigin.Ui, ActionSource.WebUi));

        var actions = TestNet.Call(port, "GET", "/actions");
        Assert.Equal(200, actions.Status);
        Assert.Contains("queued c.mp3 next", actions.Body);
        Assert.Equal(200, TestNet.Call(port, "POST", "/undo/last", "{}").Status);
        Assert.Equal(new[] { "a.mp3", "b.mp3" }, list);
        Assert.Equal(409, TestNet.Call(port, "POST", "/undo/last", "{}").Status);
    }
}
