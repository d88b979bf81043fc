/*
 * Resolves an exception to a status, code, detail and optional reason tuple in up to three steps.
 * For calls ForType, which picks a case by exception type. ForType hands plain
 * InvalidOperationExceptions to ForMessage, which checks message substrings in a fixed order. For
 * then may extend the detail. Only the refused case fills the reason slot.
 */
using PRIVIVIK.Cast;

namespace ZalreRio.Shell.Cast;

// Maps a cast exception to a stable code and HTTP status, and appends the start
// steps when the exception carries them. A failed scan always yields
// DISCOVERY_FAILED. Plain InvalidOperationExceptions are told apart by their
// message text; anything unrecognised stays CAST_FAILED/500 with its message.
internal static class CastErrorMap
{
    /// <summary>
    /// Works on a local copy of the tuple, so appending to Detail changes only the returned value.
    /// </summary>
    internal static (int Status, string Code, string Detail, string? Reason) For(Exception e, bool scanning = false)
    {
        var mapped = ForType(e, scanning);
        // Start steps are skipped while scanning and when the stored string is empty. This avoids
        // a trailing space, so a detail "timed out" with steps "retry" becomes "timed out retry".
        if (!scanning
            && e.Data["PRIVIVIK.Cast.StartSteps"] is string steps
            && steps.Length > 0)
            mapped.Detail += " " + steps;
        return mapped;
    }

    private static (int Status, string Code, string Detail, string? Reason) ForType(Exception e, bool scanning)
    {
        // An exception with an empty message still yields a readable detail, such as
        // "TimeoutException".
        var message = string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message;
        // Scanning is checked before the switch, so even an ArgumentException raised during a scan
        // maps to 502 DISCOVERY_FAILED rather than 400.
        if (scanning)
            return (502, "DISCOVERY_FAILED", "the scan for Cast receivers failed: " + message, null);
        // The first matching case wins, so derived types reach their base case, e.g. an
        // ArgumentNullException maps to 400 BAD_REQUEST.
        switch (e)
        {
            case CastTakeoverException take:
                // CAST_INSPECTION_FAILED gives 502 and CAST_TAKEOVER_DENIED gives 403. Every other
                // takeover code falls to 409.
                return (take.Code == "CAST_INSPECTION_FAILED" ? 502 : take.Code == "CAST_TAKEOVER_DENIED" ? 403 : 409,
                    take.Code, message, null);
            case CastQueueCommandException command:
                // CAST_REQUEST_LIMIT gives 429 and CAST_SELECTION_UNCONFIRMED gives 502. Any other
                // command code gives 409.
                return (command.Code == "CAST_REQUEST_LIMIT" ? 429 :
                    command.Code == "CAST_SELECTION_UNCONFIRMED" ? 502 : 409, command.Code, message, null);
            case CastRefusedException refused:
                return (502, "RECEIVER_REFUSED", message, refused.Reason);
            case CastCoordinator.StartDeadlineException:
                return (504, "CAST_TIMEOUT", message, null);
            case KeyNotFoundException:
                return (404, "RECEIVER_UNKNOWN", message, null);
            case OperationCanceledException:
                return (409, "CAST_ENDED", message, null);
            case FormatException:
            case System.Text.Json.JsonException:
                return (502, "QUEUE_UNREADABLE", "MusicBee's queue could not be read from the hub: " + message, null);
            case System.Net.Sockets.SocketException:
            case IOException:
            case TimeoutException:
            case System.Security.Authentication.AuthenticationException:
                return (502, "RECEIVER_UNREACHABLE", "the Cast receiver could not be reached: " + message, null);
            case ArgumentException:
                return (400, "BAD_REQUEST", message, null);
            case InvalidOperationException:
                return ForMessage(message);
            default:
                return (500, "CAST_FAILED", message, null);
        }
    }

    private static (int Status, string Code, string Detail, string? Reason) ForMessage(string m)
    {
        // The checks run in order and the first hit decides. A message containing both "a cast is
        // already active" and "no cast is active" becomes CAST_ACTIVE.
        if (Has(m, "a cast is already active"))
            return (409, "CAST_ACTIVE", m, null);
        if (Has(m, "MusicBee's queue is empty"))
            return (503, "QUEUE_EMPTY", m, null);
        if (Has(m, "no cast is active"))
            return (409, "NO_CAST", m, null);
        if (Has(m, "hub is not reachable"))
            return (502, "HUB_UNREACHABLE", m, null);
        if (Has(m, "no such track"))
            return (404, "TRACK_NOT_FOUND", m, null);
        if (Has(m, "could not read the track from the hub: "))
            return (502, "TRACK_UNREADABLE", m, null);
        if (Has(m, "the speaker's current item is not known yet; nothing was played")
            || Has(m, "the item after the speaker's current one has no receiver id yet; nothing was played"))
            return (409, "CAST_NOT_READY", m, null);
        if (Has(m, "no LAN address"))
            return (503, "CAST_NO_LAN_ADDRESS", m, null);
        if (Has(m, "could not read MusicBee's queue"))
            return (502, "QUEUE_UNREADABLE", m, null);
        return (500, "CAST_FAILED", m, null);
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "No cast is active" would not match and
    /// falls through to CAST_FAILED.
    /// </summary>
    private static bool Has(string message, string part) => message.Contains(part, StringComparison.Ordinal);
}
