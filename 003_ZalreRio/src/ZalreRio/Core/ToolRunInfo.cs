using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The state of one named tool in <see cref="ToolRunner"/>: running now, or
    /// how its last run ended (null fields: not known, e.g. no run yet).
    /// </summary>
    public sealed class ToolRunInfo
    {
        public string Name { get; set; }
        public bool IsRunning { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public string StartedBy { get; set; }
        public int? LastExitCode { get; set; }
        public long? LastDurationMs { get; set; }
    }
}
