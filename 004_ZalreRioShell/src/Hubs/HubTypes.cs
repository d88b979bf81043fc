namespace ZalreRio.Shell.Hubs;

/// <summary>How far a hub candidate can be reached.</summary>
public enum HubReach { None, HubUp, Startable }

/// <summary>A machine that may run a hub: its host and hub (REST) port.</summary>
public sealed record HubCandidate(string Host, int Port);

/// <summary>A candidate with what the probe found, and the Shell port to start it through.</summary>
public sealed record HubVerdict(HubCandidate Candidate, HubReach Reach, int ShellPort);

/// <summary>
/// An announced port of null, zero or below falls back to SmtcPortConvention.Expected on the hub
/// port.
/// </summary>
public static class HubCandidates
{
    /// <summary>The Shell port a hub announced, else the REST + 1 convention.</summary>
    public static int ShellPortFor(int hubPort, int? announcedShellPort)
        => announcedShellPort is int p && p > 0 ? p : PRIVIVIK.SmtcPortConvention.Expected(hubPort);
}
