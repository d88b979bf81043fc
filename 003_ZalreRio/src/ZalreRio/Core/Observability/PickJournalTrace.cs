using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core.Observability
{
    /// <summary>One filter gate's effect: how many candidates it dropped and how many were left.</summary>
    public sealed class GateDrop
    {
        public string Name;
        /// <summary>
        /// Dropped counts what this gate removed; Left counts what was still there after it.
        /// </summary>
        public int Dropped;
        public int Left;
    }

    /// <summary>One scored candidate: the Score($) debug line, parsed.</summary>
    public sealed class ScoredEntry
    {
        public string Url;
        public string Artist;
        public string Title;
        public double Score;
        public Dictionary<string, double> Parts;
    }

    /// <summary>A per-key quota breach: the quota skip line as data.</summary>
    public sealed class QuotaDrop
    {
        public string Url;
        public string Cap;
        public string Key;
        public int Count;
        /// <summary>
        /// Count is the tally reached for Key and Quota the limit it broke.
        /// </summary>
        public int Quota;
    }

    /// <summary>One queued (reordered) entry from the post-Stable-Sort log.</summary>
    public sealed class QueuedEntry
    {
        public string Url;
        public string Artist;
        public string Title;
        public double Score;
        public string Driver;
        public string Reason;
    }

    /// <summary>A JoinKey harmonic-driver diagnostic: the from/to track key + BPM and their sources.</summary>
    public sealed class JoinEnds
    {
        public string FromKey;
        /// <summary>
        /// Nullable so a missing BPM is null and 0 never has to mean unknown.
        /// </summary>
        public double? FromBpm;
        public string FromSource;
        public string ToKey;
        public double? ToBpm;
        public string ToSource;
    }
}
