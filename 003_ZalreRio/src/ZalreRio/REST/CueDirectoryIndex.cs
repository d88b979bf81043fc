using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.REST
{
    // Per-directory cache of .cue basenames for the local audio library. Without this
    // cache every lookup costs a filesystem call. With the cache it collapses to
    // dictionary lookups, because all audio in the same directory resolves against
    // the same (lazily-built) HashSet of cue base-names.
    //
    // The cache is instance-scoped: a .cue added or removed after a directory was first
    // listed is not seen by this instance.
    public class CueDirectoryIndex
    {
        /// <summary>
        /// Keys compare ignoring case, so "C:\Music" and "c:\music" share one cached set.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _byDirectory
            = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Lister is parameterised for testability — the production path uses Directory.GetFiles.
        private readonly Func<string, string[]> _lister;

        public CueDirectoryIndex() : this(null) { }

        public CueDirectoryIndex(Func<string, string[]> lister)
        {
            // A null lister falls back to the directory's top-level *.cue files only.
            _lister = lister ?? (dir => Directory.GetFiles(dir, "*.cue"));
        }

        // True when the audio URL's directory contains a *.cue file (any base-name).
        // Comparison is case-insensitive to match Windows path semantics.
        public bool HasAnyCue(string audioUrl)
        {
            var names = NamesFor(audioUrl);
            return names != null && names.Count > 0;
        }

        // True when a {base}.cue with the audio's own base-name sits next to the audio.
        // Other .cue files in the directory do not count.
        public bool HasSidecarCue(string audioUrl)
        {
            var names = NamesFor(audioUrl);
            if (names == null || names.Count == 0) return false;

            var basename = BaseNameOf(audioUrl);
            return basename != null && names.Contains(basename);
        }

        private HashSet<string> NamesFor(string audioUrl)
        {
            if (string.IsNullOrEmpty(audioUrl)) return null;

            string dir;
            try { dir = Path.GetDirectoryName(StripFragment(audioUrl)); }
            catch { return null; }
            // A bare file name has no directory part, so it is never looked up or cached.
            if (string.IsNullOrEmpty(dir)) return null;

            // Hits return the stored set even when it is empty, so no directory is listed twice.
            if (_byDirectory.TryGetValue(dir, out var cached)) return cached;

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var files = _lister(dir);
                if (files != null)
                    foreach (var f in files)
                        if (!string.IsNullOrEmpty(f)) names.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch { }

            // Stored even after a lister failure or null result, so that directory stays empty and
            // is never listed again.
            _byDirectory[dir] = names;
            return names;
        }

        private static string BaseNameOf(string audioUrl)
        {
            try { return Path.GetFileNameWithoutExtension(StripFragment(audioUrl)); }
            catch { return null; }
        }

        private static string StripFragment(string url)
        {
            var hash = url.IndexOf('#');
            // Only a '#' after the first character cuts: "d/a.flac#2" becomes "d/a.flac", while
            // "#x" stays whole.
            return hash > 0 ? url.Substring(0, hash) : url;
        }
    }
}
