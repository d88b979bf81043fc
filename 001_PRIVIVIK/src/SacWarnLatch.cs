using System;
using System.Collections.Generic;

namespace PRIVIVIK
{
    /// <summary>
    /// Case-insensitive once-per-session latch for field diagnostics.
    /// </summary>
    public sealed class SacWarnLatch
    {
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        /// <summary>
        /// True only the first time this subject is offered in a process session; a latched
        /// subject is refused. An empty subject is always reported.
        /// </summary>
        public bool ShouldReport(string subject)
        {
            // Empty subjects are never recorded, so each call reports again.
            if (string.IsNullOrEmpty(subject)) return true;
            lock (_gate)
            {
                // Add returns false for any casing of a seen subject, so "Port" and "PORT" latch
                // together.
                return _reported.Add(subject);
            }
        }
    }
}
