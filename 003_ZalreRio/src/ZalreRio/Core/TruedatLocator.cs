/*
 * Finds truedat.exe and the library XML it reads, and starts a truedat scan as a tracked run.
 * Resolve gathers the setting, the install folder (by default the host process's folder) and the
 * host's storage path. It asks TruedatLocator.FindExe for the executable, writes an
 * auto-discovered path back to settings, then asks FindXml for the XML; the returned status
 * records which step failed. TryStartScan turns a successful status into an argument string and
 * launch spec for the ToolRunner. TruedatLocator holds the ordered search rules, ending in a
 * depth-limited folder walk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.Core
{
    /// <summary>
    /// Available is true only when both the executable and the XML are found. ExePath can be set
    /// while Available is false, when only the XML is missing.
    /// </summary>
    public class TruedatStatus
    {
        public bool Available { get; set; }
        public string ExePath { get; set; }
        public string XmlPath { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>Resolves truedat and starts its scans.</summary>
    public static class TruedatLauncher
    {
        /// <summary>Tool name the run lands in the unified model under.</summary>
        public const string ToolName = "truedat";

        private static readonly Logger _log = HubLogger.GetLogger("Truedat");

        /// <summary>Resolve truedat and its library XML. Does not launch.</summary>
        public static TruedatStatus Resolve(HubSettings settings, IMusicBeeApi api,
            Func<string> installDirProvider = null)
        {
            var set = settings?.Truedat;
            // A missing or disabled section returns before any probing.
            if (set == null || !set.Enabled)
                return new TruedatStatus { Reason = "Truedat scanning is disabled (truedat.enabled)" };

            string installDir = null;
            try
            {
                // The provider can be injected. Any exception leaves installDir null, and that
                // root is then skipped.
                installDir = (installDirProvider ?? DefaultInstallDir)();
            }
            catch (Exception e)
            { _log.Debug("Install dir unavailable: " + e.Message); }

            string appData = null;
            try { appData = api?.Setting_GetPersistentStoragePath(); }
            catch (Exception e)
            { _log.Debug("Persistent storage path unavailable: " + e.Message); }

            // A non-blank setting decides both the error message and whether a discovered path is
            // written back.
            var explicitSet = !string.IsNullOrWhiteSpace(set.Path);
            var exe = TruedatLocator.FindExe(set.Path, installDir, appData,
                Environment.GetEnvironmentVariable("PATH"));
            _log.Debug("Resolve: explicit='" + set.Path + "' install='" + installDir
                       + "' appData='" + appData + "' -> exe=" + (exe ?? "not found"));
            if (exe == null)
                return new TruedatStatus
                {
                    Reason = explicitSet
                        ? "truedat.exe not found at the configured path: " + set.Path
                        : "truedat.exe not found (searched Plugins\\truedat under the "
                          + "MusicBee install and AppData folders, PATH, and a bounded "
                          + "search of those folders)",
                };

            // Only an auto-discovered path is written back. After that the setting is explicit, so
            // later Resolve calls check only that one file.
            if (!explicitSet && !string.IsNullOrEmpty(appData))
            {
                _log.Info("Discovered truedat at " + exe
                          + " - writing back to truedat.path");
                try
                {
                    settings.Mutate(appData, (s) =>
                    { if (s.Truedat != null) s.Truedat.Path = exe; });
                }
                catch (Exception e)
                { _log.Warn("truedat.path write-back failed: " + e.Message); }
            }

            // The XML is looked for beside the executable first, then in the active library under
            // the install folder.
            var xml = TruedatLocator.FindXml(exe, installDir);
            if (xml == null)
                return new TruedatStatus
                {
                    ExePath = exe,
                    Reason = "'" + TruedatLocator.XmlName + "' not found next to "
                             + "truedat.exe or beside any library's MusicBeeLibrary.mbl "
                             + "under the install",
                };

            return new TruedatStatus { Available = true, ExePath = exe, XmlPath = xml };
        }

        /// <summary>Start the scan as a tracked run through <paramref
        /// name="worker"/>. Returns false (with reason) when truedat can't be
        /// resolved or the runner refuses the start.</summary>
        public static bool TryStartScan(HubSettings settings, IMusicBeeApi api,
            ToolRunner worker, string startedBy, string extraArgs, out string reason)
        {
            reason = null;
            if (worker == null)
            {
                reason = "tool runner unavailable";
                return false;
            }
            // Truedat is resolved again on every start, so the status is current.
            var status = Resolve(settings, api);
            if (!status.Available)
            {
                reason = status.Reason;
                _log.Warn("Scan refused (" + startedBy + "): " + reason);
                return false;
            }
            var set = settings.Truedat;
            // If both argument strings are blank, the result is "". If only one is set, it is used
            // alone. Otherwise the settings arguments come first, for example "--fast" plus
            // "--force" gives "--fast --force".
            var extra = !string.IsNullOrWhiteSpace(extraArgs)
                ? (string.IsNullOrWhiteSpace(set.Args) ? extraArgs : set.Args + " " + extraArgs)
                : (set.Args ?? "");
            // The library-XML path goes first, unless the arguments already
            // name an .xml file or ask for --merge-moods.
            var combinedLower = extra.ToLowerInvariant();
            // This is a case-insensitive substring test, so ".xml" anywhere in the arguments
            // prevents the path being added. For example, "--fast" becomes "\"<xml path>\"
            // --fast".
            var hasPositionalArg = combinedLower.Contains(".xml")
                || combinedLower.Contains("--merge-moods");
            if (!hasPositionalArg)
                extra = $"\"{status.XmlPath}\"" + (extra.Length > 0 ? " " + extra : "");
            // The working directory is truedat's own folder. Hidden and PauseOnExit come straight
            // from settings.
            var spec = new ToolLaunchSpec
            {
                Name = ToolName,
                ExePath = status.ExePath,
                Args = extra,
                WorkingDirectory = System.IO.Path.GetDirectoryName(status.ExePath),
                Hidden = set.Hidden,
                PauseOnExit = set.PauseOnExit,
            };
            return worker.TryStart(spec, startedBy, out reason);
        }

        /// <summary>
        /// The main module of the current process, which is the host executable's folder.
        /// </summary>
        private static string DefaultInstallDir()
        {
            return System.IO.Path.GetDirectoryName(
                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

    }

    public static class TruedatLocator
    {
        public const string ExeName = "truedat.exe";
        public const string XmlName = "iTunes Music Library.xml";

        /// <summary>
        /// The number of subfolder levels below each root: 3 means the root plus three levels
        /// beneath it.
        /// </summary>
        private const int SearchDepth = 3;

        /// <summary>Which truedat.exe to run. Order: the explicit setting (null
        /// when that file doesn't exist); then Plugins\truedat under the install
        /// and AppData roots; then each PATH entry; then a bounded search of
        /// those roots. Returns null when nothing exists.</summary>
        public static string FindExe(string explicitPath, string installDir,
            string appDataDir, string pathEnv)
        {
            if (!string.IsNullOrWhiteSpace(explicitPath))
                return File.Exists(explicitPath) ? explicitPath : null;

            foreach (var root in Roots(installDir, appDataDir))
            {
                // The install root is checked before the AppData root.
                var conventional = Path.Combine(root, "Plugins", "truedat", ExeName);
                if (File.Exists(conventional)) return conventional;
            }

            if (!string.IsNullOrEmpty(pathEnv))
                foreach (var dir in pathEnv.Split(Path.PathSeparator))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try
                    {
                        var probe = Path.Combine(dir.Trim(), ExeName);
                        if (File.Exists(probe)) return probe;
                    }
                    catch (ArgumentException) { }
                }

            foreach (var root in Roots(installDir, appDataDir))
            {
                // Depth-first search where the first hit wins; the install root is searched fully
                // before AppData.
                var found = BoundedSearch(root, SearchDepth);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Which library XML the scan reads. Order: the truedat
        /// folder's parent, then the truedat folder itself, then the active
        /// library under <paramref name="musicBeeRoot"/>. Returns null when
        /// none of them holds the XML.</summary>
        public static string FindXml(string exePath, string musicBeeRoot = null)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return null;
            var toolDir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(toolDir)) return null;

            // For an executable at X\Plugins\truedat\truedat.exe, this checks X\Plugins first and
            // then X\Plugins\truedat.
            var parentDir = Path.GetDirectoryName(toolDir);
            if (!string.IsNullOrEmpty(parentDir))
            {
                var xml = Path.Combine(parentDir, XmlName);
                if (File.Exists(xml)) return xml;
            }
            var sibling = Path.Combine(toolDir, XmlName);
            if (File.Exists(sibling)) return sibling;

            // Returns null when no MusicBee root was given.
            return FindXmlByActiveLibrary(musicBeeRoot);
        }

        /// <summary>The active library folder as resolved by
        /// MusicBeeLibraryRules.</summary>
        public static string ActiveLibraryDir(string musicBeeRoot)
        {
            // Throws whatever MusicBeeLibraryRules.Resolve throws; only FindXmlByActiveLibrary
            // catches it.
            return MusicBeeLibraryRules.Resolve(musicBeeRoot).FolderPath;
        }

        /// <summary>The active library selection as resolved by
        /// MusicBeeLibraryRules.</summary>
        public static MusicBeeLibrarySelection ActiveLibrary(string musicBeeRoot)
        {
            return MusicBeeLibraryRules.Resolve(musicBeeRoot);
        }

        /// <summary>The XML of the library MusicBeeLibraryRules resolves; failing
        /// that, among folders under <paramref name="musicBeeRoot"/> holding both
        /// <c>MusicBeeLibrary.mbl</c> and <c>iTunes Music Library.xml</c>, the
        /// one with the most-recently-written <c>MusicBeeLibrary.mbl</c>.
        /// Null when no folder qualifies or the root can't be read.</summary>
        internal static string FindXmlByActiveLibrary(string musicBeeRoot)
        {
            if (string.IsNullOrWhiteSpace(musicBeeRoot)) return null;

            try
            {
                var resolved = MusicBeeLibraryRules.Resolve(musicBeeRoot).FolderPath;
                // The resolved folder is used only when it is non-empty and actually holds the
                // XML; otherwise the folder scan runs.
                if (!string.IsNullOrEmpty(resolved))
                {
                    var canon = Path.Combine(resolved, XmlName);
                    if (File.Exists(canon)) return canon;
                }
            }
            catch (Exception)
            { /* non-fatal - fall through to the legacy scan */ }

            try
            {
                string best = null;
                DateTime bestMbl = DateTime.MinValue;
                // Only immediate subfolders are scanned. Example: A (.mbl 10:00, XML present), B
                // (11:00, no XML) and C (10:30, XML present). A is taken first, B is skipped
                // without changing the best time, and C replaces A.
                foreach (var dir in Directory.GetDirectories(musicBeeRoot))
                {
                    try
                    {
                        var mbl = Path.Combine(dir, "MusicBeeLibrary.mbl");
                        if (!File.Exists(mbl)) continue;
                        var mtime = File.GetLastWriteTimeUtc(mbl);
                        if (mtime <= bestMbl) continue;   // keep-first on a tie
                        var xml = Path.Combine(dir, XmlName);
                        if (!File.Exists(xml)) continue;
                        best = xml;
                        bestMbl = mtime;
                    }
                    catch (Exception) { /* skip an unreadable folder */ }
                }
                return best;
            }
            catch (Exception) { return null; } // Libraries folder missing/unreadable
        }

        /// <summary>
        /// Yields only non-blank roots that exist, install before AppData.
        /// </summary>
        private static IEnumerable<string> Roots(string installDir, string appDataDir)
        {
            if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                yield return installDir;
            if (!string.IsNullOrWhiteSpace(appDataDir) && Directory.Exists(appDataDir))
                yield return appDataDir;
        }

        /// <summary>
        /// A folder's own executable is checked before its subfolders; at depth 0 only the folder
        /// itself is checked. Access or I/O errors end the search of that subtree only.
        /// </summary>
        private static string BoundedSearch(string root, int depth)
        {
            try
            {
                var direct = Path.Combine(root, ExeName);
                if (File.Exists(direct)) return direct;
                if (depth <= 0) return null;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var found = BoundedSearch(dir, depth - 1);
                    if (found != null) return found;
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return null;
        }
    }
}
