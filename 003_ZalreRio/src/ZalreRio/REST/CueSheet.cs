/*
 * Parses CUE sheets line by line into a CueSheet of FILE blocks and tracks, and finds the sheet
 * that belongs to an audio file. Parse reads the text through ReadLines and dispatches each line
 * on its first word. It keeps the current track, so TITLE and PERFORMER land on that track, or on
 * the sheet when no TRACK has followed the latest FILE. FillDurations then runs once over the
 * finished track list. FindCueForAudioFile strips any "#N" track suffix through LocalPath and
 * GetTrackIndexFromUrl, then parses candidate sheets with Parse to match their FILE paths, and
 * read or parse failures come back as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZalreRio.REST.Setlist;

namespace ZalreRio.REST
{
    /// <summary>A parsed CUE sheet: disc title and performer, its FILE blocks and its tracks in order.</summary>
    public class CueSheet
    {
        public string Title { get; set; }
        public string Performer { get; set; }
        public List<CueFileBlock> Files { get; } = new List<CueFileBlock>();
        public List<CueTrack> Tracks { get; } = new List<CueTrack>();
    }

    /// <summary>One TRACK of a CUE sheet, placed in the FILE block it follows.</summary>
    public class CueTrack
    {
        public int TrackNumber { get; set; }
        public string Title { get; set; }
        public string Performer { get; set; }
        /// <summary>Index into <see cref="CueSheet.Files"/>; -1 when the TRACK came before any FILE.</summary>
        public int FileIndex { get; set; } = -1;
        /// <summary>INDEX 01 of the track, in milliseconds from the start of its file.</summary>
        public int StartTimeMs { get; set; }
        /// <summary>Up to the next track of the same file, or to the file's end; 0 when unknown.</summary>
        public int DurationMs { get; set; }
        /// <summary>
        /// Set when at least one FILE line came before the TRACK, which is the same as FileIndex
        /// being 0 or more.
        /// </summary>
        public bool HasSourceFile { get; set; }
        /// <summary>
        /// True only for a positive track number followed by the AUDIO type: "TRACK 03 AUDIO"
        /// qualifies, while "TRACK 03 MODE1/2352" stays false.
        /// </summary>
        public bool HasValidTrack { get; set; }
        /// <summary>
        /// True after exactly one INDEX 01 whose time parsed; a second INDEX 01 turns it false
        /// again.
        /// </summary>
        public bool HasValidIndex01 { get; set; }
    }

    /// <summary>Reads CUE sheets and finds the sheet that belongs to an audio file.</summary>
    public static class CueParser
    {
        /// <summary>Parses the sheet at <paramref name="cuePath"/>; null when it cannot be read or names no FILE.</summary>
        public static CueSheet Parse(string cuePath)
        {
            try
            {
                // FILE names are resolved against the sheet's own folder, so the folder is taken
                // from the sheet's full path; a root path gives null, which becomes an empty
                // string.
                var dir = Path.GetDirectoryName(Path.GetFullPath(cuePath)) ?? "";
                var sheet = new CueSheet();
                CueTrack track = null;
                foreach (var raw in ReadLines(cuePath))
                {
                    var line = raw.Trim();
                    // The command is the first space-separated word, matched case-insensitively; a
                    // line with no space is all command with an empty rest, and blank or unknown
                    // lines fall through the switch.
                    int sp = line.IndexOf(' ');
                    var cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
                    var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                    switch (cmd)
                    {
                        case "FILE":
                            var name = Unquote(rest, true);
                            sheet.Files.Add(new CueFileBlock { FileName = name, FilePath = Path.GetFullPath(Path.Combine(dir, name)) });
                            // Clearing the current track sends a TITLE or PERFORMER that follows
                            // FILE but precedes the next TRACK to the sheet, not to the previous
                            // file's last track.
                            track = null;
                            break;
                        case "TRACK":
                            var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // A missing or unparseable number leaves 0, which makes HasValidTrack
                            // false; NumberStyles.None rejects signs and spaces, and "03" parses
                            // to 3.
                            int.TryParse(parts.Length > 0 ? parts[0] : "", NumberStyles.None, CultureInfo.InvariantCulture, out int number);
                            // The track belongs to the most recent FILE, so FileIndex is
                            // Files.Count - 1, which is -1 before any FILE line.
                            track = new CueTrack
                            {
                                TrackNumber = number,
                                FileIndex = sheet.Files.Count - 1,
                                HasSourceFile = sheet.Files.Count > 0,
                                HasValidTrack = number > 0 && parts.Length > 1 && parts[1].Equals("AUDIO", StringComparison.OrdinalIgnoreCase),
                            };
                            sheet.Tracks.Add(track);
                            break;
                        case "TITLE":
                            if (track != null) track.Title = Unquote(rest, false); else sheet.Title = Unquote(rest, false);
                            break;
                        case "PERFORMER":
                            if (track != null) track.Performer = Unquote(rest, false); else sheet.Performer = Unquote(rest, false);
                            break;
                        case "INDEX":
                            var idx = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Only INDEX 01 with exactly one time token sets the start; other
                            // index numbers, and any INDEX before the first TRACK, are ignored.
                            if (track != null && idx.Length == 2 && idx[0] == "01")
                            {
                                // a second INDEX 01 makes the track's start ambiguous
                                int ms = -1;
                                bool ok = !track.HasValidIndex01 && TryParseTime(idx[1], out ms);
                                track.HasValidIndex01 = ok;
                                // A bad or repeated INDEX 01 leaves StartTimeMs at -1 and
                                // HasValidIndex01 false, so FillDurations skips the track and its
                                // duration stays 0.
                                track.StartTimeMs = ok ? ms : -1;
                            }
                            break;
                    }
                }
                // A sheet naming no FILE counts as unusable. Durations are computed only after
                // every line is read, because each one needs the following track.
                if (sheet.Files.Count == 0) return null;
                FillDurations(sheet);
                return sheet;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The CUE sheet for an audio file: a sibling with the same base name, else a sheet in
        /// its folder with a FILE line naming it; null when there is none.</summary>
        public static string FindCueForAudioFile(string audioUrl)
        {
            try
            {
                var path = LocalPath(audioUrl);
                if (string.IsNullOrEmpty(path)) return null;
                // First choice: "Album.flac" pairs with "Album.cue" beside it, whatever that sheet
                // contains.
                var sibling = Path.ChangeExtension(path, ".cue");
                if (File.Exists(sibling)) return sibling;
                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                var full = Path.GetFullPath(path);
                // Otherwise each .cue in the folder is parsed, and the first whose FILE path,
                // resolved against that sheet's folder, equals the audio path ignoring case is
                // returned.
                foreach (var cue in Directory.GetFiles(dir, "*.cue"))
                {
                    var sheet = Parse(cue);
                    if (sheet != null && sheet.Files.Exists(f => string.Equals(f.FilePath, full, StringComparison.OrdinalIgnoreCase)))
                        return cue;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The virtual track number of "file#N"; 0 when the URL carries none.</summary>
        public static int GetTrackIndexFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return 0;
            int hash = url.LastIndexOf('#');
            // hash > 0 ignores a '#' at the very start. "C:\Music\a.flac#3" gives 3, while
            // "a.flac#x" or "a.flac#-1" give 0, because NumberStyles.None allows digits only.
            return hash > 0 && int.TryParse(url.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // The "#N" suffix is cut only when it carries a positive number, so "a#0" keeps its
            // '#'; file: URIs become local paths through Uri.LocalPath.
            if (GetTrackIndexFromUrl(url) > 0) url = url.Substring(0, url.LastIndexOf('#'));
            return url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
        }

        private static IEnumerable<string> ReadLines(string path)
        {
            var bytes = File.ReadAllBytes(path);
            string text;
            // Strict UTF-8, which throws on invalid bytes, is tried first; a sheet in another code
            // page falls back to the system default encoding.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.Default.GetString(bytes); }
            // A leading BOM is removed. "\r\n" is listed before "\r", so a CRLF ends one line
            // instead of also producing an empty one.
            return text.TrimStart('\uFEFF').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        private static string Unquote(string s, bool dropType)
        {
            // A quoted value ends at the next quote, which drops trailing text such as a FILE
            // type; an unterminated quote returns everything after it.
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                return end > 0 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            // An unquoted FILE value loses its last word, the file type: "song.wav WAVE" gives
            // "song.wav", and a value with no space is returned whole.
            if (dropType)
            {
                int sp = s.LastIndexOf(' ');
                if (sp > 0) return s.Substring(0, sp);
            }
            return s;
        }

        // mm:ss:ff, with 75 frames a second
        private static bool TryParseTime(string s, out int ms)
        {
            ms = -1;
            var p = s.Split(':');
            // Exactly three fields are required; seconds above 59 or frames above 74 are rejected,
            // while minutes have no upper bound.
            if (p.Length != 3
                || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int m)
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int sec)
                || !int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out int f)
                || sec > 59 || f > 74)
                return false;
            // Frames are 1/75 s and the division is integer: "03:25:30" gives (3*60+25)*1000 +
            // 30000/75 = 205000 + 400 = 205400.
            ms = (m * 60 + sec) * 1000 + f * 1000 / 75;
            return true;
        }

        private static void FillDurations(CueSheet sheet)
        {
            // Each FILE block's length is read at most once and cached by FileIndex; an unreadable
            // file caches 0.
            var fileLength = new Dictionary<int, int>();
            for (int i = 0; i < sheet.Tracks.Count; i++)
            {
                var t = sheet.Tracks[i];
                if (!t.HasValidIndex01) continue;
                var next = i + 1 < sheet.Tracks.Count ? sheet.Tracks[i + 1] : null;
                // Within one file a track runs to the next track's start. When that next track
                // lacks a valid INDEX 01, the duration stays 0 instead of falling back to the file
                // length.
                if (next != null && next.FileIndex == t.FileIndex)
                {
                    if (next.HasValidIndex01) t.DurationMs = next.StartTimeMs - t.StartTimeMs;
                    continue;
                }
                // Past this point the track is the last of its file; a track with no FILE has no
                // length to measure and keeps 0.
                if (t.FileIndex < 0) continue;
                if (!fileLength.TryGetValue(t.FileIndex, out int length))
                    fileLength[t.FileIndex] = length = AudioDurationReader.TryReadDurationMs(sheet.Files[t.FileIndex].FilePath, out int d) ? d : 0;
                // Example: a final track starting at 205400 in a 300000 ms file gets 94600; a
                // start at or past the length, or an unknown length of 0, gives 0.
                t.DurationMs = length > t.StartTimeMs ? length - t.StartTimeMs : 0;
            }
        }
    }
}
