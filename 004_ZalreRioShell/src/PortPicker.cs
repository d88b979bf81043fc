namespace ZalreRio.Shell;

/// <summary>Whether a TCP port can be bound here (both wildcard families, as the listeners bind).</summary>
public static class PortPicker
{
    public static bool IsFree(int port) => PRIVIVIK.TcpPortProbe.IsAvailable(port);
}
