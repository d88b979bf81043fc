/*
 * Reads "firewall <verb> --key value" arguments and carries out the verb with FirebugManager
 * calls, each of which returns an error string or null. Step collects distinct errors, so later
 * steps still run after a failure, and the exit code depends on whether any error was collected.
 * The add and remove verbs act on a URL ACL for each --urlacl port, an overlay bridge URL and two
 * named rules. The repair verb adds the reservations for the SMTC port and the optional REST port,
 * then rewrites rules only where the merged port lists differ. Missing or malformed ports end with
 * exit code 2.
 */
using Firebug;
using PRIVIVIK;

namespace ZalreRio.Shell;

/// <summary>
/// The elevated helper mode (<c>ZalreRio.exe firewall add|remove|repair …</c>) that the setup
/// window and the plugin's Network Status start on this program: URL ACLs and firewall rules
/// through Firebug. Exit code 0 = every step done, 1 = a step failed, 2 = bad arguments.
/// </summary>
internal static class FirewallHelper
{
    private static readonly Logger _log = ShellLog.GetLogger("FirewallHelper");

    public static int Run(string[] args)
    {
        ShellLog.FilePath = Path.Combine(Path.GetDirectoryName(ShellConfig.DefaultPath)!, "zalrerio-shell.log");
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Options are read in pairs from index 2, after the mode word and the verb. Leading dashes
        // are stripped and keys ignore case, a repeated key keeps its last value, and a trailing
        // key without a value is dropped. For example, "firewall add --tcp 80 --udp" yields only
        // tcp=80.
        for (int i = 2; i + 1 < args.Length; i += 2)
            opts[args[i].TrimStart('-')] = args[i + 1];
        var verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        // The rule name defaults to ZalreRio. The discovery rule uses the same name with
        // "-Discovery" appended.
        var name = opts.TryGetValue("name", out var n) ? n : "ZalreRio";
        var fb = new FirebugManager();
        var errors = new List<string>();
        void Step(string? error) { if (error != null && !errors.Contains(error)) errors.Add(error); }

        try
        {
            switch (verb)
            {
                case "add":
                case "remove":
                    var ports = Ports(opts, "urlacl");
                    foreach (var url in ports.Select(p => $"http://+:{p}/").Concat(ports.Skip(1).Take(1).Select(HttpReservations.OverlayBridgeUrl)))
                        Step(verb == "add" ? fb.AddUrlAcl(url) : fb.DeleteUrlAcl(url));
                    // The remove verb deletes both rules whatever --tcp and --udp say; the add
                    // verb sets a rule only when its option is given.
                    if (verb == "remove")
                    {
                        Step(fb.DeleteRule(name));
                        Step(fb.DeleteRule(name + "-Discovery"));
                        break;
                    }
                    if (opts.TryGetValue("tcp", out var tcp)) Step(fb.SetRule(name, "TCP", tcp));
                    if (opts.TryGetValue("udp", out var udp)) Step(fb.SetRule(name + "-Discovery", "UDP", udp));
                    break;

                case "repair":
                    // --smtc is required and must name exactly one port. --rest is optional, and
                    // with it the reservations cover both ports.
                    var smtc = Ports(opts, "smtc").Single();
                    int? rest = opts.ContainsKey("rest") ? Ports(opts, "rest").Single() : null;
                    var wanted = rest is int r ? HttpReservations.For(r, smtc) : HttpReservations.ShellOnly(smtc);
                    foreach (var reservation in wanted)
                        Step(fb.AddUrlAcl(reservation.Url));
                    // For example, --rest 8080 --smtc 8081 wants TCP "8080,8081", and without
                    // --rest only "8081".
                    var wantedTcp = rest is int r2 ? $"{r2},{smtc}" : $"{smtc}";
                    var existingTcp = fb.RulePorts(name, "TCP") ?? "";
                    var existingUdp = fb.RulePorts(name + "-Discovery", "UDP") ?? "";
                    // A rule that does not exist counts as an empty port list. The existing ports
                    // are merged with the wanted ones. Decide learns whether REST is included and
                    // whether each merged list matches what exists, and returns whether to rebuild
                    // the TCP rule and whether to add the discovery UDP rule.
                    var merged = FirewallRepairRules.MergeRulePorts(existingTcp, existingUdp, wantedTcp, FirewallRepairRules.DiscoveryUdpPorts);
                    var decision = FirewallRepairRules.Decide(rest != null,
                        !MergedRulePorts.Changed(existingTcp, merged.Tcp), !MergedRulePorts.Changed(existingUdp, merged.Udp));
                    if (decision.Action == FirewallRepairAction.RebuildRule) Step(fb.SetRule(name, "TCP", merged.Tcp));
                    if (decision.AddsDiscoveryUdp) Step(fb.SetRule(name + "-Discovery", "UDP", merged.Udp));
                    break;

                default:
                    Console.Error.WriteLine("usage: ZalreRio.exe firewall add|remove|repair [--name N] [--tcp P,Q] [--udp P,Q] [--urlacl P,Q] [--rest P] [--smtc Q]");
                    return 2;
            }
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("firewall " + verb + ": " + ex.Message);
            return 2;
        }

        foreach (var e in errors)
        {
            Console.Error.WriteLine("firewall " + verb + ": " + e);
            _log.Warn("firewall {0}: {1}", verb, e);
        }
        _log.Info("firewall {0} {1}: {2}", verb, string.Join(" ", args.Skip(2)), errors.Count == 0 ? "done" : "failed");
        return errors.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Splits on commas and trims each entry. Each port must be between 1 and 65535; otherwise a
    /// FormatException names the option and the bad entry. For example, "--tcp 80,x" fails on 'x'.
    /// </summary>
    private static List<int> Ports(Dictionary<string, string> opts, string key)
    {
        if (!opts.TryGetValue(key, out var list)) throw new FormatException("--" + key + " is required");
        return list.Split(',').Select(p => int.TryParse(p.Trim(), out var v) && v > 0 && v < 65536 ? v
            : throw new FormatException("--" + key + ": '" + p + "' is not a port")).ToList();
    }
}
