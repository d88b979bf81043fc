/*
 * Downloads an HTTP resource into memory under both a byte cap and a total wall-clock deadline.
 * DownloadImage sets 5-second per-operation timeouts, arms a one-shot timer that aborts the
 * request once the overall deadline passes, and then reads the body through ReadAll. ReadAll
 * copies 8 KB chunks and stops when the next chunk would exceed the cap. An exception thrown after
 * the timer fired becomes a TimedOut result, and any other exception propagates to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace ZalreRio.REST
{
    internal static class BoundedHttp
    {
        private const int ChunkSize = 8192;

        internal sealed class ReadResult
        {
            public byte[] Bytes;
            public bool TooLarge;
        }
        internal sealed class DownloadResult
        {
            public byte[] Bytes;
            public string ContentType;
            public bool TooLarge;
            public bool TimedOut;
        }

        internal static readonly TimeSpan ArtistPictureDeadline = TimeSpan.FromSeconds(15);
        internal const long MaxArtistPictureBytes = 16 * 1024 * 1024;
        internal static ReadResult ReadAll(Stream s, long maxBytes, Action<int> onBytes = null)
        {
            using (var ms = new MemoryStream())
            {
                var buf = new byte[ChunkSize]; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (onBytes != null) onBytes(n);
                    // The limit is checked before writing, so Bytes never exceeds maxBytes. For
                    // example, with maxBytes 10000 and two full 8192-byte reads, 16384 > 10000
                    // trips on the second read and returns 8192 bytes with TooLarge set. onBytes
                    // still sees the chunk that tripped the limit.
                    if (ms.Length + n > maxBytes) return new ReadResult { Bytes = ms.ToArray(), TooLarge = true };
                    ms.Write(buf, 0, n);
                }
                return new ReadResult { Bytes = ms.ToArray(), TooLarge = false };
            }
        }

        private sealed class Deadline : IDisposable
        {
            private readonly Timer _timer;
            private int _fired;
            internal Deadline(HttpWebRequest req, TimeSpan total)
            {
                // _fired is set before Abort so the caller's catch filter already sees it when the
                // abort-caused exception arrives. Any exception from Abort is swallowed.
                _timer = new Timer(_ => { Interlocked.Exchange(ref _fired, 1); try { req.Abort(); } catch { } });
                // Due time is the total deadline and the period is infinite, so the callback runs
                // at most once.
                _timer.Change(total, Timeout.InfiniteTimeSpan);
            }
            internal bool Fired { get { return Volatile.Read(ref _fired) == 1; } }
            public void Dispose() { _timer.Dispose(); }
        }

        // HttpWebRequest TCP timeouts reset on drip-feed; arming a deadline aborts the attempt.
        internal static IDisposable ArmDeadline(HttpWebRequest req, TimeSpan total, out Func<bool> fired)
        {
            var d = new Deadline(req, total);
            fired = () => d.Fired;
            return d;
        }

        internal static DownloadResult DownloadImage(string url, long maxBytes, TimeSpan total)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = 5000; req.ReadWriteTimeout = 5000;
            Func<bool> fired;
            // The deadline wraps the whole try/catch, so the timer stays armed while the exception
            // filter is evaluated and is disposed on every exit path.
            using (ArmDeadline(req, total, out fired))
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                {
                    var r = ReadAll(s, maxBytes);
                    if (r.TooLarge)
                    {
                        try { req.Abort(); } catch { }
                        return new DownloadResult { TooLarge = true };
                    }
                    // image/jpeg is used when the server sends no Content-Type.
                    return new DownloadResult { Bytes = r.Bytes, ContentType = resp.ContentType ?? "image/jpeg" };
                }
            }
            catch (Exception) when (fired()) { return new DownloadResult { TimedOut = true }; }
        }
    }
}
