/*
 * Starts and stops the HTTP listener and runs each admitted request through the gates in a fixed
 * order. Start registers routes once, then TryBind walks ListenerBinding's prefix ladder; if no
 * rung binds, a background thread retries until Stop. Each bound listener gets its own accept
 * thread, tagged with the generation number current when it bound; Stop advances the generation,
 * and dispatch is given a check that holds only while that number is unchanged. Accept refuses
 * remote peers, Process owns the body budget, counters, client lease and closing of the response,
 * and Pipeline returns true only for a WebSocket upgrade, whose response must then stay open.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using PRIVIVIK;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;
using ZalreRio.REST.Routing;
using ZalreRio.WebSocket;

namespace ZalreRio.REST
{
    /// <summary>
    /// The hub's REST and WebSocket server: an HttpListener on settings.RestPort, bound through
    /// ListenerBinding's ladder and retried on RestRetrySchedule, and the request pipeline the
    /// gates imply: peer and ban check, bounded dispatch, body budget, kill switches, origin,
    /// Basic auth and API keys, route lookup, access profile, charm scopes, SAC, then the handler.
    /// Routes are registered per handler group by the RestServer.*.cs files.
    /// </summary>
    public sealed partial class RestServer : IDisposable
    {
        /// <summary>
        /// Route lookup strips this prefix, so "/api/v1/queue" and "/queue" reach the same route;
        /// pathLower, used by the gates, is computed separately from the raw URL.
        /// </summary>
        public const string VersionPrefix = "/api/v1";
        private static readonly Logger Log = HubLogger.GetLogger("REST");
        /// <summary>
        /// Opens one body budget per request in Process, sized by whether the caller is local.
        /// </summary>
        private readonly HttpBodyBudget _bodies = new HttpBodyBudget();
        /// <summary>
        /// Decides whether an accepted request runs now or is answered 503 as busy.
        /// </summary>
        private readonly HttpWorkAdmission _admission = new HttpWorkAdmission();
        /// <summary>
        /// Guards _listener, _generation and Kind, which Start, Stop, TryBind and IsListening touch
        /// from different threads.
        /// </summary>
        private readonly object _gate = new object();
        private HttpListener _listener;
        private Thread _retry;
        /// <summary>
        /// Advanced on every successful bind and every Stop; each accept thread compares its own
        /// copy to tell whether its listener is still current.
        /// </summary>
        private int _generation;
        /// <summary>
        /// 0 until the first Start; Interlocked.Exchange turns it to 1, so routes are registered
        /// once even if Start runs twice.
        /// </summary>
        private int _registered;
        /// <summary>
        /// Volatile because the retry thread reads it without taking _gate.
        /// </summary>
        private volatile bool _stopping;

        public RestServer(HubSettings settings, IMusicBeeApi api, SynchronizationContext ui = null,
            PartyModeState party = null, ClientActivityRegistry clients = null)
        {
            // Settings are required; the party state and client registry below fall back to new
            // instances when omitted.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Api = api;
            UiContext = ui;
            Party = party ?? new PartyModeState();
            Clients = clients ?? new ClientActivityRegistry();
            // AccessControl gets the same Party instance, so party changes are seen by both.
            Access = new AccessControl(settings, Party);
            Broadcaster = new EventBroadcaster(settings);
        }

        public HubSettings Settings { get; }
        public IMusicBeeApi Api { get; }
        /// <summary>MusicBee's UI thread, where native queue edits run.</summary>
        public SynchronizationContext UiContext { get; }
        public PartyModeState Party { get; }
        public AccessControl Access { get; }
        public ClientActivityRegistry Clients { get; }
        public EventBroadcaster Broadcaster { get; }
        public RouteTable Routes { get; } = new RouteTable();
        public RateLimiter RateLimiter { get; } = new RateLimiter();
        public WebSocketTickets Tickets { get; } = new WebSocketTickets();
        public SacNonceBook SacNonces { get; } = new SacNonceBook();
        public CastReceiverAllowance CastAllowance { get; } = new CastReceiverAllowance();
        public CueTrackResolver CueResolver { get; } = new CueTrackResolver();
        public ActionJournal Journal { get; } = new ActionJournal();
        /// <summary>The MBX queue and Clouseau plugins when MusicBee has them loaded, else their stubs.</summary>
        public PluginDiscovery Plugins { get; } = new PluginDiscovery(message => Log.Debug("{Message}", message));
        /// <summary>The folder of zalrerio.json, where the hub's stores keep their files.</summary>
        public string DataFolder => string.IsNullOrEmpty(Settings.SettingsPath) ? null : Path.GetDirectoryName(Settings.SettingsPath);
        /// <summary>
        /// With no settings path, DataFolder is null and charms are looked for in "charms" under
        /// the process's current directory.
        /// </summary>
        public string CharmsFolder => Path.Combine(DataFolder ?? ".", "charms");
        public BindKind Kind { get; private set; }
        /// <summary>
        /// Read under the lock because Stop and TryBind replace the field.
        /// </summary>
        public bool IsListening { get { lock (_gate) return _listener != null && _listener.IsListening; } }

        /// <summary>Binds now, or keeps retrying in the background on RestRetrySchedule until Stop.</summary>
        public void Start()
        {
            // Routes are registered at the first start, so the hub can hand over its engine and stores first.
            if (Interlocked.Exchange(ref _registered, 1) == 0) RegisterRoutes();
            // Cleared so a Start after Stop can bind again.
            _stopping = false;
            // Start returns at once either way; on failure binding continues on a background
            // thread.
            if (TryBind()) return;
            Log.Warn("REST port {Port} not bound; retrying every {Ms} ms", Settings.RestPort, RestRetrySchedule.FastMs);
            _retry = new Thread(RetryLoop) { IsBackground = true, Name = "ZalreRio-REST-Retry" };
            _retry.Start();
        }

        public void Stop()
        {
            // Set before the listener is taken, so a bind that finishes afterwards sees it inside
            // the lock and closes its own listener.
            _stopping = true;
            HttpListener listener;
            // Advancing the generation makes work still tied to the old listener fail its currency
            // check.
            lock (_gate) { listener = _listener; _listener = null; _generation++; }
            // Closing makes GetContext in AcceptLoop throw, which ends that thread.
            try { listener?.Close(); } catch (Exception ex) { Log.Debug("Listener close: {Error}", ex.Message); }
        }

        public void Dispose() => Stop();

        private void RetryLoop()
        {
            // Starts at FastMs and switches to SlowMs once RestRetrySchedule says to back off.
            int delay = RestRetrySchedule.FastMs;
            for (int attempt = 1; !_stopping; attempt++)
            {
                Thread.Sleep(delay);
                // Checked again after the sleep, so a Stop during the wait ends the loop without
                // another bind.
                if (_stopping || TryBind()) return;
                if (RestRetrySchedule.Next(attempt) == RestRetryStep.BackOff)
                {
                    delay = RestRetrySchedule.SlowMs;
                    Log.Warn("REST port {Port} still not bound after {Attempts} attempts; retrying every {Ms} ms", Settings.RestPort, attempt, delay);
                }
            }
        }

        private bool TryBind()
        {
            int port = Settings.RestPort;
            // Each rung is a set of prefixes started together; the first rung that starts wins and
            // later rungs are not tried.
            foreach (var prefixes in ListenerBinding.Ladder(port))
            {
                var listener = new HttpListener();
                foreach (var prefix in prefixes) listener.Prefixes.Add(prefix);
                try { listener.Start(); }
                catch (Exception ex)
                {
                    Log.Debug("Bind {Prefix} failed: {Error}", prefixes[0], ex.Message);
                    // A rung that failed to start is closed before the next is tried.
                    try { listener.Close(); } catch (Exception) { }
                    continue;
                }
                int generation;
                lock (_gate)
                {
                    // Stop ran while this bind was in progress: the new listener is closed and
                    // true is returned so RetryLoop ends too.
                    if (_stopping) { listener.Close(); return true; }
                    _listener = listener;
                    // Pre-increment gives this listener a number different from every earlier one,
                    // including those Stop advanced.
                    generation = ++_generation;
                    // Classified from the first prefix of the winning rung; RefusePeer reads Kind
                    // for the remote switch.
                    Kind = ListenerBinding.Classify(prefixes[0]);
                }
                Log.Info("REST listening on port {Port}: {Bind}", port, ListenerBinding.Describe(Kind, port, Settings.AllowRemoteConnections));
                // The thread captures this listener and generation rather than the field, so it
                // serves only its own listener until that is closed.
                new Thread(() => AcceptLoop(listener, generation)) { IsBackground = true, Name = "ZalreRio-REST" }.Start();
                return true;
            }
            // False means no rung of the ladder could start.
            return false;
        }

        private void AcceptLoop(HttpListener listener, int generation)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed; that is how the loop ends.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // A failure while admitting one request is logged and the loop goes on to the
                // next.
                try { Accept(context, generation); }
                catch (Exception ex) { Log.Warn("Request accept failed: {Error}", ex.Message); }
            }
        }

        // ---- peer gate, bounded dispatch ----
        private void Accept(HttpListenerContext context, int generation)
        {
            var request = context.Request;
            var peer = request.RemoteEndPoint?.Address;
            // IPv4-mapped IPv6 addresses are turned into plain IPv4, so ban and profile rules
            // written for IPv4 still match.
            if (peer != null && peer.IsIPv4MappedToIPv6) peer = peer.MapToIPv4();
            // Loopback callers skip RefusePeer entirely.
            bool isLocal = request.IsLocal;
            string pathLower = GuestAccessSurface.Normalize(request.RawUrl);
            string refusal = isLocal ? null : RefusePeer(peer, request.HttpMethod, pathLower);
            if (refusal != null)
            {
                Log.Debug("Refused {Peer} {Path}: {Reason}", peer, pathLower, refusal);
                // "Banned" maps to CLIENT_BANNED, "Remote" to REMOTE_DISABLED and anything else
                // ("Denied") to ACCESS_PROFILE_DENIED, all with status 403.
                Finish(context, 403, refusal == "Banned" ? "CLIENT_BANNED" : refusal == "Remote" ? "REMOTE_DISABLED" : "ACCESS_PROFILE_DENIED",
                    refusal == "Banned" ? "This client is banned." : refusal == "Remote" ? "Remote connections are turned off." : "Client is not allowed.");
                return;
            }
            // The lease starts before dispatch so the busy path can complete it with 503.
            var lease = Clients.BeginHttp(peer, isLocal);
            // Given the work, the busy answer and a check that is true only while no Stop or
            // rebind has advanced the generation.
            _admission.TryDispatch(peer,
                () => Process(context, lease, isLocal, pathLower),
                () => { Finish(context, 503, "SERVER_BUSY", "The hub is busy; try again."); lease.Complete(503); },
                () => Volatile.Read(ref _generation) == generation);
        }

        /// <summary>Null when a non-loopback peer may go on; else "Remote", "Banned" or "Denied".</summary>
        internal string RefusePeer(IPAddress peer, string method, string pathLower)
        {
            // Order matters: the remote switch comes first, then the ban list, then admission. A
            // Denied admission can still be lifted by a party exempt path or the cast allowance;
            // for example, a denied peer reaching a party exempt path while a party is active gets
            // null.
            if (ListenerBinding.ServesRemoteCallers(Kind) && !Settings.AllowRemoteConnections) return "Remote";
            if (ClientAccessRules.DescribeLegacy(Settings, peer, false) == "Banned") return "Banned";
            if (AccessProfilePolicy.Admit(Settings, peer, false, Party.IsActive) != ClientAdmission.Denied) return null;
            if (Party.IsActive && PartySurface.IsExemptDuringParty(pathLower)) return null;
            if (CastAllowance.AllowsDespiteAdmission(Settings, peer, method, pathLower)) return null;
            return "Denied";
        }

        private static void Finish(HttpListenerContext context, int status, string code, string message)
        {
            // Errors are swallowed because the client may already be gone; the response is closed
            // in any case.
            try { ResponseHelper.SendError(context.Response, status, code, message); }
            catch (Exception) { }
            try { context.Response.Close(); } catch (Exception) { }
        }

        private void Process(HttpListenerContext context, ClientActivityLease lease, bool isLocal, string pathLower)
        {
            var request = context.Request;
            var response = context.Response;
            // Counters and lease go up before the pipeline and are settled in finally, so every
            // admitted request is counted exactly once.
            lease.Start();
            Interlocked.Increment(ref InstrumentationCounters.HttpInFlightRequests);
            Interlocked.Increment(ref InstrumentationCounters.HttpTotalRequests);
            ClientRequestActivity.Attach(request, response, lease, Clients);
            lease.Describe(request.HttpMethod, request.Url.AbsolutePath);
            bool upgraded = false;
            // The budget is disposed only after the finally block has closed the response.
            using (var budget = _bodies.Open(isLocal))
            {
                RequestBody.Attach(request, budget);
                try { upgraded = Pipeline(context, isLocal, pathLower); }
                catch (RequestBodyException ex) { TrySendError(response, ex.StatusCode, ex.Code ?? "INVALID_REQUEST", ex.Message); }
                catch (HttpListenerException) { }
                catch (IOException) { }
                catch (Exception ex)
                {
                    Log.Error("{Method} {Path} failed: {Error}", request.HttpMethod, pathLower, ex.ToString());
                    TrySendError(response, 500, "INTERNAL_ERROR", "Internal server error");
                }
                finally
                {
                    // After an upgrade, 101 is recorded and the response is left open for the
                    // broadcaster; otherwise the response is closed here.
                    int status = upgraded ? 101 : response.StatusCode;
                    if (!upgraded) try { response.Close(); } catch (Exception) { }
                    lease.Complete(status);
                    // Every status of 400 or more counts as an error, including refusals sent by
                    // the gates.
                    if (status >= 400) Interlocked.Increment(ref InstrumentationCounters.HttpTotalErrors);
                    Interlocked.Decrement(ref InstrumentationCounters.HttpInFlightRequests);
                }
            }
        }

        private static void TrySendError(HttpListenerResponse response, int status, string code, string message)
        {
            try { ResponseHelper.SendError(response, status, code, message); } catch (Exception) { }
        }

        /// <summary>The pipeline of one admitted request; true when it became a WebSocket.</summary>
        private bool Pipeline(HttpListenerContext context, bool isLocal, string pathLower)
        {
            var request = context.Request;
            var response = context.Response;
            string method = request.HttpMethod;
            string routePath = request.Url.AbsolutePath;
            // Needs the trailing slash: "/api/v1/queue/next" becomes "/queue/next", while
            // "/api/v1" alone is left as it is.
            if (routePath.StartsWith(VersionPrefix + "/", StringComparison.OrdinalIgnoreCase)) routePath = routePath.Substring(VersionPrefix.Length);

            // Kill switches.
            if (IsSwitchedOff(pathLower)) { ResponseHelper.SendNotFound(response, routePath); return false; }

            // Origin.
            string origin = request.Headers["Origin"];
            // Holds the origin to echo back, or null when it is absent or not allowed.
            string allowed = OriginBoundary.IsOriginAllowed(origin, Settings.AllowRemoteConnections, Environment.MachineName.ToLowerInvariant()) ? origin : null;
            if (allowed != null)
            {
                response.AppendHeader("Access-Control-Allow-Origin", allowed);
                response.AppendHeader("Vary", "Origin");
            }
            // A refused origin is answered 403 before any credential is checked.
            if (OriginBoundary.IsEnforcedMethod(method) && OriginBoundary.IsDisallowed(origin, allowed))
            {
                ResponseHelper.SendError(response, 403, "ORIGIN_REFUSED", "Requests from this origin are not allowed.");
                return false;
            }
            // Preflight is answered 204 before authentication and returns false, so Process closes
            // it.
            if (method == "OPTIONS")
            {
                response.AppendHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                response.AppendHeader("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Api-Key, X-Party-PIN, X-ZalreRio-Ticket, X-ZalreRio-Verb, " + SacMac.HeaderName);
                response.StatusCode = 204;
                return false;
            }

            // Runs before route lookup, so a path with no route can still be met by a challenge
            // rather than a 404.
            if (!Authenticate(request, response, isLocal, pathLower)) return false;

            // WebSocket upgrade.
            if (pathLower == "/ws" && method == "GET")
            {
                if (!EventBroadcaster.IsUpgrade(request)) { ResponseHelper.SendError(response, 400, "NOT_WEBSOCKET", "GET /ws needs a WebSocket upgrade."); return false; }
                var socketLease = Clients.BeginWebSocket(request.RemoteEndPoint?.Address, isLocal);
                Broadcaster.AcceptAsync(context, socketLease);
                // True tells Process not to close the response; the socket has its own client
                // lease.
                return true;
            }

            // Route lookup.
            ProfileAction action;
            Action<HttpListenerRequest, HttpListenerResponse> handler;
            // Static routes are tried first, so a static route shadows a dynamic pattern for the
            // same path.
            if (Routes.TryGetStaticRoute(routePath, method, out var route))
            {
                action = route.ProfileAction;
                handler = route.Handler;
            }
            else if (Routes.TryGetDynamicRoute(routePath, method, out var dynamicRoute, out var parameter))
            {
                action = dynamicRoute.ProfileAction;
                // Binds the captured parameter, so the handler keeps the request-response
                // signature of static routes.
                handler = (req, res) => dynamicRoute.Handler(parameter, req, res);
            }
            else
            {
                ResponseHelper.SendNotFound(response, routePath);
                return false;
            }

            // A false result ends the request with whatever the gate wrote.
            if (!ProfileRequestGate.Check(Settings, Party, Access, request, response, action, CastAllowance)) return false;

            bool refused = false;
            CheckScopes(request, response, pathLower, isLocal, ref refused);
            if (refused) return false;

            if (!CheckSac(request, response, isLocal, pathLower)) return false;

            // The handler writes the response itself; false lets Process close it.
            handler(request, response);
            return false;
        }

        private bool IsSwitchedOff(string pathLower)
        {
            // Matches the prefix exactly or followed by a slash: "/stream/5" is under "/stream",
            // "/streaming" is not.
            bool under(string prefix) => pathLower == prefix || pathLower.StartsWith(prefix + "/", StringComparison.Ordinal);
            // Each setting hides its own subtree; app restart hides only the exact exit and
            // restart routes.
            return (Settings.ApiDisablePartyMode && (under("/partymode") || under("/pages/partymode")))
                || (Settings.DisableStreaming && under("/stream"))
                || (Settings.DisableMedia && under("/media"))
                || (Settings.DisableAppRestart && (pathLower == SacGate.ExitRoute || pathLower == SacGate.RestartRoute))
                || (Settings.RemoteAppApiDisabled && under("/remoteapp/rdp"));
        }

        // ---- Basic auth and API keys ----
        private bool Authenticate(HttpListenerRequest request, HttpListenerResponse response, bool isLocal, string pathLower)
        {
            // The key may come from either header; a null result means no configured key matched.
            var key = ApiKeyEvaluator.Match(
                ApiKeyEvaluator.Presented(request.Headers["X-Api-Key"], request.Headers["Authorization"]), Settings.ApiKeys);
            bool wsRestricted = WebSocketAuthRules.Resolve(Settings) == WebSocketAuthMode.Restricted;
            bool pairingArmed = false;
            // Set true by the pairing implementation only while Pairing is armed at the current
            // time; before route registration Pairing is null and this stays false.
            IsPairingArmed(ref pairingArmed);
            // Because of &&, a ticket is redeemed only for a non-local request to "/ws", so other
            // requests leave tickets untouched.
            var decision = BasicAuthEvaluator.Evaluate(
                Settings.IsBasicAuthEffective, isLocal, pathLower, Party.IsActive,
                request.Headers["Authorization"], Settings.BasicAuthPasswordHash,
                SacRequestGate.HasHeader(request), pairingArmed,
                Settings.IsApiKeyEffective, key != null, wsRestricted,
                pathLower == "/ws" && !isLocal && Tickets.Redeem(request.QueryString["ticket"], DateTimeOffset.UtcNow),
                CastAllowance.Allows(request.RemoteEndPoint?.Address, request.HttpMethod, pathLower));
            // Only Challenge ends here, with a 401 and a Basic challenge header; every other
            // decision goes on.
            if (decision == AuthDecision.Challenge)
            {
                response.AppendHeader("WWW-Authenticate", "Basic realm=\"ZalreRio\"");
                ResponseHelper.SendError(response, 401, "AUTH_REQUIRED", "Authentication required.");
                return false;
            }
            // Without a key, authentication passed by other means and no key capability applies.
            if (key == null) return true;
            // Kept on the request for later stages to read.
            ApiKeyContext.Remember(request, key);
            // A write route needs a read-write key and an execute route needs the Execute
            // capability; any other route passes with any matching key.
            var needed = ReadOnlyKeyRoutes.RequiredAccess(request.HttpMethod, pathLower);
            if (needed == ApiKeyRouteAccess.Write && !key.Allows(ApiKeyCapability.ReadWrite))
            {
                ResponseHelper.SendError(response, 403, "API_KEY_READ_ONLY", "This API key is read-only.");
                return false;
            }
            if (needed == ApiKeyRouteAccess.Execute && !key.Allows(ApiKeyCapability.Execute))
            {
                ResponseHelper.SendError(response, 403, "API_KEY_NO_EXECUTE", "This API key may not run programs.");
                return false;
            }
            return true;
        }

        // ---- SAC on the gated routes whose handlers do not verify a signed body ----
        private bool CheckSac(HttpListenerRequest request, HttpListenerResponse response, bool isLocal, string pathLower)
        {
            // Local callers, routes outside SacGate's set, and the queue projection and cast
            // status routes pass without a signature.
            if (isLocal || !SacGate.IsGatedRoute(pathLower)
                || pathLower == SacGate.QueueProjectionRoute || pathLower == SacGate.CastStatusRoute)
                return true;
            var decision = SacRequestGate.Evaluate(request, Settings.HubId, SacNonces);
            if (decision == SacDecision.Valid) return true;
            // Required answers 401; NotPaired answers 403 with the required code; any other
            // failure answers 403 with the invalid code.
            if (decision == SacDecision.Required)
                ResponseHelper.SendError(response, 401, SacGate.RequiredCode, "This route needs the paired Shell's signature.");
            else
                ResponseHelper.SendError(response, 403, decision == SacDecision.NotPaired ? SacGate.RequiredCode : SacGate.InvalidCode,
                    decision == SacDecision.NotPaired ? "No Shell is paired with this hub." : "The request signature is not valid.");
            return false;
        }

        // ---- WebSocket tickets: POST /ws/ticket ----
        private void MintTicket(HttpListenerRequest request, HttpListenerResponse response)
        {
            var ticket = Tickets.Mint(DateTimeOffset.UtcNow);
            // Mint returns null when too many tickets are outstanding, which is answered 503.
            if (ticket == null) { ResponseHelper.SendError(response, 503, "TICKETS_EXHAUSTED", "Too many tickets outstanding; try again."); return; }
            // The reply carries the ticket, its lifetime and the "/ws" URL to connect with.
            ResponseHelper.SendSuccess(response, new { ticket, expiresInSeconds = WebSocketTickets.LifetimeSeconds, url = "/ws?ticket=" + ticket });
        }

        private void RegisterRoutes()
        {
            Routes.Post("/ws/ticket", MintTicket, ProfileAction.Read);
            RegisterQueueRoutes();
            RegisterNowPlayingRoutes();
            RegisterAutoQRoutes();
            RegisterStationsRoutes();
            RegisterProgramsRoutes();
            RegisterInfluenceRoutes();
            RegisterBanlistRoutes();
            RegisterShuffleRoutes();
            RegisterMediaRoutes();
            RegisterDiagRoutes();
            RegisterListenHereRoutes();
            RegisterCharmCapabilitiesRoutes();
            RegisterCharmPagesRoutes();
            RegisterCharmStoreRoutes();
            RegisterCharmRegisterRoutes();
            RegisterCustomFieldsRoutes();
            RegisterDeviceThemeRoutes();
            // Also creates Pairing, which IsPairingArmed reads.
            RegisterSacPairRoutes();
            RegisterProxyRoutes();
            RegisterSearchHistoryRoutes();
            RegisterSearchRoutes();
            RegisterUndoRoutes();
            RegisterActionsRoutes();
            RegisterSyncRoutes();
            RegisterSettingsRoutes();
            RegisterPendingRoutes();
            RegisterMBSyncRoutes();
            RegisterDebugRoutes();
            RegisterSystemRoutes();
        }

        /// <summary>
        /// A partial method with no implementation is removed by the language, along with its call
        /// in RegisterRoutes.
        /// </summary>
        partial void RegisterQueueRoutes();
        partial void RegisterNowPlayingRoutes();
        partial void RegisterAutoQRoutes();
        partial void RegisterStationsRoutes();
        partial void RegisterProgramsRoutes();
        partial void RegisterInfluenceRoutes();
        partial void RegisterBanlistRoutes();
        partial void RegisterShuffleRoutes();
        partial void RegisterMediaRoutes();
        partial void RegisterDiagRoutes();
        partial void RegisterListenHereRoutes();
        partial void RegisterCharmCapabilitiesRoutes();
        partial void RegisterCharmPagesRoutes();
        partial void RegisterCharmStoreRoutes();
        partial void RegisterCharmRegisterRoutes();
        partial void RegisterCustomFieldsRoutes();
        partial void RegisterDeviceThemeRoutes();
        partial void RegisterSacPairRoutes();
        partial void RegisterProxyRoutes();
        partial void RegisterSearchHistoryRoutes();
        partial void RegisterSearchRoutes();
        partial void RegisterUndoRoutes();
        partial void RegisterActionsRoutes();
        partial void RegisterSyncRoutes();
        partial void RegisterSettingsRoutes();
        partial void RegisterPendingRoutes();
        partial void RegisterMBSyncRoutes();
        partial void RegisterDebugRoutes();
        partial void RegisterSystemRoutes();
        /// <summary>Hands a two-group Pattern's "first/rest" parameter on as its two parts.</summary>
        private static void Split(string joined, Action<string, string> call)
        {
            // Splits at the first slash, so "a/b/c" gives "a" and "b/c"; joined must contain a
            // slash.
            int slash = joined.IndexOf('/');
            call(joined.Substring(0, slash), joined.Substring(slash + 1));
        }

        /// <summary>
        /// Both hooks use ref parameters because partial methods must return void; their callers
        /// start the flags at false.
        /// </summary>
        partial void IsPairingArmed(ref bool armed);
        partial void CheckScopes(HttpListenerRequest request, HttpListenerResponse response, string pathLower, bool isLocal, ref bool refused);
    }
}
