using System.Text.Json.Serialization;

namespace ZalreRio.Shell;

public class TrayConfig
{
    /// <summary>
    /// The JSON names are pinned here, so renaming a property keeps existing config files readable.
    /// </summary>
    [JsonPropertyName("disableTrayIcon")]
    public bool DisableTrayIcon { get; set; }

    // Gates the automatic launch of MusicBee.
    [JsonPropertyName("disableAutoLaunchMusicBee")]
    public bool DisableAutoLaunchMusicBee { get; set; }

    // Gates the tray balloon tip.
    [JsonPropertyName("disableBalloon")]
    public bool DisableBalloon { get; set; }

    [JsonPropertyName("disableMusicBeeFocusOnOpen")]
    public bool DisableMusicBeeFocusOnOpen { get; set; }
}
