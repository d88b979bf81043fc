/*
 * Drives the Charm Manager's approve, ban and unban verbs against a CharmRegistry in a fresh temp
 * folder. It reads their effects back through Upsert's status, granted scopes and refusal, through
 * CharmLoader, and through ClaimTicket. Approval needs the manifest hash stored on the record, so
 * a stale hash is refused, and only scopes the manifest asked for are granted. A scope ban takes
 * that scope away and keeps a later approval from granting it again. A charm ban refuses approval
 * and re-registration until the charm is unbanned by publisher and id.
 */
using MusicBeePlugin;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// The Charm Manager's verbs over the charm registry: approval, ban and unban.
public class CharmManagerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so tests running in parallel never share registry
    /// files.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-charmmgr-" + Guid.NewGuid().ToString("N"));

    public CharmManagerTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// Cleanup is best effort: any error while deleting is swallowed so that it cannot fail the
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    static CharmManifest Manifest(string id) => new CharmManifest
    {
        Id = id, Label = "Notes", Kind = "page", Publisher = "Example", Version = "1",
        Scopes = new List<string> { "store" },
    };

    /// <summary>
    /// Approve compares the hash it is given with the one on the stored record, so the test reads
    /// that hash back here.
    /// </summary>
    static string HashOf(string folder, string id)
    {
        CharmRegistry.ReadRecordToReport(folder, id, out var record);
        return record.Registration.ManifestHash;
    }

    [Fact]
    public void ApprovingAPendingCharmMakesItActiveAndABannedOneIsRefused()
    {
        Assert.Equal("pending", CharmRegistry.Upsert(_dir, Manifest("com.example.notes"), "hub-1").Status);
        // A pending charm is not loaded.
        Assert.Empty(CharmLoader.LoadAll(_dir, null));

        // A changed definition since it was shown is not approved.
        Assert.False(CharmManagerViewModel.Approve(_dir, "com.example.notes", new[] { "store" }, "stale").Ok);

        // not-asked is not among the manifest's scopes, so the granted list checked below holds
        // only store.
        var ok = CharmManagerViewModel.Approve(_dir, "com.example.notes", new[] { "store", "not-asked" }, HashOf(_dir, "com.example.notes"));
        Assert.True(ok.Ok, ok.Message);
        // Upserting the unchanged manifest again reports the record as approval left it.
        var active = CharmRegistry.Upsert(_dir, Manifest("com.example.notes"), "hub-1");
        Assert.Equal("active", active.Status);
        Assert.Equal(new[] { "store" }, active.GrantedScopes);
        Assert.Single(CharmLoader.LoadAll(_dir, null));
        // A ticket can be claimed once the charm is active.
        Assert.NotNull(CharmRegistry.ClaimTicket(_dir, "com.example.notes"));

        // A banned scope is taken away and not granted again by a later approval.
        Assert.True(CharmManagerViewModel.Ban(_dir, "com.example.notes", "store").Ok);
        CharmManagerViewModel.Approve(_dir, "com.example.notes", new[] { "store" }, HashOf(_dir, "com.example.notes"));
        Assert.Empty(CharmRegistry.Upsert(_dir, Manifest("com.example.notes"), "hub-1").GrantedScopes);

        // Banned: approval is refused, and so is registering again, until it is unbanned.
        CharmRegistry.Upsert(_dir, Manifest("com.example.other"), "hub-1");
        Assert.True(CharmManagerViewModel.BanCharm(_dir, "com.example.other", null).Ok);
        Assert.False(CharmManagerViewModel.Approve(_dir, "com.example.other", new[] { "store" }, HashOf(_dir, "com.example.other")).Ok);
        Assert.Equal("CHARM_BANNED", CharmRegistry.Upsert(_dir, Manifest("com.example.other"), "hub-1").Refusal);
        // UnbanCharm takes the publisher first and then the id, unlike the other verbs, which take
        // only the id.
        Assert.True(CharmManagerViewModel.UnbanCharm(_dir, "Example", "com.example.other").Ok);
        Assert.Null(CharmRegistry.Upsert(_dir, Manifest("com.example.other"), "hub-1").Refusal);
    }
}
