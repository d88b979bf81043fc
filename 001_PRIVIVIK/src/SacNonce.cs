using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PRIVIVIK;

/// <summary>
/// Mints the loopback command gate's nonce: the mint time in Unix milliseconds, a '-',
/// and 128 random bits from a cryptographic generator in Crockford-32 (26 characters).
/// The wire value is exactly its own replay-cache key.
/// </summary>
public static class SacNonce
{
    /// <summary>
    /// The separator must be outside the digits and the Crockford alphabet so the first-match split
    /// in TryReadMintedAt finds it; '-' is neither.
    /// </summary>
    const char Separator = '-';

    // A 16-byte buffer is exactly 128 bits, the documented strength of the scheme.
    // Changing this changes the wire and the code length together.
    const int RandomBytes = 16;

    // DateTimeOffset.MaxValue in Unix milliseconds.
    const long MaxUnixMs = 253402300799999L;

    /// <summary>
    /// Ambient UTC overload. Not "replay protection": nothing here rejects a stale
    /// timestamp.
    /// </summary>
    public static string Mint()
    {
        return MintAt(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Mints a nonce carrying the caller's clock as Unix milliseconds.
    ///
    /// This does NOT make replay protection by itself: nothing here rejects a
    /// stale timestamp.
    /// </summary>
    public static string MintAt(DateTimeOffset at)
    {
        // A new generator per mint, disposed right after filling the buffer.
        var random = new byte[RandomBytes];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(random);
        }
        string minute = SacEncoding.ToBase32(random);

        // Invariant culture keeps the timestamp as plain ASCII digits. A pre-epoch time would
        // start with '-', which TryReadMintedAt rejects.
        return at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + Separator + minute;
    }

    /// <summary>
    /// READ-ONLY parse of a nonce's mint timestamp. Returns false when the layout
    /// does not match or the time lies past <see cref="DateTimeOffset.MaxValue"/>;
    /// judging freshness is left to the caller.
    /// </summary>
    public static bool TryReadMintedAt(string nonce, out DateTimeOffset mintedAt)
    {
        mintedAt = default(DateTimeOffset);
        if (string.IsNullOrEmpty(nonce)) return false;
        int sep = nonce.IndexOf(Separator);
        if (sep <= 0) return false;           // no separator, or an empty timestamp field.
        if (sep == nonce.Length - 1) return false;   // an empty Base32 tail.
        long unixMs;
        // NumberStyles.None admits digits only: no sign, whitespace or group separators, so
        // negative or padded timestamps fail.
        if (!long.TryParse(nonce.Substring(0, sep), NumberStyles.None,
            CultureInfo.InvariantCulture, out unixMs)) return false;
        if (unixMs > MaxUnixMs) return false;   // FromUnixTimeMilliseconds would throw past this.
        mintedAt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        return true;
    }
}
