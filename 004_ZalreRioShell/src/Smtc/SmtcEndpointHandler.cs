using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;
using SsdpCore;

namespace ZalreRio.Shell.Smtc;

/// <summary>
/// Handles REST API endpoints for SMTC endpoint discovery, target switching,
/// server-side toasts, and MusicBee app launch on the ShellServer at a
/// configurable port.
///
/// Endpoints:
///   GET  /meta/ping              — reachability + identity
///   GET  /meta/smtc/target       — current bridge target
///   POST /meta/smtc/target       — switch bridge target
///   GET  /meta/app/start         — probe: is MusicBee launchable? (gate for MBXR's start control)
///   POST /meta/app/start         — launch MusicBee on this machine, or focus it
///   POST /meta/app/exit          — close the Shell
///   GET  /meta/smtc/apps         — cached discovery of local plugin instances
///   POST /meta/smtc/apps/refresh — force discovery
///   POST /meta/notify            — a plugin asking for a toast or a grant prompt
/// </summary>
internal sealed class SmtcEndpointHandler
{
	private static readonly Logger _log = ShellLog.GetLogger("SmtcEndpoints");
	private readonly ShellConfig _config;
	private readonly BridgeHost _bridge;
	private readonly RemoteStartRules _startRules = new();
	// Cached discovery results — populated on first /meta/smtc/apps
	// request and only updated by /meta/smtc/apps/refresh.
	private List<EndpointInfo>? _cached;
	private readonly object _cacheLock = new();
	// Shared by all discovery probes — one handler means one connection pool.
	private static readonly HttpClient _probeClient = new() { Timeout = TimeSpan.FromSeconds(3) };

	/// <summary>
	/// Searching by this device type, not the root device, keeps unrelated UPnP devices from
	/// answering.
	/// </summary>
	private const string ZalreRioDeviceType = "urn:dorvelor-com:device:ZalreRio:1";

	internal static readonly JsonSerializerOptions WriteOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	/// <summary>
	/// Remembers the timestamps the notify authenticator has already accepted.
	/// Owned here, not rebuilt per request, because replay protection is the
	/// whole point of the book.
	/// </summary>
	internal PRIVIVIK.SacNonceBook SacNonces { get; } = new();

	// Refuses a target switch while casting.
	private readonly ZalreRio.Shell.Cast.CastSwitchGuard _castGuard;

	// The service name this Shell reports on /meta/ping.
	internal const string ShellService = "ZalreRio.Shell";

	public SmtcEndpointHandler(ShellConfig config, BridgeHost bridge, Func<ZalreRio.Shell.Cast.CastHost?> cast)
	{
		_config = config;
		_bridge = bridge;
		_castGuard = ZalreRio.Shell.Cast.CastSwitchGuard.Over(cast, () => bridge, config);
	}

	/// <summary>GET /meta/ping — reachability beacon + identity for the SMTC port.</summary>
	public void HandleMetaPing(HttpListenerResponse response)
	{
		SendJson(response, 200, new Dictionary<string, object?>
		{
			["status"] = "ok",
			["service"] = ShellService,
			["version"] = ShellVersion(),
			["restPort"] = _config.Port,
			["nodeId"] = GenerateNodeId(_config.Port),
			["name"] = Environment.MachineName,
		});
	}

	// The Shell assembly's version.
	private static string ShellVersion()
	{
		try
		{
			var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			return v is null ? "unknown" : v.ToString();
		}
		catch
		{
			// ALLOW-EMPTY-CATCH: version is diagnostic; never fail the ping over it.
			return "unknown";
		}
	}

	/// <summary>GET /meta/smtc/target — current bridge target</summary>
	public void HandleGetTarget(HttpListenerResponse response)
	{
		SendJson(response, 200, new Dictionary<string, object?>
		{
			["target"] = _bridge.CurrentTarget,
			["state"] = _bridge.CurrentState,
			["controller"] = new Dictionary<string, object?>
			{
				["nodeId"] = GenerateNodeId(_config.Port),
				["name"] = Environment.MachineName,
				["restPort"] = _config.Port,
			}
		});
	}

