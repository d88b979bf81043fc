/*
 * Holds mixer page settings and the shape of a configured network endpoint; of these, only the
 * poll interval checks its input.
 */
namespace ZalreRio.Core
{
    /// <summary>
    /// Mixer page settings.
    /// </summary>
    [SettingsSection]
    public class MixerSettings
    {
        [ConfigSetting(Category = "Mixer", Description = "Mixer page background-poll interval in milliseconds. 0 disables polling (manual refresh only). Otherwise clamped to 5000–600000.", Min = 0, Max = 600000, Step = 1000, Tier = SettingTier.Advanced)]
        public int PollIntervalMs
        {
            get => pollIntervalMs;
            set
            {
                // Zero or negative turns polling off. Values from 1 to 4999 rise to 5000 and
                // values above 600000 drop to 600000, so 3000 → 5000 and 700000 → 600000.
                if (value <= 0) { pollIntervalMs = 0; }
                else if (value < 5000) { pollIntervalMs = 5000; }
                else if (value > 600000) { pollIntervalMs = 600000; }
                else pollIntervalMs = value;
            }
        }
        /// <summary>
        /// The 22000 ms default is set on the field directly, bypassing the setter, and already
        /// lies inside the clamped range.
        /// </summary>
        private int pollIntervalMs = 22000;

        [ConfigSetting(Category = "Mixer", Description = "Default fader the volume keys control", Options = new[] { "player", "device", "endpoint" }, Tier = SettingTier.Basic)]
        public string DefaultFader { get; set; } = "player";

        /// <summary>
        /// Stored without a check; an empty value means the first configured endpoint.
        /// </summary>
        [ConfigSetting(Category = "Mixer", Description = "Which configured network endpoint the 'endpoint' fader acts on, by id. Empty = the first one in the list, which is how it behaved when a Devialet was the only kind of endpoint there was.", Tier = SettingTier.Basic)]
        public string DefaultEndpointId { get; set; } = "";
    }

    public class EndpointConfig
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// A new endpoint starts with this preset type string and AutoConnect on, while Id, Ip and
        /// Name start empty.
        /// </summary>
        public string Type { get; set; } = "devialet";
        public string Ip { get; set; } = "";
        public string Name { get; set; } = "";
        public bool AutoConnect { get; set; } = true;
    }
}
