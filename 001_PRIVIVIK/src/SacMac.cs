using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK;

/// <summary>
/// The loopback command gate's request MAC: HMAC-SHA256 over a canonical binary
/// encoding of (nonce, method, path, body).
///
/// Why the canonical form is what it is:
///
///  - The obvious encoding, "nonce + "\n" + method + "\n" + path + "\n" + body", is
///    AMBIGUOUS: a field carrying a newline can re-split into the same bytes as a different
///    (method, path) pair, which would let a captured MAC be replayed against values the
///    original signer never signed. So every field is LENGTH-PREFIXED (4-byte big-endian
///    byte-length), which makes the encoding injective over any field content. A
///    nonce/method/path that arrive as null are treated as empty, so a null and an empty field
///    canonicalise identically and the MAC stays deterministic on every host.
///  - The body enters as its raw bytes, length-prefixed like the other fields; a null body
///    is treated as empty.
/// </summary>
public static class SacMac
{
    /// <summary>
    /// Field order is part of the signed bytes, so reordering changes every MAC. Example: method
    /// "GET" is written as 00 00 00 03 followed by 47 45 54.
    /// </summary>
    public static byte[] Canonical(string nonce, string method, string path, byte[] body)
    {
        using (var buffer = new MemoryStream())
        {
            WriteField(buffer, Utf8(nonce));
            WriteField(buffer, Utf8(method));
            WriteField(buffer, Utf8(path));
            WriteField(buffer, body);
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// The answer encoding over (promptNonce, answer), length-prefixed exactly like
    /// <see cref="Canonical"/> but with two fields instead of four, so the two encodings
    /// cannot collide and an answer MAC is useless as a request MAC and the other way around.
    /// </summary>
    static byte[] CanonicalAnswer(string promptNonce, string answer)
    {
        using (var buffer = new MemoryStream())
        {
            WriteField(buffer, Utf8(promptNonce));
            WriteField(buffer, Utf8(answer));
            return buffer.ToArray();
        }
    }

    static void WriteField(MemoryStream buffer, byte[] field)
    {
        // Null and empty both become a zero-length field, so they sign identically.
        if (field == null) field = EmptyBytes;
        int len = field.Length;
        buffer.WriteByte((byte)((len >> 24) & 0xFF));
        buffer.WriteByte((byte)((len >> 16) & 0xFF));
        buffer.WriteByte((byte)((len >> 8) & 0xFF));
        buffer.WriteByte((byte)(len & 0xFF));
        if (len > 0) buffer.Write(field, 0, len);
    }

    /// <summary>
    /// The length prefix counts UTF-8 bytes, not chars: "é" is one char but two bytes.
    /// </summary>
    static byte[] Utf8(string s) { return string.IsNullOrEmpty(s) ? EmptyBytes : Encoding.UTF8.GetBytes(s); }

    /// <summary>
    /// HMAC-SHA256 of the canonical bytes. A null secret is a coding error and throws:
    /// a MAC keyed by no secret must never be emitted.
    /// </summary>
    static byte[] ComputeRaw(byte[] secret, byte[] canonical)
    {
        if (secret == null) throw new ArgumentNullException("secret");
        // HMACSHA256 accepts any key length, including a zero-length key; only null is rejected
        // here.
        using (var hmac = new HMACSHA256(secret))
            return hmac.ComputeHash(canonical);
    }

    /// <summary>
    /// The URL-safe base64 form of the request MAC.
    /// </summary>
    public static string Compute(byte[] secret, string nonce, string method, string path, byte[] body)
    {
        return SacStore.ToBase64Url(ComputeRaw(secret, Canonical(nonce, method, path, body)));
    }

    /// <summary>
    /// Fixed-time so verification does not leak the first differing byte through timing. A
    /// null secret or a missing MAC could never be verified and so fails closed rather than
    /// throwing - a request that cannot be checked is a request that did not verify.
    /// </summary>
    public static bool Verify(byte[] secret, string presentedMac, string nonce, string method, string path, byte[] body)
    {
        if (secret == null || string.IsNullOrEmpty(presentedMac)) return false;
        byte[] expected;
        // Malformed base64url fails the same way a wrong MAC does.
        if (!SacStore.TryFromBase64Url(presentedMac, out expected)) return false;
        byte[] computed = ComputeRaw(secret, Canonical(nonce, method, path, body));
        // A decoded MAC of the wrong length returns false inside FixedTimeEquals without any byte
        // compare.
        return FixedTimeEquals(expected, computed);
    }

    /// <summary>
    /// The URL-safe base64 form of the answer MAC.
    /// </summary>
    public static string ComputeAnswer(byte[] secret, string promptNonce, string answer)
    {
        return SacStore.ToBase64Url(ComputeRaw(secret, CanonicalAnswer(promptNonce, answer)));
    }

    /// <summary>
    /// Fixed-time verification of an answer MAC; fails closed exactly like
    /// <see cref="Verify"/>.
    /// </summary>
    public static bool VerifyAnswer(byte[] secret, string mac, string promptNonce, string answer)
    {
        if (secret == null || string.IsNullOrEmpty(mac)) return false;
        byte[] expected;
        if (!SacStore.TryFromBase64Url(mac, out expected)) return false;
        return FixedTimeEquals(expected, ComputeRaw(secret, CanonicalAnswer(promptNonce, answer)));
    }

    /// <summary>
    /// The constant-time comparison for the gate's MAC checks. Different lengths
    /// return false before any byte is touched.
    /// </summary>
    static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a == null || b == null) return false;
        // Only ever compares fixed-length MAC material, so the length is not secret.
        if (a.Length != b.Length) return false;
        int diff = 0;
        // There is no early exit: every byte pair is folded into diff, so the loop time depends
        // only on the length.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    // Separator between the public nonce and its MAC in a request's SAC
    // header. '.' is outside the Base32Alphabet and Base64Url alphabets, and
    // TryParseHeader enforces exactly two halves anyway.
    const char HeaderSeparator = '.';

    // HMAC-SHA256's output width: the only fixed length on this wire.
    const int MacBytes = 32;

    /// <summary>The byte length of a raw request or answer MAC.</summary>
    public static int MacByteLength { get { return MacBytes; } }

    // Hard cap on a structurally valid header. A header longer than this is
    // refused at the boundary before ANY SAC work happens at all.
    const int MaxHeaderLength = 512;

    /// <summary>
    /// The wire name, one source of truth beside the canonical encoding.
    /// </summary>
    public static readonly string HeaderName = "X-ZalreRio-SAC";

    /// <summary>
    /// The ONE composition seam for a request SAC header. A
    /// missing/empty half is ARGUMENT-CLASS misuse at this boundary - fail
    /// loudly rather than ever producing a half-formed header (leading,
    /// trailing, or doubled separator).
    /// </summary>
    public static string FormatHeader(string nonce, string mac)
    {
        if (string.IsNullOrEmpty(nonce))
            throw new ArgumentException("A SAC header needs a nonce.", "nonce");
        if (string.IsNullOrEmpty(mac))
            throw new ArgumentException("A SAC header needs a MAC.", "mac");
        return nonce + HeaderSeparator + mac;
    }

    /// <summary>
    /// Split on the FIRST separator, never a generic multi-delimiter
    /// tokenizer; reject empty-first-half (leading separator),
    /// empty-second-half (trailing separator), zero separators, two or
    /// more separators, oversized length, or any character outside the
    /// URL-safe base64 set in either half. Shape-only and side-effect-free
    /// on purpose: no hashing, logging or MAC comparison happens here.
    /// </summary>
    public static bool TryParseHeader(string value, out string nonce, out string mac)
    {
        nonce = null;
        mac = null;

        if (string.IsNullOrEmpty(value))
            return false;
        // The cap applies before any split or scan, so an oversized header costs one length check.
        if (value.Length > MaxHeaderLength)
            return false;

        int first = value.IndexOf(HeaderSeparator);
        if (first <= 0)
            return false; // 0 separators (first == -1), or empty first half.
        if (first == value.Length - 1)
            return false; // trailing separator, empty second half.
        if (value.IndexOf(HeaderSeparator, first + 1) >= 0)
            return false; // 2+ separators.

        string nonceHalf = value.Substring(0, first);
        string macHalf = value.Substring(first + 1);
        // SacNonce output is digits, '-' and Crockford letters, all inside this set, so a minted
        // nonce passes this check.
        if (!IsBase64UrlText(nonceHalf) || !IsBase64UrlText(macHalf))
            return false;

        nonce = nonceHalf;
        mac = macHalf;
        return true;
    }

    static bool IsBase64UrlText(string s)
    {
        foreach (char ch in s)
        {
            // '=' is not in the set, so both halves must be unpadded base64url.
            bool ok = (ch >= 'A' && ch <= 'Z')
                || (ch >= 'a' && ch <= 'z')
                || (ch >= '0' && ch <= '9')
                || ch == '-' || ch == '_';
            if (!ok) return false;
        }
        return true;
    }

    static readonly byte[] EmptyBytes = new byte[0];
}