	/// <summary>
	/// POST /meta/smtc/target — switch bridge target to another ZalreRio instance.
	///
	/// Candidates are genuine ZalreRio *plugins*, never arbitrary listeners: the
	/// unauthenticated localhost API may not aim the SMTC Bridge at an
	/// arbitrary host. The probe is /system/capabilities and it must
	/// advertise "rest-api". Any other HTTP service fails it and is refused
	/// with 422. Matches what discovery reports, so /meta/smtc/apps and this
	/// endpoint can never disagree about what an ZalreRio is.
	/// </summary>
	public void HandleSetTarget(HttpListenerRequest request, HttpListenerResponse response)
	{
		try
		{
			var body = ReadBody(request);
			if (body is null)
			{
				// ReadBody returns null both for no body and for an oversized one; HasEntityBody
				// is what tells the 400 from the 413 apart.
				if (!request.HasEntityBody)
				{
					_log.Warn("/meta/smtc/target 400: body required");
					SendError(response, 400, "BAD_REQUEST", "Request body required");
				}
				else
				{
					_log.Warn("/meta/smtc/target 413: body too large (see ReadBody log)");
					SendError(response, 413, "BODY_TOO_LARGE", "Request body exceeds size limit");
				}
				return;
			}

			var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;

			if (!root.TryGetProperty("target", out var targetElem) || string.IsNullOrWhiteSpace(targetElem.GetString()))
			{
				_log.Warn("/meta/smtc/target 400: target field missing or empty");
				SendError(response, 400, "MISSING_FIELD", "target is required (host:port)");
				return;
			}

			var target = targetElem.GetString()!;
			// The last colon splits host from port so a bracketed IPv6 literal works: "[::1]:8080"
			// gives host "[::1]" and port 8080. The brackets stay on the host, which the probe URL
			// needs. A position of 0 (":8080") means an empty host and is refused like a missing
			// colon.
			var lastColon2 = target.LastIndexOf(':');

			if (lastColon2 <= 0 || !int.TryParse(target.Substring(lastColon2 + 1), out var targetPort) || targetPort <= 0)
			{
				var portHint = target.Count(c => c == ':') > 1 && !target.StartsWith('[')
					? "target must be host:port (IPv6 literals require brackets, e.g. [::1]:8080)"
					: "target must be host:port";
				_log.Warn("/meta/smtc/target 400: invalid target shape ({Target})", target);
				SendError(response, 400, "INVALID_TARGET", portHint);
				return;
			}

			var targetHost = target.Substring(0, lastColon2);

			// Switching the target while casting is refused.
			if (_castGuard.Refuses(targetHost, targetPort, out var castSpeaker))
			{
				_log.Info("/meta/smtc/target 409: casting to {Speaker}, switch to {Target} refused", castSpeaker, target);
				SendError(response, 409, "CASTING", ZalreRio.Shell.Cast.CastSwitchRules.RefusalMessage(castSpeaker));
				return;
			}

			if (!ProbeIsZalreRioPlugin(targetHost, targetPort))
			{
				_log.Warn("/meta/smtc/target 422: probe failed for {Target}", target);
				SendError(response, 422, "TARGET_UNREACHABLE", "No ZalreRio plugin responded at " + target);
				return;
			}

			// Probe and switch are not atomic: this re-asks, so a cast
			// that began during the probe still refuses the switch.
			if (_castGuard.Refuses(targetHost, targetPort, out castSpeaker))
			{
				_log.Info("/meta/smtc/target 409: casting to {Speaker} began during the probe, switch to {Target} refused", castSpeaker, target);
				SendError(response, 409, "CASTING", ZalreRio.Shell.Cast.CastSwitchRules.RefusalMessage(castSpeaker));
				return;
			}

			_bridge.SwitchTarget(targetHost, targetPort);
			SendJson(response, 200, new Dictionary<string, object?>
			{
				["ok"] = true,
				["target"] = target
			});
		}
		catch (JsonException ex)
		{
			_log.Warn("/meta/smtc/target 400 (invalid JSON): {Error}", ex.Message);
			SendError(response, 400, "INVALID_JSON", "Request body must be valid JSON");
		}
	}

	// True only when the host answers /system/capabilities with "rest-api".
	private static bool ProbeIsZalreRioPlugin(string host, int port)
	{
		try
		{
			var url = $"http://{host}:{port}/system/capabilities";
			// Blocks the request thread until the probe answers, for up to the shared client's 3 s
			// timeout. A non-array "capabilities" or a non-string entry throws and lands in the
			// catch as false.
			using var doc = JsonDocument.Parse(_probeClient.GetStringAsync(url).GetAwaiter().GetResult());
			var root = doc.RootElement;
			if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
				root = dataEl;

			if (!root.TryGetProperty("capabilities", out var capsArr))
				return false;

			foreach (var cap in capsArr.EnumerateArray())
			{
				if (cap.GetString() == "rest-api")
					return true;
			}

			return false;
		}
		catch
		{
			// ALLOW-EMPTY-CATCH: any probe failure means "not an ZalreRio plugin".
			return false;
		}
	}

