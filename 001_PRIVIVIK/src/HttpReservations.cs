using System.Security.Cryptography;
using System.Text.Json;

namespace PRIVIVIK;

/// <summary>A URL-ACL reservation the install requires to run at full strength.</summary>
public sealed class HttpReservation
{
    public HttpReservation(string url, string name, string purpose, bool isWildcardPort, int port)
    {
        Url = url;
        Name = name;
        Purpose = purpose;
        IsWildcardPort = isWildcardPort;
        Port = port;
    }

    /// <summary>The reserved URL-ACL prefix, e.g. <c>http://+:63873/</c>.</summary>
    public string Url { get; }
    /// <summary>Human-readable owner (REST API, Shell).</summary>
    public string Name { get; }
    /// <summary>What breaks without it.</summary>
    public string Purpose { get; }
    /// <summary>True for wildcard (<c>+</c>) prefixes, false for loopback ones.</summary>
    public bool IsWildcardPort { get; }
    public int Port { get; }
}

/// <summary>
/// Single source of truth for the HTTP URL-ACL reservations the install depends on.
/// <para>
/// <list type="bullet">
/// <item>the hub's own REST listener on :RestPort,</item>
/// <item>the Shell's SMTC listener on :SmtcPort, which also carries the overlay bridge
///       under <c>/overlay/</c>.</item>
/// </list>
/// Consumers use this class to discover the ports, build <c>firewall repair</c> arguments
/// and render user-facing copy.
/// </para>
/// </summary>
public static class HttpReservations
{
    /// <summary>The overlay bridge's path suffix, appended to the Shell's origin.</summary>
    public const string OverlayBridgeSuffix = "/overlay/";

    /// <summary>
    /// The overlay bridge base URL on the Shell's own SMTC listener
    /// (<c>127.0.0.1:{smtcPort}/overlay/</c>).
    /// </summary>
    public static string OverlayBridgeUrl(int smtcPort)
    {
        return $"http://127.0.0.1:{smtcPort}{OverlayBridgeSuffix}";
    }

    /// <summary>
    /// The <c>zalrerio.exe firewall repair</c> arguments that re-reserve BOTH ports, so a
    /// single elevated repair covers both owners.
    /// </summary>
    public static string RepairCliArgs(int restPort, int smtcPort)
    {
        // Both ports are checked before any text is built, so an out-of-range port throws
        // ArgumentOutOfRangeException naming the parameter. For example, (63873, 63874) yields
        // "firewall repair --rest 63873 --smtc 63874".
        ValidatePort(restPort, nameof(restPort));
        ValidatePort(smtcPort, nameof(smtcPort));
        return $"firewall repair --rest {restPort} --smtc {smtcPort}";
    }

    static void ValidatePort(int port, string name)
    {
        // The bounds are inclusive: 1 and 65535 pass, while 0 and 65536 throw.
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(name, port, "port must be 1-65535");
    }

    /// <summary>
    /// The full reservation set, in apply order: the hub REST prefix followed by the
    /// Shell's reservations (<see cref="ShellOnly"/>).
    /// </summary>
    public static IReadOnlyList<HttpReservation> For(int restPort, int smtcPort)
    {
        // The REST prefix is first, so callers applying the list in order reserve the hub before
        // the Shell. The ports are not range-checked here.
        var list = new List<HttpReservation>
        {
            new($"http://+:{restPort}/", "REST API", "The hub itself - every page and endpoint. Without it the plugin can only bind localhost.", isWildcardPort: true, port: restPort),
        };
        // Reusing ShellOnly keeps the full set and the Shell-only set from drifting apart.
        list.AddRange(ShellOnly(smtcPort));
        return list;
    }

