using PRIVIVIK;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalreRio.Shell.Hubs;

/// <summary>
/// Classifies a hub candidate. The decision logic in <see cref="CanStartFrom"/> /
/// <see cref="ProbeAsync"/> does no network access itself; the fetch is an injected delegate.
/// </summary>
public static class HubProbe
{
    /// <summary>Per-call timeout.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// Classify <paramref name="candidate"/>. <c>GET /ping</c> first: a body that is not a
    /// stand-in according to <see cref="PingIdentity.IsStandIn"/> is <see cref="HubReach.HubUp"/>.
    /// Otherwise the shell port is derived with <see cref="HubCandidates.ShellPortFor"/>; a body at
    /// that port that allows starting is <see cref="HubReach.Startable"/>. A missing body or one
    /// that does not allow starting yields <see cref="HubReach.None"/>.
    /// </summary>
    public static async Task<HubVerdict> ProbeAsync(
        HubCandidate candidate, int? announcedShellPort, Func<string, Task<string?>> get)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        if (get is null) throw new ArgumentNullException(nameof(get));

        // A null body or one IsStandIn accepts falls through to the start check; only another
        // answer ends the probe as HubUp.
        string? pingBody = await get($"http://{candidate.Host}:{candidate.Port}/ping").ConfigureAwait(false);
        if (pingBody != null && !PingIdentity.IsStandIn(pingBody))
            return new HubVerdict(candidate, HubReach.HubUp, 0); // a live host already answers

        int shellPort = HubCandidates.ShellPortFor(candidate.Port, announcedShellPort);
        // The start endpoint is queried on the port ShellPortFor returns, not on candidate.Port.
        string? body = await get($"http://{candidate.Host}:{shellPort}/meta/app/start").ConfigureAwait(false);
        if (body == null)
            return new HubVerdict(candidate, HubReach.None, 0);

        // Only a Startable verdict carries shellPort; every other outcome records 0.
        return CanStartFrom(body)
            ? new HubVerdict(candidate, HubReach.Startable, shellPort)
            : new HubVerdict(candidate, HubReach.None, 0);
    }

    /// <summary>True only for a body whose <c>canStart</c> property is the JSON literal <c>true</c>.</summary>
    public static bool CanStartFrom(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            // Malformed JSON throws JsonException here, which the catch turns into false.
            using var doc = JsonDocument.Parse(body);
            // The object check must come first: TryGetProperty throws on a non-object root.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("canStart", out var canStart)
                && canStart.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }
}
