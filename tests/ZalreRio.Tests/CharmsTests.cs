/*
 * Tests CharmRegistry over a temp charms folder, the register handler's refusals, ScopeGate's
 * ticket decisions and the SacPairing window. It ends with a full pass through a RestServer on a
 * free port. Approval is simulated by editing the registration record directly. A newly claimed
 * ticket retires the one claimed before it, and the tests check that the old digest then resolves
 * to nothing. Pairing is checked against one fixed instant, so its attempt count, expiry,
 * replacement and single use can be traced without waiting.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Moq;
using ZalreRio.Core;
using ZalreRio.REST;
using ZalreRio.REST.Handlers;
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

    /// <summary>
    /// Records live under registrations and are named after the charm id; the definition file
    /// itself sits at the folder root.
    /// </summary>
    string RecordPath => Path.Combine(_dir, "registrations", "com.example.notes.json");

    // Approval is the Charm Manager's: here the record is set active as it would leave it.
    void Approve()
    {
        // The record is read with JsonOptions.Read and written back with JsonOptions.Default,
        // setting it active with store granted as the Charm Manager would.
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
        // No ticket is given while the charm is pending.
        Assert.Null(CharmRegistry.ClaimTicket(_dir, "com.example.notes"));

        Approve();
        Assert.Single(CharmLoader.LoadAll(_dir, null));
        var first = CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        Assert.Equal("com.example.notes", CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(first))!.Id);
        // A second claim replaces the first: after it the first digest resolves to nothing and
        // only the second resolves.
        var second = CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        Assert.Null(CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(first)));
        Assert.NotNull(CharmRegistry.FindByTicketDigest(_dir, CharmTicket.Digest(second)));

        // The same definition again keeps its approval; a changed one, or another hub's, does not.
        Assert.Equal("active", CharmRegistry.Upsert(_dir, Manifest(), "hub-1").Status);
        // Version 2 is a changed definition, so approval is dropped back to pending.
        Assert.Equal("pending", CharmRegistry.Upsert(_dir, Manifest("2"), "hub-1").Status);
        Approve();
        // Registering under another hub id counts as a new registration: Created is true and the
        // status is pending.
        var reset = CharmRegistry.Upsert(_dir, Manifest("2"), "hub-2");
        Assert.True(reset.Created);
        Assert.Equal("pending", reset.Status);
    }

    [Fact]
    public void RegistrationRefusals()
    {
        CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        var banned = Path.Combine(_dir, "registrations", "banned.json");
        string Body(string publisher, string scope = "store") => "{\"id\":\"com.example.notes\",\"publisher\":\"" + publisher
            + "\",\"scopes\":[\"" + scope + "\"],\"scopeReasons\":{\"" + scope + "\":\"Keeps notes.\"}}";
        // The first argument is false, so the request is refused as NOT_LOCAL before its body
        // matters.
        Assert.Equal("NOT_LOCAL", CharmRegisterHandler.BuildResponse(false, Body("Example"), _dir, "hub-1").ErrorCode);
        Assert.Equal("UNKNOWN_SCOPE", CharmRegisterHandler.BuildResponse(true, Body("Example", "nope"), _dir, "hub-1").ErrorCode);
        // The id is already registered for publisher Example, so the same id under another
        // publisher is refused as ID_CLAIMED.
        Assert.Equal("ID_CLAIMED", CharmRegisterHandler.BuildResponse(true, Body("Someone"), _dir, "hub-1").ErrorCode);

        File.WriteAllText(banned, "{\"schemaVersion\":1,\"entries\":[{\"publisher\":\"Example\",\"id\":\"com.example.notes\"}]}");
        Assert.Equal("CHARM_BANNED", CharmRegisterHandler.BuildResponse(true, Body("Example"), _dir, "hub-1").ErrorCode);
        // TryGet reports the ban as the record's Exclusion.
        Assert.Equal("banned", CharmRegistry.TryGet(_dir, "com.example.notes")!.Exclusion);
        // A ban names a publisher: another publisher's charm of that id is not on it.
        var other = Manifest();
        other.Publisher = "Someone";
        Assert.Null(CharmRegistry.Upsert(_dir, other, "hub-1").Refusal);

        File.WriteAllText(banned, "{ not json");
        // An unreadable banned list refuses the registration, and the check below shows the file
        // is left exactly as it was written.
        Assert.Equal("REGISTRY_RECORD_REFUSED", CharmRegistry.Upsert(_dir, Manifest(), "hub-1").Refusal);
        Assert.Equal("{ not json", File.ReadAllText(banned));
        File.Delete(banned);

        File.WriteAllText(RecordPath, "{\"schemaVersion\":9,\"id\":\"com.example.notes\"}");
        // A record with an unknown schema version makes Upsert throw, and TryGet then reports it
        // as refused rather than busy.
        Assert.Throws<CharmFileRefusedException>(() => CharmRegistry.Upsert(_dir, Manifest(), "hub-1"));
        CharmRegistry.TryGet(_dir, "com.example.notes", out var busy, out var refused);
        Assert.True(refused);
        Assert.False(busy);
        // An id holding a path segment is refused before it can become a file name.
        Assert.Throws<ArgumentException>(() => CharmRegistry.FileNameFor("../escape"));
    }

    [Fact]
    public void TicketNamesItsCharmOnlyFromThisMachineAndThisHub()
    {
        CharmRegistry.Upsert(_dir, Manifest(), "hub-1");
        Approve();
        var ticket = CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        Func<string, CharmManifest> byDigest = digest => CharmRegistry.FindByTicketDigest(_dir, digest);
        // The helper defaults to a local request on hub-1 with the ticket passed as t; each assert
        // below changes one of these.
        ScopeDecision Decide(string path, string method, string t, string query = null, bool local = true, string hub = "hub-1")
            => ScopeGate.Decide(path, method, t, query, local, hub, byDigest);

        Assert.True(Decide("/charms/com.example.notes/store", "GET", ticket).Allow);
        // The ticket is given in the query and not as t, which is refused as TICKET_IN_QUERY.
        Assert.Equal("TICKET_IN_QUERY", Decide("/charms/com.example.notes/store", "GET", null, ticket).ErrorCode);
        Assert.Equal("TICKET_NOT_LOCAL", Decide("/charms/com.example.notes/store", "GET", ticket, local: false).ErrorCode);
        // The same ticket asked for on hub-2 is TICKET_UNKNOWN, not a different error.
        Assert.Equal("TICKET_UNKNOWN", Decide("/charms/com.example.notes/store", "GET", ticket, hub: "hub-2").ErrorCode);
        // The charm was granted only store, so a POST to /api/proxy is refused as
        // CAPABILITY_NOT_GRANTED.
        Assert.Equal("CAPABILITY_NOT_GRANTED", Decide("/api/proxy", "POST", ticket).ErrorCode);
        CharmRegistry.ClaimTicket(_dir, "com.example.notes");
        // A new claim retires the ticket held above, so it is now unknown.
        Assert.Equal("TICKET_UNKNOWN", Decide("/charms/com.example.notes/store", "GET", ticket).ErrorCode);
    }

    [Fact]
    public void PairingExpiresAndSpendsItsAttempts()
    {
        // A fixed instant lets every check share one clock without waiting for real time.
        var t0 = new DateTimeOffset(2026, 12, 11, 2, 0, 0, TimeSpan.Zero);
        // The secret source returns 1, 2, 3, which is what a successful Redeem hands back.
        var pairing = new SacPairing(() => new byte[] { 1, 2, 3 });
        string wrong = "00000-00000";

        var code = pairing.Arm(t0);
        // After MaxAttempts minus one wrong codes, exactly one attempt is left, and the next wrong
        // code closes the window.
        for (int i = 1; i < SacPairing.MaxAttempts; i++)
            Assert.Equal(PairOutcome.Refused, pairing.Redeem(wrong, t0, out _));
        Assert.Equal(1, pairing.State(t0).AttemptsRemaining);
        Assert.Equal(PairOutcome.Refused, pairing.Redeem(wrong, t0, out _));
        Assert.Equal(PairClosedReason.AttemptsExhausted, pairing.State(t0).ClosedReason);
        // Once the attempts are spent, even the right code gives Closed.
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0, out _));

        code = pairing.Arm(t0);
        // At exactly t0 plus Window the window is already closed, so its end is exclusive.
        Assert.False(pairing.IsArmed(t0 + SacPairing.Window));
        Assert.Equal(PairClosedReason.Expired, pairing.State(t0 + SacPairing.Window).ClosedReason);
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0 + SacPairing.Window, out _));

        var replaced = pairing.Arm(t0);
        code = pairing.Arm(t0);
        // Arming again replaces the code: the earlier one is refused like a wrong guess rather
        // than reported as closed.
        Assert.Equal(PairOutcome.Refused, pairing.Redeem(replaced, t0, out _));
        // Lower case with a space in place of the dash is still accepted.
        Assert.Equal(PairOutcome.Ok, pairing.Redeem(code.ToLowerInvariant().Replace("-", " "), t0, out var secret));
        Assert.Equal(new byte[] { 1, 2, 3 }, secret);
        Assert.Equal(PairClosedReason.Spent, pairing.State(t0).ClosedReason);
        Assert.Equal(PairOutcome.Closed, pairing.Redeem(code, t0, out _));

        var nowhere = new SacPairing(() => null);
        code = nowhere.Arm(t0);
        // With no secret to give, Redeem answers Unavailable and the window stays armed.
        Assert.Equal(PairOutcome.Unavailable, nowhere.Redeem(code, t0, out _));
        Assert.True(nowhere.IsArmed(t0));
    }

    static (int Status, JsonElement Body) Call(RestServer server, string method, string path, string body = null, string ticket = null)
    {
        var (status, text) = TestNet.Call(server.Settings.RestPort, method, path, body, ticket);
        // Clone detaches the element from its JsonDocument so that it can be returned.
        return (status, JsonDocument.Parse(text).RootElement.Clone());
    }

    // Through the running hub: a charm registers from its manifest, is described, listed once approved, and its
    // store opens to its own ticket only; a pairing window the hub arms is redeemed once.
    [Fact]
    public void HubRegistersListsAndStoresACharmAndPairsOnce()
    {
        int port = TestNet.FreePort();
        // The registry calls below use the charms folder next to this settings file.
        var settings = new HubSettings { RestPort = port, HubId = Guid.NewGuid().ToString("N"), SettingsPath = Path.Combine(_dir, "zalrerio.json") };
        using var server = new RestServer(settings, new Mock<IMusicBeeApi>().Object);
        server.Start();
        var charms = Path.Combine(_dir, "charms");
        string manifest = "{\"id\":\"com.example.notes\",\"label\":\"Notes\",\"kind\":\"page\",\"action\":\"webapp /pages/notes.html\",\"publisher\":\"Example\",\"scopes\":[\"store\"],\"scopeReasons\":{\"store\":\"Keeps your notes.\"}}";

        var first = Call(server, "POST", "/charms/register", manifest);
        Assert.Equal(200, first.Status);
        Assert.Equal("pending", first.Body.GetProperty("data").GetProperty("status").GetString());
        // A manifest holding only an id is refused with 400.
        Assert.Equal(400, Call(server, "POST", "/charms/register", "{\"id\":\"notes\"}").Status);
        Assert.Equal("pending", Call(server, "GET", "/charms/com.example.notes").Body.GetProperty("data").GetProperty("status").GetString());

        // Approval is done by text replacement, so it depends on the record being written with a
        // space after each colon.
        File.WriteAllText(Path.Combine(charms, "registrations", "com.example.notes.json"), File.ReadAllText(Path.Combine(charms, "registrations", "com.example.notes.json"))
            .Replace("\"status\": \"pending\"", "\"status\": \"active\"").Replace("\"grantedScopes\": []", "\"grantedScopes\": [\"store\"]"));
        // Registering the same manifest again keeps the approval made above.
        Assert.Equal("active", Call(server, "POST", "/charms/register", manifest).Body.GetProperty("data").GetProperty("status").GetString());
        Assert.Contains("com.example.notes", Call(server, "GET", "/charms/pages").Body.GetRawText());
        Assert.Contains("\"store\"", Call(server, "GET", "/charms/capabilities").Body.GetRawText());

        var ticket = CharmRegistry.ClaimTicket(charms, "com.example.notes");
        Assert.Equal(200, Call(server, "PUT", "/charms/com.example.notes/store", "{\"n\":1}", ticket).Status);
        Assert.Equal(1, Call(server, "GET", "/charms/com.example.notes/store", null, ticket).Body.GetProperty("data").GetProperty("n").GetInt32());
        // The ticket opens only its own charm's store; another charm's store gives 403, and an
        // unknown ticket gives 401.
        Assert.Equal(403, Call(server, "GET", "/charms/com.example.other/store", null, ticket).Status);
        Assert.Equal(401, Call(server, "GET", "/charms/com.example.notes/store", null, "not-a-ticket").Status);

        var code = server.Pairing.Arm(DateTimeOffset.UtcNow);
        Assert.Equal(403, Call(server, "POST", "/system/sac/pair", "{\"token\":\"00000-00000\"}").Status);
        var paired = Call(server, "POST", "/system/sac/pair", "{\"token\":\"" + code + "\"}");
        Assert.Equal(200, paired.Status);
        Assert.Equal(settings.HubId, paired.Body.GetProperty("data").GetProperty("hubId").GetString());
        // The code is spent after one success, so using it again gives SAC_PAIRING_CLOSED.
        Assert.Equal("SAC_PAIRING_CLOSED", Call(server, "POST", "/system/sac/pair", "{\"token\":\"" + code + "\"}").Body.GetProperty("error").GetProperty("code").GetString());
        // Removes the pairing made for this hub id.
        SacSecret.Unpair(settings.HubId);
    }
}
