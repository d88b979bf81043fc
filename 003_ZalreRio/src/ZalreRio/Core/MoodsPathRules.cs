using PRIVIVIK;

namespace ZalreRio.Core
{
    // Small decisions from the moods-path handling, extracted so the behaviour is testable without a UI or a file system.
    public static class MoodsPathRules
    {
        public sealed class StampClearPlan
        {
            public bool ShouldApply { get; set; }
            public bool Cleared { get; set; }
        }

        public sealed class ExplicitPathVerdict
        {
            public bool OutsideInstance { get; set; }
            public bool LooksInherited { get; set; }
            public string LocalCatalogPath { get; set; }
        }

        // Clearing the catalog stamp: applied once; cleared when the explicit path is the discovered one.
        public static StampClearPlan PlanStampClear(string explicitPath, string discoveredPath, bool alreadyApplied)
        {
            // Once applied, the plan says not to apply again, and Cleared stays false.
            var plan = new StampClearPlan { ShouldApply = !alreadyApplied };
            if (!plan.ShouldApply) return plan;
            // A blank explicit path still applies, just without clearing.
            if (string.IsNullOrWhiteSpace(explicitPath)) return plan;
            // Only the explicit path is trimmed; discoveredPath is compared as given.
            plan.Cleared = PathComparer.Instance.Equals(explicitPath.Trim(), discoveredPath);
            return plan;
        }

        // An explicit path outside the selected instance, while that instance has its own catalog elsewhere,
        // looks inherited rather than chosen.
        public static ExplicitPathVerdict InspectExplicitPath(string explicitPath, string resolvedPath,
                                                              bool outsideInstance, string discoveredPath,
                                                              bool localCatalogExists)
        {
            var verdict = new ExplicitPathVerdict();
            // A blank explicit path is neither outside nor inherited.
            if (string.IsNullOrWhiteSpace(explicitPath)) return verdict;
            verdict.OutsideInstance = outsideInstance;
            if (!verdict.OutsideInstance) return verdict;
            if (!localCatalogExists || string.IsNullOrWhiteSpace(discoveredPath)) return verdict;
            // If the discovered catalog is the resolved path, the explicit path points at it, so
            // nothing is inherited.
            if (PathComparer.Instance.Equals(discoveredPath, resolvedPath)) return verdict;
            verdict.LooksInherited = true;
            verdict.LocalCatalogPath = discoveredPath;
            return verdict;
        }

        // Whether the resolved path lies outside the instance root.
        // Compares the full path and accepts a separator boundary: "C:\ML_EXT2" does not start with root "C:\ML".
        public static bool IsOutsideInstance(string resolvedPath, string instanceRoot)
        {
            if (string.IsNullOrWhiteSpace(resolvedPath) || string.IsNullOrWhiteSpace(instanceRoot)) return false;
            string p = Normalize(resolvedPath), root = Normalize(instanceRoot);
            // A root made only of separators normalises to empty and counts as inside.
            if (root.Length == 0 || p.Length == 0) return false;
            if (!p.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)) return true;
            // Indexing is in range because StartsWith guarantees p is at least as long as root.
            // Example: root "C:\" normalises to "C:", and "C:\x" is inside because the next char
            // is '\'.
            return !(p.Length == root.Length || p[root.Length] == '\\');
        }

        /// <summary>
        /// Purely textual: forward slashes become backslashes and trailing ones are dropped. ".."
        /// segments are not resolved.
        /// </summary>
        private static string Normalize(string p) => p.Replace('/', '\\').TrimEnd('\\');
    }
}
