using System;
using System.Linq;
using System.Net;

namespace ZalreRio.Core
{
    /// <summary>How the access profile admits a peer.</summary>
    public enum ClientAdmission
    {
        Ordinary,
        GuestOnly,
        Denied,
        NotAdmitted = Denied,
    }

    /// <summary>The network the hub is shared on (numbers as PRIVIVIK.SetupModes writes them).</summary>
    public enum NetworkAccessProfile
    {
        PrivateLan = 0,
        SharedLan = 1,
    }

    /// <summary>Who may join a party: anyone as a guest, or only listed clients.</summary>
    public enum PartyAdmissionMode
    {
        FreeJoin,
        ManagedJoin,
    }

    public enum ClientBanSource
    {
        ConsoleAdmin,
        Automatic,
    }

    /// <summary>The legacy filter (FilteringMode, banned peers) and the one address form every list keys on.</summary>
    public static class ClientAccessRules
    {
        /// <summary>The address as lists store it: IPv4-mapped IPv6 as IPv4, no scope id.</summary>
        public static string Canonical(IPAddress address)
        {
            if (address == null) return "";
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.ScopeId != 0)
                address = new IPAddress(address.GetAddressBytes());
            return address.ToString();
        }

        /// <summary>"Local host", "Banned", "Allowed" or "Not allowed" under the legacy filter.</summary>
        public static string DescribeLegacy(HubSettings settings, IPAddress peer, bool isLocal)
        {
            if (isLocal) return "Local host";
            string address = Canonical(peer);
            if (settings == null) return "Not allowed";
            // A listed peer is banned while its ban record (none: indefinitely) is in force.
            if ((settings.BannedPeers ?? Array.Empty<string>()).Any(p => IPAddress.TryParse(p, out var b) ? Canonical(b) == address : p == address)
                && ClientBanRules.Denies(settings, address, DateTime.UtcNow))
                return "Banned";
            switch (settings.FilteringMode)
            {
                case FilteringMode.Range:
                    var baseIp = settings.FilterBaseIp;
                    if (string.IsNullOrEmpty(baseIp)) return "Allowed";
                    return address.StartsWith(baseIp, StringComparison.Ordinal)
                        && int.TryParse(address.Substring(baseIp.Length), out var last)
                        && last >= 0 && last <= settings.FilterLastOctetMax ? "Allowed" : "Not allowed";
                case FilteringMode.Specific:
                    return (settings.FilterAllowedIps ?? new System.Collections.Generic.List<string>())
                        .Any(p => IPAddress.TryParse(p, out var a) && Canonical(a) == address) ? "Allowed" : "Not allowed";
                default:
                    return "Allowed";
            }
        }

        /// <summary>What the client list shows: the legacy state, or under an access profile what it admits.</summary>
        public static string Describe(HubSettings settings, IPAddress peer, bool isLocal, bool partyActive)
        {
            var legacy = DescribeLegacy(settings, peer, isLocal);
            if (settings == null || legacy == "Local host" || legacy == "Banned" || !AccessProfilePolicy.HasSelection(settings)) return legacy;
            switch (AccessProfilePolicy.Admit(settings, peer, isLocal, partyActive))
            {
                case ClientAdmission.Ordinary: return "Allowed";
                case ClientAdmission.GuestOnly: return "Guest only";
                default: return "Not allowed";
            }
        }
    }
}