	/// <summary>
	/// GET /meta/smtc/apps — cached endpoint list. Calls DiscoverEndpoints
	/// on first invocation and caches; the miniapp's polling won't keep
	/// adding SSDP traffic to the LAN. Use /meta/smtc/apps/refresh to
	/// force a rescan.
	/// </summary>
	public void HandleGetEndpoints(HttpListenerResponse response)
	{
		List<EndpointInfo>? snapshot;
		// Discovery runs outside the lock so a slow SSDP scan never holds it. Two first callers
		// may both scan. "??=" keeps whichever list was stored first, including one a concurrent
		// refresh stored, so every caller sees the same cached list.
		lock (_cacheLock)
			snapshot = _cached;
		if (snapshot is null)
		{
			var fresh = DiscoverEndpoints();
			lock (_cacheLock)
			{
				_cached ??= fresh;
				snapshot = _cached;
			}
		}
		SendEndpointList(snapshot, response);
	}

	/// <summary>
	/// POST /meta/smtc/apps/refresh — same shape as /meta/smtc/apps but
	/// always rescans. Replaces the cache.
	/// </summary>
	public void HandleRefreshEndpoints(HttpListenerResponse response)
	{
		var fresh = DiscoverEndpoints();
		// Unconditional replace: a refresh always wins over the cached list.
		lock (_cacheLock)
			_cached = fresh;
		SendEndpointList(fresh, response);
	}

	/// <summary>
	/// POST /meta/notify — a plugin asking this Shell to show a notification
	/// on its behalf.
	///
	/// What the body is worth is decided by <see cref="NotifyGate"/>, called
	/// with the X-MBX-MAC header and the local secret. A "grant-prompt" kind
	/// asks the user and answers with a signed result; every other kind is
	/// logged and shown as a warning toast.
	/// </summary>
	public void HandleNotify(HttpListenerRequest request, HttpListenerResponse response)
	{
		try
		{
			var bytes = ReadBodyBytes(request);

			// A secret file that cannot be read is the same answer as no
			// secret, but it is not a thing to do silently.
			byte[]? sac = null;
			try
			{
				ZalreRio.Shell.Sac.ShellSacSecret.TryCurrent(_config, out sac);
			}
			catch (Exception ex)
			{
				_log.Warn("SAC secret could not be read; treating this Shell as unpaired: {Error}", ex.Message);
			}

			var decision = NotifyGate.Decide(
				bytes,
				request.IsLocal,
				request.Headers[PRIVIVIK.SacMac.HeaderName],
				sac,
				SacNonces,
				System.DateTimeOffset.UtcNow);

			if (!decision.Allow)
			{
				_log.Warn(
					"/meta/notify {Status}: {Code} from {Peer} — {Message}",
					decision.StatusCode,
					decision.ErrorCode,
					request.RemoteEndPoint?.Address?.ToString() ?? "(unknown peer)",
					decision.Message);
				SendError(response, decision.StatusCode, decision.ErrorCode, decision.Message);
				return;
			}

			// The warning goes only to the log; the response body never carries it.
			if (decision.Warning is not null)
				_log.Warn("/meta/notify from {Peer}: {Warning}", request.RemoteEndPoint?.Address?.ToString() ?? "(unknown peer)", decision.Warning);

			PRIVIVIK.NotifyPayload.TryParse(NotifyGate.BodyText(bytes), out var payload);

			// A grant prompt waits for the user's answer and replies with a signed result.
			if (payload.Kind == "grant-prompt")
			{
				HandleGrantPrompt(payload, response, sac);
				return;
			}

			_log.Warn("/meta/notify {Kind}: {Message}", payload.Kind, payload.Message);

			// An empty message falls back to a port-conflict text built from the payload's port.
			var text = string.IsNullOrEmpty(payload.Message)
				? $"ZalreRio: port {payload.Port} conflict"
				: payload.Message;

			try
			{
				Toasted.ToastManager.Instance.ShowWarning(text, "ZalreRio");
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: a toast that cannot be shown must not fail the request.
			}
			SendJson(response, 200, new { status = "ok" });
		}
		catch (Exception ex)
		{
			_log.Warn("/meta/notify failed: {Error}", ex.Message);
			try
			{
				SendError(response, 500, "INTERNAL_ERROR", "notify failed");
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: best-effort 500; connection or stream torn down.
			}
		}
	}

