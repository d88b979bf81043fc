/*
 * Starts one HttpListener on the Shell's port and serves it from a background accept thread. Start
 * binds the wildcard prefix or else the loopback pair. Loop blocks in GetContext and hands each
 * request to the thread pool, where Route matches the upper-cased method and trimmed path to a
 * handler method. Any exception from a handler becomes a 500 reply, and Dispose closes the
 * listener, which makes the blocked GetContext throw and so ends Loop.
 */
using System.Net;

namespace ZalreRio.Shell.Smtc;

/// <summary>
/// The Shell's HTTP listener on its own (SMTC) port: one prefix for everything, /meta/* routed
/// to the handlers (/meta/cast/* to the Cast endpoints, which share the notify gate's nonce book). One prefix, because Mono cannot hold a second prefix on the same port; the
/// overlay bridge (/overlay/) rides it. Without a URL ACL (Windows) it falls back to loopback.
/// </summary>
internal sealed class ShellServer : IDisposable
{
    private static readonly Logger _log = ShellLog.GetLogger("ShellServer");
    private readonly int _port;
    private readonly SmtcEndpointHandler _smtc;
    private readonly Cast.CastEndpointHandler? _cast;
    private HttpListener? _listener;

    public ShellServer(int port, SmtcEndpointHandler smtc, Cast.CastEndpointHandler? cast = null)
    {
        _port = port;
        _smtc = smtc;
        _cast = cast;
    }

    public void Start()
    {
        foreach (var prefixes in new[] { new[] { $"http://+:{_port}/" }, new[] { $"http://127.0.0.1:{_port}/", $"http://localhost:{_port}/" } })
        {
            var listener = new HttpListener();
            foreach (var prefix in prefixes) listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
                _listener = listener;
                _log.Info("Listening on {0}", string.Join(" ", prefixes));
                // _listener is set before the thread starts because Loop reads it once and
                // dereferences it without a null check.
                new Thread(Loop) { IsBackground = true, Name = "ShellServer" }.Start();
                return;
            }
            catch (Exception ex) when (ex is HttpListenerException or System.Net.Sockets.SocketException)
            {
                _log.Warn("Cannot listen on {0}: {1}", string.Join(" ", prefixes), ex.Message);
                listener.Close();
            }
        }
        // Reached only when both prefix sets failed; _listener stays null, so Dispose does
        // nothing.
        _log.Error("The Shell's port {0} could not be opened; /meta/* is unavailable", _port);
    }

    private void Loop()
    {
        var listener = _listener!;
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Handing each context to the pool keeps the accept loop free while a handler runs,
            // including Cast handlers that block on their task in Route.
            ThreadPool.QueueUserWorkItem(_ => Route(context));
        }
    }

    private void Route(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // Trailing slashes are dropped so /meta/ping/ matches /meta/ping; the root path / becomes
        // an empty string and falls to the 404 branch.
        var path = (request.Url?.AbsolutePath ?? "/").TrimEnd('/');
        var method = request.HttpMethod.ToUpperInvariant();
        try
        {
            switch ((method, path))
            {
                case ("GET", "/meta/ping"): _smtc.HandleMetaPing(response); break;
                case ("GET", "/meta/smtc/target"): _smtc.HandleGetTarget(response); break;
                case ("POST", "/meta/smtc/target"): _smtc.HandleSetTarget(request, response); break;
                case ("GET", "/meta/smtc/apps"): _smtc.HandleGetEndpoints(response); break;
                case ("POST", "/meta/smtc/apps/refresh"): _smtc.HandleRefreshEndpoints(response); break;
                case ("GET", "/meta/app/start"): _smtc.HandleGetAppStart(request, response); break;
                case ("POST", "/meta/app/start"): _smtc.HandleAppStart(request, response); break;
                case ("POST", "/meta/app/exit"): _smtc.HandleAppExit(request, response); break;
                case ("POST", "/meta/notify"): _smtc.HandleNotify(request, response); break;
                // Checked after the exact routes, for any method. Because the path was trimmed,
                // /meta/cast/ itself becomes /meta/cast and gets 404, as does everything under
                // /meta/cast/ when no Cast handler was given.
                case (_, _) when _cast != null && path.StartsWith("/meta/cast/", StringComparison.Ordinal):
                    _cast.HandleAsync(request, response).GetAwaiter().GetResult();
                    break;
                default:
                    SmtcEndpointHandler.SendError(response, 404, "NOT_FOUND", "no route for " + method + " " + path);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{0} {1} failed", method, path);
            SmtcEndpointHandler.SendError(response, 500, "INTERNAL_ERROR", "request failed");
        }
    }

    public void Dispose()
    {
        try { _listener?.Close(); }
        catch (ObjectDisposedException) { }
    }
}
