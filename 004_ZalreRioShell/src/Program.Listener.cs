using ZalreRio.Shell.Smtc;

namespace ZalreRio.Shell;

public static partial class Program
{
    static partial void StartListener(ShellConfig config, BridgeHost bridge, List<IDisposable> owned)
    {
        var smtc = new SmtcEndpointHandler(config, bridge, () => null);
        var server = new ShellServer(config.Smtc.Port, smtc);
        server.Start();
        owned.Add(server);
    }
}
