using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// Cast channel client: supervises one TCP session with PING/PONG heartbeats, holds one write lock,
    /// correlates request ids, and reports receiver traffic to listeners separately from command answers.
    /// </summary>
    public sealed class CastChannel
    {
        private readonly Stream _stream;
        private readonly string _senderId;
        private readonly Action<string> _log;

        private readonly TimeSpan _heartbeat;

        // A bound on writing one message: a receiver that stops reading can hold a write forever once
        // its receive window closes. On expiry the connection is closed, so the write fails and the
        // caller gets an IOException instead of a hang.
        private readonly TimeSpan _writeDeadline;
        internal static readonly TimeSpan DefaultWriteDeadline = TimeSpan.FromSeconds(10);
        private readonly string _peer;

        // The first request id is random rather than always 1, so a rebuilt channel does not reuse the
        // ids of the one before; it stays positive.
        private static int RandomFirstRequestId() { lock (StartIdsGate) return StartIds.Next(1, 1_000_001); }

        /// <summary>
        /// One holder at a time, so a heartbeat, a PONG and a command never interleave their bytes
        /// within a frame.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, Pending> _pending = new ConcurrentDictionary<int, Pending>();
        /// <summary>
        /// Ids of answered or timed-out requests whose entry is kept as an answerless record;
        /// bounded by CompletedContextLimit, oldest dropped first.
        /// </summary>
        private readonly ConcurrentQueue<int> _completedRequests = new ConcurrentQueue<int>();
        private const int CompletedContextLimit = 256;
        private volatile bool _open = true;
        /// <summary>
        /// Set to 1 exactly once, by the first Abort; later Aborts see 1 and return.
        /// </summary>
        private int _aborted;
        private int _overrunLogged;

        private int _nextRequestId;

        internal const int MissedPongLimit = 3;
        /// <summary>
        /// PINGs sent since the last PONG; reset to 0 by any PONG.
        /// </summary>
        private int _unanswered;
        private int _ponged;

        public const string TimingPrefix = "cast timing: ";
        public const string PollTimingPrefix = "cast poll timing: ";
        public const string MediaNamespace = "urn:x-cast:com.google.cast.media";

        private static readonly Random StartIds = new Random();
        private static readonly object StartIdsGate = new object();

        private int NextRequestId()
        {
            // A compare-and-swap, not Interlocked.Increment: int.MaxValue wraps to 1, never 0, and no
            // two callers take the same id.
            for (; ; )
            {
                var cur = Volatile.Read(ref _nextRequestId);
                var next = cur == int.MaxValue ? 1 : cur + 1;
                if (Interlocked.CompareExchange(ref _nextRequestId, next, cur) == cur) return cur;
            }
        }

        // Receiver traffic other than heartbeats, delivered in order on the reader task; listener
        // exceptions are swallowed and logged, so one bad subscriber cannot take the read loop down.
        public event Action<CastMessage>? Received;

        public bool IsOpen => _open;

        // True when the last close was the peer's orderly FIN (the read ended at a frame boundary with no
        // local abort or cancellation).
        public bool PeerClosed { get; private set; }

        public CastChannel(Stream stream, string senderId, Action<string>? log, TimeSpan? heartbeat = null, TimeSpan? writeDeadline = null, string? peer = null, int? firstRequestId = null)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _senderId = senderId;
            _log = log ?? (_ => { });
            _heartbeat = heartbeat ?? TimeSpan.FromSeconds(5);
            _writeDeadline = writeDeadline ?? DefaultWriteDeadline;
            _peer = peer ?? "";
            // A null firstRequestId picks a random start; zero or negative is rejected.
            if (firstRequestId is <= 0) throw new ArgumentOutOfRangeException(nameof(firstRequestId), "a request id is positive");
            _nextRequestId = firstRequestId ?? RandomFirstRequestId();
        }

        /// <summary>Close the stream and fail anything still waiting. Idempotent.</summary>
        public void Abort()
        {
            // Cleared before the exchange, so a repeated Abort still leaves IsOpen false.
            _open = false;
            if (Interlocked.Exchange(ref _aborted, 1) != 0) return;
            try { _stream.Dispose(); } catch { }
        }

        public void Connect(string destination)
            => Send(destination, "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");

        // beforeWrite runs under the write lock, just before the CLOSE is written.
        internal void CloseConnection(string destination, Action beforeWrite)
            => Send(destination, "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CLOSE\"}", beforeWrite);

        public void Send(string destination, string ns, string json) => Send(destination, ns, json, null);

        // A bounded wait, not an untimed one: the write lock is shared by every sender and the heartbeat,
        // so a write that stops completing must not wedge every caller behind it.
        private void Send(string destination, string ns, string json, Action? beforeWrite)
        {
            byte[] frame = CastMessageCodec.Frame(new CastMessage { SourceId = _senderId, DestinationId = destination, Namespace = ns, PayloadUtf8 = json });
            // Failing to get the lock in time means the holder is stuck, so the channel is aborted
            // rather than left wedged.
            if (!_writeLock.Wait(_writeDeadline)) { Overran(); throw new IOException("Cast channel closed: a send waited longer than " + _writeDeadline.TotalSeconds + " s for its turn"); }
            try
            {
                // The flag is re-read rather than trusted from before the lock: the holder may have been
                // a write that failed and aborted the channel while we waited.
                if (Volatile.Read(ref _aborted) != 0) throw new IOException("Cast channel closed");
                beforeWrite?.Invoke();
                // The timer and the writer race to move state off 0 by compare-and-swap; only the
                // winner decides whether the write counts as overrun.
                var state = 0; // 0 pending, 1 finished in time, 2 overran
                using (new Timer(_ =>
                {
                    if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                        Overran();
                }, null, _writeDeadline, Timeout.InfiniteTimeSpan))
                {
                    try
                    {
                        _stream.Write(frame, 0, frame.Length);
                        _stream.Flush();
                    }
                    catch (Exception e) when (Interlocked.CompareExchange(ref state, 1, 0) == 2)
                    {
                        throw new IOException("Cast channel closed: a write took longer than " + _writeDeadline.TotalSeconds + " s", e);
                    }
                    // The bytes may have gone out, but the timer already aborted the channel, so
                    // the send is reported as failed.
                    if (Interlocked.CompareExchange(ref state, 1, 0) == 2)
                        throw new IOException("Cast channel closed: a write took longer than " + _writeDeadline.TotalSeconds + " s");
                }
            }
            finally { _writeLock.Release(); }
        }

        private void Overran()
        {
            if (Volatile.Read(ref _aborted) == 0 && Interlocked.Exchange(ref _overrunLogged, 1) == 0)
                _log("cast channel: sending to the receiver took longer than " + _writeDeadline.TotalSeconds + " s (it is not reading); closing the connection");
            Abort();
        }

        /// <summary>
        /// Send and await the requestId-correlated answer, bounded by the timeout.
        /// </summary>
        public Task<string> RequestAsync(string destination, string ns, string jsonWithoutRequestId, Func<string, bool> answerMatches, TimeSpan timeout)
            => RequestAsync(destination, ns, jsonWithoutRequestId, answerMatches, timeout, null);

        // beforeWrite runs under the write lock with the request id, just before the request is written.
        internal async Task<string> RequestAsync(string destination, string ns, string jsonWithoutRequestId, Func<string, bool> answerMatches, TimeSpan timeout, Action<int>? beforeWrite, long ownershipEpoch = 0)
        {
            int id = NextRequestId();

            // Splice the requestId in front of the object's closing brace.
            string prospective = jsonWithoutRequestId.TrimEnd();
            // Expects a non-empty object ending in '}'; for example {"type":"GET_STATUS"} with id
            // 7 becomes {"type":"GET_STATUS","requestId":7}.
            prospective = prospective.Substring(0, prospective.Length - 1) + ",\"requestId\":" + id + "}";
            // Asynchronous continuations keep TrySetResult on the reader task from running the
            // caller's code inline in the read loop.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = new Pending { Source = destination, Namespace = ns, Type = TypeOf(jsonWithoutRequestId), OwnershipEpoch = ownershipEpoch, Matches = answerMatches, Answer = tcs };
            // Registered before sending, so an answer arriving right after the write finds its
            // entry.
            _pending[id] = pending;
            var timer = Stopwatch.StartNew();
            var outcome = "ended without an answer";
            try
            {
                // A channel that closed before this registration would otherwise never fail this task:
                // its reader has already failed whatever it knew of.
                if (!_open) tcs.TrySetException(new IOException("Cast channel closed"));
                else Send(destination, ns, prospective, beforeWrite: () => { beforeWrite?.Invoke(id); pending.Dispatched = true; });
                // The timeout starts only after Send returns; the wait for the lock and the write
                // are bounded by the write deadline instead.
                using (var cts = new CancellationTokenSource(timeout))
                using (cts.Token.Register(() =>
            tcs.TrySetException(new TimeoutException("Cast request " + id + " got no answer in " + timeout))))
                {
                    var answer = await tcs.Task.ConfigureAwait(false);
                    outcome = "answered";
                    return answer;
                }
            }
            catch (TimeoutException)
            {
                outcome = "got no answer";
                throw;
            }
            finally
            {
                // With an open channel, a written request and a non-zero epoch, an answerless copy
                // is kept so late replies can still be attributed by IsReplyFromOtherEpoch;
                // otherwise the entry goes.
                bool accepted = _open && pending.Dispatched;
                if (accepted && pending.OwnershipEpoch != 0)
                {
                    var orphan = new Pending { Source = pending.Source, Namespace = pending.Namespace, Type = pending.Type, OwnershipEpoch = pending.OwnershipEpoch, Dispatched = true };
                    // TryUpdate replaces only this request's own entry, never one a later request
                    // registered under the same id.
                    if (_pending.TryUpdate(id, orphan, pending))
                    {
                        _completedRequests.Enqueue(id);
                        // Eviction removes the exact key and value pair, so an entry newly
                        // registered under a reused id survives.
                        while (_completedRequests.Count > CompletedContextLimit && _completedRequests.TryDequeue(out var oldest))
                            if (_pending.TryGetValue(oldest, out var current) && current.Answer == null)
                                ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<int, Pending>>)_pending).Remove(new System.Collections.Generic.KeyValuePair<int, Pending>(oldest, current));
                    }
                }
                else _pending.TryRemove(id, out _);
                timer.Stop();
                // Logged for every outcome, including send failures and timeouts.
                LogTiming(TypeOf(jsonWithoutRequestId), outcome, timer.ElapsedMilliseconds, timeout);
            }
        }

        private void LogTiming(string type, string outcome, long ms, TimeSpan timeout)
        {
            // GET_STATUS polls get their own prefix so they can be told apart from commands.
            var prefix = type == "GET_STATUS" ? PollTimingPrefix : TimingPrefix;
            var line = $"{prefix}{(string.IsNullOrEmpty(_peer) ? "" : _peer + " ")}{type} {outcome} in {ms}ms (limit {(long)timeout.TotalMilliseconds}ms)";
            if (TimedHttpHandler.IsSlow(ms, 2000)) line += " [SLOW]";
            try { _log(line); } catch { }
        }

        /// <summary>
        /// {"type":"LOAD",...} gives "LOAD"; a missing or empty type, or a space after the colon,
        /// gives "request".
        /// </summary>
        internal static string TypeOf(string json)
        {
            var start = json == null ? -1 : json.IndexOf("\"type\":\"", StringComparison.Ordinal);
            if (start < 0) return "request";
            start += "\"type\":\"".Length;
            var end = json!.IndexOf('"', start);
            return end > start ? json!.Substring(start, end - start) : "request";
        }

        public async Task RunAsync(CancellationToken ct)
        {
            // Linked, so the finally can stop the heartbeat without cancelling the caller's token.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Heartbeat supervision runs beside the read loop and must not throw into it.
            var hb = stop.Token;
            var heartbeat = Task.Run(async () =>
            {
                while (!hb.IsCancellationRequested && _open)
                {
                    // Declare the receiver gone only once it has answered a PING before and has since
                    // left the last MissedPongLimit PINGs unanswered.
                    var unanswered = Volatile.Read(ref _unanswered);
                    // A receiver that has never answered a PING is never closed by this check.
                    if (unanswered >= MissedPongLimit && Volatile.Read(ref _ponged) != 0)
                    {
                        CloseDead("the receiver answered none of the last " + unanswered + " PINGs (" + _heartbeat.TotalSeconds + " s apart); it is not responding");
                        return;
                    }
                    // Counted before sending; with the defaults, closing needs three unanswered
                    // PINGs, about 15 s.
                    Interlocked.Increment(ref _unanswered);
                    try { Send("receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", "{\"type\":\"PING\"}"); }
                    catch (Exception ex) { CloseDead("a PING could not be sent (" + ex.Message + ")"); break; }
                    try { await Task.Delay(_heartbeat, hb).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            });
            var buf = new byte[64 * 1024];
            int len = 0;
            var chunk = new byte[16 * 1024];
            // Aborting the stream on cancellation makes a pending read end even if it does not
            // observe the token.
            var closeOnCancel = ct.Register(Abort);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int k;
                    try { k = await _stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    if (k <= 0)
                    {
                        // EOF. A clean FIN lands on a frame boundary (len == 0) with no local abort; a peer
                        // that drops mid-frame leaves a partial buffer, and a locally closed channel reads 0
                        // too but is Abort()'ed, so neither counts as the receiver going away on its own.
                        PeerClosed = len == 0 && Volatile.Read(ref _aborted) == 0 && !ct.IsCancellationRequested;
                        return;
                    }
                    // Growth at least doubles: 64 KiB holding 60 KiB plus a 16 KiB chunk becomes
                    // 128 KiB.
                    if (len + k > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + k));
                    Array.Copy(chunk, 0, buf, len, k);
                    len += k;
                    // A frame that cannot be decoded is skipped when the read buffer has moved past it,
                    // so one bad frame does not end the loop.
                    while (true)
                    {
                        CastMessage m;
                        int before = len;
                        // TryReadFrame consumes decoded bytes from buf and len and returns false
                        // while a frame is incomplete.
                        try { if (!CastMessageCodec.TryReadFrame(ref buf, ref len, out m)) break; }
                        catch (InvalidOperationException e) when (len < before) { _log("cast frame skipped: " + e.Message); continue; }
                        Dispatch(m);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log("cast channel read ended: " + ex.Message); }
            finally
            {
                // Order: close first so new requests fail fast, stop the heartbeat, close the
                // stream, then fail every waiter so none hangs.
                _open = false;
                closeOnCancel.Dispose();
                stop.Cancel();
                Abort();
                // Answerless records have no Answer and are simply dropped.
                foreach (var p in _pending) p.Value.Answer?.TrySetException(new IOException("Cast channel closed"));
                _pending.Clear();
                while (_completedRequests.TryDequeue(out _)) { }
                try { await heartbeat.ConfigureAwait(false); } catch { }
            }
        }

        private void Dispatch(CastMessage m)
        {
            // Traffic addressed to another connection is not ours to answer or correlate.
            if (!AddressesUs(m)) return;
            if (m.Namespace == "urn:x-cast:com.google.cast.tp.heartbeat")
            {
                // Answer the receiver's PINGs; a PONG shows the receiver is alive.
                if (m.PayloadUtf8?.Contains("\"PING\"") == true) { try { Send(m.SourceId ?? "receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", "{\"type\":\"PONG\"}"); } catch { } }
                else if (m.PayloadUtf8?.Contains("\"PONG\"") is true) { Interlocked.Exchange(ref _unanswered, 0); if (Interlocked.Exchange(ref _ponged, 1) == 0) _log("cast heartbeat: the receiver answers PINGs"); }
                return;
            }
            // Listeners see every non-heartbeat message addressed to us, answers included, before
            // the request completes.
            try { Received?.Invoke(m); } catch (Exception ex) { _log("cast listener threw: " + ex.Message); }
            int id = RequestIdOf(m.PayloadUtf8);
            // A reply completes a request only when id, dispatch, source, namespace and matcher
            // all agree; answerless records never complete.
            if (id > 0 && _pending.TryGetValue(id, out Pending? p) && p.Answer != null && p.Dispatched && m.SourceId == p.Source && m.Namespace == p.Namespace && Matches(p.Matches!, m.PayloadUtf8))
                p.Answer.TrySetResult(m.PayloadUtf8);
        }

        /// <summary>
        /// "*" addresses every sender.
        /// </summary>
        internal bool AddressesUs(CastMessage message) => message.DestinationId == _senderId || message.DestinationId == "*";

        // True for a reply to a request dispatched under a different, non-zero ownership epoch.
        internal bool IsReplyFromOtherEpoch(CastMessage message, long epoch)
        {
            int id = RequestIdOf(message.PayloadUtf8);
            return _pending.TryGetValue(id, out var pending) && AddressesUs(message) && pending.Source == message.SourceId && pending.Namespace == message.Namespace && pending.Dispatched && pending.OwnershipEpoch != 0 && pending.OwnershipEpoch != epoch;
        }

        internal bool IsPendingReply(CastMessage message, int requestId, string? requestType = null)
        {
            // True only while the answer is still outstanding, and when given, only for a request
            // of that type.
            var found = requestId > 0 && RequestIdOf(message.PayloadUtf8) == requestId && AddressesUs(message) && _pending.TryGetValue(requestId, out var pending) && pending.Dispatched && pending.Answer != null && !pending.Answer.Task.IsCompleted && message.SourceId == pending.Source && message.Namespace == pending.Namespace && (requestType == null || requestType == pending.Type);
            return found;
        }

        // The channel could not keep the session alive: close it so the owner notices and recovers.
        private void CloseDead(string why)
        {
            if (Volatile.Read(ref _aborted) != 0) return;
            _log("cast heartbeat: " + why + "; closing the connection");
            Abort();
        }

        // A matcher that throws must not kill the read loop; the answer is logged and not matched.
        private bool Matches(Func<string, bool> answerMatches, string json)
        {
            try { return answerMatches(json); }
            catch (Exception e) { _log("cast answer matcher threw: " + e.Message); return false; }
        }

        // The message's top-level requestId when it is a positive 32-bit integer; 0 when it is absent,
        // not positive, or the envelope is malformed.
        public static int RequestIdOf(string? json)
        {
            if (string.IsNullOrEmpty(json)) return 0;
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(json!);
                var r = new System.Text.Json.Utf8JsonReader(bytes);
                if (!r.Read() || r.TokenType != System.Text.Json.JsonTokenType.StartObject) return 0;
                while (r.Read())
                {
                    if (r.TokenType == System.Text.Json.JsonTokenType.EndObject) return 0;
                    // Compared while positioned on the property name; the next Read moves to its
                    // value.
                    bool field = r.ValueTextEquals("requestId");
                    if (!r.Read()) return 0;
                    if (field)
                        return r.TokenType == System.Text.Json.JsonTokenType.Number && r.TryGetInt32(out var v) && v > 0 ? v : 0;
                    r.Skip();
                }
            }
            catch (System.Text.Json.JsonException) { }
            return 0;
        }

        /// <summary>
        /// An entry with a null Answer is a kept record of a finished request, not a waiter.
        /// </summary>
        private sealed class Pending
        {
            public string? Source;
            public string? Namespace;
            public string? Type;
            public long OwnershipEpoch;
            public volatile bool Dispatched;
            public Func<string, bool>? Matches;
            public TaskCompletionSource<string>? Answer;
        }
    }
}
