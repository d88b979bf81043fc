using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One Cast virtual connection. Frames in, frames out, heartbeat alive:
    /// that is the whole job. Transport-agnostic, so the framing is tested
    /// without a socket.
    ///
    /// A dead connection is released explicitly:
    ///   - once the receiver has answered a PING, three unanswered PINGs in
    ///     a row close the connection;
    ///   - a write that blocks longer than the write deadline aborts the
    ///     stream, which also ends a read waiting on it.
    /// </summary>
    public sealed class CastChannel
    {
        readonly Stream _stream;
        readonly string _senderId;
        readonly Action<string> _log;
        readonly TimeSpan _heartbeat;
        readonly TimeSpan _writeDeadline;
        readonly string _peer;
        readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds live requests and also tombstones (Answer null) of written epoch requests; ids are
        /// positive, so a lookup by id 0 never finds an entry.
        /// </summary>
        readonly ConcurrentDictionary<int, Pending> _pending = new ConcurrentDictionary<int, Pending>();
        /// <summary>
        /// Ids of tombstoned requests, oldest first, so only the last CompletedContextLimit of them
        /// stay in _pending.
        /// </summary>
        readonly ConcurrentQueue<int> _completedRequests = new ConcurrentQueue<int>();
        volatile bool _open = true;
        /// <summary>
        /// Set to 1 once; only the Abort call that flips it disposes the stream.
        /// </summary>
        int _aborted;
        int _overrunLogged;
        const int CompletedContextLimit = 256;

        // A random origin rather than a counter from zero, unless the caller
        // names the first id.
        int _nextRequestId;
        static int RandomFirstRequestId()
        {
            // Random is not thread-safe, hence the lock. The range is 1 to 1000000 inclusive.
            lock (StartIdsGate) return StartIds.Next(1, 1000001);
        }
        static readonly Random StartIds = new Random();
        static readonly object StartIdsGate = new object();

        /// <summary>
        /// Returns the current id and advances it. The compare-exchange loop gives each concurrent
        /// caller a distinct id, and int.MaxValue wraps to 1, so an id is never 0 or negative.
        /// </summary>
        int NextRequestId()
        {
            for (;;)
            {
                int current = Volatile.Read(ref _nextRequestId);
                int next = current == int.MaxValue ? 1 : current + 1;
                if (Interlocked.CompareExchange(ref _nextRequestId, next, current) == current) return current;
            }
        }

        // Beyond this many unanswered PINGs the peer is gone even while
        // frames still arrive (they might be the receiver's own traffic, or
        // late answers to the requests themselves).
        internal const int MissedPongLimit = 3;
        /// <summary>
        /// _unanswered counts PINGs sent since the last PONG; _ponged becomes 1 at the first PONG
        /// and never returns to 0.
        /// </summary>
        int _unanswered;
        int _ponged;

        public event Action<CastMessage> Received;

        /// <summary>
        /// A write blocked longer than this takes the whole channel down: the
        /// peer is not reading, and every write queues behind the blocked one
        /// - a heartbeat PING included. The deadline is for the peer to
        /// accept a frame, nothing that the exchange later owes.
        /// </summary>
        internal static readonly TimeSpan DefaultWriteDeadline = TimeSpan.FromSeconds(10);

        public bool IsOpen => _open;

        /// <summary>
        /// The peer closed the stream itself, between messages: a read ended
        /// with nothing buffered, and neither Abort nor cancellation closed
        /// it. Set before IsOpen drops, so a reader that saw IsOpen false
        /// reads it as "the receiver went away" rather than "the socket
        /// broke".
        /// </summary>
        public bool PeerClosed { get; private set; }

        public CastChannel(Stream stream, string senderId, Action<string> log,
            TimeSpan? heartbeat = null, TimeSpan? writeDeadline = null, string peer = null,
            int? firstRequestId = null)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _senderId = senderId;
            _log = log ?? (_ => { });
            _heartbeat = heartbeat ?? TimeSpan.FromSeconds(5);
            _writeDeadline = writeDeadline ?? DefaultWriteDeadline;
            _peer = peer ?? "";
            // RequestIdOf reports "no id" as 0, so a request id of 0 or below could never be
            // matched.
            if (firstRequestId.HasValue && firstRequestId.Value <= 0)
                throw new ArgumentOutOfRangeException(nameof(firstRequestId), "a request id is positive");
            _nextRequestId = firstRequestId ?? RandomFirstRequestId();
        }

        /// <summary>
        /// Stops the channel: disposing the stream is the way a read or a
        /// write blocked on it comes out - it fails, and the channel reports
        /// the connection closed. Safe to call twice and from any thread.
        /// </summary>
        public void Abort()
        {
            // _open drops before the exchange, so a second caller also leaves the channel closed,
            // even though it does not dispose anything.
            _open = false;
            if (Interlocked.Exchange(ref _aborted, 1) != 0) return;
            try { _stream.Dispose(); } catch { }
        }

        public void Connect(string destination)
        {
            Send(destination, "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");
        }

        internal void CloseConnection(string destination, Action beforeWrite)
        {
            Send(destination, "urn:x-cast:com.google.cast.tp.connection",
                "{\"type\":\"CLOSE\"}", beforeWrite);
        }

        public void Send(string destination, string ns, string json)
        {
            Send(destination, ns, json, null);
        }

        void Send(string destination, string ns, string json, Action beforeWrite)
        {
            byte[] frame = CastMessageCodec.Frame(new CastMessage
            {
                SourceId = _senderId,
                DestinationId = destination,
                Namespace = ns,
                PayloadUtf8 = json
            });

            // Waiting for the turn uses the same deadline: a sender queued behind a blocked write
            // aborts the channel rather than waiting forever.
            if (!_writeLock.Wait(_writeDeadline))
            {
                Overran();
                throw new IOException("Cast channel closed: a send waited longer than " +
                    _writeDeadline.TotalSeconds + " s for its turn");
            }
            try
            {
                // A send that waited out Abort() does not touch the disposed
                // stream.
                if (Volatile.Read(ref _aborted) != 0)
                    throw new IOException("Cast channel closed");

                // Under the lock, right before the write.
                if (beforeWrite != null) beforeWrite();

                // A write whose peer stopped reading blocks here while holding
                // the write lock, and the heartbeat PING queues behind it -
                // the deadline turns that holding pattern into the closed
                // channel it already is.
                int state = 0; // 0 pending, 1 written, 2 overran
                // The timer fires once. The compare-exchange on state decides whether the write
                // finishing or the timer comes first, so exactly one of them wins.
                using (new Timer(
                    _ =>
                    {
                        if (Interlocked.CompareExchange(ref state, 2, 0) == 0) Overran();
                    },
                    null, _writeDeadline, Timeout.InfiniteTimeSpan))
                {
                    try
                    {
                        _stream.Write(frame, 0, frame.Length);
                        _stream.Flush();
                    }
                    catch (Exception ex) when (Interlocked.CompareExchange(ref state, 1, 0) == 2)
                    {
                        // Abort disposed the stream under a blocked write: the
                        // write reports the closed channel rather than a raw
                        // ObjectDisposedException.
                        throw new IOException("Cast channel closed: a write took longer than " +
                            _writeDeadline.TotalSeconds + " s", ex);
                    }
                    // The write completed, but the timer had already aborted the channel; the send
                    // still reports the closed channel.
                    if (Interlocked.CompareExchange(ref state, 1, 0) == 2)
                        throw new IOException("Cast channel closed: a write took longer than " +
                            _writeDeadline.TotalSeconds + " s");
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }

        // Logs once, and only when nothing has aborted the channel yet; the
        // abort itself is idempotent.
        void Overran()
        {
            if (Volatile.Read(ref _aborted) == 0 &&
                Interlocked.Exchange(ref _overrunLogged, 1) == 0)
                _log("cast channel: sending to the receiver took longer than " +
                    _writeDeadline.TotalSeconds + " s (it is not reading); closing the connection");
            Abort();
        }

        /// <summary>
        /// Sends a request and waits for the answer the request id names. An
        /// answer counts only when it comes from the request's destination,
        /// on the request's namespace, after the request was written, and
        /// the caller's matcher accepts it.
        ///
        /// Every request is timed out individually.
        /// </summary>
        public Task<string> RequestAsync(string destination, string ns, string jsonWithoutRequestId,
            Func<string, bool> answerMatches, TimeSpan timeout)
        {
            return RequestAsync(destination, ns, jsonWithoutRequestId, answerMatches, timeout, null);
        }

        internal async Task<string> RequestAsync(string destination, string ns, string jsonWithoutRequestId,
            Func<string, bool> answerMatches, TimeSpan timeout, Action<int> beforeWrite, long ownershipEpoch = 0)
        {
            int id = NextRequestId();

            // Splice the id in before the object's closing brace.
            var trimmed = jsonWithoutRequestId.TrimEnd();
            // Expects the JSON to end in '}'. With id 7, {"type":"GET_STATUS"} becomes
            // {"type":"GET_STATUS","requestId":7}.
            var json = trimmed.Substring(0, trimmed.Length - 1)
                + ",\"requestId\":" + id + "}";

            // Continuations run asynchronously, so TrySetResult in Dispatch does not run the
            // caller's code inline on the read loop.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = new Pending
            {
                Source = destination,
                Namespace = ns,
                Type = TypeOf(jsonWithoutRequestId),
                OwnershipEpoch = ownershipEpoch,
                Matches = answerMatches,
                Answer = tcs,
            };
            // Registered before the send, so an answer that arrives right after the write finds
            // it. Dispatched stays false until the write is under way.
            _pending[id] = pending;

            var clock = Stopwatch.StartNew();
            string outcome = "ended without an answer";
            try
            {
                // The entry registered above is still removed in the finally.
                if (!_open)
                {
                    // A closed channel fails the request with the IOException
                    // every other dead-channel path gives.
                    tcs.TrySetException(
                        new IOException("Cast channel closed"));
                }
                else
                {
                    Send(destination, ns, json, () =>
                    {
                        beforeWrite?.Invoke(id);
                        // Only a written request may be answered.
                        pending.Dispatched = true;
                    });
                }
                // The timeout counts from after Send returns. A send can wait up to the write
                // deadline for its turn and again for the write, so the logged time can exceed the
                // limit.
                using (var cts = new System.Threading.CancellationTokenSource(timeout))
                using (cts.Token.Register(() =>
                    tcs.TrySetException(new TimeoutException(
                        "Cast request " + id + " got no answer in " + timeout))))
                {
                    var answer = await tcs.Task.ConfigureAwait(false);
                    outcome = "answered";
                    return answer;
                }
            }
            catch (TimeoutException) { outcome = "got no answer"; throw; }
            finally
            {
                // A written request with an ownership epoch keeps its context,
                // without the answer, so a late reply to it can still be
                // recognized; only the last CompletedContextLimit of them are
                // kept. Any other request is forgotten.
                if (_open && pending.Dispatched && ownershipEpoch != 0)
                {
                    // A tombstone has no Answer and no matcher, so Dispatch never completes it,
                    // but IsReplyFromOtherEpoch still recognizes a reply to it.
                    var tombstone = new Pending
                    {
                        Source = pending.Source,
                        Namespace = pending.Namespace,
                        Type = pending.Type,
                        OwnershipEpoch = pending.OwnershipEpoch,
                        Dispatched = true,
                    };
                    // TryUpdate replaces only this same Pending instance. If RunAsync's finally
                    // has already cleared the table, it fails, and nothing is queued.
                    if (_pending.TryUpdate(id, tombstone, pending))
                    {
                        _completedRequests.Enqueue(id);
                        // With 257 ids queued, the oldest is dequeued and dropped, but only while
                        // it is still a tombstone. The key-and-value Remove leaves a live request
                        // that reused the id after wraparound.
                        while (_completedRequests.Count > CompletedContextLimit &&
                            _completedRequests.TryDequeue(out int oldest))
                        {
                            Pending oldPending;
                            if (_pending.TryGetValue(oldest, out oldPending) && oldPending.Answer == null)
                                ((ICollection<KeyValuePair<int, Pending>>)_pending).Remove(
                                    new KeyValuePair<int, Pending>(oldest, oldPending));
                        }
                    }
                }
                else _pending.TryRemove(id, out _);
                clock.Stop();
                LogTiming(TypeOf(jsonWithoutRequestId), outcome, clock.ElapsedMilliseconds, timeout);
            }
        }

        void LogTiming(string type, string outcome, long ms, TimeSpan timeout)
        {
            string prefix = type == "GET_STATUS" ? PollTimingPrefix : TimingPrefix;
            var line = prefix + (string.IsNullOrEmpty(_peer) ? "" : _peer + " ")
                + type + " " + outcome + " in " + ms
                + "ms (limit " + (long)timeout.TotalMilliseconds + "ms)";
            if (TimedHttpHandler.IsSlow(ms, 2000)) line += " [SLOW]";
            // A throwing log delegate must not turn an answered request into a failure from inside
            // the finally.
            try { _log(line); } catch { }
        }

        public const string TimingPrefix = "cast timing: ";

        /// <summary>
        /// The status poll's own timing prefix, so a log can tell the
        /// frequent GET_STATUS exchanges from the other requests.
        /// </summary>
        public const string PollTimingPrefix = "cast poll timing: ";

        /// <summary>
        /// A text search, not a parse: the first "type" value at any depth. For {"type":"LOAD",...}
        /// it returns "LOAD"; with no type or an empty one, it returns "request".
        /// </summary>
        internal static string TypeOf(string json)
        {
            int at = json == null ? -1 : json.IndexOf("\"type\":\"", StringComparison.Ordinal);
            if (at < 0) return "request";
            at += "\"type\":\"".Length;
            int end = json.IndexOf('"', at);
            return end > at ? json.Substring(at, end - at) : "request";
        }

        public async Task RunAsync(CancellationToken ct)
        {
            // A linked source lets the finally stop the heartbeat without cancelling the caller's
            // token.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Heartbeat: a PING every interval. Once the receiver has answered
            // a PING, MissedPongLimit unanswered ones in a row close the
            // channel with a specific log.
            var hb = stop.Token;
            var heartbeat = Task.Run(async () =>
            {
                while (!hb.IsCancellationRequested && _open)
                {
                    int silent = Volatile.Read(ref _unanswered);
                    // Until the first PONG, silence never closes the channel, so a receiver that
                    // never answers PINGs is kept.
                    if (silent >= MissedPongLimit && Volatile.Read(ref _ponged) != 0)
                    {
                        CloseDead("the receiver answered none of the last " + silent +
                            " PINGs (" + _heartbeat.TotalSeconds + " s apart); it is not responding");
                        return;
                    }

                    // Counted before sending. With a 5 s interval, PINGs at 0, 5 and 10 s left
                    // unanswered close the channel at the 15 s check.
                    Interlocked.Increment(ref _unanswered);
                    try { Send("receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", "{\"type\":\"PING\"}"); }
                    catch (Exception ex)
                    {
                        CloseDead("a PING could not be sent (" + ex.Message + ")");
                        return;
                    }

                    try { await Task.Delay(_heartbeat, hb).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            });

            var buffer = new byte[64 * 1024];
            int length = 0;
            var chunk = new byte[16 * 1024];
            // Cancellation aborts the stream, because a ReadAsync on a quiet peer may not observe
            // the token.
            var closeOnCancel = ct.Register(Abort);
            try
            {
                // Cancellation aborts the stream, which ends a read waiting on
                // a quiet peer.
                while (!ct.IsCancellationRequested)
                {
                    int read = await _stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        // length 0 means no partial frame was pending; an end caused by Abort or
                        // cancellation does not count as the peer closing.
                        PeerClosed = length == 0 &&
                            Volatile.Read(ref _aborted) == 0 && !ct.IsCancellationRequested;
                        return;
                    }

                    // The buffer grows to hold whatever has arrived; the codec
                    // decides what a frame may be.
                    if (length + read > buffer.Length)
                        Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + read));
                    // Growth at least doubles: 60 KiB held plus a 16 KiB read grows the 64 KiB
                    // buffer to 128 KiB.
                    Array.Copy(chunk, 0, buffer, length, read);
                    length += read;

                    CastMessage message;
                    while (true)
                    {
                        // TryReadFrame consumes by lowering length. A rejection that consumed
                        // nothing is not skipped, since retrying it would loop forever; it ends
                        // the channel through the outer catch.
                        int usedBefore = length;
                        try
                        {
                            if (!CastMessageCodec.TryReadFrame(ref buffer, ref length, out message))
                                break;
                        }
                        catch (InvalidOperationException ex) when (length < usedBefore)
                        {
                            // A frame the decoder consumed and rejected is
                            // skipped rather than ending the channel.
                            _log("cast frame skipped: " + ex.Message);
                            continue;
                        }
                        Dispatch(message);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log("cast channel read ended: " + ex.Message); }
            finally
            {
                // Order matters. _open drops first so new requests fail fast; then the heartbeat
                // stops, the stream is disposed, and live answers fail (tombstones have no
                // Answer). Awaiting the heartbeat keeps RunAsync from returning while it still
                // runs.
                _open = false;
                closeOnCancel.Dispose();
                stop.Cancel();
                Abort();
                foreach (var entry in _pending) entry.Value.Answer?.TrySetException(new IOException("Cast channel closed"));
                _pending.Clear();
                while (_completedRequests.TryDequeue(out _)) { }
                try { await heartbeat.ConfigureAwait(false); } catch { }
                stop.Dispose();
            }
        }

        void Dispatch(CastMessage m)
        {
            // Only what the receiver addresses to this sender or to broadcast
            // is handled; traffic for other senders is dropped.
            if (!AddressesUs(m)) return;

            if (m.Namespace == "urn:x-cast:com.google.cast.tp.heartbeat")
            {
                // A PING is answered to its own source. A failed PONG is ignored: the write
                // deadline and the heartbeat handle a dead channel.
                if (m.PayloadUtf8 != null && m.PayloadUtf8.Contains("\"PING\""))
                {
                    try { Send(m.SourceId ?? "receiver-0", "urn:x-cast:com.google.cast.tp.heartbeat", "{\"type\":\"PONG\"}"); }
                    catch { }
                }
                else if (m.PayloadUtf8 != null && m.PayloadUtf8.Contains("\"PONG\""))
                {
                    // A PONG clears the count of unanswered PINGs.
                    Interlocked.Exchange(ref _unanswered, 0);
                    if (Interlocked.Exchange(ref _ponged, 1) == 0)
                        _log("cast heartbeat: the receiver answers PINGs");
                }
                return;
            }

            // The local copy guards against an unsubscribe between the check and the call.
            // Listeners see every addressed non-heartbeat message, answers included, before the
            // request completes.
            var handler = Received;
            if (handler != null)
            {
                try { handler(m); }
                catch (Exception ex) { _log("cast listener threw: " + ex.Message); }
            }

            int requestId = RequestIdOf(m.PayloadUtf8);
            Pending pending;
            // A tombstone has no Answer, and an unwritten request is not Dispatched, so neither
            // can be completed here.
            if (requestId > 0 && _pending.TryGetValue(requestId, out pending) &&
                pending.Answer != null && pending.Dispatched &&
                m.SourceId == pending.Source && m.Namespace == pending.Namespace &&
                Matches(pending.Matches, m.PayloadUtf8))
                pending.Answer.TrySetResult(m.PayloadUtf8);
        }

        internal bool AddressesUs(CastMessage message)
        {
            return message.DestinationId == _senderId ||
                message.DestinationId == "*";
        }

        /// <summary>
        /// True for a live or tombstoned request written under a nonzero epoch other than the one
        /// given.
        /// </summary>
        internal bool IsReplyFromOtherEpoch(CastMessage message, long epoch)
        {
            Pending pending;
            return _pending.TryGetValue(RequestIdOf(message.PayloadUtf8), out pending) &&
                AddressesUs(message) &&
                pending.Source == message.SourceId && pending.Namespace == message.Namespace &&
                pending.Dispatched && pending.OwnershipEpoch != 0 && pending.OwnershipEpoch != epoch;
        }

        /// <summary>
        /// Only a live, written, not yet completed request qualifies; a null requestType accepts
        /// any type.
        /// </summary>
        internal bool IsPendingReply(CastMessage message, int requestId,
            string requestType = null)
        {
            Pending pending;
            return requestId > 0 && RequestIdOf(message.PayloadUtf8) == requestId &&
                AddressesUs(message) &&
                _pending.TryGetValue(requestId, out pending) &&
                pending.Dispatched && pending.Answer != null &&
                !pending.Answer.Task.IsCompleted &&
                message.SourceId == pending.Source &&
                message.Namespace == pending.Namespace &&
                (requestType == null || requestType == pending.Type);
        }

        /// <summary>
        /// Closes the connection because the heartbeat found the peer gone,
        /// through the channel's own Abort. Logs its own reason only when
        /// nothing else closed the channel first.
        /// </summary>
        void CloseDead(string why)
        {
            // If the channel was already aborted elsewhere, the heartbeat logs nothing.
            if (Volatile.Read(ref _aborted) != 0) return;
            _log("cast heartbeat: " + why + "; closing the connection");
            Abort();
        }

        sealed class Pending
        {
            public string Source;
            public string Namespace;
            public string Type;
            public long OwnershipEpoch;
            /// <summary>
            /// Volatile because the sending thread sets it and the read loop reads it.
            /// </summary>
            public volatile bool Dispatched;
            public Func<string, bool> Matches;
            public TaskCompletionSource<string> Answer;
        }

        bool Matches(Func<string, bool> answerMatches, string json)
        {
            try { return answerMatches(json); }
            catch (Exception ex)
            {
                // A matcher that throws is a bug in the caller; logging it
                // keeps that bug in a session log instead of turning into an
                // unobserved exception on the read task.
                _log("cast answer matcher threw: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The request id a Cast reply names: the top-level "requestId" when
        /// it is a positive int, 0 otherwise.
        /// </summary>
        public static int RequestIdOf(string json)
        {
            // Only a top-level property counts; a nested "requestId" is skipped. "requestId":12
            // gives 12, while "12", 0, -3 or a value beyond int all give 0. Malformed JSON also
            // gives 0.
            if (string.IsNullOrEmpty(json)) return 0;
            try
            {
                var doc = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));
                if (!doc.Read() || doc.TokenType != JsonTokenType.StartObject)
                    return 0;

                while (doc.Read())
                {
                    if (doc.TokenType == JsonTokenType.EndObject)
                        return 0;
                    bool requestId = doc.ValueTextEquals("requestId");
                    if (!doc.Read()) return 0;
                    if (requestId)
                        return doc.TokenType == JsonTokenType.Number &&
                            doc.TryGetInt32(out int id) && id > 0 ? id : 0;
                    // Skip steps over a nested object or array value; a plain value is already
                    // fully read.
                    doc.Skip();
                }
            }
            catch (JsonException) { }
            return 0;
        }
    }
}
