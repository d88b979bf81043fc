using System.Text.Json;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// The charm registry over a charms folder (definition files, records, revoked and banned lists), and the pairing window.
public class CharmsTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zr-charms-" + Guid.NewGuid().ToString("N"));

    public CharmsTests() => Directory.CreateDirectory(_dir);

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    static CharmManifest Manifest(string version = "1") => new CharmManifest
    {
        Id = "com.example.notes", Label = "Notes", Kind = "page", Publisher = "Example", Version = version,
        Scopes = new List<string> { "store" },
    };

    string RecordPath => Path.Combine(_dir, "registrations", "com.example.notes.json");

    // Approval is the Charm Manager's: here the record is set active as it would leave it.
    void Approve()
    {
        var record = JsonSerializer.Deserialize<CharmRecord>(File.ReadAllText(RecordPath), JsonOptions.Read)!;
        record.Registration.Status = "active";
        record.Registration.GrantedScopes = new List<string> { "store" };
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(record, JsonOptions.Default));
    }

    [Fact]
    public void RegisteredCharmIsPendingUntilApprovedThenHoldsOneLiveTicket()
    {
        var reg = CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        Assert.Null(reg.Refusal);
        Assert.True(reg.Created);
        Assert.Equal("pending", reg.Status);
        Assert.True(File.Exists(Path.Combine(_dir, "com.example.notes.json")));
        Assert.Empty(CharmLoader.LoadAll(_dir, null));
        Assert.Null(CharmRegistry.ClaimTicket(_dir, "com.example.notes"));

        Approve();
        Assert.Single(CharmLoader.LoadAll(_dir, null));
        var first = CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        Assert.Equal("com.example.notes", CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(first))!.Id);
        var second = CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        Assert.Null(CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(first)));
        Assert.NotNull(CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(second)));

        // The same definition again keeps its approval; a changed one, or another hub's, does not.
        Assert.Equal("active", CharmRegistry.Upsert(_dir, Manifest(), "hub-1").Status);
        Assert.Equal("pending", CharmRegistry.Upsert(_dir, Manifest("2"), "hub-1").Status);
        Approve();
        var reset = CharmRegistry.Upsert(_dir, Manifest("2"), "hub-2");
        Assert.True(reset.Created);
        Assert.Equal("pending", reset.Status);
    }

    [Fact]
    public void RegistrationRefusals()
    {
        CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        var banned = Path.Combine(_dir, "registrations", "banned.json");

        File.WriteAllText(banned, "{\"schemaVersion\":1,\"entries\":[{\"publisher\":\"Example\",\"id\":\"com.example.notes\"}]}");
        Assert.Equal("CHARM_BANNED", CharmRegistry.Upsert(_dir, Manifest("2"), "hub-1").Refusal);
        Assert.Equal("banned", CharmRegistry.TryGet(_dir, "com.example.notes")!.Exclusion);
        // A ban names a publisher: another publisher's charm of that id is not on it.
        var other = Manifest();
        other.Publisher = "Someone";
        Assert.Null(CharmRegistry.Upsert(_dir, other, "hub-1").Refusal);

        File.WriteAllText(banned, "{ not json");
        Assert.Equal("REGISTRY_RECORD_REFUSED", CharmRegistry.Upsert(_dir, Manifest(), "hub-1").Refusal);
        Assert.Equal("{ not json", File.ReadAllText(banned));
        File.Delete(banned);

        File.WriteAllText(RecordPath, "{\"schemaVersion\":9,\"id\":\"com.example.notes\"}");
        Assert.Throws<CharmFileRefusedException>(() => CharmRegistry.Upsert(_dir, Manifest(), "hub-1"));
        CharmRegistry.TryGet(_dir, "com.example.notes", out var busy, out var refused);
        Assert.True(refused);
        Assert.False(busy);
        Assert.Throws<ArgumentException>(() => CharmRegistry.FileNameFor("../escape"));
    }

    [Fact]
    public void PairingExpiresAndSpendsItsAttempts()
    {
        var t0 = new DateTimeOffset(2026, 12, 11, 2, 0, 0, TimeSpan.Zero);
        var pairing = new SacPairing(() => new byte[] { 1, 2, 3 });
        string wrong = "00000-00000";

        var code = pairing.Arm(t0);
        for (int i = 1; i < SacPairing.MaxAttempts; i++)
            Assert.Equal(PairOutcome.Refused, pairing.Redeem(wrong, t0, out _));
        Assert.Equal(1, pairing.State(t0).AttemptsRemaining);
        Assert.Equal(PairOutcome.Refused, pairing.Redeem(wrong, t0, out _));
        Assert.Equal(PairClosedReason.AttemptsExhausted, pairing.State(t0).ClosedReason);
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0, out _));

        code = pairing.Arm(t0);
        Assert.False(pairing.IsArmed(t0 + SacPairing.Window));
        Assert.Equal(PairClosedReason.Expired, pairing.State(t0 + SacPairing.Window).ClosedReason);
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0 + SacPairing.Window, out _));

        var replaced = pairing.Arm(t0);
        code = pairing.Arm(t0);
        Assert.Equal(PairOutcome.Refused, pairing.Redeem(replaced, t0, out _));
        Assert.Equal(PairOutcome.Ok, pairing.Redeem(code.ToLowerInvariant().Replace("-", " "), t0, out var secret));
        Assert.Equal(new byte[] { 1, 2, 3 }, secret);
        Assert.Equal(PairClosedReason.Spent, pairing.State(t0).ClosedReason);
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0, out _));

        var nowhere = new SacPairing(() => null);
        code = nowhere.Arm(t0);
        Assert.Equal(PairOutcome.Unavailable, nowhere.Redeem(code, t0, out _));
        Assert.True(nowhere.IsArmed(t0));
    }
}
