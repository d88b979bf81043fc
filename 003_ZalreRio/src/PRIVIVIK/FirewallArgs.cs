/*
 * Builds firewall-add arguments for a TCP port range, its URL reservations, and fixed UDP ports.
 */
namespace PRIVIVIK;

public static class FirewallArgs
{
    public static string Build(int low, int high) =>
        $"firewall add --name ZalreRio --tcp {low},{high} --udp 1900,3702,5353 --urlacl {low},{high}";
}
