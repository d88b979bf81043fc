/*
 * Exercises cue sheet support. CueExpander turns an audio file with a sheet beside it into one row
 * per track, and the saved-search evaluator counts those rows. CueParser finds and checks sheets,
 * CueTrackResolver gives a track's start for playback, and SetlistDetector and SetlistParser read
 * timestamped comments. Each test writes its files into a fresh temporary folder and uses a stub
 * library whose tag lookups return nothing, so titles, artists and times come from the sheet or
 * from GetBasicInfo.
 */
using System.IO;
using System.Text.Json;
using MBXU.Search;
using ZalreRio.Core;
using ZalreRio.REST;
using ZalreRio.REST.Setlist;
using Xunit;

namespace ZalreRio.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other, and this one holds
/// the test that starts a playback host.
/// </summary>
[Collection("Plugin start")]
public class CueTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-cue-" + Guid.NewGuid().ToString("N"));

    public CueTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes text into the test folder and returns the full path, which the tests then use as the
    /// file URL.
    /// </summary>
    string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // A library that knows each file's tags; the queries themselves are not interpreted.
    sealed class Library(params string[] files) : ILibrarySource
    {
        public string LastQuery;
        /// <summary>
        /// Keeps the last XML query for inspection and returns the same files whatever was asked.
        /// </summary>
        public IReadOnlyList<string> QueryFiles(string mbXmlQuery) { LastQuery = mbXmlQuery; return files; }
        public string GetTag(string fileUrl, string field) => "";
        public string GetProperty(string fileUrl, string property) => "";
        public IReadOnlyList<string> QueryLookupTable(string keyTags, string valueTags, string query) => Array.Empty<string>();
        public string QueryLookupTableRaw(string keyTags, string valueTags, string query) => "";
        public string[] GetTags(string fileUrl, string[] fields) => new string[fields.Length];
        /// <summary>
        /// Only this lookup returns data: a title from the file name and a duration of 600000 ms,
        /// which is where the last cue track ends.
        /// </summary>
        public Dictionary<string, object> GetBasicInfo(string fileUrl) => new()
        {
            ["url"] = fileUrl, ["title"] = Path.GetFileNameWithoutExtension(fileUrl), ["artist"] = "Tag Artist",
            ["album"] = "Tag Album", ["duration"] = 600000, ["trackNo"] = "1",
        };
    }

    /// <summary>
    /// Cue times are minutes:seconds:frames at 75 frames per second. Track 2 has a pregap INDEX 00
    /// before its INDEX 01, and track 3 has neither TITLE nor PERFORMER.
    /// </summary>
    const string Sheet =
        "PERFORMER \"The Band\"\r\nTITLE \"Live at Home\"\r\nFILE \"live.flac\" WAVE\r\n" +
        "  TRACK 01 AUDIO\r\n    TITLE \"Intro\"\r\n    INDEX 01 00:00:00\r\n" +
        "  TRACK 02 AUDIO\r\n    TITLE \"Song\"\r\n    PERFORMER \"Guest\"\r\n    INDEX 00 01:29:00\r\n    INDEX 01 01:30:00\r\n" +
        "  TRACK 03 AUDIO\r\n    INDEX 01 05:00:37\r\n";

    [Fact]
    public void ACueSheetBesideAFileExpandsItIntoItsTracks()
    {
        var live = Write("live.flac", "not audio");
        Write("live.cue", Sheet);
        var single = Write("single.mp3", "not audio");

        var rows = new CueExpander(new Library()).Expand(new[] { live, single });

        // Three rows come from the sheet, plus one for the plain file, which keeps its title from
        // the file name and the stub's artist.
        Assert.Equal(4, rows.Count);
        // Track 3 has no TITLE, so it gets "Track 3", and its artist falls back to the sheet-level
        // PERFORMER.
        Assert.Equal(new object[] { "Intro", "Song", "Track 3", "single" }, rows.Select(r => r["title"]).ToArray());
        Assert.Equal(new object[] { "The Band", "Guest", "The Band", "Tag Artist" }, rows.Select(r => r["artist"]).ToArray());
        Assert.Equal(new object[] { 1, 2, 3 }, rows.Take(3).Select(r => r["cueTrack"]).ToArray());
        // Starts come from INDEX 01, not the pregap. 01:30:00 is 90000 ms, and 05:00:37 is 300 s
        // plus 37/75 s, or 300493 ms. Durations are the gaps between starts: 300493 − 90000 =
        // 210493, and 600000 − 300493 = 299507 for the last track.
        Assert.Equal(new object[] { 0, 90000, 300493 }, rows.Take(3).Select(r => r["startMs"]).ToArray());
        // the last track runs to the end of the file
        Assert.Equal(new object[] { 90000, 210493, 299507 }, rows.Take(3).Select(r => r["duration"]).ToArray());
        // Each cue row takes the sheet's TITLE as its album and keeps the audio file's path as its
        // url.
        Assert.All(rows.Take(3), r => Assert.Equal("Live at Home", r["album"]));
        Assert.All(rows.Take(3), r => Assert.Equal(live, r["url"]));
        Assert.False(rows[3].ContainsKey("cueTrack"));
    }

    [Fact]
    public void ASavedSearchReturnsTheCueTracksItMatches()
    {
        var live = Write("live.flac", "not audio");
        Write("live.cue", Sheet);
        var library = new Library(live, Write("single.mp3", "not audio"));
        // album:Live becomes an XML condition sent to the library, while type:flac is applied
        // afterwards as a post-filter.
        var search = new ZalreRio.Core.SavedSearch.SavedSearch { Id = "s1", Name = "flac", Query = "album:Live type:flac" };

        var result = new ZalreRio.Core.SavedSearch.SavedSearchEvaluator(library, new SearchSettings()).Evaluate(search);

        Assert.Contains("<Condition Field=\"Album\" Comparison=\"Contains\" Value=\"Live\" />", library.LastQuery);
        Assert.Equal(new[] { "type" }, result.AppliedPostFilters);
        Assert.Equal(3, result.Totals["tracks"]);
        // The mp3 does not survive the type filter, and each of the three cue rows keeps the flac
        // path as its URL.
        Assert.Equal(new[] { live, live, live }, result.MatchedUrls);
        Assert.Equal(new object[] { "Intro", "Song", "Track 3" },
            result.Buckets["tracks"].Items.Cast<Dictionary<string, object>>().Select(r => r["title"]).ToArray());
    }

    [Fact]
    public void SheetsAreFoundAndCheckedTrackByTrack()
    {
        var audio = Write("disc.wav", "not audio");
        // named differently from the audio: found by its FILE line
        var cue = Write("other name.cue", "FILE \"disc.wav\" WAVE\nTRACK 1 AUDIO\nINDEX 01 00:00:00\nINDEX 01 00:10:00\nTRACK 2 AUDIO\nINDEX 01 00:61:00\n");
        // The trailing #2 track suffix does not stop the sheet from being found.
        Assert.Equal(cue, CueParser.FindCueForAudioFile(audio + "#2"));
        var sheet = CueParser.Parse(cue);
        Assert.False(sheet.Tracks[0].HasValidIndex01);   // two INDEX 01
        Assert.False(sheet.Tracks[1].HasValidIndex01);   // 61 seconds
        // A sheet with no FILE line parses to null, and so does a path that does not exist.
        Assert.Null(CueParser.Parse(Write("nofile.cue", "TRACK 01 AUDIO\nINDEX 01 00:00:00\n")));
        Assert.Null(CueParser.Parse(Path.Combine(_dir, "missing.cue")));
        // An audio file with no sheet referring to it has no match.
        Assert.Null(CueParser.FindCueForAudioFile(Write("alone.mp3", "x")));
        Assert.Equal(3, CueParser.GetTrackIndexFromUrl("a.flac#3"));
        // Text after # that is not a number gives 0.
        Assert.Equal(0, CueParser.GetTrackIndexFromUrl("a#b.flac"));

        // a track's start, for now playing
        Write("live.flac", "not audio");
        Write("live.cue", Sheet);
        var live = Path.Combine(_dir, "live.flac");
        var resolver = new CueTrackResolver();
        // Track 2 starts at its INDEX 01, 90000 ms, and a track number not in the sheet gives -1.
        Assert.Equal(90000, resolver.GetTrackStartMs(live, 2));
        Assert.Equal(-1, resolver.GetTrackStartMs(live, 9));
    }

    [Fact]
    public void AQueuedCueTrackStartsAtItsIndexWhenMusicBeeChangesToIt()
    {
        var live = Write("live.flac", "not audio");
        Write("live.cue", Sheet);
        // Starts the plugin host over the test folder and returns it with its REST port.
        var (host, _, port) = PlaybackHooksTests.Start(_dir, "");
        using var _host = host;

        // The #2 suffix queues only the second cue track of live.flac.
        Assert.Equal(200, TestNet.Call(port, "POST", "/queue/add", "{\"url\":" + JsonSerializer.Serialize(live + "#2") + "}").Status);
        Assert.True(host.Player_PlayPause());
        var status = JsonDocument.Parse(TestNet.Call(port, "GET", "/player/status").Body).RootElement.GetProperty("data");
        // The range leaves room for playback moving on between the change of track and the status
        // call.
        Assert.InRange(status.GetProperty("position").GetInt32(), 90000, 95000);
    }

    [Fact]
    public void ACommentOfRisingTimestampsIsASetlist()
    {
        const string comment = "Recorded live.\n00:00 Intro\n[03:15] - First Song\n1:02:03 Encore\nThanks for listening";
        // Three rising timestamps form a setlist. With a length of 0 the hour-long encore stamp
        // does not disqualify it, unlike the 3000000 ms case below.
        Assert.True(SetlistDetector.IsSetlist(comment, 0));
        Assert.False(SetlistDetector.IsSetlist(comment, 3000000));   // the encore starts after the end
        // Falling times such as 05:00 then 03:00 fail, and two timestamps alone are not enough.
        Assert.False(SetlistDetector.IsSetlist("00:00 a\n05:00 b\n03:00 c", 0));
        Assert.False(SetlistDetector.IsSetlist("00:00 a\n05:00 b", 0));
        var setlist = SetlistParser.Parse("live.flac", comment);
        // Bracketed and plain stamps both parse: [03:15] is 195000 ms and 1:02:03 is 3723000 ms.
        // The "Recorded live." line does not become an entry, and the " - " before a title is
        // dropped.
        Assert.Equal(new[] { 0, 195000, 3723000 }, setlist.Entries.Select(e => e.StartTimeMs).ToArray());
        Assert.Equal("First Song", setlist.Entries[1].Title);
        // Text after the last stamp is kept as trailing notes.
        Assert.Equal("Thanks for listening", setlist.TrailingNotes);
    }
}
