namespace ZalreRio.Shell;

/// <summary>
/// Resolves control-plane helper executables — truedat.exe, ffmpeg.exe,
/// ffprobe.exe, fpcalc.exe, essentia — across every directory that can hold
/// them on a Windows install:
/// <list type="bullet">
///   <item><b>sibling</b>: the directory of a related tool already found</item>
///   <item><b>library dir</b>: the configured library (and its <c>truedat</c> subdirectory)</item>
///   <item><b>base</b>: the directory the .exe / entry-point DLL was launched from</item>
///   <item><b>MusicBee\Codec</b>: MusicBee's ffmpeg/ffprobe</item>
///   <item><b>MusicBee</b>: the MusicBee directory</item>
///   <item><b>InstallRoot</b>: the install root, its <c>truedat</c> and <c>Plugins</c> subdirectories</item>
///   <item><b>parent of base</b>: siblings of an install subdirectory</item>
///   <item><b>helper caches</b>: under <c>%LOCALAPPDATA%\MBXHub</c></item>
///   <item><b>PATH</b>: every entry on the system path</item>
///   <item><b>recursive</b>: breadth-first descent under the library and the
///         install roots (3 levels),
///         following real directories only (no junctions or reparse
///         points)</item>
/// </list>
/// The shell passes an <see cref="Anchors"/> block with the owning install
/// layout.
/// </summary>
public static class ToolFinder
{
    public const string Truedat = "truedat.exe";
    public const string Ffmpeg = "ffmpeg.exe";
    public const string Ffprobe = "ffprobe.exe";
    public const string Fpcalc = "fpcalc.exe";
    public const string Essentia = "essentia_streaming_extractor_music.exe";

    /// <summary>Every known directory that can hold a helper executable.</summary>
    public sealed class Anchors
    {
        /// <summary>Directory the .exe (or entry-point DLL) was launched from.</summary>
        public string? BaseDir;
        /// <summary>Parent of <see cref="BaseDir"/> (siblings of an install subdirectory).</summary>
        public string? ParentDir;
        /// <summary>MusicBee install directory.</summary>
        public string? MusicBeeDir;
        /// <summary>MusicBee's <c>Codec</c> directory (ffmpeg/ffprobe).</summary>
        public string? MusicBeeCodec;
        /// <summary>The host install root.</summary>
        public string? InstallRoot;
        /// <summary>The library directory.</summary>
        public string? LibraryDir;
    }

    /// <summary>Result of <see cref="FindAll"/> — every path <c>null</c> when
    /// the tool is reported absent.</summary>
    public sealed class Result
    {
        public string? Truedat, Ffmpeg, Ffprobe, Fpcalc, Essentia;
    }

    /// <summary>
    /// Find every control-plane helper ZALRERIO can use. Paths are returned
    /// independently; there is no shared-directory validity gate.
    /// </summary>
    public static Result FindAll(Anchors? a = null)
    {
        // With no anchors, only the LocalAppData folder and PATH entries are probed, and no
        // recursive search runs.
        a ??= new Anchors();
        var truedat = Find(Truedat, a);
        // Order matters: each sibling hint comes from an earlier result. ffmpeg is probed beside
        // truedat, ffprobe beside ffmpeg, and essentia beside truedat or else ffmpeg. A miss gives
        // a null DirOf, so the next search runs without a sibling.
        var ffmpeg = Find(Ffmpeg, a, DirOf(truedat));
        var ffprobe = Find(Ffprobe, a, DirOf(ffmpeg));
        // fpcalc gets no sibling hint and relies only on the anchors.
        var fpcalc = Find(Fpcalc, a);
        var essentia = Find(Essentia, a, DirOf(truedat) ?? DirOf(ffmpeg));
        return new Result
        {
            Truedat = truedat,
            Ffmpeg = ffmpeg,
            Ffprobe = ffprobe,
            Fpcalc = fpcalc,
            Essentia = essentia,
        };
    }

    /// <summary>
    /// Find one helper exe. <paramref name="siblingDir"/> (if given) is checked
    /// first — meant for side-by-side groups like ffmpeg + ffprobe pairing off
    /// a single ffmpeg hit. If that misses, the common anchors in
    /// <paramref name="a"/> are tried in priority order, and then the library
    /// root plus the configured install root is searched recursively up to three
    /// levels deep.
    /// </summary>
    public static string? Find(string exe, Anchors a, string? siblingDir = null)
    {
        a ??= new Anchors();
        foreach (var path in Candidates(exe, a, siblingDir))
        {
            // Candidates may repeat a path; the first existing file wins, so yield order is the
            // priority order.
            if (!string.IsNullOrEmpty(path) && SafeExists(path)) return path;
        }
        // The slow recursive walks run only after every fixed location misses. The library is
        // walked before the install root.
        return RecurseFor(exe, a.LibraryDir, 3)
            ?? RecurseFor(exe, a.InstallRoot, 3);
    }

