using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.Core
{
    /// <summary>
    /// The one meaning of <c>mediaRoots</c> in the shared settings file.
    ///
    /// An entry is either a plain Windows path, kept verbatim, or one of the
    /// special-folder tokens <c>pictures</c>, <c>videos</c>, <c>music</c>, matched
    /// culture-invariantly and case-insensitively (OrdinalIgnoreCase); entries keep
    /// their original case. Tokens are expanded through Environment.GetFolderPath
    /// unless a lookup is supplied.
    /// </summary>
    public static class MediaRootResolver
    {
        public const string PicturesToken = "pictures";
        public const string VideosToken = "videos";
        public const string MusicToken = "music";

        /// <summary>
        /// Every usable media root in config order, tokens expanded. Trimmed
        /// (trailing spaces can undo a syntactically fine path), drive roots
        /// keep their slash, other trailing separators are dropped, and
        /// duplicates that compare equal under PRIVIVIK.PathComparer are dropped
        /// so a root is never scanned twice.
        /// </summary>
        public static IReadOnlyList<string> Resolve(string value, Func<Environment.SpecialFolder, string> knownFolder = null)
        {
            var roots = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
                return roots;
            // Duplicates are judged by PRIVIVIK.PathComparer, not by plain string equality.
            var seen = new HashSet<string>(PRIVIVIK.PathComparer.Instance);
            foreach (var raw in value.Split(';'))
            {
                var entry = raw.Trim();
                // Empty pieces from ";;" or a trailing ';' are skipped.
                if (entry.Length == 0) continue;
                var expanded = Expand(entry, knownFolder);
                // Trailing spaces are trimmed after expansion, so an expanded folder gets the same
                // treatment as a literal path.
                var normal = expanded.TrimEnd(' ');
                // Only paths longer than three characters lose their trailing separators:
                // "D:\Music\" becomes "D:\Music", while "C:\" keeps its slash.
                if (normal.Length > 3)
                    normal = normal.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (normal.Length > 0 && seen.Add(normal))
                    roots.Add(normal);
            }
            return roots;
        }

        /// <summary>First usable root, or "" when nothing resolved.</summary>
        public static string ResolveFirst(string value, Func<Environment.SpecialFolder, string> knownFolder = null)
        {
            var roots = Resolve(value, knownFolder);
            return roots.Count > 0 ? roots[0] : "";
        }

        /// <summary>
        /// A plain entry comes back verbatim. A token whose lookup is empty or throws also comes
        /// back as the token text itself, for example "music".
        /// </summary>
        private static string Expand(string entry, Func<Environment.SpecialFolder, string> knownFolder)
        {
            Environment.SpecialFolder folder;
            if (string.Equals(entry, PicturesToken, StringComparison.OrdinalIgnoreCase))
                folder = Environment.SpecialFolder.MyPictures;
            else if (string.Equals(entry, VideosToken, StringComparison.OrdinalIgnoreCase))
                folder = Environment.SpecialFolder.MyVideos;
            else if (string.Equals(entry, MusicToken, StringComparison.OrdinalIgnoreCase))
                folder = Environment.SpecialFolder.MyMusic;
            else
                return entry;
            try
            {
                var resolved = knownFolder != null
                    ? knownFolder(folder)
                    : Environment.GetFolderPath(folder);
                return string.IsNullOrEmpty(resolved) ? entry : resolved;
            }
            catch
            {
                return entry;
            }
        }
    }
}
