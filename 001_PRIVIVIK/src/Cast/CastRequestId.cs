/*
 * Builds request ids as the sequence, a colon and a 32-digit hex GUID, and parses the sequence
 * back out.
 */
using System;
using System.Globalization;

namespace PRIVIVIK.Cast;

public static class CastRequestId
{
    public static string Create(long admissionSequence)
    {
        if (admissionSequence < 0) throw new ArgumentOutOfRangeException(nameof(admissionSequence));
        return admissionSequence.ToString(CultureInfo.InvariantCulture) + ":" + Guid.NewGuid().ToString("N");
    }

    public static bool TryReadSequence(string? requestId, out long sequence)
    {
        sequence = 0;
        // The first colon splits the id, so "7:a:b" reads as 7; NumberStyles.None rejects signs
        // and spaces, as in "+7:x".
        int separator = requestId?.IndexOf(':') ?? -1;
        return requestId != null && requestId.Length <= 128 && separator > 0 && separator < requestId.Length - 1 &&
               !string.IsNullOrWhiteSpace(requestId[(separator + 1)..]) &&
               long.TryParse(requestId[..separator], NumberStyles.None, CultureInfo.InvariantCulture, out sequence);
    }
}
