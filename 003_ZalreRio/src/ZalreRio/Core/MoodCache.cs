using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using PRIVIVIK;
using ZalreRio.Core.Store;

namespace ZalreRio.Core
{
    /// <summary>
    /// The library's mood data, read from the catalog (mbxmoods.json):
    /// <c>{"origin":{"generation":N}, "tracks":{"&lt;file url&gt;":{"valence":..,"arousal":..,"genre":..,"bpm":..,"key":..,"mode":..}}}</c>.
    /// Each track object's names are MoodCacheEntry's fields (any case). Every load moves
    /// CurrentGeneration on; the store's result file beside the catalog is re-read on request.
    /// </summary>
    internal sealed class MoodCache
    {
        private static readonly Logger _logger = HubLogger.GetLogger("MoodCache");
        private static readonly Dictionary<string, FieldInfo> Fields = BuildFields();

        private Dictionary<string, MoodCacheEntry> _entries = new Dictionary<string, MoodCacheEntry>(PathComparer.Instance);
        private long _generation;
        private long _retagGeneration;

        /// <summary>What the head of a catalog says about where it came from.</summary>
        internal struct CatalogHead
        {
            public bool HasOrigin;
            public long? Generation;
        }

        public MoodCache(string catalogPath)
        {
            CatalogPath = catalogPath;
        }

        public string CatalogPath { get; set; }
        public string LastStorePath { get; private set; }
        public long CurrentGeneration => Interlocked.Read(ref _generation);
        public long RetagGeneration => Interlocked.Read(ref _retagGeneration);
        public long? CatalogGeneration { get; private set; }
        public StoreNotice LastStoreNotice { get; private set; }
        public StoreNotice StaleNotice { get; private set; }
        public StoreResultParse LastStoreResult { get; private set; }
        public int Count => Volatile.Read(ref _entries).Count;
        public long? LastJsonLoadMs { get; private set; }
        public int? LastJsonLoadCount { get; private set; }
        public bool Loaded { get; private set; }
        public StoreState? LastStoreState { get; private set; }
        public int? LastStoreVersion { get; private set; }
        public string LastStoreReason { get; private set; }
        public SqliteProbeFailure? LastStoreProbeFailure { get; private set; }
        public StoreResultKnowledge? LastStoreResultKnowledge { get; private set; }
        public string LastStoreResultWhy { get; private set; }
        /// <summary>The cache watches no store process, so its state is never known here.</summary>
        public StoreProcessState LastStoreResultProcessState => StoreProcessState.Unknown;

        /// <summary>
        /// The published state in one read: (ready, source, oversize bytes, served, store generation,
        /// latest generation, stale, export generation). Only the catalog is read here, so the store's
        /// parts come from its result file.
        /// </summary>
        public (bool, string, long?, string, long?, long?, bool?, long?) GetPublishedStatus()
        {
            long? store = LastStoreResult?.Record?.Store?.Generation;
            bool? stale = CatalogGeneration.HasValue && store.HasValue ? store.Value > CatalogGeneration.Value : (bool?)null;
            return (Loaded, "json", null, "json", store, store, stale, CatalogGeneration);
        }

        /// <summary>Reads the catalog again; a missing or unreadable file leaves an empty cache. Returns the entry count.</summary>
        public int Load()
        {
            var entries = new Dictionary<string, MoodCacheEntry>(PathComparer.Instance);
            long? generation = null;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (!string.IsNullOrEmpty(CatalogPath) && File.Exists(CatalogPath))
                    using (var doc = JsonDocument.Parse(File.ReadAllText(CatalogPath)))
                    {
                        var root = doc.RootElement;
                        if (root.TryGetProperty("origin", out var origin) && origin.ValueKind == JsonValueKind.Object
                            && origin.TryGetProperty("generation", out var g) && g.TryGetInt64(out long gen))
                            generation = gen;
                        if (root.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == JsonValueKind.Object)
                            foreach (var track in tracks.EnumerateObject())
                                if (track.Value.ValueKind == JsonValueKind.Object) entries[track.Name] = Parse(track.Value);
                    }
            }
            catch (Exception e)
            {
                _logger.Warn("Mood catalog {Path} unreadable: {Error}", CatalogPath, e.Message);
            }
            Volatile.Write(ref _entries, entries);
            LastJsonLoadMs = clock.ElapsedMilliseconds;
            LastJsonLoadCount = entries.Count;
            Loaded = true;
            CatalogGeneration = generation;
            Interlocked.Increment(ref _generation);
            RefreshStoreObservation();
            _logger.Info("Mood catalog loaded: {Count} tracks from {Path}", entries.Count, CatalogPath);
            return entries.Count;
        }

        public MoodCacheEntry LookupMoodCache(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            return Volatile.Read(ref _entries).TryGetValue(url, out var e) ? e : null;
        }

        /// <summary>The entry with its fingerprint fields; a catalog entry carries them already.</summary>
        public MoodCacheEntry LookupMoodCacheWithFingerprint(string url) => LookupMoodCache(url);

        /// <summary>A catalog entry is read whole, so it only needs marking as such.</summary>
        public void EnsureWideFeatures(MoodCacheEntry entry)
        {
            if (entry != null) entry.WideHydrated = true;
        }

