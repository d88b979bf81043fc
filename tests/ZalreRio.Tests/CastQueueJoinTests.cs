/*
 * Starts a real RestServer on a free loopback port over a mocked IMusicBeeApi, fetches the queue
 * in play view twice, and feeds each JSON answer to the CastHubSeams parsers. The mock's
 * now-playing list is the only source of queue data: three files, with index 1 current and the
 * position at 4000. The complete fetch must report current index 1, give all three files as rows,
 * and give items only from the current track on. The paged fetch from index 2 must give just the
 * last file.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Moq;
using ZalreRio.Core;
using ZalreRio.REST;
using ZalreRio.Shell.Cast;
using Xunit;

namespace ZalreRio.Tests;

// The hub's GET /queue view=play, read by the Shell's Cast host parsers as a cast start reads it.
public class CastQueueJoinTests
{
    /// <summary>
    /// The Callback needs a delegate with an out parameter to set the files argument; this type has
    /// the query-and-out shape of NowPlayingList_QueryFilesEx.
    /// </summary>
    delegate void FilesOut(string query, out string[] files);

    [Fact]
    public async Task TheShellReadsTheHubsPlayOrderAndCompleteObservation()
    {
        var queue = new[] { "/m/a.mp3", "/m/b.mp3", "/m/c.mp3" };
        var api = new Mock<IMusicBeeApi>();
        string[] none;
        api.Setup(a => a.NowPlayingList_QueryFilesEx(It.IsAny<string>(), out none))
            .Callback(new FilesOut((string q, out string[] f) => f = queue)).Returns(true);
        api.Setup(a => a.NowPlayingList_GetCurrentIndex()).Returns(1);
        // The next index is the given index plus one while that is inside the three files, and -1
        // past the end: from 1 it gives 2, from 2 it gives -1.
        api.Setup(a => a.NowPlayingList_GetNextIndex(It.IsAny<int>())).Returns<int>(o => 1 + o < queue.Length ? 1 + o : -1);
        api.Setup(a => a.NowPlayingList_GetListFileUrl(It.IsAny<int>())).Returns<int>(i => i < queue.Length ? queue[i] : null);
        api.Setup(a => a.NowPlayingList_GetFileTag(It.IsAny<int>(), MetaDataType.TrackNo)).Returns("");
        api.Setup(a => a.Player_GetPosition()).Returns(4000);
        int port = TestNet.FreePort();
        using var server = new RestServer(new HubSettings { RestPort = port, HubId = Guid.NewGuid().ToString("N") }, api.Object, new SynchronizationContext());
        server.Start();
        using var http = new HttpClient();
        string lan = "http://127.0.0.1:" + port;

        // identity=complete asks for the whole list, so Rows below carries every file and not just
        // the ones from the current track on.
        var complete = await http.GetStringAsync(lan + "/queue?view=play&identity=complete&offset=0&limit=80");
        var observed = CastHubSeams.NativeQueueObservationFromJson(complete, lan, null, 80);
        Assert.Equal(1, observed.CurrentIndex);
        Assert.Equal(queue, observed.Rows.Select(r => r.RawUrl));
        // Items start at the current index, so with index 1 current only b and c remain, even
        // though Rows holds a, b and c.
        Assert.Equal(new[] { "/m/b.mp3", "/m/c.mp3" }, observed.Items.Select(i => i.Url));

        var page = await http.GetStringAsync(lan + "/queue?view=play&from=2&limit=5");
        // Starting at 2 with a limit of 5 over three files leaves one row, c, so Assert.Single
        // checks both the count and the file.
        Assert.Equal("/m/c.mp3", Assert.Single(CastHubSeams.ItemsFromPlayQueueJson(page, lan, 2, 5)).Url);
    }
}
