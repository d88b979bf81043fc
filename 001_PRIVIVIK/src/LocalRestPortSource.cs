namespace PRIVIVIK;

/// Where the local REST port was learned.
public enum LocalRestPortSource {
    /// Read from the plugin's configuration.
    PluginConfig,
    /// Read from the shell's own settings.
    ShellConfig,
    /// Found by probing a live listener.
    Probe,
    /// Unknown everywhere: the default port is assumed.
    Default
}
