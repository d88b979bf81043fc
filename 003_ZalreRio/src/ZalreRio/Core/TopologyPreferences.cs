using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Declarative statement of where the user prefers work to run, per workload-specific
    /// topology. Order is priority: first entry wins.
    ///
    /// <para>Addresses are peer URLs in the standard <c>http://host:port</c> form. The
    /// special string <c>"local"</c> is valid inside <see cref="ScanDispatchOrder"/> and
    /// means the local ScanWorker.</para>
    ///
    /// <para>Empty lists mean no preference; the feature is opt-in.</para>
    /// </summary>
    [SettingsSection]
    public class TopologyPreferences
    {
        /// <summary>
        /// Ordered list of peer URLs to try for MetaServer lookups, before falling back to
        /// the default <c>MetaServer.Preferred</c> list + SSDP.
        /// </summary>
        [ConfigSetting(Category = "Topology", Tier = SettingTier.Advanced,
            Description = "Ordered list of peer URLs to try for MetaServer lookups. Empty = MetaServer.Preferred + SSDP fallback.")]
        public List<string> MetaServerOrder { get; set; } = new List<string>();

        /// <summary>
        /// Ordered list of peers to prefer for scan dispatch. Each entry is an
        /// <c>http://host:port</c> URL; the special value <c>"local"</c> means the local
        /// ScanWorker.
        /// </summary>
        [ConfigSetting(Category = "Topology", Tier = SettingTier.Advanced,
            Description = "Ordered list of peer URLs preferred for scan dispatch. 'local' is valid and means the local ScanWorker. Empty = existing idle-local + round-robin.")]
        public List<string> ScanDispatchOrder { get; set; } = new List<string>();

        /// <summary>
        /// Peers excluded from scan dispatch entirely regardless of <see cref="ScanDispatchOrder"/>.
        /// Each entry is an <c>http://host:port</c> URL. Wins over order.
        /// </summary>
        [ConfigSetting(Category = "Topology", Tier = SettingTier.Advanced,
            Description = "Peer URLs to exclude entirely from scan dispatch. Wins over ScanDispatchOrder.")]
        public List<string> ScanExcludes { get; set; } = new List<string>();

        /// <summary>
        /// Ordered list of peers to prefer as peer-pull sources. Each entry is an
        /// <c>http://host:port</c> URL. Empty → pull from every known peer.
        /// </summary>
        [ConfigSetting(Category = "Topology", Tier = SettingTier.Advanced,
            Description = "Ordered list of peer URLs to consult for peer-pull. Empty = PeerSync.KnownPeers as-is.")]
        public List<string> PeerPullFanOut { get; set; } = new List<string>();
    }
}
