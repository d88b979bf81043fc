using System.Text;
using PRIVIVIK;

namespace ZalreRio.Shell.Smtc;

/// <summary>Why a signed Shell route refused a request's SAC header; None is a pass.</summary>
internal enum NotifyRejection { None, NotPaired, MissingHeader, Malformed, BadSignature, Replayed }

/// <summary>
/// What a plugin's request to this Shell is worth. A paired Shell (it holds a SAC secret)
/// takes only requests signed with that secret, each nonce once. An unpaired Shell has
/// nothing to check against: it takes a loopback caller, with a warning in the log, and
/// refuses everyone else.
/// </summary>
internal static class NotifyGate
{
    internal const int DefaultTimeoutMs = 30_000;
    internal const int MinTimeoutMs = 5_000;
    internal const int MaxTimeoutMs = 120_000;

    public static NotifyDecision Decide(byte[]? body, bool isLocal, string? sacHeader, byte[]? secret,
        SacNonceBook nonces, DateTimeOffset now)
    {
        if (body is null)
            return NotifyDecision.Refuse(400, "BAD_REQUEST", "Request body required (at most 1 MiB)");

        if (secret is null || secret.Length == 0)
            return isLocal
                ? new NotifyDecision { Allow = true, StatusCode = 200, Warning = "unsigned notify taken from loopback: this Shell is not paired" }
                : NotifyDecision.Refuse(403, "NOT_PAIRED", "this Shell is not paired; only this machine may notify it");

        return Authenticate(SacNotifyContract.Method, SacNotifyContract.Path, body, sacHeader, secret, nonces, now) switch
        {
            NotifyRejection.None => NotifyDecision.Allowed,
            NotifyRejection.MissingHeader => NotifyDecision.Refuse(401, "SAC_REQUIRED", "this Shell is paired: sign the request (Secure Access Channel)"),
            var r => NotifyDecision.Refuse(401, "SAC_INVALID", "the request's signature was not accepted (" + r + ")"),
        };
    }

    public static NotifyRejection Authenticate(string method, string path, byte[]? body, string? sacHeader,
        byte[]? secret, SacNonceBook nonces, DateTimeOffset now)
    {
        if (secret is null || secret.Length == 0) return NotifyRejection.NotPaired;
        if (string.IsNullOrEmpty(sacHeader)) return NotifyRejection.MissingHeader;
        if (!SacMac.TryParseHeader(sacHeader, out var nonce, out var mac)) return NotifyRejection.Malformed;
        if (!SacMac.Verify(secret, mac, nonce, method, path, body ?? Array.Empty<byte>())) return NotifyRejection.BadSignature;
        return nonces.TryConsume(nonce, now) ? NotifyRejection.None : NotifyRejection.Replayed;
    }

    public static string BodyText(byte[]? body) => body is null ? "" : Encoding.UTF8.GetString(body);

    /// <summary>A prompt's wait: the default when none is given, else kept within 5 s - 2 min.</summary>
    public static int ClampTimeout(int timeoutMs)
        => timeoutMs <= 0 ? DefaultTimeoutMs : Math.Min(Math.Max(timeoutMs, MinTimeoutMs), MaxTimeoutMs);

    /// <summary>A prompt's answer, MAC'd over (nonce, answer) when this Shell holds a secret.</summary>
    public static object SignedAnswer(byte[]? secret, string? nonce, string answer, string reason)
    {
        string? mac = secret is { Length: > 0 } && !string.IsNullOrEmpty(nonce) ? SacMac.ComputeAnswer(secret, nonce, answer) : null;
        return new { nonce, answer, reason, mac };
    }
}
