using System;
using System.Collections.Generic;
using System.IO;

namespace ZalreRio.Core
{
    /// <summary>
    /// One library folder seen under the MusicBee root, reduced to the signals the selection
    /// reads. Pure data: no filesystem object.
    /// </summary>
    public sealed class MusicBeeLibraryCandidate
    {
        public string FolderPath { get; set; }      // "…\MusicBee\iTunes"
        public string RecordedPath { get; set; }    // what MusicBeeLibrarySettings.ini says — may be another machine's
        public DateTime? LibraryWriteUtc { get; set; }   // MusicBeeLibrary.mbl's own last write; null = no .mbl
        public DateTime? SettingsWriteUtc { get; set; }  // MusicBeeLibrarySettings.ini's last write
    }

    /// <summary>
    /// Which signal chose the folder.
    /// </summary>
    public enum MusicBeeLibrarySignal
    {
        /// <summary>No candidate at all — <see cref="MusicBeeLibrarySelection.FolderPath"/> is null.</summary>
        None,
        /// <summary>The freshest MusicBeeLibrary.mbl.</summary>
        LibraryFile,
        /// <summary>A folder without a .mbl, chosen on its freshest settings ini; provisional.</summary>
        ActivationEdge,
    }

    /// <summary>
    /// The answer: which folder is active, by which signal, whether the choice is provisional,
    /// and the one-line reason, which doubles as the log diagnostic.
    /// </summary>
    public sealed class MusicBeeLibrarySelection
    {
        public MusicBeeLibraryCandidate Active { get; set; }
        public MusicBeeLibrarySignal Signal { get; set; }
        public bool IsProvisional { get; set; }
        public string Reason { get; set; }

        /// <summary>The chosen path; null only when <see cref="Signal"/> is <see cref="MusicBeeLibrarySignal.None"/>.</summary>
        public string FolderPath => Active?.FolderPath;
    }

    /// <summary>
    /// Rule: the folder MusicBee is currently using is decided by which file was written most
    /// recently — never by file presence and never by the recorded <c>&lt;Path&gt;</c>, which may
    /// name another machine's drive.
    /// </summary>
    public static class MusicBeeLibraryRules
    {
        public const string SettingsFileName = "MusicBeeLibrarySettings.ini";

        /// <summary>The MusicBee library database file.</summary>
        public const string LibraryFileName = "MusicBeeLibrary.mbl";

        /// <summary>
        /// Freshest MusicBeeLibrary.mbl wins when any candidate has one, unless a folder without
        /// a .mbl has a settings ini written after it; that folder is then chosen provisionally.
        /// When no candidate has a .mbl, the freshest settings ini wins, also provisionally.
        /// </summary>
        public static MusicBeeLibrarySelection SelectActive(IEnumerable<MusicBeeLibraryCandidate> candidates)
        {
            if (candidates == null)
                return NothingToChoose("no candidates supplied");

            // Folders with a .mbl compete only on LibraryWriteUtc. Folders without one compete
            // only on SettingsWriteUtc.
            MusicBeeLibraryCandidate growing = null;   // freshest MusicBeeLibrary.mbl
            MusicBeeLibraryCandidate bareButFresh = null; // freshest settings ini on a folder with NO .mbl yet
            int readable = 0;

            foreach (var c in candidates)
            {
                // Null entries and blank paths are skipped and do not count as readable.
                if (c == null || string.IsNullOrWhiteSpace(c.FolderPath))
                    continue;
                readable++;

                // A folder with neither timestamp counts as readable but can never be chosen.
                if (c.LibraryWriteUtc != null)
                {
                    // Strict '>' keeps the earlier candidate on a tie, so enumeration order
                    // decides ties.
                    if (growing == null || c.LibraryWriteUtc > growing.LibraryWriteUtc)
                        growing = c;
                }
                else if (c.SettingsWriteUtc != null
                    && (bareButFresh == null || c.SettingsWriteUtc > bareButFresh.SettingsWriteUtc))
                {
                    bareButFresh = c;
                }
            }

            // Kept apart from the final return, which covers readable folders that have no file
            // times at all.
            if (readable == 0)
                return NothingToChoose("no readable library folders");

            if (growing != null)
            {
                // A folder activated after the freshest library write but without a .mbl yet
                // is taken as a new library in its first scan.
                if (bareButFresh != null && bareButFresh.SettingsWriteUtc > growing.LibraryWriteUtc)
                {
                    // Example: the freshest .mbl was written at 10:00 and a bare folder's ini at
                    // 10:05, so the bare folder wins. At 09:55, or at exactly 10:00, the .mbl
                    // folder wins.
                    return new MusicBeeLibrarySelection
                    {
                        Active = bareButFresh,
                        Signal = MusicBeeLibrarySignal.ActivationEdge,
                        IsProvisional = true,
                        Reason = $"{Name(bareButFresh)} has no {LibraryFileName} yet but was "
                            + $"activated {bareButFresh.SettingsWriteUtc:o}, after the freshest "
                            + $"{LibraryFileName} ({Name(growing)} at {growing.LibraryWriteUtc:o}) "
                            + $"— a new library mid-first-scan; provisional until its "
                            + $"{LibraryFileName} appears",
                    };
                }

                return new MusicBeeLibrarySelection
                {
                    Active = growing,
                    Signal = MusicBeeLibrarySignal.LibraryFile,
                    IsProvisional = false,
                    Reason = $"freshest {LibraryFileName} ({Name(growing)} at "
                        + $"{growing.LibraryWriteUtc:o})",
                };
            }

            if (bareButFresh != null)
            {
                // Nothing has a library file yet: the freshest settings ini is the best guess.
                return new MusicBeeLibrarySelection
                {
                    Active = bareButFresh,
                    Signal = MusicBeeLibrarySignal.ActivationEdge,
                    IsProvisional = true,
                    Reason = $"no {LibraryFileName} anywhere yet; freshest {SettingsFileName} is "
                        + $"{Name(bareButFresh)} at {bareButFresh.SettingsWriteUtc:o} — provisional",
                };
            }

            return NothingToChoose(
                $"library folders carry neither a {LibraryFileName} nor a {SettingsFileName}");
        }

