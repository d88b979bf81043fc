using System.Net.Http;
using System.Runtime.InteropServices;

namespace ZalreRio.Shell.Overlay;

/// <summary>The view a hub page is laid out for.</summary>
public enum OverlayMode { Full, Player, Transport, Rail }

/// <summary>
/// Parse trims and lower-cases first, so " Player " gives Player, and null or "" gives Full.
/// </summary>
public static class OverlayModeNames
{
    /// <summary>A client mode key ("full", "player", "transport", "rail"); anything else is Full.</summary>
    public static OverlayMode Parse(string? name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "player" => OverlayMode.Player,
        "transport" => OverlayMode.Transport,
        "rail" => OverlayMode.Rail,
        _ => OverlayMode.Full,
    };
}

/// <summary>Whether a window keeps a margin from the work-area edge or may sit flush against it.</summary>
public enum OverlayPlacement { Inset, AllowFlush }

/// <summary>The screen edge the Charm Bar docks to.</summary>
public enum BarSide { Right, Left, Top, Bottom }

/// <summary>
/// Parse needs the IsDefined check because Enum.TryParse also accepts numeric text: "7" would parse
/// to an undefined BarSide, while "2" still gives Top.
/// </summary>
public static class BarSides
{
    /// <summary>"left", "right", "top", "bottom"; anything else is the right edge.</summary>
    public static BarSide Parse(string? side) => Enum.TryParse<BarSide>((side ?? "").Trim(), true, out var s) && Enum.IsDefined(typeof(BarSide), s) ? s : BarSide.Right;

    public static bool IsHorizontal(BarSide side) => side is BarSide.Top or BarSide.Bottom;
}

/// <summary>Design geometry and flags of one overlay view.</summary>
public sealed class OverlayViewCapabilities
{
    public OverlayMode? Mode { get; init; }
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public bool CanFullScreen { get; init; }
    public bool CanResizeWidth { get; init; }
    public bool CanResizeHeight { get; init; }
    public bool CanReposition { get; init; }
    public int DesignWidth { get; init; }
    public int DesignHeight { get; init; }
    public int MinWidth { get; init; }
    public int MaxWidth { get; init; }
    public int MinHeight { get; init; }
    public int MaxHeight { get; init; }
    public double MaxWorkAreaWidthFraction { get; init; }
    public bool HostChrome { get; init; }
    /// <summary>
    /// This defaults to true, so a view has to opt out of having its size remembered.
    /// </summary>
    public bool RemembersSize { get; init; } = true;
    public OverlayPlacement Placement { get; init; }
}

/// <summary>One window-able member of the hub's /charms/pages list.</summary>
public sealed class OverlayMemberInfo
{
    public OverlayMemberInfo(string windowId, string page, string label)
    {
        WindowId = windowId;
        Page = page;
        Label = label;
    }

    public string WindowId { get; }
    public string Page { get; }
    public string Label { get; }
    public string? SourceSpec { get; init; }
    public string? Blocked { get; init; }
    public string? Placement { get; init; }
    public string? CharmId { get; init; }
}

/// <summary>Opens the real windows for <see cref="OverlayWindowManager"/>.</summary>
public interface IOverlayWindowFactory
{
    IOverlayWindowHandle Open(string windowId, string pagePath, int[] bounds);
    IOverlayWindowHandle OpenSource(string windowId, string senderName, int[] bounds);
    Task<bool> AuthorizeSourceAsync(string windowId, string senderName);
}

/// <summary>One open overlay window, as the manager drives it.</summary>
public interface IOverlayWindowHandle
{
    string WindowId { get; }
    bool IsClosed { get; }
    bool IsVisible { get; }
    int[] Bounds { get; }
    void Retarget(string host, int port);
    void Reload();
    void SetFullscreen(bool on);
    void Close();
    void MoveTo(int[] bounds);
    void Reveal();
    void PopFrom(int[] anchorBounds);
    void PostWindowState(IReadOnlyList<string> visibleIds);
}

