/*
 * Relays a JSON-described HTTP call from a client to a device on the local network, and passes the
 * device's status, content type and body back to the client. Proxy runs a fixed series of gates:
 * the disabled setting, the Player access check, body parsing, the read-only key check and URL
 * presence. It then calls CheckTarget, which combines the scheme allow-list, local-address
 * classification, self-target refusal and the configured filter policy. Only after every gate
 * passes does it take one of the static concurrency slots, arm a total deadline and send the
 * device request; its finally block gives back both. The self-address set used by the self-target
 * check is cached per instance and re-resolved on incoming calls at most every five minutes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    public class ProxyHandler
    {
        private static readonly Logger _log = HubLogger.GetLogger("Proxy");

        // The self-address set is re-resolved at most this often so that
        // DHCP/VPN address changes are picked up without a restart.
        private static readonly TimeSpan SelfResolveInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Volatile because RefreshSelfAddressesIfStale swaps in a whole new set while other calls
        /// read it in IsSelfTarget. The set is replaced, never changed in place, so a reader always
        /// sees a complete set.
        /// </summary>
        private volatile System.Collections.Generic.HashSet<System.Net.IPAddress> _selfAddresses;
        private readonly object _resolveLock = new object();
        /// <summary>
        /// Time of the last resolve, in UTC. It is set in the constructor and only advanced under
        /// _resolveLock.
        /// </summary>
        private DateTime _lastSelfResolveAt;

        // Bounded concurrency for device calls. Static — shared across all
        // handler instances. Excess → 503 BUSY.
        private const int MaxConcurrentProxies = 4;
        /// <summary>
        /// The same 2 MB cap is used on both the success path and the device-error relay path.
        /// RefuseTooLarge's message hardcodes "&gt;2MB", so it must change together with this
        /// value.
        /// </summary>
        private const int MaxResponseSize = 2 * 1024 * 1024; // 2MB
        /// <summary>
        /// Acquired with Wait(0) in Proxy, so a call never queues for a slot. Exactly one Release
        /// follows each successful Wait, in Proxy's finally block.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _proxySlots = new System.Threading.SemaphoreSlim(MaxConcurrentProxies, MaxConcurrentProxies);

        private readonly HubSettings _settings;
        private readonly AccessControl _access;
        /// <summary>
        /// Bounds the whole device call (connect, send, response, body read). The 5 s Timeout and
        /// ReadWriteTimeout set on the request only bound single steps.
        /// </summary>
        private readonly TimeSpan _totalDeadline;
        /// <summary>The per-call ceiling defaults to 10 s.</summary>
        public ProxyHandler(HubSettings settings = null, AccessControl access = null)
            : this(settings, access, TimeSpan.FromSeconds(10))
        {
        }

        /// <summary>
        /// Lets the caller choose the total deadline and runs with no access control, so the Player
        /// access check in Proxy is skipped.
        /// </summary>
        internal ProxyHandler(HubSettings settings, TimeSpan totalDeadline)
            : this(settings, null, totalDeadline)
        {
        }

        /// <summary>
        /// Resolves the self addresses once at construction, so creating the handler makes a DNS
        /// call. Later refreshes happen only from Proxy.
        /// </summary>
        private ProxyHandler(HubSettings settings, AccessControl access, TimeSpan totalDeadline)
        {
            _settings = settings;
            _access = access;
            _totalDeadline = totalDeadline;
            _selfAddresses = ResolveSelfAddresses();
            _lastSelfResolveAt = DateTime.UtcNow;
        }

        /// <summary>Once per interval, re-resolve the self address set
        /// (DHCP/VPN drift) and replace the cached set if it changed.
        /// Thread-safe; only one thread re-resolves per interval.</summary>
        private void RefreshSelfAddressesIfStale()
        {
            // A quick check without the lock, so most calls never contend. The same check is
            // repeated under the lock because another thread may have refreshed in between.
            if (DateTime.UtcNow - _lastSelfResolveAt < SelfResolveInterval) return;
            lock (_resolveLock)
            {
                if (DateTime.UtcNow - _lastSelfResolveAt < SelfResolveInterval) return;
                var fresh = ResolveSelfAddresses();
                // Logs and swaps only when membership actually differs. The timestamp still
                // advances either way, so an unchanged set is not resolved again until the next
                // interval.
                if (!fresh.SetEquals(_selfAddresses))
                {
                    _log.Info("Self-IP set changed: was [{0}], now [{1}] (DHCP/VPN flip?)",
                        string.Join(",", _selfAddresses), string.Join(",", fresh));
                    _selfAddresses = fresh;
                }
                _lastSelfResolveAt = DateTime.UtcNow;
            }
        }

        /// <summary>Forwards one client call to a device on the local network.
        /// Guarded by the Player access category, the same gate as direct
        /// player calls.</summary>
        public void Proxy(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var trace = new ClientProxyTrace(request, response))
            {
                // The disabled check runs before access control and answers 404 rather than 403,
                // so the route looks absent when proxying is turned off.
                if (_settings?.ApiDisableProxy == true)
                {
                    trace.Finish("disabled", "Device proxy is disabled", ClientOperationOutcome.Rejected);
                    ResponseHelper.SendNotFound(response, "/api/proxy");
                    return;
                }
                if (_access != null && !_access.CheckAccess(ActionCategory.Player, request, response))
                {
                    trace.Finish("access_refused", "Client access refused", ClientOperationOutcome.Rejected);
                    return;
                }

                // Pick up DHCP / VPN-induced self-IP drift without a service restart.
                RefreshSelfAddressesIfStale();

                string body;
                ProxyRequest proxyReq;
                try
                {
                    // The client body is read with a cap of 1048576 bytes. Any exception from the
                    // read falls into the same 400 handler as a JSON parse failure.
                    body = ResponseHelper.ReadRequestBody(request, 1048576);
                    if (string.IsNullOrEmpty(body))
                    {
                        trace.Finish("invalid_request", "Request body missing", ClientOperationOutcome.Rejected);
                        ResponseHelper.SendError(response, 400, "BAD_REQUEST", "Request body required");
                        return;
                    }

                    // A JSON literal null deserializes to a null proxyReq without throwing. That
                    // case is caught by the Url check below, not by this catch.
                    proxyReq = JsonSerializer.Deserialize<ProxyRequest>(body, JsonOptions.Read);
                }
                catch (Exception)
                {
                    trace.Finish("invalid_request", "Request body is not valid JSON", ClientOperationOutcome.Rejected);
                    _log.Warn("Proxy operation {OperationId} rejected: unreadable request body", ClientRequestActivity.OperationId(request));
                    ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                        "Request body must be JSON: { method, url, body? }");
                    return;
                }

                // read-only key → only a read inside the proxied body, else 403
                if (ApiKeyContext.IsReadOnly(request)
                    && !ReadOnlyKeyRoutes.IsRead(proxyReq?.Method, "/"))
                {
                    trace.Finish("read_only_key", "Read-only key cannot proxy a write", ClientOperationOutcome.Rejected);
                    ResponseHelper.SendError(response, 403, "READ_ONLY_KEY",
                        "This key is read-only.");
                    return;
                }
                if (proxyReq == null || string.IsNullOrEmpty(proxyReq.Url))
                {
                    trace.Finish("invalid_request", "Device address missing", ClientOperationOutcome.Rejected);
                    ResponseHelper.SendError(response, 400, "BAD_REQUEST", "url field required");
                    return;
                }
                // The target is recorded only after the URL is known to be present. Earlier
                // rejections finish the trace without one.
                trace.Target(proxyReq.Method, proxyReq.Url);

                // All target checks run before a concurrency slot is taken, so refused calls never
                // consume one.
                var (allowed, reason) = CheckTarget(proxyReq.Url);
                if (!allowed)
                {
                    trace.Finish("target_refused", "Target refused", ClientOperationOutcome.Rejected);
                    _log.Warn("Proxy operation {OperationId} blocked: {Reason}", ClientRequestActivity.OperationId(request), reason);
                    ResponseHelper.SendError(response, 403, "FORBIDDEN", reason);
                    return;
                }

                // Wait(0) returns at once. With four calls in flight, a fifth gets 503 BUSY
                // instead of waiting. No statement may be placed between this Wait and the try
                // below, or an exception there would leak a slot, because only the finally block
                // releases it.
                if (!_proxySlots.Wait(0))
                {
                    trace.Finish("busy", "Proxy busy; try again", ClientOperationOutcome.Rejected);
                    ResponseHelper.SendError(response, 503, "BUSY",
                        $"Proxy busy ({MaxConcurrentProxies} concurrent calls in flight). Retry shortly.");
                    return;
                }

                // Total deadline armed on the device request; disposed once the call is over.
                IDisposable deadline = null;
                // Starts as a function that always returns false, so the catch filters below still
                // work if WebRequest.Create or ArmDeadline throws before the real flag exists.
                var deadlineExpired = new Func<bool>(() => false);
                try
                {
                    // A missing method defaults to GET. Upper-casing makes "post" become "POST",
                    // so the body check below matches regardless of the client's casing.
                    var method = (proxyReq.Method ?? "GET").ToUpperInvariant();
                    var deviceRequest = (HttpWebRequest)WebRequest.Create(proxyReq.Url);
                    // ArmDeadline replaces deadlineExpired through its out parameter. From here
                    // on, every catch asks that flag whether the total deadline caused the
                    // failure.
                    deadline = BoundedHttp.ArmDeadline(deviceRequest, _totalDeadline, out deadlineExpired);
                    deviceRequest.Method = method;
                    deviceRequest.Accept = "application/json";
                    deviceRequest.Timeout = 5000;  // 5s per step
                    deviceRequest.ReadWriteTimeout = 5000;
                    deviceRequest.AllowAutoRedirect = false; // SSRF: no redirect re-route around the target checks
                    trace.Stage("Connecting to device", true);
                    // Devices on the local network commonly use self-signed
                    // certificates; accept them so the device is reachable.
                    if (deviceRequest.RequestUri.Scheme == Uri.UriSchemeHttps)
                        deviceRequest.ServerCertificateValidationCallback =
                            (sender, cert, chain, sslErrors) => true;
                    // A body is sent only for POST and PUT; for any other method it is silently
                    // dropped. Because Body is typed object, System.Text.Json hands it over as a
                    // JsonElement.
                    if (proxyReq.Body != null && (method == "POST" || method == "PUT"))
                    {
                        // A JSON string is sent as its raw contents, so "body":"{\"a\":1}" sends
                        // {"a":1}. Any other JSON value is re-serialized, so "body":{"a":1} also
                        // sends {"a":1}.
                        string payload = proxyReq.Body is JsonElement b && b.ValueKind == JsonValueKind.String
                            ? b.GetString()
                            : JsonSerializer.Serialize(proxyReq.Body, JsonOptions.Compact);
                        byte[] bodyBytes = Encoding.UTF8.GetBytes(payload);
                        deviceRequest.ContentType = "application/json; charset=utf-8";
                        // ContentLength must be set before GetRequestStream, because
                        // HttpWebRequest sends the headers when the stream is opened.
                        deviceRequest.ContentLength = bodyBytes.Length;
                        using (var reqStream = deviceRequest.GetRequestStream())
                        {
                            reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                            trace.Sent(bodyBytes.Length);
                        }
                    }

                    trace.Stage("Waiting for device");
                    // Statuses of 400 and above throw a WebException carrying the response and are
                    // handled by the first catch. Because redirects are disabled, 3xx statuses
                    // arrive here as normal responses.
                    using (var deviceResponse = (HttpWebResponse)deviceRequest.GetResponse())
                    using (var streamFrom = deviceResponse.GetResponseStream())
                    {
                        trace.DeviceStatus((int)deviceResponse.StatusCode);
                        // The size cap holds across the whole stream, not per read.
                        BoundedHttp.ReadResult read = BoundedHttp.ReadAll(streamFrom, MaxResponseSize, trace.Received);
                        // Nothing has been written to the client yet, so refusing here still sends
                        // a clean 502. The return still runs the finally block, which frees the
                        // slot and disarms the deadline.
                        if (read.TooLarge)
                        {
                            RefuseTooLarge();
                            return;
                        }

                        response.StatusCode = (int)deviceResponse.StatusCode;
                        // When the device sends no Content-Type, JSON is assumed, matching the
                        // Accept header sent.
                        response.ContentType = deviceResponse.ContentType
                            ?? "application/json; charset=utf-8";
                        // The length is known in full because the body was buffered. This is why
                        // the size cap is applied before any byte goes to the client.
                        response.ContentLength64 = read.Bytes.Length;
                        ClientRequestActivity.SetHttpStatus(request, response.StatusCode);
                        // A client disconnect during the write is handled below
                        // and is not reported as a device failure.
                        trace.Stage("Returning response to client");
                        using (var streamTo = response.OutputStream)
                            ClientRequestActivity.Write(response, read.Bytes, 0, read.Bytes.Length);
                        // On this path only 2xx and 3xx reach this line, so any status of 300 or
                        // more is labelled as a redirect.
                        trace.Finish((int)deviceResponse.StatusCode >= 300 ? "device_redirect" : "device_response",
                            (int)deviceResponse.StatusCode >= 300
                                ? "Device returned a redirect"
                                : "Device responded", ClientOperationOutcome.Completed);
                    }

                    // Closes the listener response once it has been written. The error paths
                    // instead leave closing to ResponseHelper.
                    response.Close();
                }
                catch (WebException wex) when (wex.Response is HttpWebResponse errResp)
                {
                    // Device answered with an error status. Relay its status
                    // code and its body instead of replacing them with our own 502.
                    // The body is read while the total deadline still runs.
                    try
                    {
                        // The device status is recorded before reading the body, so it is kept in
                        // the trace even if the relay fails.
                        trace.DeviceStatus((int)errResp.StatusCode);
                        using (errResp)
                        using (var streamFrom = errResp.GetResponseStream())
                        {
                            // A declared length over the limit is refused before copying.
                            if (errResp.ContentLength > MaxResponseSize)
                            {
                                RefuseTooLarge();
                                return;
                            }

                            // Unlike the success path, the stream itself is wrapped for tracing
                            // rather than passing a progress callback.
                            BoundedHttp.ReadResult read = BoundedHttp.ReadAll(trace.Observe(streamFrom), MaxResponseSize);
                            if (read.TooLarge)
                            {
                                RefuseTooLarge();
                                return;
                            }

                            response.StatusCode = (int)errResp.StatusCode;
                            response.ContentType = errResp.ContentType
                                ?? "application/json; charset=utf-8";
                            response.ContentLength64 = read.Bytes.Length;
                            ClientRequestActivity.SetHttpStatus(request, response.StatusCode);
                            trace.Stage("Returning response to client");
                            using (var streamTo = response.OutputStream)
                                ClientRequestActivity.Write(response, read.Bytes, 0, read.Bytes.Length);
                            // Relaying the device's error is reported as Failed even though the
                            // client gets a full answer.
                            trace.Finish("device_error", "Device returned an error", ClientOperationOutcome.Failed);
                        }

                        response.Close();
                    }
                    catch (Exception captured) when (deadlineExpired())
                    {
                        // The error body itself blocked past the deadline.
                        AnswerTimedOut(captured);
                    }
                    catch
                    {
                        trace.Finish("response_failed", "Device error response could not be relayed", ClientOperationOutcome.Failed);
                        ResponseHelper.SendError(response, 502, "BAD_GATEWAY",
                            "Target device error: " + wex.Message);
                    }
                }
                catch (WebException wex)
                {
                    // The deadline flag is checked first because an abort caused by the deadline
                    // can also show up as a WebException.
                    if (deadlineExpired()) AnswerTimedOut(wex);
                    else
                    {
                        // A Timeout status here comes from the 5 s per-step timeouts, not the
                        // total deadline, since that case was already handled above.
                        trace.Finish(wex.Status == WebExceptionStatus.Timeout ? "timeout" : "connection_failed", wex.Status == WebExceptionStatus.Timeout ? "Device timed out" : "Device connection failed", ClientOperationOutcome.Failed);
                        ResponseHelper.SendError(response, 502, "BAD_GATEWAY",
                        "Target device error: " + wex.Message);
                    }
                }
                catch (HttpListenerException)
                {
                    // the calling client vanished: nothing to answer, and the
                    // service did not fail
                    trace.Finish("client_disconnected", "Calling client disconnected", ClientOperationOutcome.Disconnected);
                    // The return inside a catch still runs the finally block, so the slot is
                    // released and the deadline disposed even when the client has gone.
                    return;
                }
                catch (Exception captured) when (captured is IOException || captured is ObjectDisposedException)
                {
                    // A call aborted by the deadline surfaces as one of these;
                    // the deadline flag decides, never the message text.
                    if (deadlineExpired()) AnswerTimedOut(captured);
                    else
                    {
                        // This branch covers a device reply that broke part way while its body was
                        // being read, when the deadline did not fire.
                        _log.Warn("Proxy operation {OperationId}: device reply failed part way: {Error}", ClientRequestActivity.OperationId(request), captured.Message);
                        trace.Finish("connection_failed", "Device connection failed", ClientOperationOutcome.Failed);
                        ResponseHelper.SendError(response, 502, "BAD_GATEWAY",
                        "Target device error: " + captured.Message);
                    }
                }
                catch (Exception captured)
                {
                    if (deadlineExpired()) AnswerTimedOut(captured);
                    else
                    {
                        trace.Finish("proxy_error", "Proxy failed", ClientOperationOutcome.Failed);
                        // Only this fallback answers 500 and passes the exception itself to
                        // SendError. Every device-related failure above answers 502.
                        ResponseHelper.SendError(response, 500, "PROXY_ERROR", captured.Message, captured);
                    }
                }
                finally
                {
                    // Runs on every exit after the slot was taken, including the early returns
                    // from RefuseTooLarge. The deadline may still be null if Create or ArmDeadline
                    // threw.
                    deadline?.Dispose();
                    _proxySlots.Release();
                }

                // A local function that captures trace and response, so both response paths refuse
                // oversize bodies the same way. The caller returns straight after it.
                void RefuseTooLarge()
                {
                    trace.Finish("response_too_large", "Device response exceeded the limit", ClientOperationOutcome.Failed);
                    ResponseHelper.SendError(response, 502, "BAD_GATEWAY",
                        "Target device response too large (>2MB)");
                }

                // Reports the configured total deadline in the message, e.g. "no complete reply
                // within 10 s" for the default 10 s. The :0.# format drops a trailing ".0".
                void AnswerTimedOut(Exception captured)
                {
                    _log.Warn("Proxy operation {OperationId}: device call aborted at the {DeadlineMs} ms total deadline ({Error})",
                        ClientRequestActivity.OperationId(request), (long)_totalDeadline.TotalMilliseconds, captured.Message);
                    trace.Finish("timeout", "Device timed out", ClientOperationOutcome.Failed);
                    ResponseHelper.SendError(response, 502, "BAD_GATEWAY",
                        $"Target device error: no complete reply within {_totalDeadline.TotalSeconds:0.#} s");
                }
            }
        }

        /// <summary>URI scheme allow-list for a proxied device URL. Only
        /// http/https may be opened, so file://, \\host, ftp://, etc. are
        /// refused before any network attempt.</summary>
        public static bool IsAllowedScheme(string scheme) =>
            string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        /// <summary>Unmaps an IPv4-mapped IPv6 address (::ffff:a.b.c.d) to
        /// its IPv4 form. False for any other address.</summary>
        public static bool TryGetMappedV4(IPAddress ip, out IPAddress v4)
        {
            // v4 is cleared first so every false result leaves it null.
            v4 = null;
            if (ip == null || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return false;
            if (!ip.IsIPv4MappedToIPv6)
                return false;
            v4 = ip.MapToIPv4();
            return true;
        }

        /// <summary>True only for a local-network / loopback address:
        /// IPv4 loopback and RFC1918, IPv6 loopback, link-local and ULA —
        /// or ::ffff:-mapped IPv4 loopback/RFC1918. Hostnames are not
        /// resolved. Rejects public / malformed / unspecified addresses.</summary>
        public static bool IsLocalNetworkAddress(IPAddress ip, out bool isLoopback)
        {
            isLoopback = false;
            if (ip == null) return false;
            // IPAddress gives 4 bytes for IPv4 and 16 for IPv6. The branches below key on that
            // length rather than on AddressFamily.
            byte[] b = ip.GetAddressBytes();
            if (b.Length == 4)
            {
                isLoopback = b[0] == 127;
                bool priv = b[0] == 10
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168);
                return isLoopback || priv;
            }
            if (b.Length == 16)
            {
                // ::ffff:192.168.x.x / ::ffff:127.x.x.x (mapped IPv4) → unmap and classify.
                if (TryGetMappedV4(ip, out var v4))
                    return IsLocalNetworkAddress(v4, out isLoopback);
                isLoopback = IPAddress.IsLoopback(ip);                 // ::1
                // Example: fe80::1 has b[0]=0xFE and b[1]=0x80, and 0x80 & 0xC0 is 0x80, so it is
                // link-local. fec0:: gives 0xC0 and fails.
                bool linkLocal = b[0] == 0xFE && (b[1] & 0xC0) == 0x80; // fe80::/10
                // Masking the low bit accepts both 0xFC and 0xFD as the first byte. Example:
                // fd00::1 gives 0xFD & 0xFE = 0xFC.
                bool ula = (b[0] & 0xFE) == 0xFC;                       // fc00::/7
                return isLoopback || linkLocal || ula;
            }
            return false;
        }

        /// <summary>
        /// Returns (true, null) only when every check passes. Otherwise the reason is sent to the
        /// client as the 403 message.
        /// </summary>
        private (bool allowed, string reason) CheckTarget(string url)
        {
            // Only absolute URLs are accepted, so a relative path like "/api/x" is refused as
            // invalid.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return (false, "Invalid URL");
            if (!IsAllowedScheme(uri.Scheme))
                return (false, "Only HTTP and HTTPS targets allowed");

            // Self-target check: loopback is refused outright, one of our own
            // addresses only when the URI port is our own REST port.
            var host = uri.Host;
            if (IPAddress.TryParse(host, out var ip))
            {
                var bytes = ip.GetAddressBytes();
                if (bytes.Length == 4)
                {
                    if (!IsLocalNetworkAddress(ip, out var isLoopback))
                        return (false, "Proxy only allows local network targets");
                    if (IsSelfTarget(ip, uri.Port, isLoopback))
                        return (false, "Proxy cannot target ZalreRio itself while authentication is enabled or internal proxying is disabled");
                    // Range / allow-list filtering on the dotted address string.
                    var filterCheck = CheckFilterPolicy(host);
                    if (!filterCheck.allowed) return filterCheck;
                    return (true, null);
                }
                else if (bytes.Length == 16)
                {
                    // IPv4-mapped IPv6 → unmap and classify as its IPv4 form.
                    if (TryGetMappedV4(ip, out var v4mapped))
                    {
                        return CheckTarget($"{uri.Scheme}://{v4mapped}:{uri.Port}{uri.PathAndQuery}");
                    }
                    if (!IsLocalNetworkAddress(ip, out var isLoopback))
                        return (false, "Proxy only allows local network targets");
                    if (IsSelfTarget(ip, uri.Port, isLoopback))
                        return (false, "Proxy cannot target ZalreRio itself while authentication is enabled or internal proxying is disabled");
                    // The filter receives the address's string form, so Range prefixes and
                    // Specific entries must match IPv6 text exactly as IPAddress prints it.
                    var filterCheckV6 = CheckFilterPolicy(ip.ToString());
                    if (!filterCheckV6.allowed) return filterCheckV6;
                    return (true, null);
                }
                return (false, "Proxy only allows local network targets");
            }

            // Hostnames are not DNS-resolved here; localhost is treated as loopback.
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                if (IsSelfTarget(IPAddress.Loopback, uri.Port, true))
                    return (false, "Proxy cannot target ZalreRio itself while authentication is enabled or internal proxying is disabled");
                return (true, null);
            }
            // Any other hostname is refused without a DNS lookup, whatever it would resolve to.
            return (false, "Proxy only allows IP addresses and localhost");
        }

        /// <summary>Applies Settings.FilteringMode to the target IP. Mode=All
        /// (default) is a no-op; Range and Specific enforce.</summary>
        private (bool allowed, string reason) CheckFilterPolicy(string ipString)
        {
            // With no settings there is no policy, so every target that reached this point passes.
            if (_settings == null)
                return (true, null);

            switch (_settings.FilteringMode)
            {
                case FilteringMode.All:
                    return (true, null);

                case FilteringMode.Range:
                {
                    // Mode=Range: target's last octet ≤ FilterLastOctetMax
                    // against a fixed base prefix (e.g. "192.168.1.").
                    var baseip = _settings.FilterBaseIp;
                    // An empty base prefix disables Range filtering instead of refusing
                    // everything.
                    if (string.IsNullOrEmpty(baseip))
                        return (true, null);
                    if (!ipString.StartsWith(baseip, StringComparison.Ordinal))
                        return (false, $"Target IP outside allowed range ({baseip}0-{_settings.FilterLastOctetMax})");
                    if (int.TryParse(ipString.Substring(baseip.Length), out var last))
                    {
                        if (last < 0 || last > _settings.FilterLastOctetMax)
                            return (false, $"Target IP outside allowed range ({baseip}0-{_settings.FilterLastOctetMax})");
                    }
                    else
                    {
                        return (false, $"Target IP outside allowed range ({baseip}*)");
                    }
                    return (true, null);
                }

                case FilteringMode.Specific:
                {
                    var list = _settings.FilterAllowedIps;
                    // An empty or missing allow-list refuses every target in Specific mode rather
                    // than allowing all.
                    if (list == null || list.Count == 0)
                        return (false, "No IPs in allowlist (filteringMode=Specific with empty filterAllowedIps)");
                    if (!list.Contains(ipString))
                        return (false, $"Target IP not in allowlist ({list.Count} entries)");
                    return (true, null);
                }

                default:
                    // Any mode value not handled above allows the target.
                    return (true, null);
            }
        }

        private bool IsSelfTarget(IPAddress ip, int port, bool isLoopback)
        {
            // Authentication is active if either basic auth or an API key is in effect. A null
            // _settings counts as no authentication.
            var authActive = _settings?.IsBasicAuthEffective == true
                || _settings?.IsApiKeyEffective == true;
            // Self-targeting is allowed only when authentication is off and internal proxying is
            // enabled. Null settings fail the second test, so the loopback and self-port checks
            // below still apply.
            if (!authActive && _settings?.AllowInternalProxy == true)
            {
                return false;
            }

            // Any loopback form (127.0.0.1, ::1, localhost) is always refused.
            if (isLoopback)
            {
                return true;
            }

            // Non-loopback target on our local IP + our port = refuse (self-target via private address).
            var ourPort = _settings?.RestPort ?? 8080;
            if (port == ourPort && _selfAddresses.Contains(ip))
                return true;

            return false;
        }

        /// <summary>
        /// Both loopback addresses are always in the set, so the result is never empty even when
        /// DNS lookup fails. Only IPv4 and IPv6 host addresses are added.
        /// </summary>
        private static System.Collections.Generic.HashSet<IPAddress> ResolveSelfAddresses()
        {
            var set = new System.Collections.Generic.HashSet<IPAddress>();
            set.Add(IPAddress.Loopback);
            set.Add(IPAddress.IPv6Loopback);
            try
            {
                var hostName = Dns.GetHostName();
                var hostEntry = Dns.GetHostEntry(hostName);
                foreach (var addr in hostEntry.AddressList)
                {
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        || addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        set.Add(addr);
                    }
                }
            }
            catch
            {
                // If DNS resolution fails, fall back to loopback only.
            }
            return set;
        }

        /// <summary>Client request: HTTP method, device URL and optional body.</summary>
        private class ProxyRequest
        {
            public string Method { get; set; }
            public string Url { get; set; }
            /// <summary>
            /// Typed object so any JSON value is accepted. After deserialization it holds a
            /// JsonElement, which Proxy inspects to tell string bodies apart from other values.
            /// </summary>
            public object Body { get; set; }
        }
    }
}
