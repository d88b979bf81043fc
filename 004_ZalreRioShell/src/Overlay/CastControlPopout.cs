/*
 * Handles a page's request to open a Cast Control pop-out window and resolves which page such a
 * window may load. Handle checks the request identifier and that the message and document sources
 * agree, then derives the window ID from the hub origin and asks the host's open callback to open
 * or raise that window. TryResolve repeats the same derivation for a given window ID, so a
 * reserved window only ever loads its own origin's Cast page. Each outcome becomes a Reply echoing
 * the request identifier.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZalreRio.Shell.Overlay;

/// <summary>
/// Cast Control pop-out windows, one per Hub origin. A request for an origin that already has
/// a pop-out opens or raises that same window.
/// </summary>
internal static class CastControlPopout
{
    public const string RequestType = "overlay.openCastControl";
    private const string Prefix = "cast-control.";
    private const string Page = "/pages/cast.html";

    /// <summary>
    /// Error is null only on success; Type is a fixed discriminator serialized alongside the three
    /// positional properties.
    /// </summary>
    internal sealed record Reply(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("opened")] bool Opened,
        [property: JsonPropertyName("error")] string? Error)
    {
        [JsonPropertyName("type")]
        public string Type => "overlay.castControlOpened";
    }

    /// <summary>
    /// The ID is the prefix plus 64 lowercase hex characters of the SHA-256 of the lower-cased
    /// origin, so differently cased spellings of one origin map to one window.
    /// </summary>
    static string Id(string origin) =>
        Prefix + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(origin.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
    /// <summary>
    /// Whether a multi-instance window is a Cast Control pop-out.
    /// </summary>
    public static bool IsReserved(string windowId) => windowId.StartsWith(Prefix, StringComparison.Ordinal);

    public static bool TryResolve(string windowId, string page, out string url)
    {
        url = "";
        // PathAndQuery must equal the Cast page exactly, so any query string or other path is
        // refused.
        if (!Uri.TryCreate(page, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            uri.UserInfo.Length != 0 || uri.PathAndQuery != Page || uri.Fragment.Length != 0)
            return false;

        var origin = OverlayOrigin.Normalize(page);
        // The ID must be the one derived from this page's own origin, so a reserved ID cannot load
        // another origin.
        if (!string.Equals(windowId, Id(origin), StringComparison.Ordinal)) return false;
        url = origin + Page;
        return true;
    }

    public static Reply Handle(
        string? documentSource,
        string? messageSource,
        JsonElement message,
        Func<string, string, bool>? open)
    {
        // A missing or non-string requestId becomes "", which the length check then refuses.
        var requestId = message.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String
            ? rid.GetString() ?? ""
            : "";
        Reply Refuse(string reason)
        {
            Log.Warn("Cast Control pop-out refused: {Reason}", reason);
            return new Reply(requestId, false, reason);
        }

        if (requestId.Length is < 1 or > 128) return Refuse("Invalid Cast Control request identifier.");
        if (!OverlayOrigin.Matches(messageSource, documentSource) ||
            !Uri.TryCreate(documentSource, UriKind.Absolute, out var source) ||
            source.UserInfo.Length != 0)
            return Refuse("The requesting page does not match this desktop host.");

        // documentSource is non-null here because Uri.TryCreate succeeded on it.
        var hubOrigin = OverlayOrigin.Normalize(documentSource!);
        var windowId = Id(hubOrigin);
        Log.Debug("Cast Control pop-out request: {Id}, hub {Hub}", windowId, hubOrigin);

        if (open == null) return Refuse("This desktop host does not support Cast Control pop-out.");
        try
        {
            // A false return and a thrown exception both refuse; only the exception's message is
            // logged, and the reply carries fixed text.
            if (!open(windowId, hubOrigin + Page)) return Refuse("Desktop overlay windows are unavailable.");
            Log.Info("Cast Control pop-out opened or raised: {Id}, hub {Hub}", windowId, hubOrigin);
            return new Reply(requestId, true, null);
        }
        catch (Exception ex)
        {
            Log.Warn("Cast Control pop-out failed: {Err}", ex.Message);
            return Refuse("The desktop host could not open Cast Control.");
        }
    }

    private static readonly Logger Log = ShellLog.GetLogger("Overlay");
}
