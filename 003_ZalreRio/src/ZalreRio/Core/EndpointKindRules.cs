using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// SSDP device-description knowledge: which endpoint kind a discovered
    /// device belongs to given its UPnP <c>manufacturer</c>.
    ///
    /// <para>Pure function: no I/O, no device access — the description XML itself is
    /// fetched and cached by the caller.</para>
    ///
    /// <para><b>Treat the fetch as untrusted input</b>: the XML comes
    /// from a LAN peer, so only compare the manufacturer string against this
    /// closed whitelist — never let a discovered value expand it.</para>
    /// </summary>
    public static class EndpointKindRules
    {
        /// <summary>Provenance tag for a kind resolved from an SSDP device
        /// description.</summary>
        public const string SourceSsdpDescription = "ssdp-description";

        /// <summary>
        /// The endpoint kind for a device-description <c>manufacturer</c>, or
        /// <c>null</c> when the manufacturer is not a known family — an unknown
        /// manufacturer resolves to <i>no</i> kind rather than a guess, so the
        /// caller falls through to the next tier.
        /// </summary>
        public static string Resolve(string manufacturer)
        {
            // Null, empty or whitespace-only manufacturers resolve to no kind.
            if (string.IsNullOrWhiteSpace(manufacturer)) return null;
            // Trimmed and compared case-insensitively, so " devialet " resolves to "devialet". A
            // new entry with a new kind also belongs in KnownKinds, which lists every value this
            // table can return.
            return ByManufacturer.TryGetValue(manufacturer.Trim(), out string kind) ? kind : null;
        }

        /// <summary>
        /// Provenance for a kind this rule can supply: <see cref="SourceSsdpDescription"/>
        /// when the manufacturer is known, else <c>null</c> (no claim to make).
        /// </summary>
        public static string Source(string manufacturer)
            => Resolve(manufacturer) != null ? SourceSsdpDescription : null;

        /// <summary>
        /// Every kind this rule can emit.
        /// </summary>
        public static IEnumerable<string> KnownKinds => new[] { "devialet", "streamsdk", "linkplay" };

        // Closed whitelist, matched case-insensitively on the trimmed
        // manufacturer. A manufacturer missing from this table falls through
        // to the next tier rather than resolving to a guess.
        private static readonly Dictionary<string, string> ByManufacturer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Devialet"] = "devialet",
            ["Fosi Audio"] = "streamsdk",
            ["Linkplay Technology Inc."] = "linkplay",
        };
    }
}
