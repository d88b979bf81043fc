using System.Threading;

namespace PRIVIVIK;

/// <summary>
/// Named cross-process handles meaning "the managed REST hub for THIS install is running
/// right now", plus the events a plugin and the hub use to hand over <c>:RestPort</c>.
/// <para>
/// All names live in <c>Local\</c> (per user session) and are keyed per install, so two
/// MusicBee installs on one machine never read each other's hub as alive.
/// </para>
/// </summary>
public static class HubPresence
{
    /// <summary>
    /// Every name ends with the same Key, so both processes must pass the same installId for their
    /// handles to meet.
    /// </summary>
    public static string AliveName(string installId) => "Local\\ZalreRio.Hub.Alive." + Key(installId);
    public static string StartingName(string installId) => "Local\\ZalreRio.Hub.Starting." + Key(installId);
    public static string ReleasedName(string installId) => "Local\\ZalreRio.Port.Released." + Key(installId);

    /// <summary>
    /// How long a plugin instance that signaled <see cref="StartingName"/> waits for the
    /// Hub's <see cref="ReleasedName"/> answer before falling back to its own loopback listener.
    /// </summary>
    public static readonly TimeSpan ReleaseWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The per-install segment every handle name is built from.
    /// <para>
    /// Per install, not global: two concurrent MusicBee installs on one machine must not
    /// appear to be each other's Hub.
    /// </para>
    /// Only ASCII letters, digits and <c>-</c> are accepted (cut to 64 characters); anything
    /// else collapses to <c>unknown</c> so the handle name is always one safe segment.
    /// </summary>
    static string Key(string installId)
    {
        // Null, blank or rejected ids all map to "unknown", so every such install shares one set
        // of handles.
        if (string.IsNullOrWhiteSpace(installId)) return "unknown";
        var t = installId.Trim();
        foreach (var ch in t)
            if (!((ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z') || ch == '-'))
                return "unknown";
        // Truncation happens after the character check. Ids that agree in their first 64
        // characters get the same handles.
        return t.Length > 64 ? t[..64] : t;
    }

    /// <summary>
    /// Whether a managed hub claims this install RIGHT NOW.
    /// <para>
    /// Open-only: the mutex exists only while a hub holds it. A mutex that exists but cannot
    /// be opened for lack of access still counts as a running hub; any other failure reads
    /// as "no hub".
    /// </para>
    /// </summary>
    public static bool IsHubAlive(string installId)
    {
        try
        {
            // OpenExisting throws when the name is absent instead of returning null, so reaching
            // the return means the mutex exists.
            using var m = Mutex.OpenExisting(AliveName(installId));
            return m != null;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied proves the named mutex exists, so the hub is reported alive.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Claim <see cref="AliveName"/> NOW; the returned mutex must stay referenced (and be
    /// <see cref="Mutex.ReleaseMutex"/>-d then disposed) for the hub's whole life. Returns
    /// null when a hub already holds it or the mutex cannot be created.
    /// </summary>
    public static Mutex? TryHoldAlive(string installId)
    {
        try
        {
            // Ownership is gained only when createdNew is true. An existing mutex is not acquired,
            // and dropping the handle leaves the holder's claim intact.
            var m = new Mutex(true, AliveName(installId), out var createdNew);
            if (createdNew) return m;
            m.Dispose();
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort nudge to the Hub that a plugin instance is racing to own <c>:RestPort</c>.
    /// <para>
    /// Auto-reset event so repeated nudges coalesce into one release pass. Open-or-create:
    /// a signal sent before the Hub has created its event is kept by the event itself.
    /// </para>
    /// Returns false only when the handle itself could not be opened or set.
    /// </summary>
    public static bool SignalStarting(string installId)
    {
        try
        {
            // Whether the event was opened or created is discarded; both cases set the same named
            // event.
            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, StartingName(installId), out _);
            return ev.Set();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hub side: signal "the prior listener on RestPort has released".
    /// <para>
    /// Auto-reset: if no plugin is waiting any more, the signal simply stays on the event.
    /// </para>
    /// </summary>
    public static bool SignalReleased(string installId)
    {
        try
        {
            using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ReleasedName(installId), out _);
            return ev.Set();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Plugin side: ask the running Hub to vacate <c>:RestPort</c> so THIS plugin instance
    /// binds it itself.
    /// <para>
    /// Opens (or creates) the <see cref="ReleasedName"/> event, signals
    /// <see cref="StartingName"/> and waits up to <paramref name="wait"/> for the release.
    /// Returns false when signaling fails or the wait times out - the loopback listener
    /// remains the fallback either way.
    /// </para>
    /// </summary>
    public static bool AnnounceAndWaitForPort(string installId, TimeSpan wait)
    {
        try
        {
            // The Released event is opened before Starting is signaled, so a release set right
            // after the nudge lands on an event that already exists. A release signal still
            // sitting on the event makes WaitOne return true at once.
            using var rel = new EventWaitHandle(false, EventResetMode.AutoReset, ReleasedName(installId), out _);
            if (!SignalStarting(installId)) return false;
            // Auto-reset: a successful wait consumes the signal, so one release wakes one waiter.
            return rel.WaitOne(wait);
        }
        catch
        {
            return false;
        }
    }
}
