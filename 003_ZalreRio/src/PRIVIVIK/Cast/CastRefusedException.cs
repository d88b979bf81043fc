/*
 * Carries a machine-readable Reason alongside the message when a cast is refused.
 */
using System;

namespace PRIVIVIK.Cast {
    public sealed class CastRefusedException : Exception {
        public string Reason { get; private set; }
        public CastRefusedException(string reason, string message) : base(message) { Reason = reason; }
    }
}
