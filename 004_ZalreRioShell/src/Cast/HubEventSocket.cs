/*
 * Keeps a background loop connected to the hub's event socket. Each pass asks for a ticket,
 * connects, sends the subscribe list and passes each complete event message to the callback. When
 * a pass fails or the socket closes, the loop waits five seconds and tries again. Start does
 * nothing while a run is active; Stop cancels that run's token and clears it, so a later Start
 * begins a fresh loop.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreRio.Shell.Cast;

// The hub's event socket: GET /ws with a ticket from POST /ws/ticket, subscribed
// to the named events ({"subscribe":[...]}); each {event, data} message goes to
// the callback. Reconnects until stopped.
internal sealed class HubEventSocket
{
    static readonly Logger _log = ShellLog.GetLogger("Cast");
    static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Called again for each connection attempt, so every reconnect uses whatever HubClient the
    /// function returns at that moment.
    /// </summary>
    readonly Func<HubClient> _hub;
    readonly Action<string, JsonNode?> _onEvent;
    readonly string[] _events;
    readonly object _gate = new();
    CancellationTokenSource? _run;

    public HubEventSocket(Func<HubClient> hub, Action<string, JsonNode?> onEvent, params string[] events)
    {
        _hub = hub;
        _onEvent = onEvent;
        _events = events;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_run is not null) return;
            // Each run captures its own token source, so cancelling an earlier run never touches
            // the token of a run started later.
            var run = _run = new CancellationTokenSource();
            _ = Task.Run(() => RunAsync(run.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // While the run is not cancelled, errors are logged and followed by the retry delay.
            // Once it is cancelled, any exception ends the loop. A normal return after a close
            // frame also waits and then reconnects.
            try { await ListenAsync(_hub(), token).ConfigureAwait(false); }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                _log.Debug("Hub event socket dropped: {0}; retrying in {1} s", ex.Message, (int)Retry.TotalSeconds);
            }
            catch (Exception) { return; }
            try { await Task.Delay(Retry, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    async Task ListenAsync(HubClient hub, CancellationToken token)
    {
        var (status, body) = await hub.PostJsonForBodyAsync("/ws/ticket", "{}").ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException("POST /ws/ticket answered " + status);
        var path = JsonNode.Parse(body)?["data"]?["url"]?.GetValue<string>() ?? "/ws";
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(hub.WebSocketUrl(path)), token).ConfigureAwait(false);
        // Produces, for example, {"subscribe":["A","B"]}. On the hub side, names are trimmed and
        // matched ignoring case.
        var subscribe = new JsonObject { ["subscribe"] = new JsonArray(_events.Select(e => (JsonNode?)e).ToArray()) };
        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe.ToJsonString())),
            WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        _log.Debug("Hub event socket open; subscribed to {0}", string.Join(", ", _events));
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        // Frames are joined until EndOfMessage. Text that does not parse is skipped, and messages
        // without a string "event" field are ignored.
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            JsonNode? node;
            try { node = JsonNode.Parse(text); }
            catch (JsonException) { continue; }
            // The callback runs on this receive loop. A slow callback delays reading, and an
            // exception from it ends the connection, which triggers a reconnect.
            if (node?["event"] is JsonValue name && name.TryGetValue<string>(out var eventName))
                _onEvent(eventName, node["data"]);
        }
    }
}