    static string? DirOf(string? file) =>
        string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);

    /// <summary>
    /// Yield every well-known location to probe in priority order.
    /// </summary>
    public static IEnumerable<string> Candidates(string exe, Anchors a, string? siblingDir)
    {
        a ??= new Anchors();
        // The sibling directory outranks every anchor, which keeps paired tools such as ffmpeg and
        // ffprobe from one install.
        if (!string.IsNullOrEmpty(siblingDir)) yield return Path.Combine(siblingDir, exe);

        // Library-local "truedat" layout first, then top-level library files.
        if (!string.IsNullOrEmpty(a.LibraryDir))
        {
            yield return Path.Combine(a.LibraryDir, "truedat", exe);
            yield return Path.Combine(a.LibraryDir, exe);
        }
        if (!string.IsNullOrEmpty(a.BaseDir)) yield return Path.Combine(a.BaseDir, exe);
        // MusicBee's Codec directory comes before the MusicBee directory itself.
        if (!string.IsNullOrEmpty(a.MusicBeeCodec)) yield return Path.Combine(a.MusicBeeCodec, exe);
        if (!string.IsNullOrEmpty(a.MusicBeeDir)) yield return Path.Combine(a.MusicBeeDir, exe);
        if (!string.IsNullOrEmpty(a.InstallRoot))
        {
            yield return Path.Combine(a.InstallRoot, "truedat", exe);
            yield return Path.Combine(a.InstallRoot, "Plugins", exe);
            yield return Path.Combine(a.InstallRoot, exe);
        }
        if (!string.IsNullOrEmpty(a.ParentDir))
        {
            yield return Path.Combine(a.ParentDir, "Library", exe);
            yield return Path.Combine(a.ParentDir, exe);
        }

        // Per-user helper caches under the hub LocalAppData root.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRio",
            exe);

        // A missing PATH variable just ends the sequence.
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (pathVar != null)
        {
            foreach (var p in pathVar.Split(Path.PathSeparator))
            {
                var trimmed = p.Trim();
                // A doubled or trailing separator splits into empty entries, which are skipped so
                // they don't resolve to a bare relative file name.
                if (trimmed.Length > 0) yield return Path.Combine(trimmed, exe);
            }
        }
    }


    /// <summary>
    /// Breadth-first search for <paramref name="exe"/> under
    /// <paramref name="root"/>, descending at most <paramref name="maxDepth"/>
    /// levels. Directory junctions / other reparse points are skipped so a
    /// link can't loop the walk. Returns <c>null</c> when absent.
    /// </summary>
    public static string? RecurseFor(string exe, string? root, int maxDepth)
    {
        if (string.IsNullOrEmpty(root) || !SafeDirExists(root)) return null;

        var queue = new Queue<KeyValuePair<string, int>>();
        queue.Enqueue(new KeyValuePair<string, int>(root, 0));
        while (queue.Count > 0)
        {
            // Depth counts from the root at 0, so maxDepth 3 checks directories up to three levels
            // below the root.
            var (dir, depth) = queue.Dequeue();
            var hit = Path.Combine(dir, exe);
            if (SafeExists(hit)) return hit;
            // Directories at maxDepth are checked for the exe, but their children are not queued.
            if (depth >= maxDepth) continue;
            System.Collections.Generic.IEnumerable<string> subs;
            // An unreadable directory, for example one with access denied, is skipped instead of
            // ending the whole walk.
            try { subs = Directory.EnumerateDirectories(dir); }
            catch { continue; }
            foreach (var sub in subs)
            {
                try
                {
                    // Junctions and symlinked directories are not followed, so a link pointing
                    // back up the tree can't make the walk revisit directories. A directory whose
                    // attributes can't be read is also skipped.
                    if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch { continue; }
                queue.Enqueue(new KeyValuePair<string, int>(sub, depth + 1));
            }
        }
        return null;
    }
    static bool SafeExists(string path)
    {
        // Any exception counts as absent, so a bad candidate path never stops the probe loop.
        try { return File.Exists(path); } catch { return false; }
    }
    static bool SafeDirExists(string path)
    {
        try { return Directory.Exists(path); } catch { return false; }
    }
}

/// <summary>
/// Outcome of probing for one helper tool (truedat / ffmpeg / fpcalc / essentia).
/// </summary>
public class ToolResult
{
    public string ExeName { get; init; } = "";
    /// <summary>"found" when an exe was located; otherwise
    /// not_found.</summary>
    public string Status { get; set; } = "not_found";
    /// <summary>Resolved exe when found.</summary>
    public string? Path { get; set; }
    /// <summary>Every known directory probed, so the GUI can tell the user.</summary>
    public List<string> SearchedPaths { get; init; } = new();
    /// <summary>
    /// This is an exact, case-sensitive match. Any Status other than "found" counts as not found.
    /// </summary>
    public bool Found => Status == "found";
    /// <summary>
    /// Version text of the tool, when known.
    /// </summary>
    public string? Version { get; set; }
}
