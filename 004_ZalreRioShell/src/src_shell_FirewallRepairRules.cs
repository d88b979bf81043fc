/*
 * Turns firewall health flags into a repair decision and merges existing with wanted TCP and UDP
 * port lists. Decide checks TCP first, so an unhealthy TCP rule leads to a rebuild whatever the
 * discovery UDP flag says.
 */
using System;
using Firebug;

namespace ZalreRio.Shell;

public sealed class FirewallRepairDecision
{
    public FirewallRepairAction Action { get; init; }
    public bool AddsDiscoveryUdp { get; init; }
    public bool RequiresDiscoveryUdp { get; init; }
    public bool DoesWork => Action != FirewallRepairAction.None;
}

public readonly struct MergedRulePorts
{
    public MergedRulePorts(string tcp, string udp)
    {
        Tcp = tcp ?? string.Empty;
        Udp = udp ?? string.Empty;
    }

    public string Tcp { get; }
    public string Udp { get; }

    /// <summary>
    /// Case-insensitive, with null treated as empty, so null versus an empty string counts as
    /// unchanged.
    /// </summary>
    public static bool Changed(string existing, string merged) =>
        !string.Equals(existing ?? string.Empty, merged ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}

public static class FirewallRepairRules
{
    public const string DiscoveryUdpPorts = "1900,3702,5353";

    /// <summary>
    /// Nulls become empty strings before each list goes to FirebugManager.MergePorts.
    /// </summary>
    public static MergedRulePorts MergeRulePorts(
        string existingTcp,
        string existingUdp,
        string wantedTcp,
        string wantedUdp) =>
        new(
            FirebugManager.MergePorts(existingTcp ?? string.Empty, wantedTcp ?? string.Empty),
            FirebugManager.MergePorts(existingUdp ?? string.Empty, wantedUdp ?? string.Empty));

    public static FirewallRepairDecision Decide(
        bool pairedInstall,
        bool tcpHealthy,
        bool discoveryUdpHealthy)
    {
        if (!tcpHealthy)
        {
            // A rebuild adds discovery UDP only for paired installs.
            return new FirewallRepairDecision
            {
                Action = FirewallRepairAction.RebuildRule,
                AddsDiscoveryUdp = pairedInstall,
                RequiresDiscoveryUdp = pairedInstall,
            };
        }

        // Example: paired, TCP healthy, UDP unhealthy gives AddDiscoveryUdpOnly.
        if (pairedInstall && !discoveryUdpHealthy)
        {
            return new FirewallRepairDecision
            {
                Action = FirewallRepairAction.AddDiscoveryUdpOnly,
                AddsDiscoveryUdp = true,
                RequiresDiscoveryUdp = true,
            };
        }

        // No work, yet a paired install still reports that it requires discovery UDP.
        return new FirewallRepairDecision
        {
            Action = FirewallRepairAction.None,
            AddsDiscoveryUdp = false,
            RequiresDiscoveryUdp = pairedInstall,
        };
    }
}
