using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK
{
    // Keyed MAC (HMAC-SHA256) over a length-prefixed canonical encoding of a
    // request, and the `<nonce>.<mac>` header form that carries it.
    public static class SacMac
    {
        public static readonly string HeaderName = "X-ZalreRio-SAC";

        // HMAC-SHA256's tag is 32 bytes for a key of any length.
        const int MacBytes = 32;

        public static int MacByteLength
        {
            get { return MacBytes; }
        }

        const char HeaderSeparator = '.';

        static readonly byte[] EmptyBytes = new byte[0];

        // The canonical request bytes the MAC covers: nonce, method, path, body.
        public static byte[] Canonical(string nonce, string method, string path, byte[] body)
        {
            using (var buffer = new MemoryStream())
            {
                // Field order is part of the encoding; reordering these changes every MAC.
                WriteField(buffer, Utf8(nonce));
                WriteField(buffer, Utf8(method));
                WriteField(buffer, Utf8(path));
                WriteField(buffer, body);
                return buffer.ToArray();
            }
        }

        // The plaintext of an answer: the prompt nonce and the answer, with the
        // same encoding.
        static byte[] CanonicalAnswer(string promptNonce, string answer)
        {
            using (var buffer = new MemoryStream())
            {
                WriteField(buffer, Utf8(promptNonce));
                WriteField(buffer, Utf8(answer));
                return buffer.ToArray();
            }
        }

        // A four-byte big-endian length, then the bytes. A length prefix rather
        // than a separator keeps two different sets of fields from encoding to
        // the same bytes.
        static void WriteField(MemoryStream buffer, byte[] field)
        {
            // Null and empty both encode as a zero length, so the MAC cannot tell them apart.
            if (field == null) field = EmptyBytes;
            int n = field.Length;
            // For example, a length of 300 is written as 00 00 01 2C.
            buffer.WriteByte((byte)((n >> 24) & 0xFF));
            buffer.WriteByte((byte)((n >> 16) & 0xFF));
            buffer.WriteByte((byte)((n >> 8) & 0xFF));
            buffer.WriteByte((byte)(n & 0xFF));
            if (n > 0) buffer.Write(field, 0, n);
        }

        static byte[] Utf8(string s)
        {
            return string.IsNullOrEmpty(s) ? EmptyBytes : Encoding.UTF8.GetBytes(s);
        }

        public static string Compute(byte[] secret, string nonce,
            string method, string path, byte[] body)
        {
            // A 32-byte tag becomes 43 base64url characters.
            return SacStore.ToBase64Url(ComputeRaw(secret, Canonical(nonce, method, path, body)));
        }

        // No secret, or a MAC that is not base64url, is a rejection rather than
        // an exception.
        public static bool Verify(byte[] secret, string presentedMac,
            string nonce, string method, string path, byte[] body)
        {
            // A null secret is checked here because ComputeRaw throws on null.
            if (secret == null || string.IsNullOrEmpty(presentedMac)) return false;

            byte[] submitted;
            // The decoded length is not checked here; FixedTimeEquals rejects any length other
            // than 32.
            if (!SacStore.TryFromBase64Url(presentedMac, out submitted)) return false;

            var expected = ComputeRaw(secret, Canonical(nonce, method, path, body));

            // Fixed-time, so the comparison's duration does not reveal how many
            // leading bytes matched.
            return FixedTimeEquals(submitted, expected);
        }

        public static string ComputeAnswer(byte[] secret, string promptNonce, string answer)
        {
            return SacStore.ToBase64Url(ComputeRaw(secret, CanonicalAnswer(promptNonce, answer)));
        }

        public static bool VerifyAnswer(byte[] secret, string mac, string promptNonce, string answer)
        {
            if (secret == null || string.IsNullOrEmpty(mac)) return false;
            byte[] submitted;
            if (!SacStore.TryFromBase64Url(mac, out submitted)) return false;
            return FixedTimeEquals(submitted, ComputeRaw(secret, CanonicalAnswer(promptNonce, answer)));
        }

        // The request header's value: `<nonce>.<mac>`.
        public static string FormatHeader(string nonce, string mac)
        {
            if (string.IsNullOrEmpty(nonce)) throw new ArgumentException("A SAC header needs a nonce.", "nonce");
            if (string.IsNullOrEmpty(mac)) throw new ArgumentException("A SAC header needs a MAC.", "mac");
            return nonce + HeaderSeparator + mac;
        }

        // Splits a header value back into its two parts. False on an empty,
        // oversized or malformed value rather than throwing.
        public static bool TryParseHeader(string value, out string nonce, out string mac)
        {
            nonce = null;
            mac = null;
            if (string.IsNullOrEmpty(value)) return false;

            // The length cap is checked before the value is scanned.
            if (value.Length > MaxHeaderLength) return false;

            int separator = value.IndexOf(HeaderSeparator);

            // Must have a separator, and non-empty parts on both sides of it.
            if (separator <= 0) return false;
            if (separator == value.Length - 1) return false;

            // More than one separator is also rejected.
            if (value.IndexOf(HeaderSeparator, separator + 1) >= 0) return false;

            var nonceText = value.Substring(0, separator);
            var macText = value.Substring(separator + 1);

            // base64url exactly: no padding, no `+`, no `/`, no whitespace.
            if (!IsBase64UrlText(nonceText)) return false;
            if (!IsBase64UrlText(macText)) return false;

            nonce = nonceText;
            mac = macText;
            return true;
        }

        static bool IsBase64UrlText(string s)
        {
            foreach (var c in s)
            {
                bool urlAlphabet = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!urlAlphabet) return false;
            }
            return true;
        }

        // Upper bound on a header value's length.
        const int MaxHeaderLength = 512;

        static byte[] ComputeRaw(byte[] secret, byte[] canonical)
        {
            if (secret == null) throw new ArgumentNullException("secret");
            // Each call creates and disposes its own HMACSHA256 instance.
            using (var hmac = new HMACSHA256(secret))
            {
                return hmac.ComputeHash(canonical);
            }
        }

        static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;

            // Every byte pair is compared, even after a difference has been found.
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