	// Shows the grant prompt and waits for the answer until the clamped
	// timeout; no answer reads as "not-now".
	private void HandleGrantPrompt(PRIVIVIK.NotifyPayload payload, HttpListenerResponse response, byte[]? secret)
	{
		// 0 until the prompt is settled, then 1. Every writer of answer/reason must win the
		// CompareExchange on it first.
		var settled = 0;
		var answer = "not-now";
		var reason = "timeout";
		var answered = new System.Threading.ManualResetEventSlim(false);

		void AnswerOnce(string value, string why)
		{
			if (Interlocked.CompareExchange(ref settled, 1, 0) != 0)
				return; // first resolution wins; the rest are no-ops

			answer = value;
			reason = why;

			// A dismiss or press racing the timer can land after Wait has
			// already disposed the event.
			try
			{
				answered.Set();
			}
			catch (ObjectDisposedException)
			{
				// ALLOW-EMPTY-CATCH: a race settled the ask after Wait disposed the event.
			}
		}

		// The clamped value is used both as the toast duration and as the base of the wait, so the
		// two stay in step.
		var timeoutMs = NotifyGate.ClampTimeout(payload.TimeoutMs);

		var toast = new Toasted.ToastMessage
		{
			Title = GrantPromptCopy.Title(payload.Tier),
			Message = GrantPromptCopy.Body(payload.CharmLabel, payload.CharmId, payload.Agreeing, payload.CapabilityName, payload.Target, payload.Rationale),
			Type = Toasted.ToastType.Warning,
			Priority = Toasted.ToastPriority.High,
			Duration = timeoutMs,
			Buttons = GrantPromptCopy.Buttons(() => AnswerOnce("not-now", "declined"), () => AnswerOnce("trust", "trusted")),
			// Dismiss without a button press (timer or X) is the safe side: not now.
			OnDismiss = () => AnswerOnce("not-now", "dismissed")
		};

		_log.Info("Grant prompt: {CharmId} ({Tier}) wants {Capability}", payload.CharmId, payload.Tier, payload.Capability);

		var immediate = false;
		try
		{
			immediate = Toasted.ToastManager.Instance.TryShowImmediate(toast);
		}
		catch (System.Exception ex)
		{
			_log.Warn("Grant prompt could not be shown: {Error}", ex.Message);
		}

		if (!immediate)
		{
			_log.Warn(
				"Grant prompt for {CharmId} on {Capability}: nothing could show it (no Shell window, or the toast surface is full)",
				payload.CharmId,
				payload.Capability);

			// The caller still gets a signed answer, "not-asked", rather than a wait; no toast
			// exists, so no callback can settle it.
			SendJson(response, 200, NotifyGate.SignedAnswer(secret, payload.Nonce, "not-asked", "not-shown"));
			// Disposed here because this path never reaches the Wait below.
			answered.Dispose();
			return;
		}

		// The extra second gives the toast's own timer, which runs for the same timeoutMs, time to
		// report its dismissal. Otherwise the answer would read "timeout" only after that grace.
		answered.Wait(timeoutMs + 1000);

		// Win the race against a dismiss that lands just after the wait ends.
		Interlocked.Exchange(ref settled, 1);
		answered.Dispose();

		_log.Info("Grant prompt for {CharmId} on {Capability}: {Answer} ({Reason})", payload.CharmId, payload.Capability, answer, reason);

		SendJson(response, 200, NotifyGate.SignedAnswer(secret, payload.Nonce, answer, reason));
	}

	/// <summary>
	/// GET /meta/app/start — probe: can POST /meta/app/start be expected to
	/// find something to do? The MBXR plugin uses this to decide whether a
	/// "Start MusicBee" control may be offered.
	///
	/// Answers 200 with { applicable, canStart, reason }. "Can start" is
	/// on when remote start is allowed OR the caller is loopback, AND a
	/// MusicBee installation is present.
	/// </summary>
	public void HandleGetAppStart(HttpListenerRequest request, HttpListenerResponse response)
	{
		try
		{
			var isLoopback = request.IsLocal;
			var allowRemote = ReadAllowRemoteStart();
			var installed = MusicBeeLauncher.IsInstalledLocally;
			var canStart = RemoteStartRules.CanStart(allowRemote, isLoopback, installed);
			// Loopback or an allowed remote caller that still cannot start means only the
			// installation is missing, so "remote start disabled" is reported only when the gate
			// itself is shut.
			var reason = canStart
				? "ok"
				: (!isLoopback && !allowRemote)
					? "remote start disabled"
					: "no local musicbee";

			_log.Debug("GET /meta/app/start -> canStart={CanStart} ({Reason}; local={Local} allowed={Allowed} installed={Installed})", canStart, reason, isLoopback, allowRemote, installed);
			SendJson(response, 200, new
			{
				applicable = true,
				canStart,
				reason
			});
		}
		catch (Exception ex)
		{
			// A probe must not throw out of the handler.
			// Answer honestly: applicable (the route exists), but not now.
			_log.Warn("GET /meta/app/start failed, answering canStart=false: {Error}", ex.Message);
			try
			{
				SendJson(response, 200, new { applicable = true, canStart = false, reason = "probe failed" });
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: the connection may already be gone; nothing to do.
			}
		}
	}

