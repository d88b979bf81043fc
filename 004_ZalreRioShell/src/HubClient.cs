/*
 * Sends calls to one hub over a shared HttpClient, with addresses built by a SacIdentity made from
 * the constructor's host and port. Every public call goes through SendAsync. SendAsync applies a
 * per-call timeout and, for gated routes, adds a SAC header computed from the pairing secret, the
 * method, the path without its query and the body bytes. It also turns transport failures and
 * timeouts into status 0. The config is used only to look up that secret.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreRio.Shell.Models;
using ZalreRio.Shell.Sac;

namespace ZalreRio.Shell;

/// <summary>
/// The hub's REST client (the ZalreRio plugin at host:port). Answers are (status, body);
/// status 0 means the hub gave no answer. The SAC-gated routes (events, queue projection)
/// are signed with this Shell's pairing secret, over the body they carry.
/// </summary>
public sealed class HubClient
{
    private static readonly Logger _log = ShellLog.GetLogger("Hub");
    /// <summary>
    /// The shared client never times out by itself; each call's linked token source sets the limit,
    /// so probes can wait for a different time than the 10-second default.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    private readonly SacIdentity _identity;
    private readonly ShellConfig _config;

    public HubClient(string host, int port, ShellConfig config)
    {
        _config = config;
        // The identity comes from a new config holding only host and port, so URLs target this hub
        // and not whatever host the shared config names.
        _identity = SacIdentity.For(new ShellConfig { Host = host, Port = port });
    }

    /// <summary>The ws:// address of a hub path (the event socket).</summary>
    public string WebSocketUrl(string pathAndQuery) => "ws" + _identity.UrlFor(pathAndQuery).Substring(4);

    public Task<(int Status, string Body)> GetForBodyAsync(string path)
        => SendAsync(HttpMethod.Get, path, null, false, CallTimeout, CancellationToken.None);

    /// <summary>
    /// Accepts the status object wrapped as {"data":{...}} or bare. A non-200 answer, no answer or
    /// invalid JSON gives null.
    /// </summary>
    public async Task<PlayerStatus?> GetPlayerStatusAsync()
    {
        var (status, body) = await GetForBodyAsync("/player/status").ConfigureAwait(false);
        if (status != 200) return null;
        try
        {
            var node = JsonNode.Parse(body);
            var data = node?["data"] is JsonObject d ? d : node;
            return data?.Deserialize<PlayerStatus>();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True only for a 2xx status; status 0, meaning no answer, gives false.
    /// </summary>
    public async Task<bool> PostJsonAsync(string path, string json)
    {
        var (status, _) = await PostJsonForBodyAsync(path, json).ConfigureAwait(false);
        return status >= 200 && status < 300;
    }

    public Task<(int Status, string Body)> PostJsonForBodyAsync(string path, string json)
        => SendAsync(HttpMethod.Post, path, json, false, CallTimeout, CancellationToken.None);

    public Task PostEventAsync(string name, Dictionary<string, object> payload)
        => PostEventForBodyAsync(name, payload, CancellationToken.None);

    /// <summary>POST /system/events/{name} (SAC-gated); the hub's receipt comes back.</summary>
    public Task<(int Status, string Body)> PostEventForBodyAsync(string name, Dictionary<string, object> payload, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "/system/events/" + name.ToLowerInvariant(), JsonSerializer.Serialize(payload), true, CallTimeout, ct);

    /// <summary>POST /queue/projection (SAC-gated).</summary>
    public Task<(int Status, string Body)> ProjectNativeQueueAsync(JsonObject body)
        => SendAsync(HttpMethod.Post, "/queue/projection", body.ToJsonString(), true, CallTimeout, CancellationToken.None);

    /// <summary>
    /// Asks for a converted stream and reads only its answer line: 200/206 is ready, an error
    /// answer brings its body (e.g. 503 TRANSCODE_FAILED), no answer within <paramref name="wait"/> is 0.
    /// </summary>
    public Task<(int Status, string Body)> ProbeConvertedAsync(string pathAndQuery, TimeSpan wait, CancellationToken ct)
        => SendAsync(HttpMethod.Get, pathAndQuery, null, false, wait, ct, headersOnly: true);

    private async Task<(int Status, string Body)> SendAsync(HttpMethod method, string path, string? json, bool sign,
        TimeSpan timeout, CancellationToken ct, bool headersOnly = false)
    {
        // Linked, so either the caller's cancellation or the timeout stops the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var request = new HttpRequestMessage(method, _identity.UrlFor(path));
        var bytes = json == null ? null : Encoding.UTF8.GetBytes(json);
        if (bytes != null)
        {
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        // With no current secret, or when the signer returns no header, the request goes out
        // unsigned.
        if (sign && ShellSacSecret.TryCurrent(_config, out var secret) && secret != null)
        {
            // Signs only the route. For example, "/queue/projection?x=1" is signed as
            // "/queue/projection".
            var routePath = path.Split('?')[0];
            var header = SacSigner.HeaderFor(secret, PRIVIVIK.SacNonce.Mint(), method.Method, routePath, bytes);
            if (header != null) request.Headers.Add(PRIVIVIK.SacMac.HeaderName, header);
        }
        try
        {
            using var response = await _http.SendAsync(request,
                headersOnly ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (headersOnly && response.IsSuccessStatusCode) return (status, "");
            return (status, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Net.WebException or IOException)
        {
            // Cancellation by the caller's own token is rethrown, so callers see it as
            // cancellation. A timeout or network failure becomes (0, ""), and other exceptions
            // propagate.
            ct.ThrowIfCancellationRequested();
            _log.Debug("{Method} {Path} to {Hub}: no answer ({Error})", method.Method, path, _identity.ToString(), ex.Message);
            return (0, "");
        }
    }
}
