using System;
using System.Collections.Generic;

namespace ZalreRio.Core {
    /// <summary>
    /// The per-file critical section shared by every writer of that file, in every
    /// component of the process (case-insensitive path identity). Two components that
    /// independently kept one of these would each hand a store snapshot to the
    /// compare-and-swap writer and could read and persist the same revision simultaneously.
    /// </summary>
    internal sealed class StoreFileGate {
        private static readonly object RegistryLock = new object();
        /// <summary>
        /// Weak references let gates that are no longer held be collected. Dead entries are pruned
        /// on each lookup.
        /// </summary>
        private static readonly List<WeakReference<StoreFileGate>> Gates =
            new List<WeakReference<StoreFileGate>>();

        private StoreFileGate(string filePath) { FilePath = filePath; }

        internal string FilePath { get; }
        internal long Revision;

        /// <summary>The shared live gate for a file, creating it on first use.</summary>
        internal static StoreFileGate ForPath(string filePath) {
            // Relative forms and ".." segments resolve to one key, which is then compared ignoring
            // case.
            string canonical = System.IO.Path.GetFullPath(filePath);
            lock (RegistryLock) {
                StoreFileGate live = null;
                // Walking backwards keeps RemoveAt from skipping entries.
                for (int i = Gates.Count - 1; i >= 0; i--) {
                    StoreFileGate gate;
                    if (!Gates[i].TryGetTarget(out gate)) Gates.RemoveAt(i);
                    else if (StringComparer.OrdinalIgnoreCase.Equals(gate.FilePath, canonical)) live = gate;
                }
                if (live != null) return live;
                var created = new StoreFileGate(canonical);
                Gates.Add(new WeakReference<StoreFileGate>(created));
                return created;
            }
        }
    }
}
