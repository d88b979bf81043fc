using System;
using System.Collections.Generic;
using System.Net.Http;
using PRIVIVIK;

namespace ZalreRio.Shell;

/// <summary>
/// Strict live-port identity probe. "It answers" is not "it is ours" — a port held by any
/// other listener must never be mistaken for the hub, so identity is the /ping body passing
/// PingIdentity.IsZalrerio.
/// Bounded timeout; any failure (refused, timeout, non-200, non-hub body) is "not ours".
/// </summary>
internal static class HubPortProbe
{
    internal static readonly System.TimeSpan ProbeTimeout = System.TimeSpan.FromSeconds(2);

    internal static bool Answers(int port)
    {
        try
        {
            using var http = new HttpClient { Timeout = ProbeTimeout };
            // Blocks for up to ProbeTimeout; a non-success status throws and is reported as not
            // ours.
            string body = http.GetStringAsync($"http://127.0.0.1:{port}/ping").GetAwaiter().GetResult();
            return PingIdentity.IsZalrerio(body);
        }
        catch
        {
            // Connection refused, timeout, non-200 — the port is not (answerably) the hub.
            return false;
        }
    }

    internal static int? FirstAnswering(IEnumerable<int>? candidates)
    {
        if (candidates == null) return null;
        // The enumeration itself may throw, so it is guarded too.
        try
        {
            // Candidates are tried in order and the first hub wins. Each one can cost up to two
            // seconds, and non-positive ports are skipped unprobed.
            foreach (var p in candidates)
                if (p > 0 && Answers(p)) return p;
        }
        catch
        {
            // Never let the probe path throw into the caller.
        }
        return null;
    }
}
