using System;
using System.IO;

namespace PRIVIVIK
{
    /// <summary>
    /// Path helpers for producer-URI tail comparison and mood-file lookup.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Normalises any <c>/</c> to <c>\</c>.
        /// </summary>
        public static string NormalizeSeparators(string path)
        {
            if (path == null) return null;
            // Only separators change; casing and trailing separators are kept.
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// Returns the parent directory of <paramref name="path"/> after trimming
        /// trailing separators. Returns null when the path is empty or consists
        /// only of separators.
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            // Trimming makes "C:\Music\" yield "C:\" rather than "C:\Music".
            string trimmed = path.TrimEnd('\\', '/');
            if (trimmed.Length == 0) return null;

            return Path.GetDirectoryName(trimmed);
        }

        /// <summary>
        /// Returns the last three backslash-separated segments of a path, lowercased,
        /// using <c>\</c> as segment separator.
        ///
        /// Edge cases handled:
        /// <list type="bullet">
        ///   <item><c>null</c> or empty → returns the input unchanged.</item>
        ///   <item>Contains <c>/</c> → normalised to <c>\</c> before tail extraction.</item>
        ///   <item>Ends with <c>\</c> → all trailing separators are stripped before tail
        ///     extraction; a path of separators only yields an empty string.</item>
        ///   <item>Fewer than three segments → returns the entire path (normalised, lowercased).</item>
        /// </list>
        /// </summary>
        public static string TailKey(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            // Step 1: Normalise to backslash.
            string norm = path.Replace('/', '\\');

            // Step 2: Find end index, skipping all trailing separators.
            int end = norm.Length;
            while (end > 0 && norm[end - 1] == '\\') end--;
            // A path of separators only yields "", not null.
            if (end == 0) return "";

            // Step 3: Three LastIndexOf(\, end-1) jumps.
            int i1 = norm.LastIndexOf('\\', end - 1);
            // The > 0 guard stops a search from index -1 when a separator sits at position 0.
            // Example: "C:\Users\Me\Music\song.mp3" gives "me\music\song.mp3", and "\a\b" gives
            // "\a\b" with its leading separator kept.
            int i2 = (i1 > 0) ? norm.LastIndexOf('\\', i1 - 1) : -1;
            int i3 = (i2 > 0) ? norm.LastIndexOf('\\', i2 - 1) : -1;
            int start = i3 + 1;

            // Step 4: Slice + ToLowerInvariant.
            return norm.Substring(start, end - start).ToLowerInvariant();
        }

        /// <summary>
        /// Locates the mood file.
        /// <para>
        /// An explicit path wins; otherwise the first candidate directory that holds
        /// <c>mbxmoods.json</c>.
        /// </para>
        /// </summary>
        public static string FindMoodsFile(string explicitPath, params string[] candidateDirs)
        {
            // An explicit path skips the search and is never checked for existence.
            if (!string.IsNullOrEmpty(explicitPath))
            {
                // Relative explicit paths resolve against the first candidate;
                // anything explicit is returned as-is whether or not it exists.
                if (!Path.IsPathRooted(explicitPath))
                    return Path.Combine(candidateDirs.Length > 0 && candidateDirs[0] != null ? candidateDirs[0] : ".", explicitPath);
                return explicitPath;
            }

            foreach (var dir in candidateDirs)
            {
                // Null or empty directories are skipped in the search. The fallback below checks
                // only the first candidate, and only for null.
                if (string.IsNullOrEmpty(dir)) continue;
                string found = Path.Combine(dir, "mbxmoods.json");
                // The first directory that holds the file wins, so candidateDirs order is priority
                // order.
                if (File.Exists(found)) return found;
            }

            // Nothing on disk yet: hand back a writable default — the first
            // candidate dir when there is one (so a later save has a home),
            // else the bare filename relative to cwd.
            return candidateDirs.Length > 0 && candidateDirs[0] != null
                ? Path.Combine(candidateDirs[0], "mbxmoods.json")
                : "mbxmoods.json";
        }
    }
}
