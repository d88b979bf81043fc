/*
 * Two Labs switches, off unless set, that HubSettings holds as its CustomFields section.
 */
namespace ZalreRio.Core
{
    /// <summary>The custom-field writer ("the bags") and its providers, under Settings -> Labs.</summary>
    [SettingsSection]
    public class CustomFieldsSettings
    {
        [ConfigSetting(Category = "Labs", Description = "Turn on the custom-field facility: the /fields routes that list, retag and clear each provider's tag fields.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// SmfmFieldProvider.Enabled reads this, counting missing settings or a missing section as
        /// off.
        /// </summary>
        [ConfigSetting(Category = "Labs", Description = "Let /fields/smfm/track show the raw Sony scores the mood catalog holds for a track.")]
        public bool SmfmInspection { get; set; }
    }
}
