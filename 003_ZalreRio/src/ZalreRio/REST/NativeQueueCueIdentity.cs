/*
 * Turns a queued media URL and its track-number text into a playback identity, and decides whether
 * it names one track of a CUE sheet. Absolute non-file URIs pass through untouched. A local path
 * may carry a '#N' marker, and it is matched either against the named .cue file or against every
 * .cue sheet in its folder, where exactly one FILE block must claim the audio file. Directory
 * listings and parsed sheets are cached for the life of the instance, so repeated calls see one
 * consistent view. Every failure inside TryResolve comes back as false with a reason instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRIVIVIK;

namespace ZalreRio.REST
{
    internal sealed class NativeQueueCueIdentity
    {
        private readonly Func<string, string[]> _listCues;
        private readonly Func<string, CueSheet> _readSheet;
        /// <summary>
        /// Both caches use PathComparer keys and never drop entries, so a sheet or folder that
        /// changes after its first lookup is not re-read by this instance.
        /// </summary>
        private readonly Dictionary<string, string[]> _directories =
            new Dictionary<string, string[]>(PathComparer.Instance);
        private readonly Dictionary<string, CueSheet> _sheets =
            new Dictionary<string, CueSheet>(PathComparer.Instance);

        /// <summary>
        /// Result of a resolution; when the source is passed through unchanged, only Url is set and
        /// IsCue stays false.
        /// </summary>
        internal sealed class Resolved
        {
            public string Url { get; internal set; }
            public bool IsCue { get; internal set; }
            public int TrackNumber { get; internal set; }
            public int StartMs { get; internal set; }
            public int DurationMs { get; internal set; }
            public string Title { get; internal set; }
            public string Artist { get; internal set; }
            public string Album { get; internal set; }
        }

        public NativeQueueCueIdentity(
            Func<string, string[]> listCues = null,
            Func<string, CueSheet> readSheet = null)
        {
            // Either delegate can be supplied; the defaults list the directory's *.cue files and
            // parse each with CueParser.Parse.
            _listCues = listCues ?? (directory => Directory.GetFiles(directory, "*.cue"));
            _readSheet = readSheet ?? CueParser.Parse;
        }

        public bool TryResolve(string rawUrl, string rawTrackNo, out Resolved resolved, out string reason)
        {
            resolved = null;
            reason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(rawUrl)) throw new InvalidDataException("Native source URL is missing");
                if (rawUrl.StartsWith("cue:", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Native cue protocol identity is unsupported");
                Uri parsedUrl;
                // Any other absolute non-file URI, such as http, is accepted as-is with no CUE
                // lookup.
                if (Uri.TryCreate(rawUrl, UriKind.Absolute, out parsedUrl) && !parsedUrl.IsFile)
                {
                    resolved = new Resolved { Url = rawUrl };
                    return true;
                }

                var markedUrl = rawUrl;
                var source = FullPath(markedUrl);
                var marker = 0;
                var markerIndex = markedUrl.LastIndexOf('#');
                var markerPresent = markerIndex > 0 &&
                    PositiveInteger(markedUrl.Substring(markerIndex + 1), out marker);
                // '#N' counts as a marker only when the whole text is not an existing file. For
                // example, "album.flac#3" with no such file gives source "album.flac" and marker
                // 3, while a real file named that way keeps marker 0. With no '#', sourceExists is
                // false.
                bool sourceExists = markerIndex > 0 && Exists(source);
                if (markerPresent && !sourceExists)
                {
                    source = FullPath(markedUrl.Substring(0, markerIndex));
                }
                else
                {
                    marker = 0;
                }

                int requested;
                bool hasTrackNumber = TryTrackNumber(rawTrackNo, out requested);
                // A marker must be confirmed by the track number: "#3" with "3/10" passes, but
                // "#3" with "4" or with no number fails.
                if (marker > 0 && (!hasTrackNumber || marker != requested))
                    throw new InvalidDataException("Native CUE marker and track number do not agree");

                // A marker on a .cue path picks the track straight from that sheet; the track's
                // own FILE path becomes the URL, and it must appear in exactly one FILE block.
                if (marker > 0 && string.Equals(Path.GetExtension(source), ".cue", StringComparison.OrdinalIgnoreCase))
                {
                    var explicitSheet = ReadSheet(source);
                    var explicitTracks = explicitSheet.Tracks.Where(t => t.TrackNumber == requested).ToArray();
                    if (explicitTracks.Length != 1)
                        throw new InvalidDataException("CUE track number is ambiguous or absent");
                    var track = explicitTracks[0];
                    ValidateTrack(explicitSheet, track);
                    var trackSource = FullPath(
                        explicitSheet.Files[track.FileIndex].FilePath);
                    if (FileIndices(explicitSheet, trackSource).Count != 1)
                        throw new InvalidDataException(
                            "CUE source belongs to more than one FILE block");
                    resolved = CueResult(trackSource, explicitSheet, track);
                    return true;
                }

                CueSheet sheet = null;
                var matchingFile = -1;
                // With no usable explicit sheet, every .cue in the source's folder is checked for
                // FILE blocks that resolve to the same full path.
                foreach (var cuePath in DirectorySheets(Path.GetDirectoryName(source)))
                {
                    var candidate = ReadSheet(cuePath);
                    var indices = FileIndices(candidate, source);
                    if (indices.Count == 0)
                    {
                        // If no file exists at the full text, the same-named sidecar (album.cue
                        // for album.flac) must list this source, so a wrong sidecar fails instead
                        // of leaving the file unmatched.
                        if (!sourceExists && PathComparer.Instance.Equals(FullPath(cuePath), Path.ChangeExtension(source, ".cue")))
                            throw new InvalidDataException("CUE sidecar has no exact source FILE block");
                        continue;
                    }
                    // Two FILE blocks in one sheet, or a second sheet claiming the file, are
                    // rejected instead of one being picked.
                    if (indices.Count != 1 || sheet != null)
                        throw new InvalidDataException("Native source has ambiguous CUE membership");
                    sheet = candidate;
                    matchingFile = indices[0];
                }
                // A file that no sheet claims is played whole, unless a marker insisted it was a
                // CUE track.
                if (sheet == null)
                {
                    if (marker > 0)
                        throw new InvalidDataException("Native CUE marker has no verified sheet membership");
                    resolved = new Resolved { Url = rawUrl };
                    return true;
                }
                if (!hasTrackNumber) throw new InvalidDataException("Native CUE track number is unknown");
                var matches = sheet.Tracks
                    .Where(t => t.FileIndex == matchingFile && t.TrackNumber == requested)
                    .ToArray();
                if (matches.Length != 1) throw new InvalidDataException("CUE track number is ambiguous or absent in its FILE block");
                ValidateTrack(sheet, matches[0]);
                // The URL is the caller's text before '#', or the raw URL, not the normalised full
                // path.
                resolved = CueResult(marker > 0 ? markedUrl.Substring(0, markerIndex) : rawUrl, sheet, matches[0]);
                return true;
            }
            catch (Exception ex)
            {
                // Only InvalidDataException messages are passed on; any other exception, such as
                // an IO error, is reported with one generic reason.
                reason = ex is InvalidDataException ? ex.Message
                    : "Native CUE source could not be read consistently";
                return false;
            }
        }

        private static string FullPath(string path)
        {
            // Throws for empty text, so a sheet with a path-less FILE entry aborts the whole
            // resolution.
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("CUE FILE path is missing");
            return Path.GetFullPath(PathHelper.NormalizeSeparators(path));
        }

        private static bool Exists(string path)
        {
            // False for directories and missing paths; other IO errors propagate to the generic
            // failure reason.
            try { return !File.GetAttributes(path).HasFlag(FileAttributes.Directory); }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        private string[] DirectorySheets(string directory)
        {
            string[] sheets;
            if (!_directories.TryGetValue(directory, out sheets))
            {
                // A null listing throws before anything is cached, so a later call tries the
                // directory again; duplicate paths are removed.
                sheets = _listCues(directory) ?? throw new InvalidDataException("CUE directory could not be read");
                sheets = sheets.Distinct(PathComparer.Instance).ToArray();
                _directories.Add(directory, sheets);
            }
            return sheets;
        }

        private CueSheet ReadSheet(string path)
        {
            CueSheet sheet;
            if (!_sheets.TryGetValue(path, out sheet))
            {
                // A null parse result is cached too, so a bad sheet is not parsed again but still
                // throws on each lookup.
                sheet = _readSheet(path);
                _sheets.Add(path, sheet);
            }
            return sheet ?? throw new InvalidDataException("CUE sheet is unreadable or malformed");
        }

        /// <summary>
        /// Returns every FILE index whose path resolves to source; callers treat a count of 0, 1 or
        /// more differently.
        /// </summary>
        private static List<int> FileIndices(CueSheet sheet, string source)
        {
            var indices = new List<int>();
            for (var i = 0; i < sheet.Files.Count; i++)
            {
                if (PathComparer.Instance.Equals(FullPath(sheet.Files[i].FilePath), source)) indices.Add(i);
            }
            return indices;
        }

        private static void ValidateTrack(CueSheet sheet, CueTrack track)
        {
            if (!HasValidIndex(sheet, track) || track.DurationMs < 0)
                throw new InvalidDataException("CUE track requires a valid FILE, TRACK and one valid INDEX 01");
            // In list order, the next track marks where this one ends, so a following track in the
            // same FILE block must also have a valid INDEX 01.
            var next = sheet.Tracks.IndexOf(track) + 1;
            if (next < sheet.Tracks.Count && sheet.Tracks[next].FileIndex == track.FileIndex &&
                !HasValidIndex(sheet, sheet.Tracks[next]))
                throw new InvalidDataException("CUE track end requires a valid next-track boundary in the same FILE");
        }

        private static bool HasValidIndex(CueSheet sheet, CueTrack track)
        {
            // Requires the parser's validity flags, a FileIndex inside the sheet's Files list, and
            // a non-negative start.
            return track.HasSourceFile && track.HasValidTrack &&
                track.FileIndex >= 0 && track.FileIndex < sheet.Files.Count &&
                track.HasValidIndex01 && track.StartTimeMs >= 0;
        }

        private static Resolved CueResult(string url, CueSheet sheet, CueTrack track)
        {
            return new Resolved
            {
                Url = url,
                IsCue = true,
                TrackNumber = track.TrackNumber,
                StartMs = track.StartTimeMs,
                DurationMs = track.DurationMs,
                Title = track.Title ?? "Track " + track.TrackNumber,
                Artist = track.Performer ?? sheet.Performer ?? "",
                Album = sheet.Title ?? ""
            };
        }

        private static bool PositiveInteger(string text, out int number)
        {
            // NumberStyles.None takes digits only: "03" gives 3, but "+3", " 3", "0" and values
            // past int.MaxValue fail.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
        }

        private static bool TryTrackNumber(string raw, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // Accepts "N" or "N/Total" with Total ≥ N: "3/12" gives 3, while "3/2", "3/", "3 / 12"
            // and "1/2/3" fail.
            var parts = raw.Trim().Split('/');
            int total;
            return parts.Length <= 2 && PositiveInteger(parts[0], out number) &&
                (parts.Length == 1 || (PositiveInteger(parts[1], out total) && total >= number));
        }
    }
}
