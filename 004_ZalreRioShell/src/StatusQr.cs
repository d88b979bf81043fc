using System.Text.Json;

namespace ZalreRio.Shell;

/// <summary>
/// Helpers for turning the hub <c>/info</c> document into a `?url=`-compatible
/// "Connect" value for operators, QR codes, and pairing.
/// </summary>
internal static class StatusQr
{
    /// <summary>
    /// Read <c>data.lanBase</c> as an absolute http/https URL, or
    /// <c>null</c> if missing/failed; no URL fallback — caller may show hints.
    /// </summary>
    internal static string? LanBaseFrom(string? featuresJson)
    {
        // Blank or missing input is treated like a failed read, so callers get null either way.
        if (string.IsNullOrWhiteSpace(featuresJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(featuresJson);
            // A valid JSON array or scalar still parses, but TryGetProperty throws on non-objects,
            // so the root kind is checked first.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
            if (!data.TryGetProperty("lanBase", out var lan) || lan.ValueKind != JsonValueKind.String) return null;
            var s = lan.GetString()?.Trim();
            if (string.IsNullOrEmpty(s)) return null;
            if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
            // Uri.TryCreate accepts any absolute scheme, such as file: or ftp:; only web origins
            // get through. The trimmed input is returned as written, not the normalized Uri.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            return s;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Canonical operator URL: advertised LAN origin with exactly one trailing <c>/</c>.
    /// </summary>
    internal static string? ConnectUrl(string? lanBase)
        => string.IsNullOrWhiteSpace(lanBase) ? null : lanBase.Trim().TrimEnd('/') + "/";

    /// <summary>
    /// QR API request on <paramref name="targetHostPort"/>: <c>/system/qr</c>
    /// with `?url=` set to <paramref name="connectUrl"/>.
    /// </summary>
    internal static string QrRequestUrl(string targetHostPort, string connectUrl)
        => "http://" + targetHostPort + "/system/qr?url=" + Uri.EscapeDataString(connectUrl);

    internal static string Line(bool answered, string? connectUrl)
    {
        // A silent hub takes precedence, so a stale connectUrl is never shown for a hub that is
        // down.
        if (!answered) return "  Connect: the hub is not answering";
        // A null URL here means the hub answered but advertised no usable lanBase.
        return connectUrl == null
            ? "  Connect: this PC only (network access is off)"
            : "  Connect: " + connectUrl;
    }
}
