/*
 * Starts a HubController over a temporary data folder and a mocked MusicBee library of two files.
 * The tests then drive its queue routes over HTTP and check what is on disk once the hub stops:
 * the influence list in influences.txt and the ban list in banned.txt. The settings form later
 * reads that state back.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Moq;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// With no MBXQ plugin loaded, the hub's /influences, /banlist and /shuffle routes run on its own JALMEVIOQueueApiNative.
public class HubQueueApiTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-hubq-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Any failure to delete the folder is ignored, so cleanup cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    // The hub started over a two-file library, with the feature named ("autoQ" or "shuffle") enabled.
    HubController StartHub(int port, string feature)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "ZalreRio"));
        // The config sets the REST port, turns discovery off and enables the named feature's
        // section.
        File.WriteAllText(Path.Combine(_dir, "ZalreRio", "zalrerio.json"),
            "{\"restPort\":" + port + ",\"discoveryEnabled\":false,\"" + feature + "\":{\"enabled\":true}}");
        var api = new Mock<IMusicBeeApi>();
        var files = new[] { "/m/a.mp3", "/m/b.mp3" };
        // Moq returns the array captured here as the out value for any query string, so the
        // library always holds the two files.
        api.Setup(a => a.Library_QueryFilesEx(It.IsAny<string>(), out files)).Returns(true);
        var hub = new HubController(api.Object, _dir, null);
        hub.Start();
        return hub;
    }

    [Fact]
    public async Task InfluencesBansAndShuffleAnswerThroughTheHubsOwnQueueApi()
    {
        int port = TestNet.FreePort();
        var hub = StartHub(port, "autoQ");
        string data = Path.Combine(_dir, "ZalreRio");
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // Every call must answer 200 OK, and a null body sends no content at all.
            async Task<string> Send(HttpMethod method, string path, string body = null)
            {
                var reply = await http.SendAsync(new HttpRequestMessage(method, path)
                    { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") });
                Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
                return await reply.Content.ReadAsStringAsync();
            }
            Assert.Contains("\"totalTracks\":2", await Send(HttpMethod.Get, "/shuffle/status"));
            // A "--" type marks a negative influence on the artist.
            await Send(HttpMethod.Post, "/influences", "{\"type\":\"--\",\"target\":\"Artist\",\"value\":\"Polka Band\"}");
            await Send(HttpMethod.Post, "/banlist", "{\"url\":\"/m/a.mp3\",\"reason\":\"loud\"}");
            Assert.Contains("\"url\":\"/m/a.mp3\"", await Send(HttpMethod.Get, "/banlist"));
            Assert.Contains("Polka Band", await Send(HttpMethod.Get, "/influences"));
            // The URL is escaped so that its slashes stay inside one path segment.
            await Send(HttpMethod.Delete, "/banlist/" + Uri.EscapeDataString("/m/a.mp3"));
            Assert.Contains("\"total\":0", await Send(HttpMethod.Get, "/banlist"));
        }
        finally { hub.Stop(); }
        // Stopping the hub flushes the influence list to its file.
        Assert.Contains("--|Artist|Polka Band|", File.ReadAllText(Path.Combine(data, "influences.txt")));
        // A list read back from the data folder matches the artist whatever its case.
        Assert.True(new InfluenceList(data).HasNegativeInfluence(null, "polka band"));
    }

    [Fact]
    public void TheSettingsMaintenanceRowCountsTheHubsShuffleStateAndBanList()
    {
        int port = TestNet.FreePort();
        var hub = StartHub(port, "shuffle");
        // The ban is added while the hub runs, and the form is opened only after Stop.
        try { Assert.Equal(200, TestNet.Call(port, "POST", "/banlist", "{\"url\":\"/m/a.mp3\",\"reason\":\"loud\"}").Status); }
        finally { hub.Stop(); }
        using var form = new MusicBeePlugin.SettingsForm(hub.Settings);
        form.Show();
        // Two library tracks, none of them played yet.
        Assert.Contains(SettingsWindowTests.All(form), c => c.Text == "Shuffle: 0 of 2 played");
        // The row's Reset Banlist and Banlist link take banned.txt beside zalrerio.json.
        Assert.Contains("|/m/a.mp3|loud", File.ReadAllText(Path.Combine(_dir, "ZalreRio", "banned.txt")));
    }
}
