namespace ZalreRio.Shell.Smtc;

/// <summary>
/// The SMTC bridge: which ZalreRio plugin the Shell's media surface follows, and what that
/// plugin's player is doing. Windows' media transport controls (WinRT) are not part of a
/// net48 build; the bridge keeps the target and polls its state, which /meta/smtc/* reports.
/// </summary>
public sealed class BridgeHost : IDisposable
{
    private static readonly Logger _log = ShellLog.GetLogger("Bridge");
    private readonly ShellConfig _config;
    private readonly System.Threading.Timer _poll;
    private volatile string _host;
    private volatile int _port;
    private volatile string _state = "unknown";
    private int _polling;

    public BridgeHost(ShellConfig config)
    {
        _config = config;
        _host = config.Host;
        _port = config.Port;
        _poll = new System.Threading.Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    /// <summary>"host:port" of the plugin the bridge follows.</summary>
    public string CurrentTarget => _host + ":" + _port;

    /// <summary>The target's player state ("playing", "paused", "stopped", …) or "offline".</summary>
    public string CurrentState => _state;

    /// <summary>A client for the plugin the bridge follows.</summary>
    public HubClient Hub() => new(_host, _port, _config);

    public void SwitchTarget(string host, int port)
    {
        _log.Info("SMTC bridge target {0} -> {1}:{2}", CurrentTarget, host, port);
        _host = host;
        _port = port;
        _state = "unknown";
        _poll.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var target = CurrentTarget;
            var status = Hub().GetPlayerStatusAsync().GetAwaiter().GetResult();
            var state = status?.State ?? "offline";
            if (target == CurrentTarget && state != _state)
            {
                _log.Debug("SMTC bridge {0}: {1}", target, state);
                _state = state;
            }
        }
        catch (Exception ex)
        {
            _log.Debug("SMTC bridge poll failed: {0}", ex.Message);
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    public void Dispose() => _poll.Dispose();
}