        /// <summary>
        /// One candidate per library folder under a MusicBee root that holds a settings file,
        /// carrying the two file times that drive the decision. The settings file's content is
        /// read only for <see cref="MusicBeeLibraryCandidate.RecordedPath"/>.
        /// </summary>
        public static List<MusicBeeLibraryCandidate> Discover(string musicBeeRoot)
        {
            var found = new List<MusicBeeLibraryCandidate>();
            // An empty root gives an empty list, which SelectActive reports as "no readable
            // library folders".
            if (string.IsNullOrWhiteSpace(musicBeeRoot))
                return found;

            string[] subs;
            // An unreadable root also gives an empty list instead of throwing.
            try { subs = Directory.GetDirectories(musicBeeRoot); }
            catch (Exception) { return found; }

            foreach (var dir in subs)
            {
                try
                {
                    var settingsPath = Path.Combine(dir, SettingsFileName);
                    // A folder without a settings ini is never a candidate, even if it holds a
                    // .mbl.
                    if (!File.Exists(settingsPath))
                        continue;

                    var libPath = Path.Combine(dir, LibraryFileName);
                    // UTC times, so comparisons between folders do not shift with time zone or
                    // daylight saving.
                    found.Add(new MusicBeeLibraryCandidate
                    {
                        FolderPath = dir,
                        SettingsWriteUtc = File.GetLastWriteTimeUtc(settingsPath),
                        LibraryWriteUtc = File.Exists(libPath)
                            ? (DateTime?)File.GetLastWriteTimeUtc(libPath)
                            : null,
                        RecordedPath = ReadRecordedPath(settingsPath),
                    });
                }
                catch (Exception) { /* one unreadable folder never aborts the whole discovery */ }
            }

            return found;
        }

        /// <summary>
        /// Convenience: <see cref="Discover"/> + <see cref="SelectActive"/>.
        /// </summary>
        public static MusicBeeLibrarySelection Resolve(string musicBeeRoot)
            => SelectActive(Discover(musicBeeRoot));

        /// <summary>
        /// The library folder a settings file names, read from its content; null when unreadable.
        /// It is not a selection signal.
        /// </summary>
        internal static string ReadRecordedPath(string settingsFilePath)
        {
            // Any read failure gives null; the recorded path plays no part in the selection.
            try { return ExtractRecordedPath(File.ReadAllText(settingsFilePath)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Pure extraction of the <c>&lt;Path&gt;</c> element. Whitespace inside the element is
        /// trimmed; a missing or empty element is null.
        /// </summary>
        internal static string ExtractRecordedPath(string settingsXml)
        {
            if (string.IsNullOrEmpty(settingsXml))
                return null;

            const string open = "<Path>", close = "</Path>";
            // Only the first <Path> element is read, case-insensitively. This is a text search,
            // not an XML parse, so entities stay as written.
            var start = settingsXml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;
            start += open.Length;

            var end = settingsXml.IndexOf(close, start, StringComparison.OrdinalIgnoreCase);
            // IndexOf returns -1 when the closing tag is absent, which is below start. Example:
            // "<Path>  X:\Lib  </Path>" gives "X:\Lib".
            if (end < start)
                return null;

            var val = settingsXml.Substring(start, end - start).Trim();
            return val.Length == 0 ? null : val;
        }

        private static string Name(MusicBeeLibraryCandidate c)
        {
            // Trailing separators are trimmed first. Otherwise GetFileName of "…\iTunes\" returns
            // "" instead of "iTunes".
            try { return Path.GetFileName(c.FolderPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
            catch (Exception) { return c.FolderPath; }
        }

        /// <summary>
        /// Signal None with a null Active, so FolderPath is null.
        /// </summary>
        private static MusicBeeLibrarySelection NothingToChoose(string why) => new MusicBeeLibrarySelection
        {
            Active = null,
            Signal = MusicBeeLibrarySignal.None,
            IsProvisional = false,
            Reason = why,
        };
    }
}
