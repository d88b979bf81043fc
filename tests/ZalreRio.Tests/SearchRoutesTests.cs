/*
 * Runs the /search routes on a RestServer or a whole HubController against a mocked IMusicBeeApi
 * whose Library_QueryFilesEx answers from a three-file tag table. In the first test the mock
 * parses the XML query it receives and filters the table with Matches and Compare, so the results
 * show how the DSL was translated; the saved search comes from a SavedSearchStore written to the
 * folder beforehand. The second test makes MusicBee return every file and leaves the mood cache
 * file to narrow results by mood, key and arousal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using Moq;
using ZalreRio.Core;
using ZalreRio.Core.SavedSearch;
using ZalreRio.REST;
using Xunit;

namespace ZalreRio.Tests;

// GET /search and /search/saved* through the hub's server, over a fake library that answers MusicBee's XML queries.
public class SearchRoutesTests
{
    /// <summary>
    /// A delegate with an out parameter, since the mocked method returns its files through out and
    /// a plain Func can't declare one.
    /// </summary>
    delegate bool QueryFiles(string query, out string[] files);

    /// <summary>
    /// Two files by X and one by Y; a.mp3 is the only X track after 2000.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Library = new()
    {
        ["a.mp3"] = new() { ["Artist"] = "X", ["Year"] = "2005" },
        ["b.mp3"] = new() { ["Artist"] = "X", ["Year"] = "1999" },
        ["c.mp3"] = new() { ["Artist"] = "Y", ["Year"] = "2010" },
    };

    // MusicBee's condition test, enough for Is/Contains/GreaterThan/LessThan in All/Any groups.
    internal static bool Matches(Dictionary<string, string> tags, XElement group)
    {
        // Nested Conditions elements recurse and other children are single conditions; an empty
        // group is true under All and false under Any.
        var results = group.Elements().Select(e => e.Name.LocalName == "Conditions" ? Matches(tags, e) : Compare(tags, e));
        return (string)group.Attribute("CombineMethod") == "Any" ? results.Any(r => r) : results.All(r => r);
    }

    static bool Compare(Dictionary<string, string> tags, XElement c)
    {
        // ArtistPeople is read from the Artist tag, so a condition on either field tests the same
        // value.
        string field = (string)c.Attribute("Field") == "ArtistPeople" ? "Artist" : (string)c.Attribute("Field");
        string value = tags.TryGetValue(field, out var v) ? v : "", wanted = (string)c.Attribute("Value");
        // Both sides compare as numbers when both parse, otherwise case-insensitively as text:
        // "2005" against "2000" gives order 1, so GreaterThan holds; a missing tag compares as an
        // empty string.
        int order = double.TryParse(value, out var a) && double.TryParse(wanted, out var b) ? a.CompareTo(b) : string.Compare(value, wanted, true);
        // Any comparison other than the three named ones falls through to equality, which covers
        // Is.
        return (string)c.Attribute("Comparison") switch
        {
            "Contains" => value.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0,
            "GreaterThan" => order > 0,
            "LessThan" => order < 0,
            _ => order == 0,
        };
    }

    [Fact]
    public void DslAndSavedSearchesReturnTheMatchingLibraryFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zalrerio-search-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string id;
        // The store is flushed and disposed before the server starts, so the saved search is on
        // disk when the routes read it.
        using (var store = new SavedSearchStore(folder))
        {
            id = store.Add(new SavedSearch { Name = "X lately", Query = "artist:\"X\" year:>2000" }).Id;
            store.Flush();
        }
        var api = new Mock<IMusicBeeApi>();
        string[] none = null;
        // none only fills the out slot in Setup; the files the server sees are the ones the
        // delegate sets.
        api.Setup(a => a.Library_QueryFilesEx(It.IsAny<string>(), out none)).Returns(new QueryFiles((string q, out string[] files) =>
        {
            // Only the first Conditions element under the query's root is evaluated.
            var root = XElement.Parse(q).Element("Conditions");
            files = Library.Where(t => Matches(t.Value, root)).Select(t => t.Key).ToArray();
            return true;
        }));
        int port = TestNet.FreePort();
        // SettingsPath lies in the same temp folder as the saved-search store.
        var settings = new HubSettings { RestPort = port, HubId = "h", SettingsPath = Path.Combine(folder, HubSettings.FileName) };
        using var server = new RestServer(settings, api.Object);
        server.Start();
        using var http = new WebClient();
        JsonElement Get(string path) => JsonDocument.Parse(http.DownloadString($"http://127.0.0.1:{port}{path}")).RootElement.GetProperty("data");
        string[] Urls(JsonElement r) => r.GetProperty("matchedUrls").EnumerateArray().Select(u => u.GetString()).ToArray();

        Assert.Equal(new[] { "a.mp3" }, Urls(Get("/search?q=" + Uri.EscapeDataString("artist:\"X\" year:>2000"))));
        // The order of matches is not fixed, so the URLs are sorted before comparing.
        Assert.Equal(new[] { "a.mp3", "b.mp3" }, Urls(Get("/search?q=" + Uri.EscapeDataString("artist:X"))).OrderBy(u => u));
        Assert.Equal(id, Get("/search/saved").GetProperty("searches")[0].GetProperty("id").GetString());
        Assert.Equal(new[] { "a.mp3" }, Urls(Get($"/search/saved/{id}/results")));

        // year:> with no value is answered 400, which WebClient raises as a WebException that
        // carries the response.
        var bad = Assert.Throws<WebException>(() => http.DownloadString($"http://127.0.0.1:{port}/search?q=" + Uri.EscapeDataString("year:>")));
        Assert.Equal(400, (int)((HttpWebResponse)bad.Response).StatusCode);
        // Disabling Search.Endpoint on the live settings object makes /search answer 404 with the
        // server still running.
        settings.Search.Endpoint.Enabled = false;
        var off = Assert.Throws<WebException>(() => http.DownloadString($"http://127.0.0.1:{port}/search?q=x"));
        Assert.Equal(404, (int)((HttpWebResponse)off.Response).StatusCode);
    }

    [Fact]
    public void MoodKeyAndArousalFiltersReadTheHubsMoodCache()
    {
        string storage = Path.Combine(Path.GetTempPath(), "zalrerio-moodsearch-" + Guid.NewGuid().ToString("N")), data = Path.Combine(storage, "ZalreRio");
        Directory.CreateDirectory(data);
        int port = TestNet.FreePort();
        // The settings file is written by hand with the free port and discovery off, under the
        // ZalreRio folder of the storage passed to HubController.
        File.WriteAllText(Path.Combine(data, "zalrerio.json"), "{\"restPort\":" + port + ",\"discoveryEnabled\":false}");
        // a.mp3 gets high valence and arousal in C major, b.mp3 low values in A minor, and c.mp3
        // no entry, so each query below picks a single file.
        File.WriteAllText(Path.Combine(data, "mbxmoods.json"), "{\"tracks\":{\"a.mp3\":{\"valence\":0.61,\"arousal\":0.8,\"key\":\"C\",\"mode\":\"major\"},"
            + "\"b.mp3\":{\"valence\":0.28,\"arousal\":0.15,\"key\":\"A\",\"mode\":\"minor\"}}}");
        var api = new Mock<IMusicBeeApi>();
        var files = Library.Keys.ToArray();
        // MusicBee returns all three files for any query, so every narrowing seen here comes from
        // the hub's mood cache.
        api.Setup(a => a.Library_QueryFilesEx(It.IsAny<string>(), out files)).Returns(true);
        var hub = new HubController(api.Object, storage, null);
        hub.Start();
        // Stop and the folder delete run in finally so the port and files are released even when
        // an assertion fails.
        try
        {
            string[] Urls(string q) => JsonDocument.Parse(TestNet.Call(port, "GET", "/search?q=" + Uri.EscapeDataString(q)).Body).RootElement
                .GetProperty("data").GetProperty("matchedUrls").EnumerateArray().Select(u => u.GetString()).ToArray();
            Assert.Equal(new[] { "a.mp3" }, Urls("mood:Energetic"));
            Assert.Equal(new[] { "b.mp3" }, Urls("key:8A"));
            Assert.Equal(new[] { "a.mp3" }, Urls("arousal:>0.5"));
        }
        finally { hub.Stop(); Directory.Delete(storage, true); }
    }
}

