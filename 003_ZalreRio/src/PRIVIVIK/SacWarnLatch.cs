using System;
using System.Collections.Generic;

namespace PRIVIVIK
{
    // At most one warning per failure subject for the life of the process, so
    // a recurring failure cannot write one line per request.
    public sealed class SacWarnLatch
    {
        /// <summary>
        /// Subjects that differ only in case share one report.
        /// </summary>
        readonly HashSet<string> _reported =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object _gate = new object();

        // True the first time `subject` is seen; false every time after. Null or
        // empty subjects always report.
        public bool ShouldReport(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return true;
            lock (_gate)
            {
                // HashSet.Add returns true only when the subject was not already present.
                return _reported.Add(subject);
            }
        }
    }
}
