/*
 * Starts a real RestServer on a free loopback port with a mocked MusicBee API and checks three
 * areas over HTTP. They are the per-device theme override carried in a cookie, the custom-fields
 * provider routes gated by settings, and queueing tracks of a CUE sheet. Each test gets its own
 * temp folder for files the server reads. Send skips the cookie jar, so each call carries only the
 * cookie the test passes, and it returns the first Set-Cookie header for the test to pass on.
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

// The device theme route, /fields/providers and a CUE disc in the queue, through the hub's server.
public class ThemeAndFieldsTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-theme-" + Guid.NewGuid().ToString("N"));

    public ThemeAndFieldsTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    static RestServer Start(HubSettings settings, IMusicBeeApi api, AutoQEngine engine = null)
    {
        // The port and a fresh hub id are set on the settings before the server is built, so each
        // test's server is separate.
        settings.RestPort = TestNet.FreePort();
        settings.HubId = Guid.NewGuid().ToString("N");
        // A plain SynchronizationContext is passed in, and only the fields test supplies an
        // AutoQEngine.
        var server = new RestServer(settings, api, new SynchronizationContext()) { AutoQEngine = engine };
        server.Start();
        return server;
    }

    static (int Status, JsonElement Body, string Cookie) Send(RestServer server, HttpMethod method, string path, string json = null, string cookie = null)
    {
        // Turning off UseCookies lets the Cookie header be set by hand.
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{server.Settings.RestPort}{path}");
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var reply = http.SendAsync(request).Result;
        reply.Headers.TryGetValues("Set-Cookie", out var set);
        // The reply body must be JSON or Parse throws; Clone lets the element be used after the
        // JsonDocument is gone.
        return ((int)reply.StatusCode, JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone(), set?.FirstOrDefault());
    }

    [Fact]
    public void DeviceThemeMergesOverTheCallersViewClampsAndRefusesWrongTypes()
    {
        // The hub's own theme has accent hue 200 and background lightness 10 in mode 1, and a
        // device inherits those.
        var settings = new HubSettings { Theme = new ThemeSettings { Mode1 = new ThemeMode { AccentHue = 200, BgLightness = 10 } } };
        using var server = Start(settings, new Mock<IMusicBeeApi>().Object);

        // accentHue 500 is out of range and comes back as 360; the override goes into the
        // mbxh_device_theme cookie, not into settings.
        var set = Send(server, HttpMethod.Post, "/api/v1/device/theme", "{\"activeMode\":2,\"mode1\":{\"accentHue\":500},\"disablePinchZoomLock\":true}");
        Assert.Equal(200, set.Status);
        var data = set.Body.GetProperty("data");
        Assert.True(data.GetProperty("isOverride").GetBoolean());
        Assert.Equal(2, data.GetProperty("activeMode").GetInt32());
        Assert.Equal(360, data.GetProperty("mode1").GetProperty("accentHue").GetInt32());   // clamped
        Assert.Equal(10, data.GetProperty("mode1").GetProperty("bgLightness").GetInt32()); // kept from the hub's theme
        Assert.StartsWith("mbxh_device_theme=", set.Cookie);
        Assert.Equal(200, settings.Theme.Mode1.AccentHue);                                 // the hub's own theme is untouched

        // the next edit merges over the device's cookie, not the hub's theme
        string cookie = set.Cookie.Split(';')[0];
        // Split keeps only name=value from the Set-Cookie line. This post to the route without
        // /api/v1 leaves out activeMode and disablePinchZoomLock, yet both come back from the
        // cookie.
        var next = Send(server, HttpMethod.Post, "/device/theme", "{\"mode2\":{\"textHue\":30}}", cookie).Body.GetProperty("data");
        Assert.Equal(2, next.GetProperty("activeMode").GetInt32());
        Assert.True(next.GetProperty("disablePinchZoomLock").GetBoolean());
        Assert.Equal(30, next.GetProperty("mode2").GetProperty("textHue").GetInt32());

        // A string where a number belongs gives 400 INVALID_REQUEST and no Set-Cookie.
        var wrongType = Send(server, HttpMethod.Post, "/device/theme", "{\"activeMode\":\"dark\"}", cookie);
        Assert.Equal(400, wrongType.Status);
        Assert.Equal("INVALID_REQUEST", wrongType.Body.GetProperty("error").GetProperty("code").GetString());
        Assert.Null(wrongType.Cookie);
        // A fractional hue is refused too, while malformed JSON gets its own code, INVALID_JSON.
        Assert.Equal(400, Send(server, HttpMethod.Post, "/device/theme", "{\"mode1\":{\"bgHue\":1.5}}").Status);
        Assert.Equal("INVALID_JSON", Send(server, HttpMethod.Post, "/device/theme", "{nope").Body.GetProperty("error").GetProperty("code").GetString());

        // DELETE drops the override: the answer falls back to the hub's hue of 200, and the cookie
        // is expired with Max-Age=0.
        var clear = Send(server, HttpMethod.Delete, "/device/theme", cookie: cookie);
        Assert.False(clear.Body.GetProperty("data").GetProperty("isOverride").GetBoolean());
        Assert.Equal(200, clear.Body.GetProperty("data").GetProperty("mode1").GetProperty("accentHue").GetInt32());
        Assert.Contains("Max-Age=0", clear.Cookie);
    }

    [Fact]
    public void FieldProvidersAnswerOnlyWhileTheFacilityIsOnAndCountTheSonyScores()
    {
        // The moods file lists two tracks and only a.mp3 has sensmeScores, so coverage below is 1
        // of 2.
        File.WriteAllText(Path.Combine(_dir, "mbxmoods.json"),
            "{\"origin\":{\"generation\":1},\"tracks\":{\"a.mp3\":{\"valence\":0.5,\"sensmeScores\":[3,1,4]},\"b.mp3\":{\"valence\":0.2}}}");
        var settings = new HubSettings { SettingsPath = Path.Combine(_dir, "zalrerio.json") };
        var api = new Mock<IMusicBeeApi>().Object;
        // The AutoQEngine reads from _dir, where the moods file was just written.
        using var server = Start(settings, api, new AutoQEngine(api, settings, _dir));

        var off = Send(server, HttpMethod.Get, "/fields/providers");
        Assert.Equal(403, off.Status);
        Assert.Equal("FIELDS_DISABLED", off.Body.GetProperty("error").GetProperty("code").GetString());

        // The server reads the flag on each request, so turning it on in the live settings takes
        // effect at once.
        settings.CustomFields.Enabled = true;
        var smfm = Send(server, HttpMethod.Get, "/api/v1/fields/providers").Body.GetProperty("data").GetProperty("providers")[0];
        Assert.Equal("smfm", smfm.GetProperty("id").GetString());
        Assert.False(smfm.GetProperty("enabled").GetBoolean());
        Assert.Equal(2, smfm.GetProperty("coverage").GetProperty("total").GetInt32());
        Assert.Equal(1, smfm.GetProperty("coverage").GetProperty("withData").GetInt32());

        // Per-track scores also need SmfmInspection, and they come back in file order: 3, 1, 4.
        Assert.Equal(403, Send(server, HttpMethod.Get, "/fields/smfm/track?url=a.mp3").Status);   // inspection off
        settings.CustomFields.SmfmInspection = true;
        var scores = Send(server, HttpMethod.Get, "/fields/smfm/track?url=a.mp3").Body.GetProperty("data");
        Assert.Equal(new[] { 3, 1, 4 }, scores.GetProperty("scores").EnumerateArray().Select(s => s.GetInt32()));
        // Retag answers 410, and an unknown provider id gives 404.
        Assert.Equal(410, Send(server, HttpMethod.Post, "/fields/smfm/retag", "{}").Status);       // V/A writing retired
        Assert.Equal(404, Send(server, HttpMethod.Get, "/fields/nope/coverage").Status);
    }

    /// <summary>
    /// Moq's Callback needs a delegate type with an out parameter to fill the out array.
    /// </summary>
    delegate void FilesOut(string query, out string[] files);

    [Fact]
    public void ACueDiscQueuedTrackByTrackListsItsTracksInTheQueue()
    {
        var live = Path.Combine(_dir, "live.flac");
        File.WriteAllText(live, "not audio");
        File.WriteAllText(Path.Combine(_dir, "live.cue"),
            "PERFORMER \"The Band\"\r\nTITLE \"Live at Home\"\r\nFILE \"live.flac\" WAVE\r\n" +
            "  TRACK 01 AUDIO\r\n    TITLE \"Intro\"\r\n    INDEX 01 00:00:00\r\n" +
            "  TRACK 02 AUDIO\r\n    TITLE \"Song\"\r\n    PERFORMER \"Guest\"\r\n    INDEX 01 01:30:00\r\n");
        var queue = new List<string>();
        var api = new Mock<IMusicBeeApi>();
        string[] none;
        // Every query returns the fake queue as it stands, so /queue sees whatever QueueFilesLast
        // appended.
        api.Setup(a => a.NowPlayingList_QueryFilesEx(It.IsAny<string>(), out none))
            .Callback(new FilesOut((string q, out string[] f) => f = queue.ToArray())).Returns(true);
        // Current index, position and next index are all -1, so nothing is playing.
        api.Setup(a => a.NowPlayingList_GetCurrentIndex()).Returns(-1);
        api.Setup(a => a.Player_GetPosition()).Returns(-1);
        api.Setup(a => a.NowPlayingList_GetNextIndex(It.IsAny<int>())).Returns(-1);
        // The audio file's own title tag is "live", but the rows must show the CUE titles instead.
        api.Setup(a => a.Library_GetFileTag(live, MetaDataType.TrackTitle)).Returns("live");
        api.Setup(a => a.NowPlayingList_QueueFilesLast(It.IsAny<string[]>())).Returns<string[]>(u => { queue.AddRange(u); return true; });
        using var server = Start(new HubSettings(), api.Object);

        // live.flac#1 and #2 point at tracks 1 and 2 of the CUE sheet beside the file.
        var add = Send(server, HttpMethod.Post, "/queue/add", JsonSerializer.Serialize(new { urls = new[] { live + "#1", live + "#2" } }));
        Assert.Equal(200, add.Status);
        Assert.Equal(new[] { live, live }, queue);   // the #N fragments are stripped before MusicBee

        var rows = Send(server, HttpMethod.Get, "/queue").Body.GetProperty("data").GetProperty("queue").EnumerateArray().ToList();
        Assert.Equal(new[] { "Intro", "Song" }, rows.Select(r => r.GetProperty("title").GetString()));
        // Track 1 has no PERFORMER and takes the sheet's, while track 2 has its own, Guest.
        Assert.Equal(new[] { "The Band", "Guest" }, rows.Select(r => r.GetProperty("artist").GetString()));
        Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.GetProperty("cueTrack").GetInt32()));
        // INDEX 01 01:30:00 is minutes:seconds:frames, so track 2 starts at 90 s, which is 90000
        // ms.
        Assert.Equal(new[] { 0, 90000 }, rows.Select(r => r.GetProperty("cueStartMs").GetInt32()));
        Assert.All(rows, r => Assert.Equal("Live at Home", r.GetProperty("album").GetString()));
    }
}
