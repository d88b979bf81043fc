/*
 * Answers the hub's system routes from HubSettings and the MusicBee API: identity and feature
 * probes, a QR image, the Shell's CastStatus event, and opening settings, restarting or closing
 * MusicBee. CastStatus takes the most steps. The body is read first because a remote caller's
 * signature covers it. Once verified, one parsed document feeds the speaker's media admission in
 * CastReceiverAllowance, the ClientActivityRegistry's cast record and an event broadcast. The
 * constructor rejects only null settings; the cast allowance, broadcaster, settings opener and
 * client registry are null-checked where they are used.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using PRIVIVIK;
using QRCoder;
using ZalreRio.Core;
using ZalreRio.REST.ARiA;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The hub's /system routes (identity, capabilities, features, QR, the Shell's events, opening
    /// the Settings window) and /app/restart|exit. The SAC gate on open-settings and /app/* runs in
    /// the server's pipeline; the CastStatus event is body-signed, so its handler verifies it here.
    /// </summary>
    public sealed class SystemHandlers
    {
        private static readonly Logger _log = HubLogger.GetLogger("System");
        private readonly HubSettings _settings;
        private readonly IMusicBeeApi _api;
        private readonly CastReceiverAllowance _cast;
        private readonly SacNonceBook _nonces;
        private readonly IEventBroadcaster _events;
        /// <summary>
        /// This is a factory rather than an action: it is asked on every request and may return
        /// null when no Settings window can be opened.
        /// </summary>
        private readonly Func<Action> _openSettings;

        public SystemHandlers(HubSettings settings, IMusicBeeApi api, CastReceiverAllowance cast, SacNonceBook nonces,
            IEventBroadcaster events, Func<Action> openSettings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _api = api;
            _cast = cast;
            _nonces = nonces;
            _events = events;
            _openSettings = openSettings;
        }

        /// <summary>The client registry the CastStatus event reports the cast to (MBXCast's bridge reads it).</summary>
        public ClientActivityRegistry Clients { get; set; }

        /// <summary>
        /// The plugin assembly's version, as Ping and GetCapabilities report it.
        /// </summary>
        private static string Version => typeof(SystemHandlers).Assembly.GetName().Version.ToString();

        /// <summary>
        /// A charm offers settings when its manifest declares some, it is registered with this hub,
        /// and no licence its registration names has run out.
        /// </summary>
        public static bool OffersSettings(CharmManifest manifest, string hubId, DateTime nowUtc)
        {
            var reg = manifest?.Registration;
            // Settings are not offered when the manifest declares none, has no registration, the
            // hub id is empty, or the registration names another hub (compared ignoring case).
            if (manifest?.Settings == null || manifest.Settings.Count == 0 || reg == null
                || string.IsNullOrEmpty(hubId) || !string.Equals(reg.HubId, hubId, StringComparison.OrdinalIgnoreCase))
                return false;
            // A null expiry map passes, and so does an empty one. Otherwise every value must parse
            // as a UTC date later than nowUtc, and a value that fails to parse counts as expired.
            return reg.LicenseExpiresUtc == null || reg.LicenseExpiresUtc.Values.All(v =>
                DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var until)
                && until > nowUtc);
        }

        /// <summary>The full theme the caller sees, and whether it is that device's own override or the hub's.</summary>
        public void WriteThemePayload(HttpListenerResponse response, ThemeSettings theme, bool isOverride, HttpListenerRequest request)
            => ResponseHelper.SendSuccess(response, new { theme.ActiveMode, theme.Mode1, theme.Mode2, theme.DisablePinchZoomLock, isOverride });

        public void Ping(HttpListenerRequest request, HttpListenerResponse response)
            => ResponseHelper.SendSuccess(response, new { service = PingIdentity.HubService, version = Version, hubId = _settings.HubId });

        public void GetCapabilities(HttpListenerRequest request, HttpListenerResponse response)
        {
            // rest-api and websocket are always listed; transcode is added only while
            // TranscodeReady holds for this request.
            var caps = new[] { "rest-api", "websocket" }.ToList();
            if (TranscodeReady()) caps.Add("transcode");
            ResponseHelper.SendSuccess(response, new { name = Environment.MachineName, version = Version, capabilities = caps });
        }

        public void GetFeatures(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Evaluated once, so transcode and transcodeFormat agree within one reply; streaming
            // and appRestart are the inverses of their Disable settings.
            bool transcode = TranscodeReady();
            ResponseHelper.SendSuccess(response, new
            {
                lanBase = LanBase(_settings),
                transcode,
                transcodeFormat = transcode ? TranscodeCache.MapFormat(_settings.Transcode.Format).Codec : null,
                streaming = !_settings.DisableStreaming,
                appRestart = !_settings.DisableAppRestart
            });
        }

        /// <summary>Conversion is on and ffmpeg is found.</summary>
        internal bool TranscodeReady()
            => _settings.Transcode != null && _settings.Transcode.Enabled && TranscodeModes.ResolveFfmpeg(_settings, _api).Path != null;

        /// <summary>The address a speaker on the LAN reaches this hub at; null while remote connections are off.</summary>
        internal static string LanBase(HubSettings settings)
        {
            // With remote connections off, no address is advertised and no interface is
            // enumerated.
            if (!settings.AllowRemoteConnections) return null;
            IPAddress lan = null;
            try
            {
                // Takes the first IPv4 non-loopback address on an interface that is up and not
                // loopback, in the order the system lists them; IPv6 addresses are skipped.
                lan = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            }
            catch (NetworkInformationException ex) { _log.Debug("No network interfaces: {Error}", ex.Message); }
            return lan == null ? null : "http://" + lan + ":" + settings.RestPort;
        }

        public void GetQr(HttpListenerRequest request, HttpListenerResponse response)
        {
            string url = request.QueryString["url"];
            // A missing or blank url, or one over 2048 characters, is rejected before any
            // encoding.
            if (string.IsNullOrWhiteSpace(url) || url.Length > 2048)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "url is required (at most 2048 characters)");
                return;
            }
            // Uses medium error correction and 8 pixels per module, sent as PNG; the generator and
            // code data are disposed once the bytes are written.
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
                ResponseHelper.SendBinary(response, new PngByteQRCode(data).GetGraphic(8), "image/png");
        }

        /// <summary>POST /system/events/{name}: the Shell's events. CastStatus admits or releases the speaker's media access.</summary>
        public void PostEvent(string name, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Only caststatus, in any letter case, is known; any other name gets a 404 naming the
            // event path.
            if (!string.Equals(name, "caststatus", StringComparison.OrdinalIgnoreCase))
            {
                ResponseHelper.SendNotFound(response, "/system/events/" + name);
                return;
            }
            // The body is read before the signature check because a remote signature covers its
            // bytes; a body over 1 MiB throws the 413 RequestBodyException.
            string body = ResponseHelper.ReadRequestBody(request, 1048576);
            // Local requests skip signing. Remote ones need a current pairing secret and a SAC
            // signature over the method, signed path and body, checked against the nonce book at
            // the current time.
            if (!request.IsLocal)
            {
                byte[] secret;
                // Without a current secret the decision is NotPaired, and the gate is not
                // consulted.
                var decision = !SacSecret.TryCurrent(_settings.HubId, out secret) ? SacDecision.NotPaired
                    : SacGate.Evaluate(request.Headers[SacMac.HeaderName], request.HttpMethod, SacRequestGate.SignedPath(request),
                        CastStatusTrust.SignedBodyBytes(body), secret, _nonces, DateTimeOffset.UtcNow);
                if (decision != SacDecision.Valid)
                {
                    // Required gives 401 with RequiredCode and Invalid gives 403 with InvalidCode;
                    // NotPaired and any other refusal give 403 with RequiredCode.
                    ResponseHelper.SendError(response, decision == SacDecision.Required ? 401 : 403,
                        decision == SacDecision.Invalid ? SacGate.InvalidCode : SacGate.RequiredCode, "CastStatus needs the paired Shell's signature.");
                    return;
                }
            }
            // The empty-body check comes after authentication, so an unsigned remote request is
            // refused on its signature before its body is judged.
            if (string.IsNullOrEmpty(body)) { ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body"); return; }
            bool admitted;
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    var root = doc.RootElement;
                    // Only a JSON true counts as active; a missing field or the string "true"
                    // reads as inactive.
                    bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                    string address = null, receiverName = null;
                    if (root.TryGetProperty("receiver", out var r) && r.ValueKind == JsonValueKind.Object)
                    {
                        if (r.TryGetProperty("address", out var ad) && ad.ValueKind == JsonValueKind.String) address = ad.GetString();
                        if (r.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) receiverName = n.GetString();
                    }
                    IPAddress ip = null;
                    // An address that does not parse as IP leaves ip null, which Admit treats as
                    // no speaker.
                    if (address != null) IPAddress.TryParse(address, out ip);
                    // Admission, the registry report and the broadcast run in this order from one
                    // parsed body; the broadcast carries the whole body re-parsed as an untyped
                    // object.
                    admitted = Admit(root, active, ip, receiverName);
                    ReportCast(root, active, address, receiverName);
                    _events?.BroadcastEvent("CastStatus", JsonSerializer.Deserialize<object>(body));
                }
            }
            catch (JsonException)
            {
                // Only JsonException maps to 400 here; any other failure from the allowance,
                // registry or broadcaster propagates out of the handler.
                ResponseHelper.SendError(response, 400, "INVALID_JSON", "Body is not valid JSON");
                return;
            }
            // speakerAdmitted is Admit's result: true for an active cast with a parseable address,
            // or when RetainPlaybackUntil accepted a deadline.
            ResponseHelper.SendSuccess(response, new { received = true, speakerAdmitted = admitted });
        }

        // An active cast admits its speaker to /stream and artwork; a cast that ended keeps the speaker
        // only until the media-access deadline the Shell names, else its access ends now.
        private bool Admit(JsonElement root, bool active, IPAddress ip, string receiverName)
        {
            // Without an allowance nothing is admitted or cleared.
            if (_cast == null) return false;
            if (active)
            {
                // An active cast with no parseable address admits nothing and leaves the allowance
                // unchanged.
                if (ip == null) return false;
                _cast.Set(ip, receiverName);
                return true;
            }
            // The deadline is parsed with RoundtripKind and then converted to UTC. A string
            // carrying a zone or offset converts exactly; one with no zone is treated as local
            // time.
            if (ip != null && root.TryGetProperty("mediaAccessUntilUtc", out var until) && until.ValueKind == JsonValueKind.String
                && DateTime.TryParse(until.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var untilUtc))
                return _cast.RetainPlaybackUntil(ip, untilUtc.ToUniversalTime());
            // A missing address or an unusable deadline ends access at once, and ip may be null
            // here when the body named no address.
            _cast.ClearCurrent(ip);
            return false;
        }

        // The Shell's status payload (CastHubSeams.StatusPayload) as the client registry's cast observation.
        private void ReportCast(JsonElement root, bool active, string address, string receiverName)
        {
            // A missing property leaves a default element whose kind is Undefined, so Text and
            // Number return null instead of throwing. Number accepts only integers that fit a
            // long, so 12.5 gives null.
            string Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            long? Number(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : (long?)null;
            // Flag reads only root-level properties, and only JSON true or false.
            bool? Flag(string name) => root.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : (bool?)null;
            // With no registry attached, nothing is reported.
            if (Clients == null) return;
            string session = Text(root, "sessionId");
            root.TryGetProperty("receiver", out var receiver);
            root.TryGetProperty("currentItem", out var item);
            root.TryGetProperty("controller", out var controller);
            CastPlaybackSnapshot playback = null;
            long? itemId = Number(item, "itemId");
            // A snapshot needs a session that ValidSession accepts and an item id from 1 to
            // int.MaxValue; a missing id compares false and leaves playback null. Negative
            // positions and cue starts clamp to 0, and the duration comes from the root, else the
            // item, else 0.
            if (CastPlaybackSnapshot.ValidSession(session) && itemId > 0 && itemId <= int.MaxValue)
                playback = new CastPlaybackSnapshot(session, (int)itemId, Math.Max(0, Number(root, "positionMs") ?? 0),
                    Math.Max(0, Number(root, "durationMs") ?? Number(item, "durationMs") ?? 0), (int?)Number(item, "mbIndex"),
                    Math.Max(0, Number(item, "cueStartMs") ?? 0));
            // Missing numbers and flags pass as null, except connectedIdleVersion (0),
            // idlePlaybackAvailable (false unless true) and startSource ("unknown"). The
            // controller identity gets port 0 when absent, and musicBeeOwned is passed twice.
            Clients.ReportCast(active, address, receiverName, Text(receiver, "id"), session, Text(root, "playerState"), playback,
                root.TryGetProperty("volume", out var volume) && volume.ValueKind == JsonValueKind.Number ? volume.GetDouble() : (double?)null,
                Flag("muted"), Text(root, "queueMode"), Number(root, "admissionSequence"), Text(root, "remoteQueuePolicy"),
                Flag("musicBeeOwned"), (int)(Number(root, "connectedIdleVersion") ?? 0), Flag("idlePlaybackAvailable") == true,
                Text(root, "destinationId"), PRIVIVIK.Cast.CastControllerIdentity.Create(Text(controller, "machineName"), Text(controller, "address"),
                    (int)(Number(controller, "port") ?? 0), Text(controller, "displayName")),
                Text(root, "startSource") ?? "unknown", Flag("musicBeeOwned"));
        }

        /// <summary>POST /system/open-settings: the plugin's Settings window, on MusicBee's UI thread.</summary>
        public void OpenSettings(HttpListenerRequest request, HttpListenerResponse response)
        {
            // A missing factory and a null action both give 503 without opening anything.
            var open = _openSettings?.Invoke();
            if (open == null)
            {
                ResponseHelper.SendError(response, 503, "SETTINGS_UNAVAILABLE", "The plugin's Settings window is not available.");
                return;
            }
            // The action is invoked here, and the reply is sent only after it returns.
            open();
            ResponseHelper.SendSuccess(response, new { opened = true });
        }

        /// <summary>POST /app/restart: MusicBee closes through its own shutdown and a scheduled task starts it again.</summary>
        public void Restart(HttpListenerRequest request, HttpListenerResponse response)
        {
            int delay = 5;
            // delay defaults to 5 seconds, and a parsed value is clamped to 2 through 60, so 1
            // becomes 2 and 90 becomes 60; a non-number keeps 5.
            if (int.TryParse(request.QueryString["delay"], out int d)) delay = Math.Max(2, Math.Min(60, d));
            // Without the API, IntPtr.Zero is passed as the window; a false result is answered
            // with 500.
            if (!MusicBeeRestart.ExitAndRestart(_api == null ? IntPtr.Zero : _api.MB_GetWindowHandle(), delay))
            {
                ResponseHelper.SendError(response, 500, "RESTART_FAILED", "MusicBee could not be restarted; see the hub log.");
                return;
            }
            ResponseHelper.SendSuccess(response, new { restarting = true, delaySeconds = delay });
        }

        /// <summary>POST /app/exit: asks MusicBee's main window to close, after the answer has gone out.</summary>
        public void Exit(HttpListenerRequest request, HttpListenerResponse response)
        {
            // With no API or no known window, nothing is scheduled and the caller gets 500.
            IntPtr window = _api == null ? IntPtr.Zero : _api.MB_GetWindowHandle();
            if (window == IntPtr.Zero)
            {
                ResponseHelper.SendError(response, 500, "EXIT_FAILED", "MusicBee's window is not known.");
                return;
            }
            // The close runs without being awaited. The success reply below goes out at once,
            // while the task waits 500 ms before sending WM_CLOSE so the response can finish
            // first; a failure there is only logged.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500).ConfigureAwait(false);
                try { AriaNativeMethods.SendMessage(window, AriaNativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
                catch (Exception ex) { _log.Error(ex, "Exit: WM_CLOSE failed"); }
            });
            ResponseHelper.SendSuccess(response, new { exiting = true });
        }
    }
}
