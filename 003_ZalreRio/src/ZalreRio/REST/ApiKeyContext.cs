using System.Net;
using System.Runtime.CompilerServices;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Per-request handoff from the key authorizer to the substrate. Read-onlyness is what the
    /// presented key says, supplied exactly like the request's protocol: a map keyed on the request
    /// object, never an HttpListenerRequest member.
    /// </summary>
    public static class ApiKeyContext
    {
        private static readonly ConditionalWeakTable<HttpListenerRequest, ApiKeyRecord> _matched = new ConditionalWeakTable<HttpListenerRequest, ApiKeyRecord>();

        /// <summary>
        /// A null request or record is ignored. Remove comes first because ConditionalWeakTable.Add
        /// throws on an existing key, so a second call replaces the record.
        /// </summary>
        public static void Remember(HttpListenerRequest request, ApiKeyRecord record)
        {
            if (request == null || record == null) return;
            _matched.Remove(request);
            _matched.Add(request, record);
        }

        public static ApiKeyRecord Matched(HttpListenerRequest request)
        {
            if (request == null) return null;
            return _matched.TryGetValue(request, out var record) ? record : null;
        }

        public static bool IsReadOnly(HttpListenerRequest request)
        {
            var record = Matched(request);
            // No matched key means not read-only; only a key lacking ReadWrite is.
            return record != null && !record.Allows(ApiKeyCapability.ReadWrite);
        }
    }
}
