/*
 * Answers library lookups for the searcher by calling the MusicBee API, and bumps the matching
 * MbCallCounter.Current counter on each call when one is set. Tag and property names arrive as
 * strings and are parsed into MusicBee enums; null results come back as empty strings. The
 * lookup-table and playlist cursor walks run entirely inside RpcHandler.CursorLock, so a start
 * call and its reads are not interleaved with another walk under that lock. Only the lock hold is
 * timed, and holds over 200 ms are logged after the lock is released.
 */
using MBXU.Search;

namespace ZalreRio.REST;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

/// <summary>
/// Adapts the MusicBee library API to the ILibrarySource interface that the searcher expects.
/// Every cursor-based call is serialized behind RpcHandler.CursorLock.
/// </summary>
public class MbLibrarySource : ILibrarySource
{
    /// <summary>
    /// Threshold above which a CursorLock hold is worth logging.
    /// </summary>
    private const long CursorLockWarnMs = 200;

    private readonly IMusicBeeApi _api;

    public MbLibrarySource(IMusicBeeApi api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Resolve a query to file URLs.
    /// </summary>
    public IReadOnlyList<string> QueryFiles(string mbXmlQuery)
    {
        MbCallCounter.Current?.IncrementQueryFiles();
        // A failed query and a null list both give an empty array, so callers never see null.
        return RpcHandler.QueryFilesEx(_api, mbXmlQuery, out var files) && files != null
            ? files
            : Array.Empty<string>();
    }

    /// <summary>
    /// Resolve one metadata field for a file.
    /// </summary>
    public string GetTag(string fileUrl, string field)
    {
        MbCallCounter.Current?.IncrementGetTag();
        // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is not a
        // MetaDataType member, so the field must be an exact member name.
        var mbType = (MetaDataType)Enum.Parse(typeof(MetaDataType), field);
        return _api.Library_GetFileTag(fileUrl, mbType) ?? "";
    }

    /// <summary>
    /// Resolve a FilePropertyType field for a specific file.
    /// </summary>
    public string GetProperty(string fileUrl, string property)
    {
        MbCallCounter.Current?.IncrementGetProperty();
        // Parsing follows the same rule as GetTag, but against FilePropertyType names.
        var mbType = (FilePropertyType)Enum.Parse(typeof(FilePropertyType), property);
        return _api.Library_GetFileProperty(fileUrl, mbType) ?? "";
    }

    public string[] GetTags(string fileUrl, string[] fields)
    {
        MbCallCounter.Current?.IncrementGetTags();
        // An empty request returns at once without calling MusicBee, although the counter has
        // already been bumped.
        if (fields == null || fields.Length == 0) return Array.Empty<string>();

        var mbTypes = new MetaDataType[fields.Length];
        for (var i = 0; i < fields.Length; i++)
            mbTypes[i] = (MetaDataType)Enum.Parse(typeof(MetaDataType), fields[i]);

        _api.Library_GetFileTags(fileUrl, mbTypes, out var values);
        // Pad to requested length so caller can index safely.
        if (values == null || values.Length != fields.Length)
        {
            // Example: three fields but only two values gives [v0 ?? "", v1 ?? "", ""], so the
            // result always matches the field count.
            var padded = new string[fields.Length];
            for (var i = 0; i < padded.Length; i++)
                padded[i] = (values != null && i < values.Length) ? (values[i] ?? "") : "";
            return padded;
        }
        // When the lengths match, the API's own array is returned, with its nulls replaced in
        // place.
        for (var i = 0; i < values.Length; i++)
            if (values[i] == null) values[i] = "";
        return values;
    }

    public Dictionary<string, object> GetBasicInfo(string fileUrl)
    {
        MbCallCounter.Current?.IncrementGetBasicInfo();
        return TrackInfoBuilder.GetBasicInfo(_api, fileUrl);
    }

    private static string TruncateQuery(string query)
    {
        if (string.IsNullOrEmpty(query)) return "(null)";
        // A 250-character query is logged as its first 200 characters plus an ellipsis; a null or
        // empty query is logged as (null).
        return query.Length > 200 ? query.Substring(0, 200) + "…" : query;
    }

    /// <summary>
    /// Runs Library_QueryLookupTable under CursorLock and drains every returned value.
    /// </summary>
    public IReadOnlyList<string> QueryLookupTable(string keyTags, string valueTags, string query)
    {
        MbCallCounter.Current?.IncrementQueryLookupTable();
        var results = new List<string>();
        bool found;
        long lockMs;
        lock (RpcHandler.CursorLock)
        {
            // The stopwatch starts after the lock is taken, so lockMs measures hold time, not time
            // spent waiting for the lock.
            var sw = Stopwatch.StartNew();
            found = _api.Library_QueryLookupTable(keyTags, valueTags, query);
            if (found)
            {
                string val;
                // Each read advances the lookup cursor and null marks the end, so every value is
                // drained before the lock is released.
                while ((val = _api.Library_QueryGetLookupTableValue(null)) != null)
                    results.Add(val);
            }
            sw.Stop();
            lockMs = sw.ElapsedMilliseconds;
        }
        // Log slow holds outside the lock.
        if (lockMs > CursorLockWarnMs)
        {
            if (found)
                _logger.Warn("CursorLock held {Ms}ms in QueryLookupTable values={Count} keyTags={Key} query={Query}",
                    lockMs, results.Count, keyTags, TruncateQuery(query));
            else
                _logger.Warn("CursorLock held {Ms}ms in QueryLookupTable (no results) keyTags={Key} query={Query}",
                    lockMs, keyTags, TruncateQuery(query));
        }
        return results;
    }

    /// <summary>
    /// Single cursor walk of every playlist name, held under the shared RpcHandler.CursorLock.
    /// </summary>
    public IReadOnlyList<string> QueryPlaylistNames()
    {
        MbCallCounter.Current?.IncrementPlaylistApi();
        var names = new List<string>();
        // Uniquify by name (case-insensitive) so duplicate entries appear once.
        var seenName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long lockMs;
        lock (RpcHandler.CursorLock)
        {
            var sw = Stopwatch.StartNew();
            if (_api.Playlist_QueryPlaylists())
            {
                string url;
                // The walk stops at the first null or empty URL. Blank names are skipped, and
                // names that differ only in case keep the first spelling seen.
                while (!string.IsNullOrEmpty(url = _api.Playlist_QueryGetNextPlaylist()))
                {
                    var name = _api.Playlist_GetName(url);
                    if (!string.IsNullOrWhiteSpace(name) && seenName.Add(name)) names.Add(name);
                }
            }
            sw.Stop();
            lockMs = sw.ElapsedMilliseconds;
        }
        if (lockMs > CursorLockWarnMs)
            _logger.Warn("CursorLock held {Ms}ms in QueryPlaylistNames count={Count}", lockMs, names.Count);
        return names;
    }

    /// <summary>
    /// Single scalar Library_QueryLookupTable read. Acquires CursorLock internally.
    /// </summary>
    public string QueryLookupTableRaw(string keyTags, string valueTags, string query)
    {
        MbCallCounter.Current?.IncrementQueryLookupTableRaw();
        string value = null;
        long lockMs;
        lock (RpcHandler.CursorLock)
        {
            var sw = Stopwatch.StartNew();
            // Only the first value is read. The finally block re-issues the lookup with nulls even
            // if that read throws, so the query is cleared before the lock is released.
            if (_api.Library_QueryLookupTable(keyTags, valueTags, query))
            {
                try
                {
                    value = _api.Library_QueryGetLookupTableValue(null);
                }
                finally
                {
                    // Clear the lookup table query.
                    _api.Library_QueryLookupTable(null, null, null);
                }
            }
            sw.Stop();
            lockMs = sw.ElapsedMilliseconds;
        }
        if (lockMs > CursorLockWarnMs)
            _logger.Warn("CursorLock held {Ms}ms in QueryLookupTableRaw keyTags={Key} query={Query}",
                lockMs, keyTags, TruncateQuery(query));
        // No match and a null value both return an empty string, so callers cannot tell them
        // apart.
        return value ?? "";
    }

    /// <summary>
    /// Static initialisation runs before any instance method, so the logger is ready even though it
    /// is declared last.
    /// </summary>
    private static readonly Logger _logger = HubLogger.GetLogger("MbLibrarySource");
}
