using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK
{
    /// <summary>
    /// An outgoing HTTP handler that writes one breadcrumb line per
    /// request: method, address, how it ended, and how long it took.
    /// It never reads a request or response body.
    /// </summary>
    public sealed class TimedHttpHandler : DelegatingHandler
    {
        /// <summary>Slowness threshold for calls to the local Hub.</summary>
        public const long LocalSlowMs = 200;

        /// <summary>Slowness threshold for calls to a device on the LAN.</summary>
        public const long DeviceSlowMs = 2000;

        private readonly Action<bool, string> _log;
        private readonly long _slowMs;

        public TimedHttpHandler(Action<bool, string> log, long slowMs, HttpMessageHandler inner)
            : base(inner ?? new HttpClientHandler())
        {
            // A null log writes nothing.
            _log = log ?? ((s, l) => { });
            _slowMs = slowMs;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure line names only the exception type, not its message.
                sw.Stop();
                Write(Line(request.Method.Method, request.RequestUri, "failed: " + ex.GetType().Name, sw.ElapsedMilliseconds), sw.ElapsedMilliseconds);
                // The original exception is rethrown with its stack.
                throw;
            }
            sw.Stop();
            // The status is logged as a number, for example 404.
            Write(Line(request.Method.Method, request.RequestUri, ((int)response.StatusCode).ToString(), sw.ElapsedMilliseconds), sw.ElapsedMilliseconds);
            return response;
        }

        /// <summary>
        /// Writes one outcome line, marked slow when past the configured threshold.
        /// A logging fault never becomes a request fault.
        /// </summary>
        private void Write(string line, long ms)
        {
            bool slow = IsSlow(ms, _slowMs);
            // A throwing log is swallowed, so the request result is unchanged.
            try { _log(slow, slow ? line + " [SLOW]" : line); } catch { }
        }

        /// <summary>A call is slow when strictly past its threshold.</summary>
        public static bool IsSlow(long ms, long slowMs)
        {
            // Equal is not slow: 200 ms against 200 is fine, but 201 is slow.
            return ms > slowMs;
        }

        /// <summary>
        /// What is printed for a request: the method, the address, the outcome and the duration.
        /// </summary>
        public static string Line(string method, Uri uri, string outcome, long ms)
        {
            // For example: "HTTP out GET <uri> -> 200 (35ms)".
            return "HTTP out " + method + " "
                + (uri == null ? "(no address)" : uri.ToString())
                + " -> " + outcome + " (" + ms + "ms)";
        }
    }
}
