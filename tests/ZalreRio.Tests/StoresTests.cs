/*
 * Round-trips the file-backed stores that sit beside AutoQ. Each test writes through one instance
 * and reads back through a new instance on the same temp folder, so only what reached disk counts.
 * The tests cover ProgramStore copying entries at creation and refusing to change when its temp
 * file can't be written, DeviceWakeStore normalising MACs and moving receiver ids, BanList and
 * InfluenceList matching paths and names, and ShuffleState's first save when no file exists yet.
 */
using ZalreRio.Core;
using ZalreRio.Core.Stations;
using Xunit;

namespace ZalreRio.Tests;

// The file-backed stores beside AutoQ: what they write is what a fresh instance reads back, and what they refuse leaves the file as it was.
public class StoresTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-stores-" + Guid.NewGuid().ToString("N"));

    public StoresTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// Every deletion error is swallowed so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void ProgramsRoundTripAndRefuse()
    {
        var store = new ProgramStore(_dir);
        var entries = new List<ProgramEntry>
        {
            new ProgramEntry { StationId = "s1", DwellTracks = 3, EaseBoundary = true },
            new ProgramEntry { StationId = "s2", DwellMinutes = 20 },
            new ProgramEntry { StationId = "s3" },
        };
        var prog = store.Create("Evening", entries);
        // Changing the caller's list after Create doesn't reach the store; the read-back below
        // still has s1.
        entries[0].StationId = "changed after create";
        // A null entries argument renames only; all three entries read back unchanged.
        Assert.True(store.Update(prog.Id, "Night", null));

        var back = new ProgramStore(_dir).Get(prog.Id)!;
        Assert.Equal("Night", back.Name);
        Assert.Equal(new[] { "s1", "s2", "s3" }, back.Entries.Select(e => e.StationId));
        Assert.Equal(3, back.Entries[0].DwellTracks);
        Assert.True(back.Entries[0].EaseBoundary);
        Assert.Equal(20, back.Entries[1].DwellMinutes);
        Assert.Null(back.Entries[2].DwellTracks);
        Assert.Null(back.Entries[2].DwellMinutes);

        Assert.False(store.Update("nope", "x", null));
        Assert.False(store.Delete("nope"));
        // A directory at the temp-file path makes the write fail. Delete then throws IOException,
        // and the program is still there in memory.
        Directory.CreateDirectory(store.FilePath + ".tmp");
        Assert.Throws<IOException>(() => store.Delete(prog.Id));
        Assert.Equal("Night", store.Get(prog.Id)!.Name);
        Directory.Delete(store.FilePath + ".tmp");
        Assert.True(store.Delete(prog.Id));
        Assert.Empty(new ProgramStore(_dir).List());
    }

    [Fact]
    public void DeviceWakeStoreKeysByNormalisedMacAndMovesReceiverIds()
    {
        // now is captured by the lambda, so moving it forward below also moves the store's clock.
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var store = new DeviceWakeStore(_dir, () => now);
        store.Remember(new DeviceWakeRecord { Mac = "aa-bb-cc-dd-ee-01", Ip = "127.0.0.2", Name = "Kitchen", ReceiverId = "r1" });
        // Dashes, colons or none, in any case, the MAC normalises to the AA:BB:... form. This call
        // therefore updates the Kitchen record's IP and keeps its name.
        store.Remember(new DeviceWakeRecord { Mac = "AABBCCDDEE01", Ip = "127.0.0.3" });   // same device, new address
        // A MAC that can't be parsed is dropped, which is why only two records come back.
        store.Remember(new DeviceWakeRecord { Mac = "not a mac", Name = "ignored" });
        now = now.AddMinutes(1);
        // Giving r1 to a second device takes it off the first, so kitchen's ReceiverId reads back
        // as null.
        store.Remember(new DeviceWakeRecord { Mac = "aa:bb:cc:dd:ee:02", Name = "Den", ReceiverId = "r1" });   // r1 moved

        var back = new DeviceWakeStore(_dir);
        Assert.Equal(2, back.All().Count);
        var kitchen = back.All().Single(r => r.Mac == "AA:BB:CC:DD:EE:01");
        Assert.Equal("127.0.0.3", kitchen.Ip);
        Assert.Equal("Kitchen", kitchen.Name);
        Assert.Null(kitchen.ReceiverId);
        // ByReceiver matches the id regardless of case.
        Assert.Equal("AA:BB:CC:DD:EE:02", back.ByReceiver("R1")!.Mac);
    }
    [Fact]
    public void BansAndInfluencesRoundTripThroughTheirFiles()
    {
        var bans = new BanList(_dir);
        bans.Ban(@"C:\Music\a.mp3", BanSource.User, "too | loud");
        bans.Ban(@"C:\Music\b.mp3", BanSource.User, "");
        Assert.True(bans.Unban(@"C:\Music\b.mp3"));
        Assert.False(bans.Unban(@"C:\Music\b.mp3"));
        // Version counts the three changes that took effect, two bans and one unban; the second,
        // failed unban adds nothing.
        Assert.Equal(3, bans.Version);
        var back = new BanList(_dir).GetAll().Single();
        Assert.Equal(@"C:\Music\a.mp3", back.TrackPath);
        // A reason containing the pipe character comes back intact from the file.
        Assert.Equal("too | loud", back.Reason);
        // A path differing only in case and slash direction still counts as banned.
        Assert.True(new BanList(_dir).IsBanned(@"c:/music/a.mp3"));

        var influences = new InfluenceList(_dir);
        Assert.True(influences.AddInfluence(InfluenceType.Negative, InfluenceTargetType.Genre, "Polka"));
        Assert.True(influences.AddInfluence(InfluenceType.Positive, InfluenceTargetType.Artist, "Nina Simone"));
        // Removal must use the same target type: Polka was added as a genre, so removing it as an
        // artist fails.
        Assert.False(influences.RemoveInfluence(InfluenceTargetType.Artist, "Polka"));
        influences.Dispose();
        var again = new InfluenceList(_dir);
        // Names match regardless of case.
        Assert.True(again.HasNegativeInfluence("polka", null));
        Assert.Equal(InfluenceType.Positive, again.GetInfluence(InfluenceTargetType.Artist, "nina simone")!.Type);
        Assert.True(again.RemoveInfluence(InfluenceTargetType.Genre, "Polka"));
        again.Dispose();
        // Only the Nina Simone influence is left after the genre is removed.
        Assert.Equal(1, new InfluenceList(_dir).Count);
    }

    [Fact]
    public void AShuffleCycleStartedWithNoStateFileIsReadBackAfterItsFirstSave()
    {
        string path = Path.Combine(_dir, "shuffle", "state_library");
        // Load on a path whose shuffle folder doesn't exist returns a new state, so the read-back
        // only works if Save creates that folder.
        var state = ShuffleState.Load(path);
        state.Played.Add(@"C:\Music\a.mp3");
        state.Save(path);
        Assert.Equal(new[] { @"C:\Music\a.mp3" }, ShuffleState.Load(path).Played);
    }
}
