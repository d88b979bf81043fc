// Pending: StationStore's round trip and refusals; they build once Station.cs does (it waits for AutoQFreshness).
// Passed locally with that enum supplied: rename this file to StationStoreTests.cs then.
using ZalreRio.Core;
using ZalreRio.Core.Stations;
using Xunit;

namespace ZalreRio.Tests;

public class StationStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-stations-" + Guid.NewGuid().ToString("N"));

    public StationStoreTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// A failed cleanup is swallowed so it cannot hide the test's own result.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void StationsRoundTripThroughTheFile()
    {
        var store = new StationStore(_dir);
        var plain = store.Create("Late", "smooth", new List<string> { "a.mp3", "b.mp3" }, false, "genre:jazz", minutes: 90, mood: "Calm");
        var journey = store.CreateJourney("Trip", new List<string> { "x.mp3", "y.mp3", "z.mp3" }, false, 45, "build", true, "");
        // 0.1 + 0.2 is not exactly 0.3 as a double, which makes it a probe for lossless round
        // trips.
        var fromRun = store.Create("Run", new StationRecipe("wave", new[] { "r.mp3" }, true, 0.1 + 0.2, null, null, null));
        Assert.NotNull(plain); Assert.NotNull(journey); Assert.NotNull(fromRun);
        // Minutes of 0 means unlimited and reads back as null; a null filter leaves "genre:jazz"
        // as it was.
        Assert.True(store.Update(plain!.Id, "Later", true, null, 0));
        Assert.True(store.Delete(fromRun!.Id));

        // A second instance on the same folder sees the first one's writes.
        var other = new StationStore(_dir);
        // The deleted "Run" is gone, and the rest keep their creation order.
        Assert.Equal(new[] { "Later", "Trip" }, other.List().Select(s => s.Name));
        var p = other.Get(plain.Id)!;
        Assert.Equal(new[] { "a.mp3", "b.mp3" }, p.SeedUrls);
        Assert.True(p.GenreQuotaExempt);
        Assert.Equal("genre:jazz", p.Filter);
        Assert.Null(p.TargetMinutes);               // 0 = unlimited
        Assert.Equal("Calm", p.Mood);
        // "Late" was created without a tightness and reads back 0.38.
        Assert.Equal(0.38, p.Tightness);
        var j = other.Get(journey!.Id)!;
        Assert.Equal(new[] { "x.mp3", "y.mp3", "z.mp3" }, j.SeedUrls);
        Assert.Equal(new[] { "x.mp3", "y.mp3", "z.mp3" }, j.Journey!.Waypoints);
        Assert.False(j.Journey.Fresh);
        Assert.Equal(45, j.Journey.TargetMinutes);
        Assert.Null(other.Get(fromRun.Id));

        // A recipe's tightness needs all 17 digits to read back; 0.38 is written as 0.38.
        var r = new StationStore(_dir).Create("Exact", new StationRecipe("wave", new[] { "r.mp3" }, true, 0.1 + 0.2, null, null, null));
        Assert.Equal(0.1 + 0.2, new StationStore(_dir).Get(r!.Id)!.Tightness);
        // This relies on the file being indented JSON, with a space after each colon.
        Assert.Contains("\"tightness\": 0.38,", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void StationStoreRefusesUnknownIdsFailedWritesAndCorruptFiles()
    {
        var store = new StationStore(_dir);
        var kept = store.Create("Kept", "", new List<string> { "a.mp3" }, true, "");
        Assert.False(store.Update("nope", "x", null, null, null));
        Assert.False(store.Delete("nope"));
        Assert.Null(store.Get(""));

        // The temp file can't be written: nothing changes, in memory or on disk.
        var before = File.ReadAllText(store.FilePath);
        // A directory sitting on the temp file's path makes every write fail before the real file
        // is replaced. It must be removed again at the end, or later writes fail too.
        Directory.CreateDirectory(store.FilePath + ".tmp");
        Assert.Null(store.Create("Lost", "", new List<string> { "b.mp3" }, true, ""));
        Assert.False(store.Update(kept!.Id, "Renamed", null, null, null));
        Assert.False(store.Delete(kept.Id));
        Assert.Equal(new[] { "Kept" }, store.List().Select(s => s.Name));
        Assert.Equal(before, File.ReadAllText(store.FilePath));
        Directory.Delete(store.FilePath + ".tmp");

        // A corrupt file reads as empty, is kept as it was, and the reason is written beside it.
        File.WriteAllText(store.FilePath, "{ not json");
        var fresh = new StationStore(_dir);
        Assert.Empty(fresh.List());
        Assert.Equal("{ not json", File.ReadAllText(store.FilePath));
        Assert.True(File.Exists(store.FilePath + ".corrupt"));
    }
}