	/// <summary>
	/// POST /meta/app/start — open MusicBee here, or focus it if it is already
	/// running (see <see cref="MusicBeeLauncher"/>).
	///
	/// Gate: 403 unless remote start is allowed (plugin config
	/// allowRemoteStart) OR the caller is loopback. 404 when no MusicBee
	/// installation exists on this machine. 429 while a start is in flight.
	/// 200 { ok:true, status:"launched" } when it launched; 200 { ok:true,
	/// status:"alreadyRunning" } when it was already up and was focused.
	/// </summary>
	public void HandleAppStart(HttpListenerRequest request, HttpListenerResponse response)
	{
		try
		{
			var isLoopback = request.IsLocal;
			var allowRemote = ReadAllowRemoteStart();
			var installed = MusicBeeLauncher.IsInstalledLocally;
			// Read before the gate, so the body is consumed even when the request is then refused.
			var minimized = WantsMinimized(request);

			switch (_startRules.TryBeginStart(allowRemote, isLoopback, installed))
			{
			case RemoteStartVerdict.Disabled:
				_log.Warn("POST /meta/app/start 403: remote start is off (caller {Caller})", request.RemoteEndPoint?.Address);
				SendError(response, 403, "REMOTE_START_DISABLED", "remote start is disabled in this instance's plugin settings");
				return;

			case RemoteStartVerdict.NoLocalMusicBee:
				_log.Warn("POST /meta/app/start 404: no MusicBee installation detected");
				SendError(response, 404, "NO_LOCAL_MUSICBEE", "no MusicBee installation was found on this machine");
				return;

			case RemoteStartVerdict.InFlight:
				_log.Info("POST /meta/app/start 429: a start is already in flight");
				SendError(response, 429, "START_IN_FLIGHT", "a start is already in progress; retry shortly");
				return;
			}

			// OpenOrFocus, not Open: a MusicBee that is already up is focused.
			var result = MusicBeeLauncher.OpenOrFocus(false, minimized);

			MusicBeeLaunchFeedback.Report(result, false);

			switch (result.Status)
			{
			case LaunchResult.Launched:
				_log.Info("POST /meta/app/start: launched MusicBee{How} for {Caller}", minimized ? " minimized" : "", request.RemoteEndPoint?.Address);
				SendJson(response, 200, new { ok = true, status = "launched", minimized });
				break;

			case LaunchResult.AlreadyRunning:
				// Focused, not started: say so. The in-flight flag set above
				// has nothing to guard any longer.
				_startRules.ClearInFlight();
				_log.Info("POST /meta/app/start: MusicBee was already running");
				SendJson(response, 200, new { ok = true, status = "alreadyRunning" });
				break;

			case LaunchResult.NotFound:
				_startRules.ClearInFlight();
				_log.Warn("POST /meta/app/start 404: launcher found no installation");
				SendError(response, 404, "NO_LOCAL_MUSICBEE", "no MusicBee installation was found on this machine");
				break;

			default:
				_startRules.ClearInFlight();
				_log.Error("POST /meta/app/start 500: launch failed");
				SendJson(response, 500, StartFailureBody(result));
				break;
			}
		}
		catch (Exception ex)
		{
			_startRules.ClearInFlight(); // never wedge the gate behind a throw
			_log.Error(ex, "POST /meta/app/start threw");
			try
			{
				SendError(response, 500, "START_FAILED", "starting MusicBee failed");
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: the connection may already be gone; nothing to do.
			}
		}
	}

	/// <summary>
	/// POST /meta/app/exit — close the Shell on this machine.
	///
	/// A loopback caller is always allowed; a remote caller only when the
	/// allowRemoteExit plugin setting is on.
	/// </summary>
	public void HandleAppExit(HttpListenerRequest request, HttpListenerResponse response)
	{
		try
		{
			var isLoopback = request.IsLocal;
			// Loopback needs no setting; a remote caller needs allowRemoteExit to be exactly true.
			if (!isLoopback && !ReadPluginBool("allowRemoteExit"))
			{
				_log.Warn("POST /meta/app/exit 403: remote exit is off (caller {Caller})", request.RemoteEndPoint?.Address);
				SendError(response, 403, "REMOTE_EXIT_DISABLED", "remote exit is disabled in this instance's plugin settings");
				return;
			}

			_log.Info("POST /meta/app/exit — closing the Shell (caller {Caller}, local={Local})", request.RemoteEndPoint?.Address, isLoopback);

			// Answered before the close: after it, nothing may be written to
			// this response. The close runs off the response thread.
			SendJson(response, 200, new { ok = true, closing = new { shell = true } });
			new Thread(() =>
			{
				try
				{
					// Gives the 200 written above time to reach the caller before the Shell starts
					// shutting down.
					Thread.Sleep(250);
					// Signal the Shell's shutdown event.
					var evName = $"Global\\ZalreRio.Shutdown.{Process.GetCurrentProcess().Id}";
					if (EventWaitHandle.TryOpenExisting(evName, out var ev))
					{
						ev.Set();
						ev.Dispose();
					}
					else
						_log.Warn("Shutdown event {Name} not found — Shell stays up", evName);
				}
				catch (Exception ex)
				{
					_log.Warn("Shell exit failed: {Error}", ex.Message);
				}
			})
			{ IsBackground = true, Name = "ShellRemoteExit" }.Start();
		}
		catch (Exception ex)
		{
			_log.Warn("POST /meta/app/exit failed: {Error}", ex.Message);
			try
			{
				SendError(response, 500, "EXIT_FAILED", ex.Message);
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: the connection may already be gone; nothing to do.
			}
		}
	}

