/*
 * Adapts HttpListener requests to SacGate by taking the signed path and header from the request,
 * loading the hub's current secret and running the shared evaluation at the current UTC time.
 */
using System;
using System.Net;
using PRIVIVIK;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    public static class SacRequestGate
    {
        public static String SignedPath(HttpListenerRequest request)
        {
            if (request == null) return null;
            // The signed path is RawUrl up to the first '?', so "/api/v1/app/exit?now=1" becomes
            // "/api/v1/app/exit"; a null RawUrl gives an empty string.
            String raw = request.RawUrl ?? String.Empty;
            int q = raw.IndexOf('?');
            return (q < 0) ? raw : raw.Substring(0, q);
        }

        public static bool HasParsableHeader(HttpListenerRequest request)
        {
            if (request == null) return false;
            String mac, ts;
            return SacMac.TryParseHeader(request.Headers[SacMac.HeaderName], out mac, out ts);
        }

        /// <summary>
        /// Unlike HasParsableHeader, this only requires the header to be non-empty, not to parse.
        /// </summary>
        public static bool HasHeader(HttpListenerRequest request)
        {
            return request != null &&
                   !String.IsNullOrEmpty(request.Headers[SacMac.HeaderName]);
        }

        public static SacDecision Evaluate(HttpListenerRequest request, String hubId, SacNonceBook nonces)
        {
            if (request == null) return SacDecision.NotPaired;

            byte[] sacSecret;
            // With no current secret for the hub, the result is NotPaired before the header is
            // read. The body passed on is always empty rather than the request's content.
            if (!SacSecret.TryCurrent(hubId, out sacSecret, null)) return SacDecision.NotPaired;

            String header = request.Headers[SacMac.HeaderName];
            return SacGate.Evaluate(header,
                                    request.HttpMethod,
                                    SignedPath(request),
                                    SacGate.EmptyBody,
                                    sacSecret,
                                    nonces,
                                    DateTimeOffset.UtcNow);
        }
    }
}
