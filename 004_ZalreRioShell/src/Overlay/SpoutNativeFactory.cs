using ZalreRio.Shell.Spout;

namespace ZalreRio.Shell.Overlay;

/// <summary>
/// Produces the window manager's <see cref="ISpoutNative"/>.
/// </summary>
internal static class SpoutNativeFactory
{
    public static ISpoutNative Create() => new SpoutNative();
}

/// <summary>
/// A receiver stand-in for a build without a native Spout receiver: every open and present
/// fails, and the first open attempt is logged once per instance.
/// </summary>
internal sealed class UnavailableSpoutNative : ISpoutNative
{
    internal const int NoReceiverCode = 3054;
    private static readonly Logger _log = ShellLog.GetLogger("Spout");
    private bool _said;

    /// <summary>
    /// Reports the same code whether or not Open has been called.
    /// </summary>
    public int LastNativeCode => NoReceiverCode;

    public SpoutStatus Open(nint targetWindow)
    {
        if (!_said)
        {
            _said = true;
            // A logging failure is swallowed, so Open still returns Failed. The flag is set first,
            // so a failed warning is not retried.
            try
            {
                _log.Warn("Spout receiver unavailable: this build ships no native receiver, " +
                          "so a source window opens and shows a state rather than a picture");
            }
            catch
            {
            }
        }

        return SpoutStatus.Failed;
    }

    public void Close()
    {
    }

    public SpoutStatus Present(string senderName) => SpoutStatus.Failed;

    public void Dispose()
    {
    }
}
