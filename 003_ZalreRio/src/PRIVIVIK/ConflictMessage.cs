/*
 * Builds the user-facing text for when ZalreRio can't start on a port: it names the owning process
 * when one is known, or explains an http.sys reservation that nothing answers and gives the repair
 * path.
 */
namespace PRIVIVIK;

public static class ConflictMessage
{
    public static string Format(int port, string name, int pid)
    {
        const string tail = " — ZalreRio couldn't start on it.";
        return !string.IsNullOrEmpty(name)
            ? $"Port {port} is in use by {name} (PID {pid}){tail}"
            : $"Port {port} couldn't be opened{tail}";
    }

    // The port is reserved in http.sys but nothing listens on it.
    public static string FormatOrphanedReservation(int port)
        => $"Port {port} is reserved inside Windows (http.sys) but nothing is listening on it — "
            + "ZalreRio couldn't start on it. Repair fixes this in place: MusicBee → ZalreRio Settings → Network Status → Fix.";
}
