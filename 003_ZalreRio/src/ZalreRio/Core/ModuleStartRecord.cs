using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Which optional module FAILED its last start. A refresh that reruns
    /// Start() can use this to give a module that gave up last time another
    /// chance, without starting twice one that came up. Thread-safe.
    /// </summary>
    public sealed class ModuleStartRecord
    {
        /// <summary>
        /// All access locks the set itself. Failing twice is harmless, Started on a name that never
        /// failed does nothing, and names are case-sensitive.
        /// </summary>
        public void Failed(string name) { lock (_failed) _failed.Add(name); }

        public void Started(string name) { lock (_failed) _failed.Remove(name); }

        public bool HasFailed(string name) { lock (_failed) return _failed.Contains(name); }

        private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.Ordinal);
    }
}
