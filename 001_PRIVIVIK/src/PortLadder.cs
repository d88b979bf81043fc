using System;
using System.Collections.Generic;

namespace PRIVIVIK;

// Port and Port+1 are published as an adjacent pair, so the ladder (8080-8099)
// is pair-complete: 8080/8081, 8082/8083, ...
public static class PortLadder
{
    /// <summary>
    /// Ten pairs, 8080/8081 through 8098/8099; the low port is always even.
    /// </summary>
    public static IEnumerable<(int Port, int Next)> CandidatePairs()
    {
        for (int p = 8080; p <= 8098; p += 2) yield return (p, p + 1);
    }

    public static int SelectLowPort(Func<int, bool> isAvailable, Action<string> log = null)
    {
        // Without an owned-shell exclusion: no port counts as held by our own
        // shell, so only the availability probe decides.
        return SelectLowPort(isAvailable, _ => false, log);
    }

    /// <summary>
    /// As <see cref="SelectLowPort(Func{int,bool}, Action{string})"/>, except a
    /// port that fails the availability probe still counts when
    /// <paramref name="isHeldByOurShell"/> reports it as held by this install's
    /// own shell. Both ports of a pair must pass.
    /// </summary>
    public static int SelectLowPort(Func<int, bool> isAvailable, Func<int, bool> isHeldByOurShell, Action<string> log = null)
    {
        // Pairs are tried in ascending order and the first pair that passes wins. Both ports of
        // each pair are probed.
        foreach (var (port, next) in CandidatePairs())
        {
            bool anOk = isAvailable(port) || isHeldByOurShell(port);
            bool bOk = isAvailable(next) || isHeldByOurShell(next);
            bool selected = anOk && bOk;
            if (log != null)
                log(selected
                    ? "port ladder: selected pair " + port + "/" + next
                    : "port ladder: pair " + port + "/" + next + " unavailable, trying next");
            if (selected) return port;
        }
        // This fallback is returned without any probe, so the port may be in use.
        if (log != null) log("port ladder: no free pair found, falling back to 8080");
        return 8080;
    }
}
