using System;

namespace PRIVIVIK.Cast;

/// Shared lease timing for one preferred speaker: the lease duration and the heartbeat that renews it.
public static class PreferredSpeakerLease {
    public const int HeartbeatsPerLease = 3;

    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(22);
    /// <summary>
    /// Three 22-second heartbeats give a 66-second lease.
    /// </summary>
    public static readonly TimeSpan Duration = TimeSpan.FromTicks(Heartbeat.Ticks * HeartbeatsPerLease);
    public static readonly TimeSpan LegacyDuration = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A reported 30 s gives a 10 s heartbeat. Null or non-positive falls back to 15 s, giving 5 s.
    /// </summary>
    public static TimeSpan HeartbeatFor(int? reportedLeaseSeconds) =>
        TimeSpan.FromTicks((reportedLeaseSeconds is > 0 ? TimeSpan.FromSeconds(reportedLeaseSeconds.Value) : LegacyDuration).Ticks / HeartbeatsPerLease);
}
