using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVIK;

public sealed class ExpectedEntry
{
    public HttpReservation Entry { get; }
    public bool Needed { get; }        // remote access on → this entry must be present

    public ExpectedEntry(HttpReservation entry, bool needed) { Entry = entry; Needed = needed; }
}

public sealed class ExpectedNetworkSetup
{
    public SetupMode Mode { get; }
    public IReadOnlyList<ExpectedEntry> Entries { get; }
    public bool RuleNeeded { get; }    // the sharing rule whenever remote access is on
    public string RulePorts { get; }

    private ExpectedNetworkSetup(SetupMode mode, IReadOnlyList<ExpectedEntry> entries, bool ruleNeeded, string rulePorts)
    {
        Mode = mode;
        Entries = entries;
        RuleNeeded = ruleNeeded;
        RulePorts = rulePorts;
    }

    /// <summary>
    /// The entries we would write for this mode on the ports this machine
    /// actually uses (<paramref name="restPort"/>, plus <paramref name="smtcPort"/>
    /// when <paramref name="shellPresent"/>) — the auditor's ground truth.
    /// </summary>
    public static ExpectedNetworkSetup For(SetupMode mode, int restPort, int smtcPort, bool shellPresent)
    {
        bool needed = mode != SetupMode.LocalOnly;
        var entries = (shellPresent ? HttpReservations.For(restPort, smtcPort) : HttpReservations.PluginOnly(restPort))
            .Select(r => new ExpectedEntry(r, needed))
            .ToList();
        string rulePorts = shellPresent ? restPort + "," + smtcPort : restPort.ToString();
        return new ExpectedNetworkSetup(mode, entries, needed, rulePorts);
    }
}

public sealed class AuditEntry
{
    public string Url { get; set; }
    public string Name { get; set; }
    public string Purpose { get; set; }
    public bool Needed { get; set; }
    public bool Present { get; set; }
    public EntryVerdict Verdict { get; set; }
}

public sealed class NetworkAuditResult
{
    public SetupMode Mode { get; set; }
    public IReadOnlyList<AuditEntry> Entries { get; set; }
    public bool FirewallOn { get; set; }
    public bool RuleNeeded { get; set; }
    public bool RulePresent { get; set; }
    public string RulePorts { get; set; }
    public bool Consistent { get; set; }               // nothing is Wrong
    public IReadOnlyList<string> Wrong { get; set; }   // a needed entry or rule is absent
    public IReadOnlyList<string> Extra { get; set; }   // a stray registration is present
}

/// <summary>
/// Compares what ZalreRio wants on the system against what is on it. Presence
/// is injected so the auditor stays sealed; it repairs nothing.
/// </summary>
public static class NetworkAudit
{
    public const string RuleName = "Firewall rule";

    /// <param name="present">Is this HTTP permission present?</param>
    /// <param name="firewallOn">Is Windows Firewall on for any profile?</param>
    /// <param name="ruleHealthy">Is ZalreRio's firewall rule present and healthy?</param>
    public static NetworkAuditResult Run(ExpectedNetworkSetup expected,
        Func<HttpReservation, bool> present, bool firewallOn, bool ruleHealthy)
    {
        var entries = new List<AuditEntry>();
        var wrong = new List<string>();
        var extra = new List<string>();

        foreach (var expectedEntry in expected.Entries)
        {
            bool here;
            try { here = present(expectedEntry.Entry); } catch { here = false; }
            var verdict = expectedEntry.Needed
                ? (here ? EntryVerdict.Fine : EntryVerdict.Wrong)
                : (here ? EntryVerdict.Extra : EntryVerdict.Fine);
            if (verdict == EntryVerdict.Wrong) wrong.Add(expectedEntry.Entry.Name);
            if (verdict == EntryVerdict.Extra) extra.Add(expectedEntry.Entry.Name);
            entries.Add(new AuditEntry
            {
                Url = expectedEntry.Entry.Url,
                Name = expectedEntry.Entry.Name,
                Purpose = expectedEntry.Entry.Purpose,
                Needed = expectedEntry.Needed,
                Present = here,
                Verdict = verdict,
            });
        }

        // A missing rule only matters while Windows Firewall is on.
        if (expected.RuleNeeded && firewallOn && !ruleHealthy) wrong.Add(RuleName);
        if (!expected.RuleNeeded && ruleHealthy) extra.Add(RuleName);

        return new NetworkAuditResult
        {
            Mode = expected.Mode,
            Entries = entries,
            FirewallOn = firewallOn,
            RuleNeeded = expected.RuleNeeded,
            RulePresent = ruleHealthy,
            RulePorts = expected.RulePorts,
            Consistent = wrong.Count == 0,
            Wrong = wrong,
            Extra = extra,
        };
    }
}

/// <summary>
/// Wording for the network status verdicts, shared by every surface that
/// shows the audit.
/// </summary>
public static class NetworkStatusWording
{
    /// <summary>
    /// Wording for an HTTP permission entry's verdict, keyed by whether remote access
    /// needs it (<paramref name="needed"/>) and whether the URLACL is <paramref name="present"/>.
    /// </summary>
    public static string Verdict(bool needed, bool present)
    {
        if (needed) return present ? "present"
                                   : "MISSING";
        return present ? "present, not needed while remote access is off" : "not needed while remote access is off";
    }

    /// <summary>
    /// Wording for the Windows Firewall rule row's verdict: while remote access
    /// needs it (<paramref name="needed"/>) but Windows Firewall is off, the rule
    /// is not needed; otherwise it is worded like an entry.
    /// </summary>
    public static string RuleVerdict(bool needed, bool firewallOn, bool present)
    {
        if (needed && !firewallOn)
            return present ? "present, not needed while Windows Firewall is off" : "not needed while Windows Firewall is off";
        return Verdict(needed, present);
    }
}
