using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace PRIVIVIK;

public static class LanUrl
{
    public static string For(string machine, int port) => $"http://{machine}:{port}/";

    /// <summary>The address a *click target* may carry: the machine's preferred LAN IPv4 as a literal, or null. Never a hostname.</summary>
    public static string ClickTarget(int port)
    {
        string ip = PreferredIPv4();
        return ip == null ? null : $"http://{ip}:{port}/";
    }

    /// <summary>The single preferred candidate across all interfaces, or null.</summary>
    public static string PreferredIPv4()
    {
        // Any failure while enumerating adapters yields null rather than an exception.
        try
        {
            var candidates = new List<LanCandidate>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool up = nic.OperationalStatus == OperationalStatus.Up;
                var type = nic.NetworkInterfaceType;
                // Only loopback and tunnel adapters are excluded; every other type counts as
                // physical.
                bool physical = type != NetworkInterfaceType.Loopback && type != NetworkInterfaceType.Tunnel;
                var props = nic.GetIPProperties();
                bool hasGateway = false;
                foreach (var g in props.GatewayAddresses)
                    if (g.Address != null && !IPAddress.Any.Equals(g.Address)) { hasGateway = true; break; }
                foreach (var ua in props.UnicastAddresses)
                {
                    // Only IPv4 unicast addresses become candidates.
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    candidates.Add(new LanCandidate(ua.Address, up, physical, hasGateway));
                }
            }
            return Pick(candidates)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Preference: up ∧ physical, non-loopback, non-link-local, private IPv4.
    /// The first eligible candidate wins, unless a later one has a default
    /// gateway and the current pick does not.
    /// </summary>
    public static IPAddress Pick(IEnumerable<LanCandidate> candidates)
    {
        IPAddress best = null;
        bool bestHasGateway = false;
        foreach (var c in candidates)
        {
            if (c.Address == null) continue;
            if (!c.Up || !c.Physical) continue;
            if (IPAddress.IsLoopback(c.Address)) continue;
            var b = c.Address.GetAddressBytes();
            // Link-local 169.254/16 is dropped here because IsPrivateAddress accepts it.
            if (b[0] == 169 && b[1] == 254) continue;
            if (!NetworkPolicy.IsPrivateAddress(c.Address)) continue;
            if (best == null || (c.HasGateway && !bestHasGateway))
            {
                best = c.Address;
                bestHasGateway = c.HasGateway;
            }
        }
        return best;
    }
}
