/*
 * Orders search result rows, each a dictionary of tag name to value, by one of a fixed set of sort
 * keys. Validate turns a caller's sort string into a lowercase key from ValidSorts. SortTracks
 * must receive such a key, because its branches compare exact lowercase strings and anything
 * unmatched falls to the title-first default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MBXU.Search;

/// <summary>
/// Result ordering for the search endpoints.
/// </summary>
public static class ResultSorter
{
    public static readonly HashSet<string> ValidSorts = new(StringComparer.OrdinalIgnoreCase)
    {
        "alpha",   // default — title, then sort album artist / album artist / artist
        "artist",
        "album",
        "title",
        "date",
        "name",    // alias for alpha
        "track",
        "year-asc",
    };

    public static string Validate(string? sort)
    {
        // A null sort becomes alpha, and any string not in ValidSorts also returns alpha, so the
        // result is always one of the listed keys in lowercase.
        var key = (sort ?? "alpha").ToLowerInvariant();
        return ValidSorts.Contains(key) ? key : "alpha";
    }

    public static List<Dictionary<string, object?>> SortTracks(
        List<Dictionary<string, object?>> tracks, string sortBy)
    {
        // A null or empty list comes back as the same instance; every other path returns a new
        // list.
        if (tracks == null || tracks.Count == 0) return tracks!;
        if (sortBy == "date")
        {
            // Newest year first; a missing or non-numeric year counts as 0 and lands at the end.
            return tracks.OrderByDescending(t => int.TryParse(
                t.ContainsKey("year") ? t["year"]?.ToString() ?? "" : "", out var n) ? n : 0).ToList();
        }

        if (sortBy == "year-asc")
        {
            // Oldest year first; an unparseable year counts as 9999, so undated rows go last.
            return tracks.OrderBy(t => int.TryParse(
                t.ContainsKey("year") ? t["year"]?.ToString() ?? "" : "", out var n) ? n : 9999).ToList();
        }

        if (sortBy == "track")
        {
            return tracks
                .OrderBy(t => int.TryParse(t.ContainsKey("discNo") ? t["discNo"]?.ToString() ?? "" : "", out var n) ? n : 1)
                .ThenBy(t =>
                {
                    var tn = t.ContainsKey("trackNo") ? t["trackNo"]?.ToString() ?? "" : "";
                    // A value like "3/12" keeps only the part before the slash, giving 3.
                    if (tn.Contains("/")) tn = tn.Split('/')[0];
                    return int.TryParse(tn, out var n) ? n : 999;
                })
                .ThenBy(t => t.ContainsKey("cueTrack") && t["cueTrack"] is int ct ? ct : 999)
                .ToList();
        }

        // Default sort appends the album artist as a secondary key after the title.
        Func<Dictionary<string, object?>, string> keySelector = sortBy switch
        {
            "artist" => t => t.ContainsKey("artist") ? t["artist"]?.ToString() ?? "" : "",
            "album"  => t => t.ContainsKey("album") ? t["album"]?.ToString() ?? "" : "",
            "title"  => t => t.ContainsKey("title") ? t["title"]?.ToString() ?? "" : "",
            _ => t =>
            {
                var title = t.ContainsKey("title") ? t["title"]?.ToString() ?? "" : "";
                var sortAA = "";
                if (t.ContainsKey("sortAlbumArtist")) sortAA = t["sortAlbumArtist"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(sortAA) && t.ContainsKey("albumArtist"))
                    sortAA = t["albumArtist"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(sortAA) && t.ContainsKey("artist"))
                    sortAA = t["artist"]?.ToString() ?? "";
                return title + "\u0001" + sortAA;
            },
        };
        return tracks.OrderBy(keySelector, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
