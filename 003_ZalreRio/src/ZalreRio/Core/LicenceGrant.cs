using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// A signed, expiring grant, verified against a map of ECDSA keys.
    ///
    /// The blob is two base64url parts joined by '.': a JSON payload and an ECDSA
    /// SHA-256 signature over the payload bytes.
    /// </summary>
    public sealed class LicenceGrant
    {
        /// <summary>Upper bound on the length of a grant blob.</summary>
        public const int MaxBlobLength = 8 * 1024;

        /// <summary>Grant-family identity.</summary>
        public string Publisher { get; private set; }

        /// <summary>The feature class the grant is for.</summary>
        public string Class { get; private set; }

        /// <summary>UTC. The grant counts as expired from exactly this moment on.</summary>
        public DateTime ExpiryUtc { get; private set; }

        /// <summary>Which key in the map verified this grant. Diagnostic only - a name with no path in it.</summary>
        public string KeyId { get; private set; }

        /// <summary>
        /// Verify a blob.
        ///
        /// Every failing path returns false rather than throwing, so a malformed blob
        /// behaves exactly like an absent one.
        /// </summary>
        public static bool TryVerify(string blob, IReadOnlyDictionary<string, ECDsa> keys,
                                     DateTime nowUtc, out LicenceGrant grant, out string why)
        {
            grant = null;
            why = null;

            // Checks run cheapest first, and why holds only the first reason found.
            if (string.IsNullOrEmpty(blob))            { why = "empty";                                    return false; }
            // The length cap comes before splitting or decoding, so the work done on oversized
            // input stays bounded.
            if (blob.Length > MaxBlobLength)           { why = "oversized (" + blob.Length + " chars)";    return false; }

            var parts = blob.Split('.');
            // Exactly one '.' is allowed. A third part or an empty part is rejected.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                                                       { why = "malformed";                 return false; }

            byte[] payload;
            byte[] sig;
            try
            {
                payload = FromBase64Url(parts[0]);
                sig     = FromBase64Url(parts[1]);
            }
            catch (Exception)                          { why = "malformed";                 return false; }
            if (payload.Length == 0 || sig.Length == 0){ why = "malformed";                 return false; }

            // The payload is read before the signature is checked, so everything in it is
            // untrusted at this point.
            if (!TryReadPayload(payload, out var publisher, out var cls, out var keyId,
                                out var expiry, out why))
                return false;

            ECDsa key = null;
            // keyId comes from the unverified payload, but it can only select a key already in the
            // map. A null map or a null entry counts as an unknown key.
            if (keys == null || !keys.TryGetValue(keyId, out key) || key == null)
                                                       { why = "unknown keyId '" + keyId + "'";  return false; }

            bool good;
            // The byte[] overload of VerifyData expects the IEEE P1363 r||s signature format, not
            // DER.
            try   { good = key.VerifyData(payload, sig, HashAlgorithmName.SHA256); }
            catch (Exception ex)                       { why = "signature could not be checked: " + ex.Message; return false; }
            if (!good)                                 { why = "signature invalid";              return false; }

            // An Unspecified Kind is treated as already UTC. Only Local is converted.
            if (nowUtc.Kind == DateTimeKind.Local)     nowUtc = nowUtc.ToUniversalTime();
            // Expiry equal to now counts as expired.
            if (expiry <= nowUtc)                      { why = "expired " + expiry.ToString("o", CultureInfo.InvariantCulture); return false; }

            grant = new LicenceGrant { Publisher = publisher, Class = cls, ExpiryUtc = expiry, KeyId = keyId };
            return true;
        }

        private static bool TryReadPayload(byte[] payload, out string publisher, out string cls,
                                           out string keyId, out DateTime expiry, out string why)
        {
            publisher = null; cls = null; keyId = null;
            expiry = default(DateTime);
            why = null;

            string expiryText;
            try
            {
                using (var doc = JsonDocument.Parse(payload))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) { why = "payload is not an object"; return false; }
                    // A property that is not a JSON string reads as missing. For example, a
                    // numeric expiry fails with "no expiry".
                    publisher  = ReadString(root, "publisher");
                    cls        = ReadString(root, "class");
                    keyId      = ReadString(root, "keyId");
                    expiryText = ReadString(root, "expiry");
                }
            }
            catch (Exception)                          { why = "payload unreadable"; return false; }

            if (string.IsNullOrEmpty(publisher))       { why = "no publisher"; return false; }
            if (string.IsNullOrEmpty(cls))             { why = "no class";     return false; }
            if (string.IsNullOrEmpty(keyId))           { why = "no keyId";     return false; }
            if (string.IsNullOrEmpty(expiryText))      { why = "no expiry";    return false; }

            // Text without an offset is taken as UTC, and text with one is converted to UTC.
            if (!DateTime.TryParse(expiryText, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                   out expiry))        { why = "expiry is not a date"; return false; }
            return true;
        }

        private static string ReadString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el)) return null;
            return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        }

        /// <summary>
        /// Strict: no '+', '/' or '=' anywhere in the input; padding is added here.
        /// </summary>
        private static byte[] FromBase64Url(string s)
        {
            // Padding and the standard alphabet are rejected, so only base64url text is accepted.
            if (s.IndexOf('+') >= 0 || s.IndexOf('/') >= 0 || s.IndexOf('=') >= 0)
                throw new FormatException("not base64url");
            var std = s.Replace('-', '+').Replace('_', '/');
            // Length % 4 == 1 cannot encode whole bytes. For example, 22 chars plus "==" makes 24,
            // which decodes to 16 bytes.
            switch (std.Length % 4)
            {
                case 2: std += "=="; break;
                case 3: std += "=";  break;
                case 0: break;
                default: throw new FormatException("bad base64url length");
            }
            return Convert.FromBase64String(std);
        }
    }
}
