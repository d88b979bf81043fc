using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>Path → scope mapping for the hub's own routes. Each row names a path prefix (or an
    /// exact path), optionally restricted to some verbs or to a one-segment-then-suffix shape, and
    /// the scope it requires; a null scope leaves the path open.</summary>
    public static class ScopeTable
    {
        private static readonly string[] Writes = { "PUT", "POST", "DELETE", "PATCH" };

        public static readonly IReadOnlyList<ScopeRow> Rows = new[]
        {
            new ScopeRow { Path = "/api/proxy", Scope = "proxy:lan" },
            new ScopeRow { Path = "/aria/", Scope = "aria:input" },
            new ScopeRow { Path = "/aria/status", Scope = "automation:status" },
            new ScopeRow { Path = "/aria/wake", Scope = "automation:wake" },
            new ScopeRow { Path = "/aria/scan", Scope = "automation:scan" },
            new ScopeRow { Path = "/aria/presets", Scope = "automation:presets" },
            new ScopeRow { Path = "/aria/programs", Scope = "automation:presets" },
            new ScopeRow { Path = "/aria/preset/", Scope = "automation:presets" },
            // Library mutations: only the write verbs are gated.
            new ScopeRow { Path = "/library/", Methods = Writes, Scope = "library:write" },
            // Explicit opt-outs: batch lookups stay open.
            new ScopeRow { Path = "/library/artwork/batch", Exact = true, Scope = null },
            new ScopeRow { Path = "/library/find-device-ids", Exact = true, Scope = null },
            new ScopeRow { Path = "/library/sync-delta", Exact = true, Scope = null },
            new ScopeRow { Path = "/audio/tap", Scope = "audio:tap" },
            // Per-charm store: /charms/{one segment}/store, read and write.
            new ScopeRow { Path = "/charms/", Suffix = "/store", Methods = new[] { "GET", "PUT" }, Scope = "store" },
        };

        /// <summary>
        /// Null or empty never counts as gated. Otherwise this is true when at least one row
        /// requires the scope.
        /// </summary>
        public static bool Gates(string scope) => !string.IsNullOrEmpty(scope) && Rows.Any(r =>
            string.Equals(r.Scope, scope, StringComparison.Ordinal));

        /// <summary>Longest literal-prefix wins (specificity); exact entries are exact-path only;
        /// null = open. Method-restricted entries only gate those verbs — a GET falls through (to
        /// a less specific entry or open), keeping read paths from inheriting a write entry's
        /// scope.</summary>
        public static string RequiredScopeFor(string pathLower, string method)
        {
            if (string.IsNullOrEmpty(pathLower)) return null;
            var verb = method?.ToUpperInvariant();
            foreach (var row in Rows)
                if (row.Exact && string.Equals(pathLower, row.Path, StringComparison.OrdinalIgnoreCase)
                    && Covers(row, verb)) return row.Scope;
            ScopeRow best = null;
            // This prefix pass runs only when no exact row covered the path and verb. The longest
            // covering prefix wins: "/aria/status" matches both "/aria/" and "/aria/status", and
            // the 12-character row beats the 6-character one.
            foreach (var row in Rows)
                if (!row.Exact && pathLower.StartsWith(row.Path, StringComparison.OrdinalIgnoreCase)
                    && (row.Suffix == null || OneSegmentThenSuffix(pathLower, row))
                    && Covers(row, verb)
                    && (best == null || row.Path.Length > best.Path.Length)) best = row;
            return best?.Scope;
        }

        /// <summary>The suffixed entry's shape: ONE non-empty segment between the literal prefix and
        /// the suffix, no nesting — <c>a/store</c> matches, <c>a/b/store</c> doesn't.</summary>
        private static bool OneSegmentThenSuffix(string pathLower, ScopeRow row)
        {
            if (!pathLower.EndsWith(row.Suffix, StringComparison.OrdinalIgnoreCase)) return false;
            // This counts the characters between prefix and suffix. "/charms/abc/store" gives 17 -
            // 8 - 6 = 3. "/charms/store" gives -1 and is rejected.
            var middle = pathLower.Length - row.Path.Length - row.Suffix.Length;
            if (middle <= 0) return false;
            return pathLower.IndexOf('/', row.Path.Length, middle) < 0;   // no nesting
        }

        /// <summary>
        /// A verb-restricted row never covers a null verb. The verb is uppercased and compared
        /// ordinally, so Methods entries must be uppercase.
        /// </summary>
        private static bool Covers(ScopeRow row, string verb) =>
            row.Methods == null || (verb != null && row.Methods.Contains(verb, StringComparer.Ordinal));
    }
}
