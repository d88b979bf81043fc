/*
 * Screens file paths at a boundary and classifies them by extension against sets built from
 * MediaTypes. IsValid rejects control and shell metacharacters first, then runs IsValidCore
 * (rooted, no '..' segment, allowed extension, resolvable) inside handlers that turn path-API
 * exceptions into a reason string. IsUnderRoot applies the same traversal test before resolving
 * both paths and checking containment. Each failing check returns false with errorReason set;
 * success leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVIK
{
    public static class PathValidator
    {
        /// <summary>
        /// Splits on both '\' and '/' and reports true only when some segment is exactly two dots;
        /// "C:\a\..\b" is flagged, while "a..b" or "..." are not.
        /// </summary>
        private static bool HasTraversalSegment(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;

            int start = 0;
            // Running i up to path.Length treats the end of the string as a final separator, so a
            // trailing ".." such as "C:\a\.." is still caught.
            for (int i = 0; i <= path.Length; i++)
            {
                if (i == path.Length || path[i] == '\\' || path[i] == '/')
                {
                    if (i - start == 2 && path[start] == '.' && path[start + 1] == '.')
                        return true;
                    start = i + 1;
                }
            }
            return false;
        }
        /// <summary>
        /// Static initialisers run in textual order, and the private sets below read these arrays,
        /// so the arrays must stay declared above them.
        /// </summary>
        public static readonly string[] ImageExtensions =
            MediaTypes.Extensions(MediaKind.Image);

        public static readonly string[] AudioExtensions =
            MediaTypes.Extensions(MediaKind.Audio);

        /// <summary>
        /// Audio types that MediaTypes marks as not analyzable; CanAnalyze subtracts these from the
        /// audio set.
        /// </summary>
        public static readonly string[] UnsupportedAudioExtensions =
            MediaTypes.All.Where(t => t.Kind == MediaKind.Audio && !t.Analyzable)
                          .Select(t => t.Extension).ToArray();

        public static readonly string[] TranscodeExtensions =
            MediaTypes.All.Where(t => t.NeedsTranscode)
                          .Select(t => t.Extension).ToArray();

        public static readonly string[] VideoExtensions =
            MediaTypes.Extensions(MediaKind.Video);

        public static readonly string[] PdfExtensions =
            MediaTypes.Extensions(MediaKind.Pdf);

        /// <summary>
        /// Case-insensitive sets, so ".MP3" and ".mp3" classify alike; lookups use
        /// Path.GetExtension output, which carries the leading dot.
        /// </summary>
        private static readonly HashSet<string> _audioSet =
            new HashSet<string>(AudioExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _unsupportedAudioSet =
            new HashSet<string>(UnsupportedAudioExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _transcodeSet =
            new HashSet<string>(TranscodeExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _videoSet =
            new HashSet<string>(VideoExtensions, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An extension counts only when it is in the audio set and not in the unsupported-audio
        /// set; a path without an extension answers false.
        /// </summary>
        public static bool CanAnalyze(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            string ext = System.IO.Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(ext)) return false;
            return _audioSet.Contains(ext) && !_unsupportedAudioSet.Contains(ext);
        }

        public static bool NeedsTranscode(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            string ext = System.IO.Path.GetExtension(filePath);
            return !string.IsNullOrEmpty(ext) && _transcodeSet.Contains(ext);
        }

        public static bool IsVideo(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            string ext = System.IO.Path.GetExtension(filePath);
            return !string.IsNullOrEmpty(ext) && _videoSet.Contains(ext);
        }

        /// <summary>
        /// Path boundary check. Rejects control characters, <c>"&lt;&gt;|</c>,
        /// relative paths, traversal segments, and paths without an allowed
        /// extension before handing the path to Path.GetFullPath.
        /// </summary>
        public static bool IsValid(string path, string[] allowedExtensions, out string errorReason)
        {
            errorReason = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                errorReason = "Path is empty";
                return false;
            }

            // Reject NUL/control chars and shell metacharacters before any .NET path call.
            const string illegal = "\0\x01\x02\x03\x04\x05\x06\x07\x08\x09\x0A\x0B\x0C\x0D\x0E\x0F" +
                                   "\x10\x11\x12\x13\x14\x15\x16\x17\x18\x19\x1A\x1B\x1C\x1D\x1E\x1F" +
                                   "\"<>|";
            // Scans every character before any System.IO call, so NUL, other control characters,
            // quote, angle brackets and pipe all get one fixed reason instead of an exception
            // later.
            foreach (char c in path)
            {
                if (illegal.IndexOf(c) >= 0)
                {
                    errorReason = "Path contains invalid characters";
                    return false;
                }
            }

            // These three exception types, if thrown by the path calls in IsValidCore, become a
            // reason string and false.
            try
            {
                return IsValidCore(path, allowedExtensions, out errorReason);
            }
            catch (ArgumentException)
            {
                errorReason = "Path contains invalid characters";
                return false;
            }
            catch (NotSupportedException)
            {
                errorReason = "Invalid path format";
                return false;
            }
            catch (System.IO.PathTooLongException)
            {
                errorReason = "Invalid path format";
                return false;
            }
        }

        private static bool IsValidCore(string path, string[] allowedExtensions, out string errorReason)
        {
            errorReason = null;

            // Rootedness is tested before the traversal scan, so a relative path reports "Path
            // must be absolute" even when it also contains "..".
            if (!System.IO.Path.IsPathRooted(path))
            {
                errorReason = "Path must be absolute";
                return false;
            }

            if (HasTraversalSegment(path))
            {
                errorReason = "Path traversal detected";
                return false;
            }

            string ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
            {
                errorReason = "Path has no file extension";
                return false;
            }

            // Only the candidate is lowercased and compared with ordinal ==, so allowedExtensions
            // entries need lowercase with the dot: "C:\x\Song.MP3" gives ".mp3", matching ".mp3"
            // but not ".MP3".
            string normalizedExt = ext.ToLowerInvariant();
            bool matched = false;
            for (int i = 0; i < allowedExtensions.Length; i++)
            {
                if (normalizedExt == allowedExtensions[i])
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                errorReason = "Invalid file extension";
                return false;
            }

            try
            {
                // The result is discarded; the call only proves the path resolves, and any
                // exception becomes "Invalid path format".
                System.IO.Path.GetFullPath(path);
            }
            catch
            {
                errorReason = "Invalid path format";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Safe-root containment: true only when <paramref name="filePath"/> lies
        /// strictly under <paramref name="rootPath"/>.
        /// Comparison is case-insensitive against the root with a trailing separator,
        /// so a sibling like "C:\Music-other\file.mp3" never matches root "C:\Music".
        /// Traversal segments (..) are rejected independently of Path.GetFullPath.
        /// Never throws.
        /// </summary>
        public static bool IsUnderRoot(string filePath, string rootPath, out string errorReason)
        {
            errorReason = null;
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(rootPath))
            {
                errorReason = "Path or root is empty";
                return false;
            }

            // Reject .. segments before calling GetFullPath — GetFullPath normalises but
            // does not reject.
            if (HasTraversalSegment(filePath))
            {
                errorReason = "Path traversal detected";
                return false;
            }

            try
            {
                // A relative filePath or rootPath resolves against the current directory here, so
                // both sides are compared in absolute form.
                string nf = System.IO.Path.GetFullPath(filePath);
                string nr = System.IO.Path.GetFullPath(rootPath);
                // Trailing separator on the root so "C:\Music" never matches the sibling
                // "C:\Music2...\x.mp3" (StartsWith with no boundary would accept it).
                if (!nr.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    nr += System.IO.Path.DirectorySeparatorChar;
                // Example: root "C:\Music" becomes "C:\Music\"; "C:\Music\a\b.mp3" passes, while
                // "C:\Music" itself fails, since only paths strictly inside count. A root already
                // ending in a separator, such as "C:\", gets no second one.
                if (!nf.StartsWith(nr, StringComparison.OrdinalIgnoreCase))
                {
                    errorReason = "Path is outside configured root";
                    return false;
                }
                return true;
            }
            catch
            {
                errorReason = "Invalid path format";
                return false;
            }
        }
    }
}
