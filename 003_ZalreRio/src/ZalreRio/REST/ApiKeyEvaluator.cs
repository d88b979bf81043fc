using System;
using System.Collections.Generic;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// The whole decision, without the listener: what the request presented and the keys it might
    /// present. Kept free of HttpListener so every branch can be decided in a test, and so the
    /// authorizer has exactly one thing to ask instead of two classes to reconcile.
    /// </summary>
    public static class ApiKeyEvaluator
    {
        private const string BearerPrefix = "Bearer ";

        /// <summary>
        /// The presented value: X-Api-Key, else an Authorization: Bearer body. Null when nothing
        /// usable is offered.
        /// </summary>
        public static string Presented(string xApiKeyHeader, string authorizationHeader)
        {
            // X-Api-Key wins over Authorization whenever it has any non-space content.
            if (!string.IsNullOrWhiteSpace(xApiKeyHeader))
                return xApiKeyHeader.Trim();

            if (string.IsNullOrWhiteSpace(authorizationHeader)) return null;

            var value = authorizationHeader.Trim();
            // The scheme match ignores case but needs the space. "Bearer" alone yields null, and
            // "bearer  abc " yields "abc".
            if (!value.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)) return null;

            var secret = value.Substring(BearerPrefix.Length).Trim();
            return secret.Length == 0 ? null : secret;
        }

        /// <summary>
        /// The key this value belongs to, or null. Constant-time comparison, and every supplied key
        /// is compared even after one matches, so latency does not point at how far the scan got.
        /// Among several equal-hash records the first is reported.
        /// </summary>
        public static ApiKeyRecord Match(string presented, IReadOnlyList<ApiKeyRecord> keys)
        {
            if (string.IsNullOrEmpty(presented) || keys == null || keys.Count == 0) return null;

            var hash = BasicAuthCredential.Hash(presented);
            ApiKeyRecord match = null;
            for (int i = 0; i < keys.Count; i++)
            {
                var record = keys[i];
                // Null entries are skipped rather than ending the scan.
                if (record == null) continue;
                // ConstantTimeEquals comes before the match test so it runs for every record.
                // Swapping the operands would stop comparing after the first hit.
                if (BasicAuthCredential.ConstantTimeEquals(hash, record.Hash) && match == null)
                    match = record;
            }
            return match;
        }
    }
}
