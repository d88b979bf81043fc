/*
 * Checks the ban records kept on HubSettings: ClientBanRules.Record adds or replaces a peer's
 * record, admission and description checks read the records and BannedPeers, and Sync drops lapsed
 * records and their addresses.
 */
using System.Net;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// Client bans: a listed peer is refused while its ban is in force, a lapsed ban frees it, the freshest ban of a peer wins.
public class ClientBanTests
{
    [Fact]
    public void BansHoldUntilTheyLapseAndRefuseAdmission()
    {
        var now = new DateTime(2026, 12, 11, 2, 0, 0, DateTimeKind.Utc);
        var s = new HubSettings { AllowRemoteConnections = true, BannedPeers = new[] { "10.0.0.5", "10.0.0.6" } };
        // This ban ended an hour before now, so it has already lapsed when the checks below run.
        s.ClientBans = ClientBanRules.Record(s, "10.0.0.6", "flood", ClientBanSource.Automatic, now.AddHours(-2), now.AddHours(-1));
        s.ClientBans = ClientBanRules.Record(s, "10.0.0.5", "", ClientBanSource.ConsoleAdmin, now, now.AddHours(1));
        // A second record for the same address replaces the first, and with a null end it is not
        // reported as expired below.
        s.ClientBans = ClientBanRules.Record(s, "10.0.0.5", "again", ClientBanSource.ConsoleAdmin, now, null);
        Assert.Equal("again", Assert.Single(s.ClientBans, b => b.Address == "10.0.0.5").Reason);

        // The IPv4-mapped IPv6 form must match the plain IPv4 entry.
        var banned = IPAddress.Parse("::ffff:10.0.0.5");
        Assert.Equal("Banned", ClientAccessRules.DescribeLegacy(s, banned, false));
        Assert.Equal(ClientAdmission.Denied, AccessProfilePolicy.Admit(s, banned, false, false));
        // With the third argument true, the same banned peer is admitted as Ordinary.
        Assert.Equal(ClientAdmission.Ordinary, AccessProfilePolicy.Admit(s, banned, true, false));
        Assert.NotEqual("Banned", ClientAccessRules.DescribeLegacy(s, IPAddress.Parse("10.0.0.6"), false));
        Assert.Equal(new[] { "10.0.0.6" }, ClientBanRules.Expired(s, now));
        Assert.StartsWith("Automatic — flood — expired", ClientBanRules.Describe(ClientBanRules.Find(s, "10.0.0.6"), now));

        ClientBanRules.Sync(s, now);
        Assert.Equal(new[] { "10.0.0.5" }, s.BannedPeers);
        Assert.Equal("10.0.0.5", Assert.Single(s.ClientBans).Address);
        // A listed peer without a ban record is banned indefinitely.
        s.ClientBans = ClientBanRules.Remove(s, "10.0.0.5");
        Assert.Equal("Banned", ClientAccessRules.DescribeLegacy(s, banned, false));
    }
}
