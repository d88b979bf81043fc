/*
 * Classifies hosts and addresses as private or loopback. IsPrivateHost accepts a name, a bracketed
 * IPv6 literal or an address, and may resolve it through DNS under a timeout;
 * IsPrivateOrLoopbackHost makes the same checks without DNS. Both defer to IsPrivateAddress for
 * the ranges.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace PRIVIVIK;

public static class NetworkPolicy
{
    public const int DefaultDnsTimeoutMs = 500;

    public static bool IsPrivateHost(string host, out IPAddress resolved, int dnsTimeoutMs = DefaultDnsTimeoutMs)
    {
        resolved = null;
        if (string.IsNullOrWhiteSpace(host)) return false;
        string h = host.Trim();
        // Strips the brackets so a URL-style host such as [fe80::1] parses as an IPv6 literal.
        if (h.Length >= 2 && h[0] == '[' && h[h.Length - 1] == ']') h = h.Substring(1, h.Length - 2);
        if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            resolved = IPAddress.Loopback;
            return true;
        }
        if (IPAddress.TryParse(h, out var literal))
        {
            if (IsPrivateAddress(literal)) { resolved = literal; return true; }
            return false;
        }
        try
        {
            var t = Task.Run(() => Dns.GetHostAddresses(h));
            // On timeout the lookup is abandoned and the host counts as not private; otherwise the
            // first private address in the DNS result becomes resolved.
            if (!t.Wait(dnsTimeoutMs)) return false;
            var addrs = t.Result;
            if (addrs == null) return false;
            foreach (var a in addrs)
            {
                if (IsPrivateAddress(a)) { resolved = a; return true; }
            }
        }
        catch { }
        return false;
    }

    public static bool IsPrivateOrLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        string h = host.Trim();
        if (h.Length >= 2 && h[0] == '[' && h[h.Length - 1] == ']') h = h.Substring(1, h.Length - 2);
        if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(h, out var ip) && IsPrivateAddress(ip);
    }

    public static bool IsPrivateAddress(IPAddress ip)
    {
        if (ip == null) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            // Link-local 169.254/16 counts as private here; LanUrl.Pick filters it out on its own.
            if (b[0] == 169 && b[1] == 254) return true;
            if (b[0] == 100 && (b[1] & 0xC0) == 64) return true;
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal) return true;
            var b = ip.GetAddressBytes();
            // fc00::/7: masking off the low bit accepts first bytes 0xFC and 0xFD.
            if ((b[0] & 0xFE) == 0xFC) return true;
            return false;
        }
        return false;
    }
}
