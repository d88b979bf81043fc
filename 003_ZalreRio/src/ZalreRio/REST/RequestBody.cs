using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ZalreRio.REST
{
    /// <summary>A body the hub refuses to read on: its status and code go back to the caller.</summary>
    public sealed class RequestBodyException : Exception
    {
        public int StatusCode { get; }
        public string Code { get; }

        public RequestBodyException(int statusCode, string code, string message) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }
    }

    /// <summary>
    /// Reads request bodies within the server's shared body budget: every chunk is retained on the
    /// request's budget lease and counted on its client lease before it is kept.
    /// </summary>
    public static class RequestBody
    {
        private static readonly ConditionalWeakTable<HttpListenerRequest, HttpBodyBudget.Lease> Budgets =
            new ConditionalWeakTable<HttpListenerRequest, HttpBodyBudget.Lease>();

        internal static void Attach(HttpListenerRequest request, HttpBodyBudget.Lease budget)
        {
            Budgets.Remove(request);
            Budgets.Add(request, budget);
        }

        /// <summary>
        /// The UTF-8 body, or null with <paramref name="tooLarge"/> set once it passes
        /// <paramref name="maxBytes"/>. When the hub's body budget is spent the read stops with a
        /// 413 RequestBodyException carrying <paramref name="code"/>.
        /// </summary>
        public static string ReadUtf8(HttpListenerRequest request, long maxBytes, out bool tooLarge, string code)
        {
            tooLarge = false;
            if (request == null || !request.HasEntityBody) return "";
            if (request.ContentLength64 > maxBytes) { tooLarge = true; return null; }
            Budgets.TryGetValue(request, out var budget);
            var lease = ClientRequestActivity.LeaseOf(request);
            var kept = new MemoryStream();
            var buffer = new byte[8192];
            var input = request.InputStream;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                Interlocked.Add(ref InstrumentationCounters.HttpBytesIn, read);
                lease?.Receive(read);
                if (kept.Length + read > maxBytes) { tooLarge = true; return null; }
                if (budget != null && !budget.TryRetain(read))
                    throw new RequestBodyException(413, code, "The hub is holding too many request bodies; try again.");
                lease?.Retain(read);
                kept.Write(buffer, 0, read);
            }
            return Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length);
        }
    }
}