	/// <summary>
	/// Reads allowRemoteStart from the plugin config file. False on any read
	/// problem: an unreadable setting must never open a door that was shut.
	/// </summary>
	private static bool ReadAllowRemoteStart()
	{
		return ReadPluginBool("allowRemoteStart");
	}

	// Body: {"minimized": true} asks the launch to come up minimized.
	// Anything else — empty body, malformed JSON, missing or non-boolean
	// field — is visible. Only an exact boolean true hides.
	private static bool WantsMinimized(HttpListenerRequest request)
	{
		try
		{
			// -1 (chunked or unknown length) counts as no body, so such a request starts visible.
			if (request.ContentLength64 <= 0)
				return false;

			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();

			if (string.IsNullOrWhiteSpace(body))
				return false;

			using var doc = JsonDocument.Parse(body);
			return doc.RootElement.ValueKind == JsonValueKind.Object
				&& doc.RootElement.TryGetProperty("minimized", out var m)
				&& m.ValueKind == JsonValueKind.True;
		}
		catch
		{
			// ALLOW-EMPTY-CATCH: a body that cannot be read starts visible.
			return false;
		}
	}

	// One reader for the plugin config's boolean keys.
	private static bool ReadPluginBool(string key)
	{
		try
		{
			var pluginPath = Program.ResolvePluginConfigPath();
			if (string.IsNullOrEmpty(pluginPath) || !File.Exists(pluginPath))
				return false;

			using var doc = JsonDocument.Parse(File.ReadAllText(pluginPath));
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return false;

			// The plugin writes "allowRemoteStart"/"allowRemoteExit" in camelCase. The names
			// are compared case-insensitively so a re-keyed config still answers; other
			// keys are ignored.
			foreach (var prop in doc.RootElement.EnumerateObject())
			{
				// The first key in document order that matches, ignoring case, decides; a later
				// duplicate is never looked at. Any value other than JSON true, including "true"
				// as a string, reads as false.
				if (!prop.NameEquals(key) && !string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase))
					continue;

				return prop.Value.ValueKind == JsonValueKind.True;
			}

			return false;
		}
		catch (Exception ex)
		{
			// Unreadable means "no": an unreadable setting must never open a door
			// that was shut in the file the plugin wrote.
			_log.Debug("{Key} unreadable, treating as false: {Error}", key, ex.Message);
			return false;
		}
	}

	private void SendEndpointList(List<EndpointInfo> endpoints, HttpListenerResponse response)
	{
		var currentTarget = _bridge.CurrentTarget;

		var result = new List<Dictionary<string, object?>>();
		foreach (var ep in endpoints)
		{
			result.Add(new Dictionary<string, object?>
			{
				["address"] = ep.Address,
				["name"] = ep.Name,
				["active"] = IsTargetMatch(ep.Address, currentTarget),
				["capabilities"] = ep.Capabilities
			});
		}

		SendJson(response, 200, new Dictionary<string, object?>
		{
			["endpoints"] = result
		});
	}

	/// <summary>
	/// Reads the request bytes up to maxSize, or null if the body exceeds the
	/// limit or no body is present. Never reads past the limit, whatever the
	/// length header claims.
	/// </summary>
	internal static byte[]? ReadBodyBytes(HttpListenerRequest request, int maxSize = 1_048_576)
	{
		if (!request.HasEntityBody)
			return null;

		// Reject early if Content-Length already declares an oversized body.
		if (request.ContentLength64 > maxSize)
		{
			_log.Warn("ReadBodyBytes rejected ({Method} {Path}): contentLength={ContentLen} > maxSize={MaxSize}", request.HttpMethod, request.Url?.AbsolutePath ?? "(no url)", request.ContentLength64, maxSize);
			return null;
		}

		// Read up to maxSize+1 to detect bodies that exceed the limit.
		using var ms = new MemoryStream();
		var buffer = new byte[8192];
		long totalRead = 0;
		// Content-Length can be absent (chunked) or lie, so the stream is measured as it is read
		// rather than trusted.
		while (true)
		{
			var remaining = maxSize - totalRead;
			// Reads at most one byte past the limit, and only near the end of the budget. With
			// maxSize 1,048,576 and 1,048,476 bytes already read, remaining is 100 and up to 101
			// bytes are requested. A 101st byte pushes totalRead over maxSize and proves the body
			// is too large without buffering more of it. At remaining 0 the read is a single probe
			// byte.
			var toRead = remaining >= buffer.Length ? buffer.Length : (int)remaining + 1;
			var bytesRead = request.InputStream.Read(buffer, 0, toRead);
			if (bytesRead == 0)
				break;

			totalRead += bytesRead;
			if (totalRead > maxSize)
			{
				_log.Warn("ReadBodyBytes rejected after read ({Method} {Path}): bodyLen>{Total} > maxSize={MaxSize} (Content-Length header was {ContentLen})", request.HttpMethod, request.Url?.AbsolutePath ?? "(no url)", totalRead, maxSize, request.ContentLength64);
				return null;
			}

			ms.Write(buffer, 0, bytesRead);
		}

		return ms.ToArray();
	}

	internal static string? ReadBody(HttpListenerRequest request, int maxSize = 1_048_576)
	{
		var bytes = ReadBodyBytes(request, maxSize);
		if (bytes is null)
			return null;

		using var ms = new MemoryStream(bytes, writable: false);
		using var reader = new StreamReader(ms, Encoding.UTF8);
		return reader.ReadToEnd();
	}

	/// <summary>
	/// Writes a JSON envelope to the response. Closes the response; on connection-dead
	/// errors (ObjectDisposedException, HttpListenerException, InvalidOperationException)
	/// it returns cleanly.
	/// </summary>
	internal static void SendJson(HttpListenerResponse response, int statusCode, object body)
	{
		try
		{
			var json = JsonSerializer.Serialize(body, WriteOptions);
			var buffer = Encoding.UTF8.GetBytes(json);
			response.StatusCode = statusCode;
			response.ContentType = "application/json; charset=utf-8";
			// Set before writing; HttpListener refuses a length change once the body has started.
			response.ContentLength64 = buffer.Length;
			response.OutputStream.Write(buffer, 0, buffer.Length);
		}
		catch (ObjectDisposedException)
		{
			// ALLOW-EMPTY-CATCH: connection is gone.
		}
		catch (HttpListenerException)
		{
			// ALLOW-EMPTY-CATCH: connection is gone.
		}
		catch (InvalidOperationException)
		{
			// ALLOW-EMPTY-CATCH: connection is gone.
		}
		finally
		{
			try
			{
				// The response is always closed here, so a second SendJson on the same response
				// lands in the caught exceptions instead of writing twice.
				response.Close();
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: the response buffer is gone; nothing to close.
			}
		}
	}

	/// <summary>
	/// The 500 body for a failed start: the closed enum a caller switches on,
	/// the one sentence it may show, and the native error code — every value
	/// from <see cref="MusicBeeLaunchOutcome"/>.
	/// </summary>
	internal static object StartFailureBody(MusicBeeLaunchOutcome result)
	{
		return new
		{
			ok = false,
			error = new
			{
				code = "START_FAILED",
				message = result.PublicMessage,
				failure = result.FailureReason,
				nativeError = result.NativeErrorCode,
			},
		};
	}

	internal static void SendError(HttpListenerResponse response, int statusCode, string code, string message)
	{
		SendJson(response, statusCode, new
		{
			ok = false,
			error = new { code, message }
		});
	}

	private static string GenerateNodeId(int port)
	{
		// zalrerio-{FNV-1a(upper-cased machine name) as 8 hex chars}-{restPort}
		uint h = 2166136261;
		foreach (var c in Environment.MachineName)
		{
			// Hashes UTF-16 code units, not UTF-8 bytes; for an ASCII name the two agree.
			// Upper-casing keeps the id the same whatever case the machine name is reported in.
			h ^= char.ToUpperInvariant(c);
			h *= 16777619;
		}
		// Always 8 upper-case hex digits, so on port 8080 the id reads "zalrerio-" plus those 8
		// digits plus "-8080".
		var hash = h.ToString("X8");

		return $"zalrerio-{hash}-{port}";
	}

	private static bool IsTargetMatch(string endpointAddress, string currentTarget)
	{
		// Fast path: exact string match
		if (string.Equals(endpointAddress, currentTarget, StringComparison.OrdinalIgnoreCase))
			return true;

		// Parse both addresses
		var epColon = endpointAddress.LastIndexOf(':');
		var tgtColon = currentTarget.LastIndexOf(':');
		if (epColon <= 0 || tgtColon <= 0)
			return false;

		var epPort = endpointAddress[(epColon + 1)..];
		var tgtPort = currentTarget[(tgtColon + 1)..];
		if (epPort != tgtPort)
			return false;

		var epHost = endpointAddress[..epColon];
		var tgtHost = currentTarget[..tgtColon];

		// Check if endpoint IP is one of this machine's addresses and target is loopback
		if (tgtHost is "127.0.0.1" or "localhost")
		{
			try
			{
				foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (addr.ToString() == epHost)
						return true;
				}
			}
			catch
			{
				// ALLOW-EMPTY-CATCH: DNS lookup failure falls through to no-match; harmless.
			}
		}

		return false;
	}

	private List<EndpointInfo> DiscoverEndpoints()
	{
		var endpoints = new List<EndpointInfo>();

		try
		{
			// Collect every answer to the search, not just the first.
			// Device type, not root: the root matches every UPnP device on
			// the network.
			var candidates = new List<(string Host, int Port)>();
			var seen = new HashSet<string>();
			var candidateLock = new object();

			using var ssdp = new SsdpClient((level, message) => _log.Debug("[SSDP] {0}", message), SsdpClient.GetPreferredLocalAddress());
			ssdp.DeviceFound += (_, device) =>
			{
				if (device.Location == null)
					return;

				if (!Uri.TryCreate(device.Location, UriKind.Absolute, out var uri))
					return;

				// Devices answering more than once, or several devices behind one host:port,
				// collapse to one candidate.
				var key = $"{uri.Host}:{uri.Port}";
				lock (candidateLock)
				{
					// DeviceFound runs on the SSDP client's threads while the wait loop reads the
					// count, hence the lock.
					if (seen.Add(key))
						candidates.Add((uri.Host, uri.Port));
				}
			};

			ssdp.StartListening();
			ssdp.SendSearch(ZalreRioDeviceType, 1);

			// Stop once a 250ms tick brings no new candidate after at least
			// one has answered, or after 1500ms at the latest.
			var lastCount = 0;
			// At most six 250 ms ticks, 1500 ms total. Answers at tick 1 (count 2) and none new at
			// tick 2 stop the wait after 500 ms. With no answers at all the full 1500 ms passes,
			// because the early stop needs count > 0.
			for (var waited = 0; waited < 1500; waited += 250)
			{
				Thread.Sleep(250);
				int count;
				lock (candidateLock) count = candidates.Count;
				if (count > 0 && count == lastCount) break;
				lastCount = count;
			}

			ssdp.StopListening();
			_log.Debug("SMTC endpoint scan: {Count} candidate(s)", candidates.Count);

			// Probed one after another; each unreachable candidate can cost up to the 3 s client
			// timeout.
			foreach (var (host, port) in candidates)
			{
				var info = ProbeEndpoint(host, port);
				if (info != null)
					endpoints.Add(info);
			}
		}
		catch (Exception ex)
		{
			_log.Warn("Endpoint discovery failed: {Msg}", ex.Message);
		}

		return endpoints;
	}

	private EndpointInfo? ProbeEndpoint(string host, int port)
	{
		try
		{
			var url = $"http://{host}:{port}/system/capabilities";
			string body;

			body = _probeClient.GetStringAsync(url).GetAwaiter().GetResult();

			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			// Capabilities may ride inside a {"data":{...}} envelope; accept a
			// flat root too.
			if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
				root = dataEl;

			if (!root.TryGetProperty("capabilities", out var capsArr))
				return null;

			var caps = new List<string>();
			var isEndpoint = false;
			foreach (var cap in capsArr.EnumerateArray())
			{
				// A JSON null entry yields null and is skipped; a non-string entry throws and
				// drops the whole endpoint.
				var capStr = cap.GetString();
				if (capStr != null)
					caps.Add(capStr);
				// "rest-api" marks a genuine ZalreRio plugin; anything else
				// answering the probe is not an endpoint to report.
				if (capStr == "rest-api")
					isEndpoint = true;
			}

			if (!isEndpoint)
				return null;

			var name = host;
			// A null name falls back to the host.
			if (root.TryGetProperty("name", out var nameEl))
				name = nameEl.GetString() ?? host;

			return new EndpointInfo
			{
				Address = $"{host}:{port}",
				Name = name,
				Capabilities = caps
			};
		}
		catch (Exception ex)
		{
			_log.Debug("Probe {Host}:{Port} failed: {Msg}", host, port, ex.Message);
			return null;
		}
	}

	private sealed class EndpointInfo
	{
		public string Address { get; init; } = "";
		public string Name { get; init; } = "";
		public List<string> Capabilities { get; init; } = new();
	}
}

/// <summary>What POST /meta/notify makes of one request.</summary>
internal sealed class NotifyDecision
{
	public bool Allow { get; init; }
	public int StatusCode { get; init; }
	public string ErrorCode { get; init; } = "";
	public string Message { get; init; } = "";

	/// <summary>Surfaced in the log, not to the caller.</summary>
	public string? Warning { get; init; }

	/// <summary>
	/// One shared instance; its init-only properties keep callers from changing it.
	/// </summary>
	public static NotifyDecision Allowed { get; } = new() { Allow = true, StatusCode = 200 };

	public static NotifyDecision Refuse(int status, string code, string message) =>
		new() { Allow = false, StatusCode = status, ErrorCode = code, Message = message };
}
