/*
 * Keeps a registry of connected WebSocket clients keyed by a random id and pushes JSON event
 * messages to each client that wants them. AcceptAsync admits a client up to the configured limit
 * and upgrades the request, either through the listener's own upgrade or through a handshake
 * written on the raw connection stream. It then registers the client and stays in ReceiveAsync,
 * applying subscription messages until the socket ends. BroadcastEvent serializes an event once
 * and starts one SendAsync per interested client. Each client's SendGate serializes its sends, and
 * a timeout bounds each one; a failed send or an ended receive loop goes through Drop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalreRio.Core;

namespace ZalreRio.WebSocket
{
    /// <summary>
    /// The hub's WebSocket clients on /ws and the events pushed to them. A client gets every
    /// event until it sends a SubscriptionMessage; then it gets the events it subscribed to.
    /// A send that fails or outlasts Performance.WsSendTimeoutMs drops the client.
    /// </summary>
    public sealed class EventBroadcaster : IEventBroadcaster
    {
        private static readonly Logger Log = HubLogger.GetLogger("WebSocket");
        private readonly HubSettings _settings;
        /// <summary>
        /// Keyed by the client's Guid "N" id. It is read and written by each connection's accept
        /// path, by broadcasts and by failing sends at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, Client> _clients = new ConcurrentDictionary<string, Client>();

        public EventBroadcaster(HubSettings settings)
        {
            // A null settings argument becomes a fresh HubSettings, so later reads of Performance
            // and Diagnostics never dereference a null settings object.
            _settings = settings ?? new HubSettings();
        }

        /// <summary>Raised with the new count as clients connect and leave.</summary>
        public event Action<int> ClientCountChanged;

        public int ConnectedClientCount => _clients.Count;

        /// <summary>
        /// Per-connection state. Subscriptions stays null until the first valid subscription
        /// message, and null means the client gets every event. SendGate admits one send at a time,
        /// because a WebSocket allows only one outstanding send.
        /// </summary>
        private sealed class Client
        {
            internal string Id;
            internal System.Net.WebSockets.WebSocket Socket;
            internal ClientActivityLease Lease;
            internal HashSet<string> Subscriptions;
            internal readonly SemaphoreSlim SendGate = new SemaphoreSlim(1, 1);
        }

        /// <summary>Upgrades the request and serves the socket until it closes. Refuses with 503 past WsMaxClients.</summary>
        public async Task AcceptAsync(HttpListenerContext context, ClientActivityLease lease)
        {
            // The limit is WsMaxClients (100 when unset) and is never below 1. For example, with
            // WsMaxClients set to 0 the limit is 1: the first client is admitted and the second
            // gets 503.
            if (_clients.Count >= Math.Max(1, _settings.Performance?.WsMaxClients ?? 100))
            {
                context.Response.StatusCode = 503;
                context.Response.Close();
                lease?.Complete(503);
                return;
            }
            System.Net.WebSockets.WebSocket socket;
            // Any upgrade failure, including the NotSupportedException and header errors from
            // UpgradeAsync, ends the request with lease status 500, and no client is registered.
            try { socket = await UpgradeAsync(context).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Log.Debug("WebSocket upgrade failed: {Error}", ex.Message);
                lease?.Complete(500);
                return;
            }
            // The client is registered before ReceiveAsync starts, so broadcasts can reach it at
            // once. Until it subscribes it gets every event.
            var client = new Client { Id = Guid.NewGuid().ToString("N"), Socket = socket, Lease = lease };
            _clients[client.Id] = client;
            lease?.Start();
            lease?.DescribeSocket(client.Id, Array.Empty<string>());
            ClientCountChanged?.Invoke(_clients.Count);
            // ReceiveAsync returns on a close frame, an oversized message or a socket that is no
            // longer open; exceptions are only logged. In every case the finally block removes the
            // client through Drop.
            try { await ReceiveAsync(client).ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug("WebSocket {Id} ended: {Error}", client.Id, ex.Message); }
            finally { Drop(client); }
        }

        /// <summary>A WebSocket upgrade request, also where the listener cannot tell (Mono).</summary>
        public static bool IsUpgrade(HttpListenerRequest request)
            => request.IsWebSocketRequest
               || string.Equals(request.Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
                  && !string.IsNullOrEmpty(request.Headers["Sec-WebSocket-Key"]);

        /// <summary>
        /// The listener's own upgrade is used when it recognises the request. Otherwise the method
        /// reads the context's private connection field and that connection's stream by reflection;
        /// if either is missing, it throws NotSupportedException.
        /// </summary>
        private static async Task<System.Net.WebSockets.WebSocket> UpgradeAsync(HttpListenerContext context)
        {
            if (context.Request.IsWebSocketRequest)
                return (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
            // Mono's HttpListener has no WebSocket upgrade: answer the handshake (RFC 6455 4.2.2) on
            // the connection's own stream and run the protocol over it.
            const BindingFlags Field = BindingFlags.NonPublic | BindingFlags.Instance;
            var connection = typeof(HttpListenerContext).GetField("cnc", Field)?.GetValue(context);
            var stream = connection?.GetType().GetField("stream", Field)?.GetValue(connection) as Stream
                ?? throw new NotSupportedException("This HttpListener cannot upgrade to a WebSocket.");
            // The accept value is the Base64 SHA-1 of the trimmed Sec-WebSocket-Key with the
            // handshake's fixed GUID appended. A missing key header throws here, which AcceptAsync
            // also turns into a 500.
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(
                    context.Request.Headers["Sec-WebSocket-Key"].Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            // The stream is wrapped as the server end, with no subprotocol and a 30-second
            // keep-alive interval.
            return WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        }

        private async Task ReceiveAsync(Client client)
        {
            // Reads come in 4096-byte pieces and build up in message until EndOfMessage.
            var buffer = new byte[4096];
            var message = new List<byte>();
            while (client.Socket.State == WebSocketState.Open)
            {
                var result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close frame is answered and any error from that reply is ignored; the
                    // return then leads to Drop, which aborts the socket.
                    try { await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception) { }
                    return;
                }
                message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                // A message over 64 KiB ends the loop, and with it the client. For example,
                // sixteen full 4096-byte reads make 65536 bytes, which is still allowed; one more
                // byte ends it.
                if (message.Count > 64 * 1024) return;
                if (!result.EndOfMessage) continue;
                // Only complete messages are counted on the lease. Binary messages are counted but
                // otherwise ignored, and the buffer is cleared for the next message.
                client.Lease?.Receive(message.Count, true);
                if (result.MessageType == WebSocketMessageType.Text) Subscribe(client, Encoding.UTF8.GetString(message.ToArray()));
                message.Clear();
            }
        }

        /// <summary>
        /// Malformed JSON or a null message leaves the client's filter unchanged. The first valid
        /// message creates the set, so from then on the client gets only named events, even when
        /// that message names none. Names are trimmed and matched ignoring case, blank subscribe
        /// names are skipped, and removing an absent name does nothing.
        /// </summary>
        private void Subscribe(Client client, string json)
        {
            SubscriptionMessage msg;
            try { msg = JsonSerializer.Deserialize<SubscriptionMessage>(json, JsonOptions.Read); }
            catch (JsonException) { return; }
            if (msg == null) return;
            // Locks on the client object, the same lock Wants takes, so a broadcast never checks
            // the set while it is being changed.
            lock (client)
            {
                var subs = client.Subscriptions ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in msg.Subscribe ?? Array.Empty<string>()) if (!string.IsNullOrWhiteSpace(name)) subs.Add(name.Trim());
                foreach (var name in msg.Unsubscribe ?? Array.Empty<string>()) if (name != null) subs.Remove(name.Trim());
                client.Subscriptions = subs;
                client.Lease?.DescribeSocket(client.Id, subs.ToArray());
            }
        }

        private bool Wants(Client client, string eventName)
        {
            lock (client) return client.Subscriptions == null || client.Subscriptions.Contains(eventName);
        }

        /// <summary>
        /// Only the call that removes the client from the registry goes on to abort the socket,
        /// complete the lease with 0 and raise the count event. Later calls from the receive loop
        /// or from other failed sends return at once.
        /// </summary>
        private void Drop(Client client)
        {
            if (!_clients.TryRemove(client.Id, out _)) return;
            try { client.Socket.Abort(); } catch (Exception) { }
            client.Lease?.Complete(0);
            ClientCountChanged?.Invoke(_clients.Count);
        }

        /// <summary>
        /// Returns without waiting for the sends, so a slow client never holds up the caller. The
        /// message is serialized once and the same byte array goes to every send. After all sends
        /// finish, a warning is logged if the whole broadcast took longer than the limit: 100 ms
        /// for PositionChanged and 250 ms for other events, unless settings give other values.
        /// </summary>
        public void BroadcastEvent(string eventName, object data)
        {
            if (_clients.IsEmpty || string.IsNullOrEmpty(eventName)) return;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new WebSocketMessage(eventName, data), JsonOptions.Compact);
            var clock = Stopwatch.StartNew();
            // ToArray starts every send now. SendAsync catches its own failures, so WhenAll does
            // not fault because of them.
            var sends = _clients.Values.Where(c => Wants(c, eventName)).Select(c => SendAsync(c, bytes)).ToArray();
            if (sends.Length == 0) return;
            Task.WhenAll(sends).ContinueWith(_ =>
            {
                var warn = _settings.Diagnostics?.WarnThresholdsMs;
                int limit = eventName == "PositionChanged" ? warn?.WsSlowBroadcastPosition ?? 100 : warn?.WsSlowBroadcast ?? 250;
                if (clock.ElapsedMilliseconds > limit)
                    Log.Warn("Broadcast {Event} to {Count} clients took {Ms} ms", eventName, sends.Length, clock.ElapsedMilliseconds);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The same token bounds both the wait for SendGate and the send, within WsSendTimeoutMs
        /// (5000 ms by default, at least 1). The WhenAny race with Task.Delay also throws
        /// TimeoutException if the send is still running when the delay ends. Any failure counts a
        /// dropped event and drops the client.
        /// </summary>
        private async Task SendAsync(Client client, byte[] bytes)
        {
            int timeoutMs = Math.Max(1, _settings.Performance?.WsSendTimeoutMs ?? 5000);
            var clock = Stopwatch.StartNew();
            try
            {
                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    await client.SendGate.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        var send = client.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
                        if (await Task.WhenAny(send, Task.Delay(timeoutMs)).ConfigureAwait(false) != send) throw new TimeoutException();
                        // Awaiting the finished send passes its exception, if it faulted, to the
                        // catch below.
                        await send.ConfigureAwait(false);
                    }
                    finally { client.SendGate.Release(); }
                }
                Interlocked.Increment(ref REST.InstrumentationCounters.WsEventsSent);
                client.Lease?.Send(bytes.Length, true);
                int slow = _settings.Diagnostics?.WarnThresholdsMs?.WsSlowSend ?? 200;
                // The elapsed time includes the time spent queued behind earlier sends on
                // SendGate, and it is compared with WsSlowSend (200 ms by default).
                if (clock.ElapsedMilliseconds > slow) Log.Warn("WebSocket send to {Id} took {Ms} ms", client.Id, clock.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref REST.InstrumentationCounters.WsEventsDropped);
                Log.Debug("WebSocket {Id} dropped: {Error}", client.Id, ex.Message);
                Drop(client);
            }
        }
    }
}
