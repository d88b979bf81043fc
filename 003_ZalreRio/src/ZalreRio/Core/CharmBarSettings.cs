using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Charms settings — the user-tunable list behind the Charm Bar window and the remote's charm corners.
    /// </summary>
    [SettingsSection]
    public class CharmBarSettings
    {
        #region panel

        /// <summary>Charm ids in the user's preferred display order.</summary>
        [ConfigSetting(Category = "Charms", Description = "Charm display order (comma-separated charm IDs)", Tier = SettingTier.Advanced)]
        public List<string> Order { get; set; }

        /// <summary>Charm ids the user has hidden.</summary>
        [ConfigSetting(Category = "Charms", Description = "Hidden charms (comma-separated charm IDs)")]
        public List<string> Hidden { get; set; }

        /// <summary>Loose pages/*.html offered as desktop windows too, by file slug. Empty keeps the grid to the charm list alone.</summary>
        [ConfigSetting(Category = "Charms", Description = "Loose pages/*.html offered as desktop windows, by slug (comma-separated). Empty = charms only.", Tier = SettingTier.Advanced)]
        public List<string> WindowPages { get; set; }

        /// <summary>True once the built-in Charm Bar window has been auto-unhidden for this device.</summary>
        public bool DeviceCharmUnhideApplied { get; set; }

        /// <summary>Charm button size: <c>S</c> / <c>M</c> (default) / <c>L</c> / <c>XL</c> / <c>XXL</c>.</summary>
        [ConfigSetting(Category = "Charms", Description = "Charm button size: S (small), M (medium, default), L (large), XL, XXL", Options = new[] { "S", "M", "L", "XL", "XXL" })]
        public string ButtonSize { get; set; }
        #endregion

        #region overrides

        /// <summary>
        /// Per-charm display override.
        /// Each override value is either <c>"inline"</c> or <c>"standalone"</c>; absent = preset default.
        /// Keys are charm ids.
        /// </summary>
        [ConfigSetting(Category = "Charms", Description = "Charm display mode overrides (charm ID → inline or standalone)", Tier = SettingTier.Advanced)]
        public Dictionary<string, string> DisplayOverrides { get; set; }

        /// <summary>Per-charm size override. Keys = charm ids, values = <c>"S"</c>/<c>"M"</c>/<c>"L"</c>/<c>"XL"</c>/<c>"XXL"</c>.</summary>
        [ConfigSetting(Category = "Charms", Description = "Per-charm size overrides (charm ID → S/M/L/XL/XXL)", Tier = SettingTier.Advanced)]
        public Dictionary<string, string> SizeOverrides { get; set; }

        /// <summary>Charm ids that start a new row in the charm bar.</summary>
        [ConfigSetting(Category = "Charms", Description = "Charm IDs that start a new row in the charm bar", Tier = SettingTier.Advanced)]
        public List<string> BreakBefore { get; set; }
        #endregion

        #region the Charm Bar rail

        /// <summary>Charm ids shown on the Charm Bar desktop window. Empty = every window-able charm.</summary>
        [ConfigSetting(Category = "Charms", Description = "Charm IDs shown on the Charm Bar (the desktop window). Empty = every window-able charm.", Tier = SettingTier.Advanced)]
        public List<string> Rail { get; set; }
        #endregion

        /// <summary>Device presentation data.</summary>
        public CharmPresentationSettings Presentation { get; set; }
    }
}
