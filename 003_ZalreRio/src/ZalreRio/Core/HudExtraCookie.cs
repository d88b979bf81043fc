/*
 * Turns a HUD target string into a cookie value and back. Encode puts "v1." before the
 * percent-escaped target; TryDecode demands that exact prefix, unescapes the rest strictly and
 * refuses any result holding a control character. On every failure target stays null and false is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalreRio.Core
{
    /// <summary>
    /// Versioned, percent-encoded cookie value for the HUD's extra target.
    /// Decoding rejects malformed escapes, invalid UTF-8 and control characters.
    /// </summary>
    public static class HudExtraCookie
    {
        public const string CookieName = "mbxh_hud_extra";
        private const string Prefix = "v1.";

        public static string Encode(string target)
        {
            // A null target encodes to the bare prefix, which decodes back to an empty string
            // rather than null.
            return Prefix + Uri.EscapeDataString(target ?? "");
        }

        public static bool TryDecode(string cookieValue, out string target)
        {
            target = null;
            if (cookieValue == null || !cookieValue.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            // Only the text after the prefix is unescaped, so "v1.a%20b" yields "a b", and a value
            // without the prefix fails before any decoding.
            if (!TryUnescapeStrict(cookieValue.Substring(Prefix.Length), out var decoded))
                return false;

            foreach (var ch in decoded)
            {
                if (char.IsControl(ch))
                    return false;
            }

            target = decoded;
            return true;
        }

        private static bool TryUnescapeStrict(string s, out string decoded)
        {
            decoded = null;
            // throwOnInvalidBytes is true, so invalid UTF-8 raises DecoderFallbackException, which
            // is caught below, instead of becoming replacement characters.
            var utf8 = new UTF8Encoding(false, true);
            var sb = new StringBuilder(s.Length);
            var bytes = new List<byte>();
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] != '%')
                {
                    // Characters outside an escape are copied as they are, so '+' stays '+' and is
                    // not read as a space.
                    sb.Append(s[i]);
                    i++;
                    continue;
                }

                // A run of escapes is decoded together so multi-byte UTF-8 sequences stay whole.
                bytes.Clear();
                while (i < s.Length && s[i] == '%')
                {
                    // Each '%' needs two hex digits after it, so a trailing "%4" or an escape such
                    // as "%G1" fails the whole decode.
                    if (i + 2 >= s.Length || !IsHex(s[i + 1]) || !IsHex(s[i + 2]))
                        return false;
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 3;
                }

                try
                {
                    // For example "%C3%A9" collects the bytes C3 and A9 and decodes them as one
                    // character; either byte decoded on its own would throw.
                    sb.Append(utf8.GetString(bytes.ToArray()));
                }
                catch (DecoderFallbackException)
                {
                    return false;
                }
            }

            decoded = sb.ToString();
            return true;
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'f')
                || (c >= 'A' && c <= 'F');
        }
    }
}
