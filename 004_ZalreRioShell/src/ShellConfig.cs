using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Shell;

/// <summary>
/// The Shell's settings: zalrerio-shell.json under the user's local app data
/// (the file PRIVIVIK.HttpReservations.ResolveSmtcPort reads too).
/// </summary>
public sealed class ShellConfig
{
    /// <summary>
    /// This lock guards _live and the read-modify-write in Mutate. Load and Save called on their
    /// own do not take it.
    /// </summary>
    private static readonly object _fileGate = new();
    private static ShellConfig? _live;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRio", "zalrerio-shell.json");

    /// <summary>The running Shell's settings, read from <see cref="DefaultPath"/> on first use.</summary>
    public static ShellConfig Live
    {
        // The first read is kept for the life of the process; later edits reach it only through
        // Mutate.
        get { lock (_fileGate) return _live ??= Load(DefaultPath); }
    }

    /// <summary>The hub (plugin REST) host and port.</summary>
    [JsonPropertyName("host")] public string Host { get; set; } = "localhost";
    [JsonPropertyName("port")] public int Port { get; set; } = PRIVIVIK.LocalRestPort.DefaultPort;

    /// <summary>The Shell's own listener (by convention REST + 1).</summary>
    [JsonPropertyName("smtc")] public SmtcConfig Smtc { get; set; } = new();

    [JsonPropertyName("oobeDismissed")] public bool OobeDismissed { get; set; }

    [JsonPropertyName("tray")] public TrayConfig Tray { get; set; } = new();

    /// <summary>The Shell's log threshold (trace, debug, info, warn, error).</summary>
    [JsonPropertyName("logLevel")] public string LogLevel { get; set; } = "Info";

    /// <summary>
    /// Dotted names are flat keys of the JSON object, not nested objects.
    /// </summary>
    [JsonPropertyName("overlay.target")] public string? OverlayTarget { get; set; }
    [JsonPropertyName("overlay.mode")] public string OverlayMode { get; set; } = "full";
    [JsonPropertyName("overlay.bounds")] public int[]? OverlayBounds { get; set; }
    [JsonPropertyName("overlay.bounds.player")] public int[]? OverlayBoundsPlayer { get; set; }
    [JsonPropertyName("overlay.bounds.transport")] public int[]? OverlayBoundsTransport { get; set; }
    [JsonPropertyName("overlay.rail.side")] public string? OverlayRailSide { get; set; }
    [JsonPropertyName("overlay.rail.iconSize")] public int OverlayRailIconSize { get; set; }
    [JsonPropertyName("overlay.windows")] public Dictionary<string, int[]> OverlayWindowBounds { get; set; } = new();
    [JsonPropertyName("overlay.combinedSplits")] public Dictionary<string, JsonElement>? OverlayCombinedSplits { get; set; }
    [JsonPropertyName("overlay.drawers")] public Dictionary<string, JsonElement>? OverlayDrawers { get; set; }

    /// <summary>Keys this version does not know, kept so a save does not drop them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();

    public sealed class SmtcConfig
    {
        [JsonPropertyName("port")] public int Port { get; set; } = PRIVIVIK.SmtcPortConvention.Expected(PRIVIVIK.LocalRestPort.DefaultPort);
    }

    /// <summary>Reads the file; a missing or unreadable file gives the defaults.</summary>
    public static ShellConfig Load(string path)
    {
        try
        {
            // A missing file gives defaults silently; only a read or parse failure logs a warning.
            if (File.Exists(path)) return Read(path);
        }
        catch (Exception ex)
        {
            ShellLog.GetLogger("Config").Warn("Shell config unreadable, using defaults ({0}): {1}", path, ex.Message);
        }
        return new ShellConfig();
    }

    /// <summary>
    /// A file holding just null also gives the defaults.
    /// </summary>
    private static ShellConfig Read(string path)
        => JsonSerializer.Deserialize<ShellConfig>(File.ReadAllText(path), Options) ?? new ShellConfig();

    /// <summary>Writes the file through a temp file, so a crash never leaves half a config.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // File.Replace requires the destination to exist, so a first save moves the temp file into
        // place instead.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Read-modify-write of the file at <paramref name="path"/>; the live settings
    /// get the same change when that file is theirs.
    /// </summary>
    public static void Mutate(string path, Action<ShellConfig> change)
    {
        lock (_fileGate)
        {
            // Unlike Load, a parse or read error here propagates, and nothing is written.
            var config = File.Exists(path) ? Read(path) : new ShellConfig();
            change(config);
            config.Save(path);
            // The change is replayed on _live rather than copied from the file, so it must give
            // the same result when run twice on different objects. Full paths are compared so a
            // relative path to the same file still counts. Nothing happens when _live has not been
            // loaded yet.
            if (_live != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(DefaultPath), StringComparison.OrdinalIgnoreCase))
                change(_live);
        }
    }
}
