/*
 * Checks whether a client's media reference names something the host already offers, and builds
 * the PartyMedia to play if it does. Resolve validates the string, then loads the Library and
 * Radio URL lists and each podcast subscription's episode list. It tests each list with Match as
 * soon as it is loaded, so the first exact hit returns early. Only after every list misses does it
 * retry with a percent-decoded form and with '#N' cue-track aliases, using the lists it already
 * collected. A final miss is a 403 PartyMediaException, or a 503 when any source could not be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    internal sealed class PartyMediaResolver
    {
        /// <summary>
        /// One list of host URLs plus where it came from. Subscription is set only for podcast
        /// episode lists and Library only for the library domain, so a radio list has neither.
        /// Match uses these to pick the metadata source and to allow cue tracks only for library
        /// entries.
        /// </summary>
        private sealed class Catalogue
        {
            internal string[] Urls;
            internal string Subscription;
            internal bool Library;
        }

        private static readonly Logger Logger = HubLogger.GetLogger("PartyMedia");

        private readonly IMusicBeeApi _api;

        internal PartyMediaResolver(IMusicBeeApi api)
        {
            _api = api;
        }

        /// <summary>
        /// A JSON element counts only when its kind is String, so numbers, objects and JSON null
        /// all give null rather than their text.
        /// </summary>
        internal static string ReadString(object value)
        {
            if (value is string text) return text;
            var json = value as System.Text.Json.JsonElement?;
            return json != null && json.Value.ValueKind == System.Text.Json.JsonValueKind.String
                ? json.Value.GetString()
                : null;
        }

        /// <summary>
        /// A missing field gives 0, meaning no cue track. An int, or a JSON number that fits in
        /// Int32, is taken; values such as 2.5, a quoted "3" or -1 end in a 400.
        /// </summary>
        internal static int ReadCueTrack(Dictionary<string, object> body)
        {
            if (!body.TryGetValue("cueTrack", out var raw)) return 0;
            int value;
            if (raw is int scalar)
                value = scalar;
            else if (raw is System.Text.Json.JsonElement json &&
                     json.ValueKind == System.Text.Json.JsonValueKind.Number &&
                     json.TryGetInt32(out value))
            {
                // accepted
            }
            else
            {
                throw new PartyMediaException(400, "INVALID_REQUEST", "cueTrack must be a non-negative integer");
            }
            if (value < 0) throw new PartyMediaException(400, "INVALID_REQUEST", "cueTrack must be a non-negative integer");
            return value;
        }

        /// <summary>
        /// Returns the matched media or throws; it never returns null. With allowAliases false only
        /// the exact strings held by the host can match.
        /// </summary>
        internal PartyMedia Resolve(string reference, int cueTrack = 0, bool allowAliases = true)
        {
            // A negative cueTrack is refused here because Match treats only values above 0 as a
            // cue-track request.
            if (string.IsNullOrWhiteSpace(reference) || reference.Length > 4096 || cueTrack < 0)
                throw new PartyMediaException(400, "INVALID_REQUEST", "Invalid media reference");
            foreach (var ch in reference)
                if (char.IsControl(ch))
                    throw new PartyMediaException(400, "INVALID_REQUEST", "Invalid media reference");

            var catalogues = new List<Catalogue>();
            // Set when any source could not be queried; it turns a final miss into a 503 instead
            // of a 403, since the reference might sit in the source that failed.
            var unavailable = false;

            // The checks above have rejected control characters and oversized references.
            foreach (var domain in new[] { "Library", "Radio" })
            {
                // A PartyMediaException from Match (403 for a bad cue track, 503 for failed
                // metadata) is rethrown as is; any other failure only marks the source unavailable
                // and the loop moves on.
                try
                {
                    if (!CursorLock.QueryFilesEx(_api, "domain=" + domain, out var urls) || urls == null) { unavailable = true; continue; }
                    var catalogue = new Catalogue { Urls = urls, Library = domain == "Library" };
                    catalogues.Add(catalogue);
                    // Matching right after loading lets an exact library hit return without
                    // querying radio or podcasts.
                    var match = Match(catalogue, reference, cueTrack);
                    if (match != null) return match;
                }
                catch (PartyMediaException) { throw; }
                catch { unavailable = true; }
            }

            try
            {
                // All podcast calls in this block run while holding CursorLock.Lock, so other code
                // that locks the same object cannot interleave host calls with them.
                lock (CursorLock.Lock)
                {
                    if (!_api.Podcasts_QuerySubscriptions("", out var subs) || subs == null) { unavailable = true; }
                    else
                        foreach (var sub in subs)
                        {
                            // Empty subscription ids are skipped without marking the search
                            // unavailable.
                            if (string.IsNullOrEmpty(sub)) continue;
                            if (!_api.Podcasts_GetSubscriptionEpisodes(sub, out var urls) || urls == null)
                            { unavailable = true; continue; }
                            var catalogue = new Catalogue { Urls = urls, Subscription = sub };
                            catalogues.Add(catalogue);
                            var match = Match(catalogue, reference, cueTrack);
                            if (match != null) return match;
                        }
                }
            }
            catch (PartyMediaException) { throw; }
            catch { unavailable = true; }

            if (allowAliases)
            {
                // Try the percent-decoded form only after exact canonical matching.
                var decoded = Uri.UnescapeDataString(reference);
                // E.g. "C:\My%20Song.mp3" decodes to "C:\My Song.mp3" and is retried against every
                // list already loaded, with no new host queries.
                if (decoded != reference)
                    foreach (var catalogue in catalogues)
                    {
                        var match = Match(catalogue, decoded, cueTrack);
                        if (match != null) return match;
                    }

                // A `<location>#N` alias names cue track N of a library file.
                foreach (var alias in decoded == reference ? new[] { reference } : new[] { reference, decoded })
                {
                    // Only the final '#' splits: "C:\a#b.flac#2" gives location "C:\a#b.flac" and
                    // track 2. A '#' at index 0, a suffix with signs, spaces or other non-digits
                    // (NumberStyles.None), or track 0 skips the alias.
                    var hash = alias.LastIndexOf('#');
                    if (hash <= 0 ||
                        !int.TryParse(alias.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var track) ||
                        track <= 0)
                        continue;
                    // An explicit cueTrack that disagrees with the alias number is refused
                    // outright rather than tried either way.
                    if (cueTrack != 0 && cueTrack != track) throw Forbidden();
                    foreach (var catalogue in catalogues)
                        if (catalogue.Library)
                        {
                            // Only library lists are tried, with the alias number as the cue
                            // track, so Match reads the cue sheet.
                            var match = Match(catalogue, alias.Substring(0, hash), track);
                            if (match != null) return match;
                        }
                }
            }

            // If any source failed, the client is told to retry rather than that the media is not
            // approved.
            if (unavailable) throw Unavailable();
            throw Forbidden();
        }

        /// <summary>
        /// Returns media for the first entry equal to reference under SameLocation, or null on no
        /// match. The index i also serves as the episode position for the podcast episode lookup.
        /// </summary>
        private PartyMedia Match(Catalogue catalogue, string reference, int cueTrack)
        {
            for (var i = 0; i < catalogue.Urls.Length; i++)
            {
                var canonical = catalogue.Urls[i];
                if (string.IsNullOrEmpty(canonical) || !SameLocation(canonical, reference)) continue;
                // Any other error during metadata lookup, such as an IO error reading a cue sheet,
                // becomes a 503 and ends the scan instead of moving on to later entries.
                try
                {
                    var media = new PartyMedia { Url = canonical, CueTrack = cueTrack };
                    if (cueTrack > 0)
                    {
                        // A cue track on a radio or podcast entry, or on a non-file library entry,
                        // is forbidden, not ignored.
                        if (!catalogue.Library || !IsFileLocation(canonical)) throw Forbidden();
                        var path = LocalPath(canonical);
                        var sheet = ReadCue(path);
                        // The track must have the requested number and an in-range FileIndex
                        // pointing at the same file as path, so a sheet that lists several files
                        // cannot lend a track from another one.
                        var track = sheet?.Tracks.Find(t => t.TrackNumber == cueTrack &&
                            t.FileIndex >= 0 && t.FileIndex < sheet.Files.Count &&
                            SameFile(path, sheet.Files[t.FileIndex].FilePath));
                        if (track == null) throw Forbidden();
                        media.Title = track.Title;
                        // The track's performer falls back to the sheet-wide performer.
                        media.Artist = track.Performer ?? sheet.Performer;
                        media.StartTimeMs = track.StartTimeMs;
                    }
                    else if (catalogue.Subscription != null)
                    {
                        // Both records must be readable; element 1 of each array, when present, is
                        // used as the episode title and the subscription artist.
                        if (!_api.Podcasts_GetSubscription(catalogue.Subscription, out var sub) ||
                            !_api.Podcasts_GetSubscriptionEpisode(catalogue.Subscription, i, out var ep))
                            throw Unavailable();
                        media.Title = ep != null && ep.Length > 1 ? ep[1] : null;
                        media.Artist = sub != null && sub.Length > 1 ? sub[1] : null;
                    }
                    else
                    {
                        media.Title = _api.Library_GetFileTag(canonical, MetaDataType.TrackTitle);
                        media.Artist = _api.Library_GetFileTag(canonical, MetaDataType.Artist);
                    }
                    // Placeholders ensure Title and Artist are never null or empty on return.
                    if (string.IsNullOrEmpty(media.Title)) media.Title = "Unknown title";
                    if (string.IsNullOrEmpty(media.Artist)) media.Artist = "Unknown artist";
                    return media;
                }
                catch (PartyMediaException) { throw; }
                catch { throw Unavailable(); }
            }
            return null;
        }

        /// <summary>
        /// True for UNC paths, drive paths such as "C:\x" or "C:/x", and absolute file: URIs;
        /// anything else, such as an http URL, is compared as a case-sensitive id.
        /// </summary>
        private static bool IsFileLocation(string value)
        {
            return value.StartsWith(@"\\", StringComparison.Ordinal) ||
                (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/')) ||
                (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile);
        }

        private static bool SameLocation(string canonical, string reference)
        {
            // file: locations are case-insensitive on Windows, but provider ids remain case-sensitive.
            return string.Equals(canonical, reference, IsFileLocation(canonical)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns file: URIs into local paths; drive and UNC paths are used unchanged. A malformed
        /// file: string makes new Uri throw, which Match turns into a 503.
        /// </summary>
        private static string LocalPath(string canonical)
        {
            return canonical.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(canonical).LocalPath
                : canonical;
        }

        /// <summary>
        /// Compares both paths after Path.GetFullPath, ignoring case; an empty cue file name never
        /// matches.
        /// </summary>
        private static bool SameFile(string path, string file)
        {
            return !string.IsNullOrEmpty(file) &&
                string.Equals(Path.GetFullPath(path), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
        }

        private static CueSheet ReadCue(string path)
        {
            // Prefer a sibling .cue, then scan the directory for a cue that references the file.
            var directory = Path.GetDirectoryName(path);
            // E.g. "D:\Music\album.flac" first tries "D:\Music\album.cue". That sibling is
            // returned whatever files it lists, and Match's SameFile filter then decides whether
            // the track fits.
            var sibling = Path.ChangeExtension(path, ".cue");
            if (File.Exists(sibling)) return CueParser.Parse(sibling);
            if (!Directory.Exists(directory)) return null;
            // Otherwise each .cue in the folder is parsed in listing order, and the first one
            // naming the file wins.
            foreach (var candidate in Directory.GetFiles(directory, "*.cue"))
            {
                var sheet = CueParser.Parse(candidate);
                if (sheet?.Files.Exists(f => SameFile(path, f.FilePath)) == true) return sheet;
            }
            return null;
        }

        /// <summary>
        /// Builds the 403 used for every refusal that is not caused by a host failure.
        /// </summary>
        private static PartyMediaException Forbidden()
        {
            return new PartyMediaException(403, "MEDIA_NOT_APPROVED",
                "Choose a track from the host's library, radio stations or podcast episodes");
        }

        private static PartyMediaException Unavailable()
        {
            // Each call logs a warning when the exception is built, before it is thrown.
            Logger.Warn("Party media validation unavailable; request refused");
            return new PartyMediaException(503, "MEDIA_VALIDATION_UNAVAILABLE",
                "Host media cannot be verified right now; try again later");
        }
    }
}
