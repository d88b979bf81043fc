/*
 * Keeps the client bans in HubSettings consistent with the separate list of banned peer addresses.
 * Record and Remove return new arrays without touching settings, so the caller must assign them,
 * while Sync rewrites both lists in place. Addresses are matched case-insensitively, and Key
 * reduces parseable IP addresses to the canonical form used by the access rules, so differently
 * written forms of one address compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ZalreRio.Core
{
    /// A temporary or indefinite ban.
    public class ClientBan
    {
        public string Address { get; set; } = "";
        public string Reason { get; set; } = "";
        public ClientBanSource Source { get; set; }
        public DateTime BannedUtc { get; set; }
        /// Null = indefinite.
        public DateTime? ExpiresUtc { get; set; }
    }

    /// Bookkeeping for the ban collection, kept free of form state.
    public static class ClientBanRules
    {
        /// <summary>
        /// Non-IP text is kept as written and null becomes an empty string, so the key is never
        /// null.
        /// </summary>
        private static string Key(string value)
        {
            IPAddress parsed;
            return IPAddress.TryParse(value ?? "", out parsed) ? ClientAccessRules.Canonical(parsed) : value ?? "";
        }

        /// The ban for an already-canonical address, if any.
        public static ClientBan Find(HubSettings settings, string canonicalAddress)
        {
            // An empty or null address, missing settings or a missing ban array all give null;
            // null entries in the array are skipped.
            return string.IsNullOrEmpty(canonicalAddress) ? null :
                ((settings == null ? Array.Empty<ClientBan>() : settings.ClientBans) ?? Array.Empty<ClientBan>())
                    .FirstOrDefault(b => b != null && string.Equals(b.Address, canonicalAddress, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsActive(ClientBan ban, DateTime nowUtc)
        {
            // A ban with an expiry stops being active at the expiry instant itself, because the
            // comparison is strictly greater than.
            return ban == null || !ban.ExpiresUtc.HasValue || ban.ExpiresUtc.Value > nowUtc;
        }

        public static bool Denies(HubSettings settings, string canonicalAddress, DateTime nowUtc)
        {
            return IsActive(Find(settings, canonicalAddress), nowUtc);
        }

        public static string Describe(ClientBan ban, DateTime nowUtc)
        {
            if (ban == null) return "no reason recorded";
            // Any source other than Automatic is shown as a console admin ban.
            string source = ban.Source == ClientBanSource.Automatic ? "Automatic" : "Console admin";
            string reason = string.IsNullOrWhiteSpace(ban.Reason) ? "" : " — " + ban.Reason.Trim();
            if (!ban.ExpiresUtc.HasValue) return source + reason;
            // Example: an automatic ban with reason "flood" ending in the future reads "Automatic
            // — flood — until" followed by the local short date and time.
            return source + reason + (
                IsActive(ban, nowUtc)
                    ? " — until " + ban.ExpiresUtc.Value.ToLocalTime().ToString("g")
                    : " — expired " + ban.ExpiresUtc.Value.ToLocalTime().ToString("g"));
        }

        /// Returns a new ban list with <paramref name="canonicalAddress"/>'s previous
        /// entry replaced — freshest decision wins when the same peer is banned twice.
        public static ClientBan[] Record(HubSettings settings, string canonicalAddress,
            string reason, ClientBanSource source, DateTime nowUtc, DateTime? expiresUtc = null)
        {
            // Dropping the old entry before appending keeps at most one ban per address and puts
            // the newest at the end; null entries are dropped along the way.
            return ((settings == null ? Array.Empty<ClientBan>() : settings.ClientBans) ?? Array.Empty<ClientBan>())
                .Where(b => b != null && !string.Equals(b.Address, canonicalAddress, StringComparison.OrdinalIgnoreCase))
                .Concat(new[] {
                    new ClientBan { Address = canonicalAddress, Reason = reason ?? "", Source = source,
                                    BannedUtc = nowUtc, ExpiresUtc = expiresUtc }
                })
                .ToArray();
        }

        public static ClientBan[] Remove(HubSettings settings, string canonicalAddress)
        {
            return ((settings == null ? Array.Empty<ClientBan>() : settings.ClientBans) ?? Array.Empty<ClientBan>())
                .Where(b => b != null && !string.Equals(b.Address, canonicalAddress, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        /// Addresses whose recorded ban has lapsed.
        public static IEnumerable<string> Expired(HubSettings settings, DateTime nowUtc)
        {
            return ((settings == null ? Array.Empty<ClientBan>() : settings.ClientBans) ?? Array.Empty<ClientBan>())
                .Where(b => b != null && !IsActive(b, nowUtc)).Select(b => b.Address);
        }

        /// Drops lapsed addresses from the banned list, then keeps only the ban
        /// entries whose address is still in that list.
        public static void Sync(HubSettings settings, DateTime nowUtc)
        {
            if (settings == null) return;
            // Expired addresses are taken as stored, while banned peers pass through Key before
            // the lookup, so a peer written in a non-canonical form still matches.
            HashSet<string> expired = new HashSet<string>(Expired(settings, nowUtc), StringComparer.OrdinalIgnoreCase);
            if (expired.Count > 0)
                settings.BannedPeers = (settings.BannedPeers ?? Array.Empty<string>())
                    .Where(p => !expired.Contains(Key(p))).ToArray();
            HashSet<string> members = new HashSet<string>(
                (settings.BannedPeers ?? Array.Empty<string>()).Select(Key), StringComparer.OrdinalIgnoreCase);
            settings.ClientBans = ((settings.ClientBans ?? Array.Empty<ClientBan>())
                .Where(b => b != null && members.Contains(Key(b.Address)))).ToArray();
        }
    }
}
