using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core.Search
{
    /// <summary>
    /// Base64url-encoded search cursor — opaque offset token that the client passes back verbatim.
    /// Includes the original query and type so the server can verify the token matches the request,
    /// preventing a stale cursor from being applied to a different query.
    /// </summary>
    public static class CursorCodec
    {
        /// <summary>
        /// JSON-serialisation options for cursor payloads, shared by Encode and Decode.
        /// Adding a property to <see cref="CursorPayload"/> is backward-compatible because
        /// System.Text.Json ignores unknown properties on decode.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        /// <summary>
        /// Offset is clamped to zero and null query or type encode as empty strings, so a payload
        /// never round-trips a negative position. Ts uses the round-trip "o" format so Decode can
        /// parse it back as UTC.
        /// </summary>
        public static string Encode(string query, string type, int offset)
        {
            var payload = new CursorPayload
            {
                Q = query ?? "",
                Type = type ?? "",
                Offset = Math.Max(0, offset),
                Ts = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            // With camel-case naming the wire keys are "q", "type", "offset" and "ts". Renaming a
            // CursorPayload property changes its key and invalidates cursors already handed out.
            string json = JsonSerializer.Serialize(payload, _json);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            return Base64UrlEncode(bytes);
        }

        /// <summary>
        /// Decode a cursor, enforcing a TTL so a long-leaked token can't be replayed indefinitely.
        /// Throws <see cref="FormatException"/> on malformed input or <see cref="CursorExpiredException"/>
        /// after the TTL has elapsed.
        /// </summary>
        public static CursorPayload Decode(string cursor, int ttlMinutes)
        {
            // Every failure before the timestamp check surfaces as FormatException, which
            // TryDecode reports as "malformed".
            if (string.IsNullOrEmpty(cursor)) throw new FormatException("Cursor is empty");
            byte[] bytes;
            try { bytes = Base64UrlDecode(cursor); }
            catch (Exception ex) { throw new FormatException("Cursor is not valid base64url", ex); }

            CursorPayload payload;
            try
            {
                string json = Encoding.UTF8.GetString(bytes);
                payload = JsonSerializer.Deserialize<CursorPayload>(json, _json);
            }
            catch (Exception ex) { throw new FormatException("Cursor body is not valid JSON", ex); }
            // The JSON literal null deserialises to a null payload rather than throwing.
            if (payload == null) throw new FormatException("Cursor body is empty");

            // Enforce TTL — without this an old cursor would silently work forever and walk
            // arbitrarily deep into a result set.
            if (!DateTime.TryParse(payload.Ts, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime ts))
                throw new CursorExpiredException("Cursor timestamp is invalid");
            // Age is measured against this server's clock at decode time. Negative age means the
            // timestamp is ahead; up to five minutes ahead is accepted as skew. The TTL floor is
            // one minute, so a ttlMinutes of 0 or less still admits cursors up to a minute old.
            TimeSpan age = DateTime.UtcNow - ts;
            if (age.TotalMinutes > Math.Max(1, ttlMinutes))
                throw new CursorExpiredException($"Cursor expired ({age.TotalMinutes:F0} min old, max {ttlMinutes} min)");
            // Also reject cursors with future timestamps — clock skew is one thing, but a far-future
            // ts means the client is buggy or replaying with a forged clock.
            if (age.TotalMinutes < -5)
                throw new CursorExpiredException($"Cursor timestamp is in the future ({-age.TotalMinutes:F0} min) — clock skew or replay");

            return payload;
        }

        /// <summary>
        /// Non-throwing variant of <see cref="Decode(string, int)"/>. Enforces the same TTL and
        /// reports the failure reason (expired or malformed) instead of throwing.
        /// </summary>
        public static bool TryDecode(string cursor, int ttlMinutes, out CursorPayload payload, out string reason)
        {
            // payload is reset first so callers see null on every failure path. Exceptions other
            // than the two caught types propagate.
            payload = null;
            try
            {
                payload = Decode(cursor, ttlMinutes);
                reason = null;
                return true;
            }
            catch (CursorExpiredException ex)
            {
                reason = "expired: " + ex.Message;
                return false;
            }
            catch (FormatException ex)
            {
                reason = "malformed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// URL-safe alphabet with padding removed, so the token can sit in a query string
        /// unescaped. For example, 4 bytes encode to 8 chars ending "==" and are trimmed to 6.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes) =>
            Convert.ToBase64String(bytes)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');

        private static byte[] Base64UrlDecode(string s)
        {
            string padded = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding the encoder trimmed: a remainder of 2 needs "==" and 3 needs
            // "=". A remainder of 1 can't come from any byte count.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: throw new FormatException("Cursor base64 length is invalid");
            }
            return Convert.FromBase64String(padded);
        }
    }

    public sealed class CursorPayload
    {
        public string Q { get; set; } = "";
        public string Type { get; set; } = "";
        public int Offset { get; set; }
        /// <summary>
        /// Ts stays a string, so an unparseable value gets past JSON decoding and is reported as
        /// CursorExpiredException, not FormatException.
        /// </summary>
        public string Ts { get; set; } = "";
    }

    /// <summary>Thrown by <see cref="CursorCodec.Decode"/> when the cursor is past its TTL.</summary>
    public sealed class CursorExpiredException : Exception
    {
        public CursorExpiredException(string message) : base(message) { }
    }
}
