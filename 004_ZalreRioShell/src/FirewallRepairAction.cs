/*
 * Firewall repair choices: none, rebuild the rule, or add discovery UDP only.
 */
namespace ZalreRio.Shell;

public enum FirewallRepairAction
{
    None,
    RebuildRule,
    AddDiscoveryUdpOnly,
}
