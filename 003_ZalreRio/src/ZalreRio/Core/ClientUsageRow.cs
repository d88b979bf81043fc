/*
 * Holds one peer's usage figures: identity, first and last sightings, connection and request
 * counts, byte totals, per-second rates and request timing, as plain properties with no logic.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// Every setter is internal, so code outside the assembly can read these figures but not change
    /// them.
    /// </summary>
    public sealed class ClientUsageRow
    {
        public string Address { get; internal set; }
        public string Name { get; internal set; }
        public bool IsLocal { get; internal set; }
        public DateTime FirstSeenUtc { get; internal set; }
        public DateTime LastSeenUtc { get; internal set; }
        public int QueuedHttp { get; internal set; }
        public int ActiveHttp { get; internal set; }
        public int PendingWebSockets { get; internal set; }
        public int WebSockets { get; internal set; }
        public long Requests { get; internal set; }
        public long Errors { get; internal set; }
        public long Rejected { get; internal set; }
        public long BytesIn { get; internal set; }
        public long BytesOut { get; internal set; }
        public long RetainedBodyBytes { get; internal set; }
        /// <summary>
        /// Rates are doubles, so fractional values per second are kept.
        /// </summary>
        public double RequestsPerSecond { get; internal set; }
        public double MessagesInPerSecond { get; internal set; }
        public double MessagesOutPerSecond { get; internal set; }
        public double BytesInPerSecond { get; internal set; }
        public double BytesOutPerSecond { get; internal set; }
        public double AverageRequestMs { get; internal set; }
        public double RequestElapsedMs { get; internal set; }
    }
}
