using System;
namespace PRIVIVIK;

/// <summary>
/// The cast console's native window request: reserved window ids, the cast
/// page and its optional picker intent token.
/// </summary>
public static class NativeCastWindowRequest
{
    /// <summary>The cast page the native window shows.</summary>
    public const string Page = "/pages/cast.html";

    /// <summary>
    /// Window ids for native requests are this prefix + the port.
    /// </summary>
    public const string Prefix = "native.cast.";

    /// <summary>
    /// Throws outside 1–65535, so every id names a usable port.
    /// </summary>
    public static string Id(int port)
    {
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        return Prefix + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches the prefix in any case. A null id is not reserved.
    /// </summary>
    public static bool IsReserved(string id) => id?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ?? false;

    public static bool TryGetPort(string id, out int port)
    {
        port = 0;
        // This prefix match is case-sensitive, unlike IsReserved, so "NATIVE.CAST.80" is reserved
        // but yields no port.
        if (id == null || !id.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // NumberStyles.None rejects signs and spaces. The round trip through Id rejects leading
        // zeros: "native.cast.080" parses to 80, but Id(80) is "native.cast.80".
        if (!int.TryParse(id.Substring(Prefix.Length), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int p)
            || p < 1 || p > 65535 || Id(p) != id) return false;
        port = p;
        return true;
    }

    /// <summary>"/pages/cast.html", optionally deep-linked to a picker intent
    /// token ("#startIntent=" + 32 lowercase hex).</summary>
    public static string PageForIntent(string token)
    {
        if (token == null) return Page;
        // A non-null token must be valid; it never falls back to the bare page.
        if (!ValidToken(token)) throw new ArgumentException("Invalid console picker identity.", nameof(token));
        return Page + "#startIntent=" + token;
    }

    // The exact page, or the page deep-linked with a valid intent token.
    public static bool IsValidPage(string page)
        => page == Page || (page?.StartsWith("/pages/cast.html#startIntent=", StringComparison.Ordinal) == true
            && ValidToken(page.Substring("/pages/cast.html#startIntent=".Length)));

    // A token is 32 lowercase hex characters with no separators.
    private static bool ValidToken(string token)
    {
        if (token == null || token.Length != 32) return false;
        foreach (char c in token)
        {
            // Uppercase hex is rejected.
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>Log shape for a page or URL: the token is withheld.</summary>
    public static string ForLog(string pageOrUrl)
    {
        if (pageOrUrl == null) return null;
        // Everything after the marker is replaced, so the token never reaches the log.
        int cut = pageOrUrl.IndexOf("#startIntent=", StringComparison.Ordinal);
        return cut < 0 ? pageOrUrl : pageOrUrl.Substring(0, cut) + "#startIntent=(withheld)";
    }

    public static string Url(int port, string token = null)
    {
        // Throws for an out-of-range port before any URL is built.
        Id(port); // validate the port
        return "http://localhost:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + PageForIntent(token);
    }
}
