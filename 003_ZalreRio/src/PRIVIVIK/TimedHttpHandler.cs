using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK
{
    // A DelegatingHandler that forwards every outgoing request to its inner
    // handler, then logs one line per call,
    // `HTTP out <verb> <uri> -> <status|failed: Type> (<n>ms)`, marked `[SLOW]`
    // when the call took longer than the threshold. The status code or
    // exception is passed through unchanged.
    //
    // Request and response bodies are never captured.
    public sealed class TimedHttpHandler : DelegatingHandler
    {
        readonly Action<bool, string> _log; // (crossedThreshold, content)
        readonly long _slowMs;

        public const long LocalSlowMs = 200;
        public const long DeviceSlowMs = 2000;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var response = await base.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                // The stopwatch is stopped before logging, so the time excludes the log call.
                sw.Stop();
                Write(Line(request.Method.Method, request.RequestUri,
                           ((int)response.StatusCode).ToString(), sw.ElapsedMilliseconds),
                      sw.ElapsedMilliseconds);
                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                Write(Line(request.Method.Method, request.RequestUri,
                           "failed: " + ex.GetType().Name, sw.ElapsedMilliseconds),
                      sw.ElapsedMilliseconds);
                // `throw;` rethrows the original exception with its stack intact. A cancellation
                // is logged as a failure too.
                throw;
            }
        }

        void Write(string line, long ms)
        {
            bool slow = IsSlow(ms, _slowMs);
            // Logger exceptions are swallowed, so logging never changes the response or the
            // exception.
            try { _log(slow, slow ? line + " [SLOW]" : line); }
            catch { }
        }

        // Strictly greater: a call that came in exactly on budget is not late.
        public static bool IsSlow(long ms, long slowMs) => ms > slowMs;

        public static string Line(string method, Uri uri, string outcome, long ms)
            => "HTTP out " + method + " " + (uri == null ? "(no address)" : uri.ToString())
               + " -> " + outcome + " (" + ms + "ms)";
    }
}
