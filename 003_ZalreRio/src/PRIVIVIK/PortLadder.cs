using System;
using System.Collections.Generic;

namespace PRIVIVIK
{
    /// <summary>
    /// REST/SMTC port pairs tried in order: 8080/8081, 8082/8083, ... 8098/8099.
    /// </summary>
    public static class PortLadder
    {
        public static IEnumerable<(int RestPort, int SmtcPort)> CandidatePairs()
        {
            // Ten pairs, from 8080/8081 up to 8098/8099.
            for (int p = 8080; p <= 8098; p += 2)
                yield return (p, p + 1);
        }

        public static int SelectLowPort(Func<int, bool> isAvailable, Action<string> log = null)
        {
            // No port counts as held by our Shell here, so only free pairs qualify.
            return SelectLowPort(isAvailable, _ => false, log);
        }

        /// <summary>
        /// Returns the REST port of the first pair whose both ports are free or
        /// held by our own Shell; falls back to 8080 when none is.
        /// </summary>
        public static int SelectLowPort(
            Func<int, bool> isAvailable,
            Func<int, bool> isHeldByOurShell,
            Action<string> log = null)
        {
            foreach (var pair in CandidatePairs())
            {
                int rest = pair.RestPort;
                int smtc = pair.SmtcPort;
                // Each port may qualify separately: a REST port held by our Shell plus a free SMTC
                // port makes a usable pair.
                bool restOk = isAvailable(rest) || isHeldByOurShell(rest);
                bool smtcOk = isAvailable(smtc) || isHeldByOurShell(smtc);
                bool usable = restOk && smtcOk;

                if (log != null)
                {
                    log(usable
                        ? string.Format("port ladder: selected pair {0}/{1}", rest, smtc)
                        : string.Format("port ladder: pair {0}/{1} unavailable, trying next", rest, smtc));
                }

                if (usable)
                    return rest;
            }

            if (log != null)
                log("port ladder: no free pair found, falling back to 8080");
            // Returned even though the loop found 8080/8081 unusable.
            return 8080;
        }
    }
}
