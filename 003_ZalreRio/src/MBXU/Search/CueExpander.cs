using System;
using System.Collections.Generic;
using System.IO;
using ZalreRio.REST;

namespace MBXU.Search
{
    /// <summary>
    /// Turns library file paths into track rows, replacing a file that a CUE sheet splits into
    /// several tracks by one row per CUE track. The rows keep the file's URL and carry
    /// <c>cueTrack</c> (the track number) and <c>startMs</c>; title, performer, disc title and
    /// duration come from the sheet.
    /// </summary>
    public class CueExpander
    {
        private readonly ILibrarySource _source;

        public CueExpander(ILibrarySource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public List<Dictionary<string, object?>> Expand(IEnumerable<string> paths)
        {
            var rows = new List<Dictionary<string, object?>>();
            if (paths == null) return rows;
            var directories = new CueDirectoryIndex();
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                Dictionary<string, object> info;
                try { info = _source.GetBasicInfo(path); }
                catch (Exception ex) { MbxuLog.Warn(ex, "[cue] track info failed for " + path); continue; }
                if (info == null) continue;

                CueSheet sheet = null;
                var tracks = directories.HasAnyCue(path) ? TracksOf(path, out sheet) : null;
                if (tracks == null || tracks.Count < 2)
                {
                    rows.Add(new Dictionary<string, object?>(info));
                    continue;
                }
                int fileMs = info.TryGetValue("duration", out var d) && d is int ms ? ms : 0;
                foreach (var t in tracks)
                {
                    var row = new Dictionary<string, object?>(info);
                    row["title"] = t.Title ?? "Track " + t.TrackNumber;
                    row["artist"] = t.Performer ?? sheet.Performer ?? info["artist"];
                    if (!string.IsNullOrEmpty(sheet.Title)) row["album"] = sheet.Title;
                    row["trackNo"] = t.TrackNumber.ToString();
                    row["cueTrack"] = t.TrackNumber;
                    row["startMs"] = t.StartTimeMs;
                    row["duration"] = t.DurationMs > 0 ? t.DurationMs : Math.Max(0, fileMs - t.StartTimeMs);
                    rows.Add(row);
                }
            }
            return rows;
        }

        // The playable tracks of the sheet's FILE block for this path; null when there is no sheet.
        private static List<CueTrack> TracksOf(string path, out CueSheet sheet)
        {
            sheet = null;
            var cue = CueParser.FindCueForAudioFile(path);
            if (cue == null || (sheet = CueParser.Parse(cue)) == null) return null;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return null; }
            var s = sheet;
            int file = s.Files.FindIndex(f => string.Equals(f.FilePath, full, StringComparison.OrdinalIgnoreCase));
            return file < 0 ? null : s.Tracks.FindAll(t => t.FileIndex == file && t.HasValidTrack && t.HasValidIndex01);
        }
    }
}