    /// <summary>
    /// The reservations the plugin's OWN listener needs: the hub REST port only. The plugin
    /// host (privivik.dll) serves :RestPort and never the Shell's :SmtcPort, so a plugin-only
    /// client must not be told it is short of Shell reservations.
    /// </summary>
    public static IReadOnlyList<HttpReservation> PluginOnly(int restPort) => new[]
    {
        new HttpReservation($"http://+:{restPort}/", "REST API", "The hub itself - every page and endpoint. Without it the plugin can only bind localhost.", isWildcardPort: true, port: restPort),
    };

    /// <summary>
    /// The reservations the SHELL's own listener needs: its SMTC port (mbxhubapp.exe
    /// serves :SmtcPort) and the overlay bridge that rides that port.
    /// </summary>
    public static IReadOnlyList<HttpReservation> ShellOnly(int smtcPort) => new[]
    {
        new HttpReservation($"http://+:{smtcPort}/", "Shell (SMTC)", "The Shell's listener - media keys, OOBE, remote Shell surfaces. Without it the Shell can only bind localhost.", isWildcardPort: true, port: smtcPort),
        new HttpReservation(OverlayBridgeUrl(smtcPort), "Overlay bridge", "How hub pages open desktop windows. Without it the bridge falls back to a weaker binding (or cannot bind at all).", isWildcardPort: false, port: smtcPort),
    };

    /// <summary>
    /// The <c>zalrerio.exe firewall repair</c> arguments for a Shell-only re-reservation
    /// (<c>--smtc</c>, no <c>--rest</c>). Auto-repair paths MUST use this - the Shell must
    /// not reserve the remote :RestPort just because its own preflight ran.
    /// </summary>
    public static string RepairCliArgsShellOnly(int smtcPort)
    {
        ValidatePort(smtcPort, nameof(smtcPort));
        return $"firewall repair --smtc {smtcPort}";
    }

    /// <summary>
    /// The Shell's SMTC port from the shared config file (<c>smtc.port</c>), or
    /// <c>restPort + 1</c> when the file is missing, unparseable or has no usable port.
    /// <para>
    /// <b>Install-scoped.</b> The config is shared across every MusicBee install on the
    /// machine, so a file whose REST <c>port</c> does not match this install's RestPort
    /// belongs to ANOTHER install and is ignored. When <c>shellConfigPath</c> is null the
    /// file is <c>%LOCALAPPDATA%\MBXHub\zalrerio-shell.json</c>.
    /// </para>
    /// </summary>
    public static int ResolveSmtcPort(int restPort, string? shellConfigPath = null)
    {
        // A non-null shellConfigPath is used exactly as given.
        var path = shellConfigPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRio", "zalrerio-shell.json");
        // Read, parse and access failures all land in the catch, so a file problem never escapes
        // this method.
        try
        {
            if (File.Exists(path))
            {
				using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A foreign install's file is ignored as a whole, even if it holds a usable smtc
                // port.
                if (BelongsToAnotherInstall(doc.RootElement, restPort))
                    return restPort + 1;
				// Only a positive int smtc.port is taken. A string, a fraction, zero, a negative
				// number or a value beyond int all fall back. With restPort 63873 and no smtc
				// object, the result is 63874.
				return doc.RootElement.TryGetProperty("smtc", out var smtc)
					&& smtc.ValueKind == JsonValueKind.Object
					&& smtc.TryGetProperty("port", out var p)
					&& p.ValueKind == JsonValueKind.Number
					&& p.TryGetInt32(out var port)
					&& port > 0
						? port
						: restPort + 1;
            }
        }
        catch
        {
            // Missing, locked, or corrupt: the sibling convention below is the answer.
        }
        return restPort + 1;
    }

    /// <summary>
    /// A missing, non-numeric or non-positive root "port" counts as this install's file, so such a
    /// file is still read for smtc.port.
    /// </summary>
    static bool BelongsToAnotherInstall(JsonElement root, int restPort)
    {
        // A "port" that is not this install's RestPort is another install's config.
        return root.TryGetProperty("port", out var p)
            && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt32(out var port)
            && port > 0
            && port != restPort;
    }
}
