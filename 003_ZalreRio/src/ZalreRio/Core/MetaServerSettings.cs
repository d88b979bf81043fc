using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// MetaServer configuration section. Lives under HubSettings.MetaServer.
    ///
    /// Discovery paths in order:
    /// 1. Preferred addresses
    /// 2. SSDP discovery when all Preferred fail
    /// 3. Skip — if FallbackToDiscovery is false and all Preferred fail
    /// </summary>
    [SettingsSection]
    public class MetaServerSettings
    {
        public const int ProbeTimeoutMs = 1_000;

        [ConfigSetting(Category = "MetaServer", Description = "Enable MetaServer for mood lookups (falls back to mbxmoods.json if unavailable)")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Preferred MetaServer addresses.
        /// Each entry is "host:port" format.
        /// </summary>
        [ConfigSetting(Category = "MetaServer", Description = "Preferred MetaServer addresses to try before SSDP discovery (host:port format)")]
        public List<string> Preferred { get; set; } = new List<string>();

        /// <summary>
        /// Toggle for SSDP fallback when all preferred addresses fail.
        /// </summary>
        [ConfigSetting(Category = "MetaServer", Description = "Fall back to SSDP discovery if all preferred addresses fail")]
        public bool FallbackToDiscovery { get; set; } = true;

        /// <summary>
        /// Resolved MetaServer address at runtime. Not serialized.
        ///
        /// Format: "host:port" — parseable via <see cref="ResolvedHost"/> and
        /// <see cref="ResolvedPort"/> helpers, which parse it on demand.
        /// </summary>
        [JsonIgnore]
        public string ResolvedAddress { get; set; }

        /// <summary>
        /// Parse a "host:port" address into its components. Returns false if
        /// the string isn't a valid MetaServer address (null, empty, missing
        /// port, or port outside 1-65535).
        /// </summary>
        public static bool TryParseAddress(string address, out string host, out int port)
        {
            // Reset first so the early returns yield null and 0.
            host = null;
            port = 0;
            if (string.IsNullOrWhiteSpace(address)) return false;

            // Use LastIndexOf so the port is taken from after the final colon.
            int idx = address.LastIndexOf(':');
            // idx <= 0 rejects an empty host (":8080"), and idx on the last character rejects an
            // empty port ("host:").
            if (idx <= 0 || idx >= address.Length - 1) return false;

            host = address.Substring(0, idx);
            // host is already filled in here, so a non-numeric port, 0 or 70000 returns false
            // while leaving host set and, for 0 or 70000, port holding the parsed number.
            return int.TryParse(address.Substring(idx + 1), out port)
                   && port > 0 && port <= 65535;
        }

        /// <summary>Parsed host component. Null if <see cref="ResolvedAddress"/> isn't a valid address.</summary>
        [JsonIgnore]
        public string ResolvedHost
        {
            get
            {
                string h; int p;
                // Reparsed on every read. An unparseable ResolvedAddress reads as null here and 0
                // from ResolvedPort, without throwing.
                return TryParseAddress(ResolvedAddress, out h, out p) ? h : null;
            }
        }

        /// <summary>Parsed port component. 0 if <see cref="ResolvedAddress"/> isn't a valid address.</summary>
        [JsonIgnore]
        public int ResolvedPort
        {
            get
            {
                string h; int p;
                return TryParseAddress(ResolvedAddress, out h, out p) ? p : 0;
            }
        }

        /// <summary>
        /// On plugin startup, batch-fetch features from MetaServer for library
        /// tracks not already in the local mbxmoods.json cache.
        /// </summary>
        [ConfigSetting(Category = "MetaServer", Description = "On plugin startup, batch-fetch Essentia features from MetaServer for any library track not already in the local mbxmoods.json cache. Runs in background; does not block startup. Disable to keep the cache limited to the local JSON file.")]
        public bool WarmupOnStart { get; set; } = true;

        /// <summary>
        /// Batch size for startup warm-up lookups. Larger batches = fewer
        /// HTTP round-trips but bigger single request.
        /// </summary>
        [ConfigSetting(Category = "MetaServer", Description = "Batch size for startup warm-up lookups (MetaServer /meta/features/batch). Clamp to MetaServer's documented maximum.", Min = 50, Max = 1000)]
        public int WarmupBatchSize { get; set; } = 500;
    }
}
