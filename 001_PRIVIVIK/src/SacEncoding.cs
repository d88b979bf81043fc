using System;
using System.Text;

namespace PRIVIVIK;

/// <summary>
/// Crockford-32 encoding for the loopback command gate's nonce: case-insensitive,
/// unambiguous, and free of URL- and header-hostile characters, which is what makes
/// the header safe to build with StringBuilder.
///
/// The alphabet SKIPS I, L, O and U. On decode, ASCII lowercase is folded to
/// uppercase, I and L read as 1 and O as 0. Any other character outside the
/// 32-character set makes the whole input invalid rather than being dropped.
/// </summary>
public static class SacEncoding
{
    /// <summary>The 32 characters, in value order. U is deliberately absent.</summary>
    public const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Example: 16 bytes are 128 bits, giving 25 full characters plus one for the last 3 bits, 26
    /// in all.
    /// </summary>
    public static string ToBase32(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;

        // 5 bits per character. No padding.
        var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0;
        int bits = 0;

        foreach (byte b in bytes)
        {
            // Older bits overflow off the top of the int. At most 12 pending bits remain plus the
            // 8 added, and only those low bits are ever read.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Base32Alphabet[(buffer >> bits) & 0x1F]);
            }
        }

        // The last partial group is left-aligned and zero-filled: 3 leftover bits become a 5-bit
        // value whose two low bits are zero.
        if (bits > 0)
            sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 0x1F]);

        return sb.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="ToBase32"/>. Returns false for empty input, input too
    /// short to yield one byte, or any character outside the alphabet after case and
    /// alias folding. Trailing bits that do not fill a whole byte are ignored.
    /// </summary>
    public static bool TryFromBase32(string text, out byte[] bytes)
    {
        bytes = null;
        if (string.IsNullOrEmpty(text)) return false;

        // Floor division: 26 characters are 130 bits and decode to 16 bytes. A single character (5
        // bits) yields no byte and fails.
        int byteCount = (text.Length * 5) / 8;
        if (byteCount == 0) return false;

        // Older bits are shifted out of the top of `buffer`; only its low bits
        // are ever read, so that overflow is harmless.
        var decoded = new byte[byteCount];
        int buffer = 0;
        int bits = 0;
        int offset = 0;

        foreach (char raw in text)
        {
            int value = ValueOf(raw);
            if (value < 0) return false;

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                decoded[offset++] = (byte)((buffer >> bits) & 0xFF);
            }
        }

        bytes = decoded;
        return true;
    }

    /// <summary>
    /// Folds ASCII lowercase to uppercase, maps the ambiguous characters I and L to 1
    /// and O to 0, and returns the character's value, or -1 for anything outside the
    /// alphabet.
    /// </summary>
    static int ValueOf(char ch)
    {
        if (ch >= '0' && ch <= '9') return ch - '0';

        // Only ASCII a-z fold. Other letters reach IndexOf and return -1.
        if (ch >= 'a' && ch <= 'z') ch = (char)(ch - 32);

        // Aliases: I and L read as 1, O as 0.
        if (ch == 'I' || ch == 'L') return 1;
        if (ch == 'O') return 0;

        // 'U' and 'u' end up here and return -1.
        return Base32Alphabet.IndexOf(ch);  // -1 for anything not in the alphabet.
    }
}
