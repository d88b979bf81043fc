namespace ZalreRio.Shell.Smtc;

/// <summary>
/// The /meta/app/start gate: remote callers only when the plugin allows remote start,
/// loopback always; only with a MusicBee to start; one start at a time. A launch holds the
/// gate for <see cref="InFlightWindow"/> (MusicBee takes a while to come up) unless cleared.
/// </summary>
internal sealed class RemoteStartRules
{
    internal static readonly TimeSpan InFlightWindow = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();
    private DateTime _inFlightUntilUtc = DateTime.MinValue;

    public static bool CanStart(bool allowRemote, bool isLoopback, bool installed)
        => (allowRemote || isLoopback) && installed;

    public RemoteStartVerdict TryBeginStart(bool allowRemote, bool isLoopback, bool installed)
    {
        if (!allowRemote && !isLoopback) return RemoteStartVerdict.Disabled;
        if (!installed) return RemoteStartVerdict.NoLocalMusicBee;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (now < _inFlightUntilUtc) return RemoteStartVerdict.InFlight;
            _inFlightUntilUtc = now + InFlightWindow;
            return RemoteStartVerdict.Allowed;
        }
    }

    public void ClearInFlight()
    {
        lock (_gate) _inFlightUntilUtc = DateTime.MinValue;
    }
}
