using ZalreRio.Shell.Cast;
using ZalreRio.Shell.Smtc;

namespace ZalreRio.Shell;

public static partial class Program
{
    static partial void StartListener(ShellConfig config, BridgeHost bridge, List<IDisposable> owned)
    {
        // The Cast host speaks to the hub the SMTC bridge targets; its disposal leaves a cast playing.
        var castHost = new CastHost(bridge.Hub);
        owned.Add(castHost);
        var smtc = new SmtcEndpointHandler(config, bridge, () => castHost);
        var server = new ShellServer(config.Smtc.Port, smtc, new CastEndpointHandler(castHost, config, smtc.SacNonces));
        server.Start();
        owned.Add(server);
    }
}
