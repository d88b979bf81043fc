/*
 * Builds a validated identity for a casting controller and turns it into a payload dictionary. It
 * also maps a start source onto a small fixed set of values.
 */
using System.Net;

namespace PRIVIVIK.Cast;

public sealed class CastControllerIdentity
{
    public string MachineName { get; }
    public string DisplayName { get; }
    public string? Address { get; }
    public int Port { get; }

    private CastControllerIdentity(string name, string? address, int port, string? displayName)
    {
        // DisplayName stays null when the display name was omitted or rejected.
        MachineName = name; Address = address; Port = port; DisplayName = displayName!;
    }

    public static CastControllerIdentity? Create(string? name, string? address, int port,
        string? displayName = null)
    {
        // The 128 limit applies to the untrimmed name. Any failed check yields null instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl)
            || port is < 1 or > 65535) return null;
        if (address != null && !IPAddress.TryParse(address, out _)) return null;
        // A bad display name is dropped rather than rejecting the identity.
        displayName = string.IsNullOrWhiteSpace(displayName) || displayName.Length > 128
            || displayName.Any(char.IsControl) ? null : displayName.Trim();
        return new CastControllerIdentity(name.Trim(), address, port, displayName);
    }

    public static string Source(string? source) =>
        source is "musicbee" or "web" or "preferred" ? source! : "unknown";

    public Dictionary<string, object?> ToPayload() => new()
        { ["machineName"] = MachineName, ["displayName"] = DisplayName, ["address"] = Address, ["port"] = Port };
}