        /// <summary>True when the track has features measured by the analyser, not just a mood point.</summary>
        public bool HasEssentiaData(string url) => LookupMoodCache(url)?.HasRawFeatures == true;

        /// <summary>The entries as loaded; a reload swaps in a new dictionary and leaves this one as it is.</summary>
        public IReadOnlyDictionary<string, MoodCacheEntry> GetSnapshot() => Volatile.Read(ref _entries);

        /// <summary>Records that a retag sweep covered the current generation.</summary>
        public void StampRetagGeneration() => Interlocked.Exchange(ref _retagGeneration, CurrentGeneration);

        /// <summary>Re-reads the store's result file beside the catalog and the stale-export notice it gives.</summary>
        public void RefreshStoreObservation()
        {
            string dir = string.IsNullOrEmpty(CatalogPath) ? null : Path.GetDirectoryName(CatalogPath);
            if (string.IsNullOrEmpty(dir)) return;
            LastStorePath = StoreResultReader.PathFor(dir);
            var parse = StoreResultReader.TryRead(dir);
            LastStoreResult = parse;
            long? storeGeneration = parse?.Record?.Store?.Generation;
            bool? stale = CatalogGeneration.HasValue && storeGeneration.HasValue
                ? storeGeneration.Value > CatalogGeneration.Value : (bool?)null;
            StaleNotice = StoreNotices.ForStale(stale, CatalogGeneration, storeGeneration);
            string why = parse?.Refusal;
            LastStoreResultKnowledge = parse?.Record != null ? StoreResultRules.Classify(parse.Record, LastStoreResultProcessState, out why) : (StoreResultKnowledge?)null;
            LastStoreResultWhy = why;
            string reason;
            var storePath = StoreLocation.Resolve(CatalogPath, out reason);
            using (var handshake = StoreHandshake.Open(storePath))
            {
                LastStoreState = handshake.State;
                LastStoreVersion = handshake.Version;
                LastStoreReason = storePath == null ? reason : handshake.Reason;
                LastStoreProbeFailure = handshake.State == StoreState.Unreadable && File.Exists(handshake.Path ?? "") ? SqliteProbe.Current.Failure : (SqliteProbeFailure?)null;
            }
        }

        /// <summary>The catalog's export generation, read from its head; null when the file has none.</summary>
        public static long? ReadCatalogGenerationOnDisk(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return TryReadCatalogHead(stream, path).Generation;
            }
            catch { return null; }
        }

        /// <summary>Reads the catalog's "origin" object from the head of the stream, stopping at "tracks".</summary>
        public static CatalogHead TryReadCatalogHead(Stream stream, string path)
        {
            var head = new CatalogHead();
            try
            {
                var buffer = new byte[64 * 1024];
                int filled = stream.Read(buffer, 0, buffer.Length);
                var reader = new Utf8JsonReader(new ReadOnlySpan<byte>(buffer, 0, filled), false, default(JsonReaderState));
                bool inOrigin = false;
                while (reader.Read())
                {
                    if (reader.TokenType != JsonTokenType.PropertyName) continue;
                    if (reader.CurrentDepth == 1)
                    {
                        if (reader.ValueTextEquals("tracks")) break;
                        inOrigin = reader.ValueTextEquals("origin");
                        head.HasOrigin |= inOrigin;
                    }
                    else if (inOrigin && reader.CurrentDepth == 2 && reader.ValueTextEquals("generation")
                        && reader.Read() && reader.TryGetInt64(out long g))
                        head.Generation = g;
                }
            }
            catch (JsonException e)
            {
                _logger.Debug("Catalog head of {Path} unreadable: {Error}", path, e.Message);
            }
            return head;
        }

        private static MoodCacheEntry Parse(JsonElement o)
        {
            var e = new MoodCacheEntry();
            foreach (var p in o.EnumerateObject())
            {
                if (!Fields.TryGetValue(p.Name, out var f)) continue;
                object v = Value(p.Value, f.FieldType);
                if (v != null) f.SetValue(e, v);
                if (v != null && p.Name != "valence" && p.Name != "arousal" && p.Name != "genre") e.HasRawFeatures = true;
            }
            return e;
        }

        private static object Value(JsonElement v, Type t)
        {
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return u == typeof(string) ? v.GetString() : null;
                case JsonValueKind.Number:
                    if (u == typeof(double)) return v.GetDouble();
                    if (u == typeof(int) && v.TryGetInt32(out int i)) return i;
                    if (u == typeof(long) && v.TryGetInt64(out long l)) return l;
                    return null;
                case JsonValueKind.Array:
                    if (u == typeof(int[])) return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _)).Select(x => x.GetInt32()).ToArray();
                    if (u != typeof(double[])) return null;
                    var list = new List<double>();
                    foreach (var x in v.EnumerateArray()) if (x.ValueKind == JsonValueKind.Number) list.Add(x.GetDouble());
                    return list.ToArray();
                default: return null;
            }
        }

        private static Dictionary<string, FieldInfo> BuildFields()
        {
            var map = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in typeof(MoodCacheEntry).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.Name != "HasRawFeatures") map[f.Name] = f;
            return map;
        }
    }
}
