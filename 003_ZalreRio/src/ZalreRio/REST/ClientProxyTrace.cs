/*
 * Tracks one proxied device request and keeps pushing a single, changing ClientProxyInfo onto the
 * activity lease the server attached to the request. The constructor finds the lease and publishes
 * the opening stage. Target, Stage, the byte counters and DeviceStatus each update the info and
 * publish again. Finish fixes the outcome once, and Dispose calls it as a failure if nothing else
 * did. With no lease attached, every update still runs but is published nowhere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Follows one proxied device call on the caller's activity lease: target, stage, bytes each
    /// way, the device's status and how it ended. A trace disposed before Finish ends as Failed.
    /// </summary>
    public sealed class ClientProxyTrace : IDisposable
    {
        private readonly ClientActivityLease _lease;
        /// <summary>
        /// Started when the trace is created, so ElapsedMs counts from construction and not from
        /// when the call reaches the device.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ClientProxyInfo _info = new ClientProxyInfo { Stage = "Checking request", Outcome = "InProgress" };
        /// <summary>
        /// Guards Finish so the first outcome recorded sticks, whether it came from the handler or
        /// from Dispose.
        /// </summary>
        private bool _finished;

        public ClientProxyTrace(HttpListenerRequest request, HttpListenerResponse response)
        {
            _lease = ClientRequestActivity.LeaseOf(request);
            _lease?.Describe(request?.HttpMethod, "Device proxy");
            Publish();
        }

        public void Target(string method, string url)
        {
            _info.Method = method;
            _info.TargetOrigin = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : null;
            _info.Action = u?.AbsolutePath;
            _lease?.Describe(method, "Proxy to " + _info.TargetOrigin);
            Publish();
        }

        public void Stage(string stage, bool connectionAttempted = false)
        {
            _info.Stage = stage;
            // Once true it stays true, so a later stage without a connection cannot clear it.
            _info.ConnectionAttempted |= connectionAttempted;
            // Whatever stage text is passed, the lease is always moved to Transferring.
            _lease?.SetStage(ClientOperationStage.Transferring);
            Publish();
        }

        public void Sent(int bytes) { _info.BytesSent += bytes; Publish(); }

        public void Received(int bytes) { _info.BytesReceived += bytes; Publish(); }

        public void DeviceStatus(int status) { _info.UpstreamStatus = status; Publish(); }

        /// <summary>The device's reply stream, counting what is read from it as received.</summary>
        public Stream Observe(Stream source) => new CountingStream(source, Received);

        public void Finish(string code, string message, ClientOperationOutcome outcome)
        {
            if (_finished) return;
            _finished = true;
            _info.Outcome = outcome.ToString();
            _info.OutcomeCode = code;
            // The final message replaces the stage text, so the stage shows how the call ended.
            _info.Stage = message;
            _lease?.SetOutcome(outcome, message);
            Publish();
        }

        public void Dispose()
        {
            if (!_finished) Finish("proxy_error", "Proxy ended without a result", ClientOperationOutcome.Failed);
        }

        private void Publish()
        {
            // The same _info object is handed to the lease on every call, with its elapsed time
            // refreshed first.
            _info.ElapsedMs = _clock.Elapsed.TotalMilliseconds;
            _lease?.SetProxy(_info);
        }

        /// <summary>
        /// A read-only, forward-only wrapper. Only reads that return data are counted; the zero
        /// returned at end of stream reports nothing.
        /// </summary>
        private sealed class CountingStream : Stream
        {
            private readonly Stream _inner;
            private readonly Action<int> _count;
            internal CountingStream(Stream inner, Action<int> count) { _inner = inner; _count = count; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                if (n > 0) _count(n);
                return n;
            }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
