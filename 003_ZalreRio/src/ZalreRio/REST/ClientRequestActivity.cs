/*
 * Links each request and its response to the activity lease and registry the server attached,
 * using weak tables keyed by those objects. Entries go away once the request and response objects
 * can be collected. Attach must run first. Until it does, every lookup finds nothing, so the
 * reporting methods do nothing and OperationId gives 0. The only exception is Write, which still
 * writes the bytes and bumps the global counter. Request and response share one Tracked record, so
 * bytes written through the response and reports made through the request land on the same lease.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// The bridge from a request or its response to the client activity lease the server opened for
    /// it, so handlers can count the bytes they write and report what the caller is doing.
    /// </summary>
    public static class ClientRequestActivity
    {
        private sealed class Tracked
        {
            internal ClientActivityLease Lease;
            internal ClientActivityRegistry Registry;
        }

        private static readonly ConditionalWeakTable<HttpListenerRequest, Tracked> Requests = new ConditionalWeakTable<HttpListenerRequest, Tracked>();
        private static readonly ConditionalWeakTable<HttpListenerResponse, Tracked> Responses = new ConditionalWeakTable<HttpListenerResponse, Tracked>();

        /// <summary>
        /// Re-attaching the same request or response replaces its record. Remove comes first
        /// because ConditionalWeakTable.Add throws for a key that is already present.
        /// </summary>
        internal static void Attach(HttpListenerRequest request, HttpListenerResponse response, ClientActivityLease lease, ClientActivityRegistry registry)
        {
            var tracked = new Tracked { Lease = lease, Registry = registry };
            Requests.Remove(request);
            Requests.Add(request, tracked);
            Responses.Remove(response);
            Responses.Add(response, tracked);
        }

        internal static ClientActivityLease LeaseOf(HttpListenerRequest request)
            => request != null && Requests.TryGetValue(request, out var t) ? t.Lease : null;

        private static ClientActivityLease LeaseOf(HttpListenerResponse response)
            => response != null && Responses.TryGetValue(response, out var t) ? t.Lease : null;

        public static long OperationId(HttpListenerRequest request) => LeaseOf(request)?.OperationId ?? 0;

        public static void SetHttpStatus(HttpListenerRequest request, int status) => LeaseOf(request)?.SetHttpStatus(status);

        /// <summary>
        /// The bytes are written first and counted only afterwards. If the write throws, neither
        /// the global counter nor the lease records them.
        /// </summary>
        public static void Write(HttpListenerResponse response, byte[] buffer, int offset, int count)
        {
            response.OutputStream.Write(buffer, offset, count);
            Interlocked.Add(ref InstrumentationCounters.HttpBytesOut, count);
            LeaseOf(response)?.Send(count);
        }

        /// <summary>
        /// Copies until the source's Read returns 0. Each chunk goes through Write, so it is
        /// counted the same way.
        /// </summary>
        public static void CopyTo(Stream source, HttpListenerResponse response, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                Write(response, buffer, 0, read);
        }

        public static void RecordOwnership(HttpListenerRequest request, PlaybackOwnershipChange change)
        {
            if (change != null && request != null && Requests.TryGetValue(request, out var t))
                t.Registry?.RecordOwnership(change);
        }

        public static void ReportPlayback(HttpListenerRequest request, string holder, string page, string observation,
            ListenHereHolder.Progress progress, string sink, string ownershipToken, string hubEpoch, string readiness, string lanBase)
        {
            // Returns without reporting if there is no progress, no remote endpoint, no attached
            // record or no registry.
            if (progress == null || request?.RemoteEndPoint == null || !Requests.TryGetValue(request, out var t) || t.Registry == null) return;
            t.Registry.ReportPlayback(ClientAccessRules.Canonical(request.RemoteEndPoint.Address), holder, page, observation,
                progress.Url, progress.PositionMs, progress.Playing, sink,
                progress.ReportedUtc == default(DateTime) ? DateTime.UtcNow : progress.ReportedUtc,
                ownershipToken, hubEpoch, readiness, lanBase);
        }
    }
}
