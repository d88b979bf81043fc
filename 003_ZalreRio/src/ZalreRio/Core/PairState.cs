using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The snapshot a surface (console, Shell) renders for the pairing window.
    /// </summary>
    public sealed class PairState
    {
        public bool IsArmed { get; set; }
        /// <summary>Present only while armed.</summary>
        public string Code { get; set; }
        /// <summary>Fixed at arming time, five minutes out.</summary>
        public DateTimeOffset ExpiresUtc { get; set; }
        /// <summary>
        /// Measured when the snapshot was taken; it does not count down on its own.
        /// </summary>
        public TimeSpan Remaining { get; set; }
        public int AttemptsRemaining { get; set; }

        /// <summary>
        /// Why the last window closed, and the plain-English detail a renderer can show.
        /// </summary>
        public PairClosedReason ClosedReason { get; set; }
        public string ClosedDetail { get; set; }
    }
}