public static class OverlayTarget
{
    /// <summary>The overlay target ("host" or "host:port") over the configured hub; blank means the hub itself.</summary>
    public static (string Host, int Port) Resolve(string? target, string host, int port)
    {
        var t = (target ?? "").Trim();
        if (t.Length == 0) return (host, port);
        var colon = t.LastIndexOf(':');
        // Only a single colon counts as host:port, so "box:9000" gives ("box", 9000). A bare IPv6
        // address has several colons and skips this, and ":9000" fails because colon must be above
        // zero.
        if (colon > 0 && t.IndexOf(':') == colon && int.TryParse(t.Substring(colon + 1), out var p) && p is > 0 and < 65536)
            return (t.Substring(0, colon), p);
        // A bracketed IPv6 address with a port, such as "[::1]:9000", gives ("::1", 9000).
        if (t.StartsWith("[") && t.Contains("]:") && int.TryParse(t.Substring(t.IndexOf("]:") + 2), out var p6) && p6 is > 0 and < 65536)
            return (t.Substring(1, t.IndexOf("]:") - 1), p6);
        // Anything else keeps the hub port with the whole text as host, brackets stripped. An
        // out-of-range port, as in "box:70000", stays inside the host text.
        return (t.Trim('[', ']'), port);
    }
}

public static class OverlayOrigin
{
    /// <summary>"scheme://host:port" of a URL, lower-cased with the port spelled out; "" when it is no absolute URL.</summary>
    public static string Normalize(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? (u.Scheme + "://" + u.Host + ":" + u.Port).ToLowerInvariant() : "";

    public static bool Matches(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        var na = Normalize(a!);
        // Two strings that are not absolute URLs both normalize to "", so the length check keeps
        // them from matching each other.
        return na.Length > 0 && na == Normalize(b!);
    }
}

public static class OverlayBridgeRules
{
    /// <summary>A source spec "kind:name" the desktop host can show (a Spout sender: "spout:Name").</summary>
    public static bool TryParseSource(string? spec, out string kind, out string name)
    {
        kind = name = "";
        var s = (spec ?? "").Trim();
        var colon = s.IndexOf(':');
        // A leading or trailing colon fails: ":x" and "spout:" both give false. Later colons stay
        // in the name, so "spout:a:b" has name "a:b".
        if (colon <= 0 || colon == s.Length - 1) return false;
        kind = s.Substring(0, colon).ToLowerInvariant();
        name = s.Substring(colon + 1).Trim();
        // On false, kind and name may still be filled: "ndi:X" returns false with kind "ndi". Kind
        // is lower-cased, so "Spout:X" is accepted.
        return kind == "spout" && name.Length > 0;
    }
}

/// <summary>The DPI scale of the monitor a rectangle sits on (1.0 = 96 DPI).</summary>
public static class MonitorScale
{
    [DllImport("user32.dll")] private static extern nint MonitorFromRect(ref Rectangle rect, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    public static double ForRect(Rectangle rect)
    {
        try
        {
            // Laid out as a native RECT: the width and height fields carry the right and bottom edges.
            var r = new Rectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);
            // Flag 2 is MONITOR_DEFAULTTONEAREST, so a rectangle off every screen still maps to a
            // monitor. Type 0 asks for the effective DPI, so 144 DPI gives 1.5. A failing call
            // falls through to the system DPI.
            if (GetDpiForMonitor(MonitorFromRect(ref r, 2), 0, out var x, out _) == 0 && x > 0) return x / 96.0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        try
        {
            // A null window handle gives a screen device context, whose DpiX is the system-wide
            // DPI. Any failure here yields 1.0.
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96.0 : 1.0;
        }
        catch (Exception) { return 1.0; }
    }
}

public static class SourceAuthorization
{
    private static readonly Logger _log = ShellLog.GetLogger("Overlay");

    /// <summary>
    /// Asks the hub whether <paramref name="source"/> may show in <paramref name="windowId"/>: its
    /// /charms/pages must list that window with this source and placement, not blocked.
    /// </summary>
    public static async Task<bool> Checker(string hubRootUrl, string windowId, string source, string placement)
    {
        // A timeout or HTTP error is not caught here; it propagates to the caller instead of
        // returning false.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var members = HubMemberSource.Parse(await http.GetStringAsync(hubRootUrl.TrimEnd('/') + "/charms/pages").ConfigureAwait(false));
        // A member without its own placement matches any placement asked for. Window id and
        // placement compare ignoring case, the source spec exactly. A null or empty Blocked means
        // not blocked.
        var ok = members.Any(m => string.Equals(m.WindowId, windowId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m.SourceSpec, source, StringComparison.Ordinal)
            && string.Equals(m.Placement ?? placement, placement, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(m.Blocked));
        _log.Info("Source grant for {Id} ({Source}): {Verdict}", windowId, source, ok ? "allowed" : "not granted by the hub");
        return ok;
    }
}
