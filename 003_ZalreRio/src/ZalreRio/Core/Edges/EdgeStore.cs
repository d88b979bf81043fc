using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// Holds the edge rows (<c>mbxedges.v1</c>) and serves them by file hash.
    /// TryGet before the index has built returns <see cref="EdgeLookup.Building"/>
    /// so callers fall back to a whole-track point, never a false Silent.
    /// Refresh is lazy-on-read, bounded by <see cref="FreshnessWindow"/>, because
    /// mbxedges may be re-exported while the library is open. A freshness check
    /// that finds a new stamp starts an index build and returns immediately.
    /// Generation contract: when the companion's header origin generation and
    /// the catalog's generation are both known they must be equal — a stale
    /// file is refused, never served.
    /// Read-path contract: when a stamped analysis store is bound, rows come
    /// from the store and the companion is not consulted — an unreadable store
    /// does not fall through to mbxedges. Fallback happens only when the store
    /// is unbound, cannot be opened, or is unstamped.
    /// </summary>
    public sealed class EdgeStore : IDisposable
    {
        public const string FileName = "mbxedges.v1.json";

        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ.Edges");
        /// <summary>
        /// Sentinel cached for "no row", compared by reference so misses are not re-read. Callers
        /// always receive null in its place.
        /// </summary>
        private static readonly EdgeRow NoRow = new EdgeRow();

        private readonly Func<string> _catalogPath;
        private readonly Func<long?> _catalogGeneration;
        private readonly object _gate = new object();
        private readonly object _storeGate = new object();
        private readonly HashSet<string> _warnedUnreadable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Loaded _loaded;
        private EdgeLookup _state = EdgeLookup.Building;
        /// <summary>
        /// Zero means no build has started. Each build start and Dispose increments it; a finishing
        /// build whose number no longer matches discards its result.
        /// </summary>
        private int _generation;
        private string _path;
        private Stamp _stamp;
        private long? _builtCatalogGeneration;
        private string _mismatchReason;
        private bool _disposed;
        /// <summary>
        /// Read and written without _gate. Two readers crossing the window together may both run
        /// the check, which only repeats a stat and a lock-guarded decision.
        /// </summary>
        private long _nextFreshnessTicks;
        private int _freshnessChecks;

        /// <summary>Minimum interval between file-stamp checks. Nothing
        /// re-reads on an interval; recomputation is caused by the next
        /// actual read after this window elapses.
        /// </summary>
        public TimeSpan FreshnessWindow { get; set; } = TimeSpan.FromSeconds(60);

        public int FreshnessChecks => Volatile.Read(ref _freshnessChecks);

        /// <summary>Test seam: invoked on the build thread after the header
        /// validates and before the index build, so a test can replace the
        /// file inside that race window deterministically. Never set in
        /// product code.</summary>
        internal System.Action BeforeIndexBuild;

        /// <summary>Construction with a catalog path provider plus an
        /// optional catalog-generation provider.</summary>
        /// <param name="catalogPathProvider">The catalog file path; the
        /// mbxedges.v1.json beside it is the companion file.</param>
        /// <param name="catalogGenerationProvider">The catalog's generation.
        /// Null -> resolves the generation by reading the catalog record
        /// directly.</param>
        public EdgeStore(Func<string> catalogPathProvider,
                         Func<long?> catalogGenerationProvider = null)
        {
            // A null provider becomes one returning null, so PathBeside yields null and the
            // companion is treated as absent.
            _catalogPath = catalogPathProvider ?? (() => null);
            _catalogGeneration = catalogGenerationProvider;
        }

        // — analysis-store read path —

        /// <summary>The bound store source and its edge counters.</summary>
        private sealed class StoreBound
        {
            public EdgeStoreSource Source;
            public string Path;
            public long? Generation;
            public string Stamp;
            public bool MovedReported;
            public HashSet<string> Keys;
            public int Hydrated, HeadOk, TailOk, ShortContext, Unavailable, Failed, Malformed;
            /// <summary>
            /// Keyed case-insensitively, unlike the companion's ordinal Rows, so hashes differing
            /// only in case share one entry here.
            /// </summary>
            public readonly ConcurrentDictionary<string, EdgeRow> Rows
                = new ConcurrentDictionary<string, EdgeRow>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Func<PublishedStoreBinding> _storeBinding;
        private readonly Action _storeMoved;
        private StoreBound _bound;
        private string _storeFallbackReason;

        /// <summary>Construction over the store adapter with a binding
        /// provider.</summary>
        /// <param name="storeBindingProvider">Resolves the binding per call.</param>
        /// <param name="storeMoved">Invoked once when a bound store source
        /// observes that the store moved, so the caller can re-bind.</param>
        internal EdgeStore(Func<string> catalogPathProvider,
                           Func<long?> catalogGenerationProvider,
                           Func<PublishedStoreBinding> storeBindingProvider,
                           Action storeMoved = null)
            : this(catalogPathProvider, catalogGenerationProvider)
        {
            _storeBinding = storeBindingProvider;
            _storeMoved = storeMoved;
        }

        private PublishedStoreBinding ResolveStoreBinding()
        {
            if (_storeBinding == null) return null;
            try { return _storeBinding(); }
            catch (Exception ex) { _logger.Debug(ex, "Edge store: store binding provider threw"); return null; }
        }

        private StoreBound BoundFor(PublishedStoreBinding b)
        {
            lock (_storeGate)
            {
                // After Dispose this returns null, so callers fall through to the companion path,
                // which answers NoFile.
                if (_disposed) return null;
                // The binding no longer serves the store: the bound source is released and the
                // fallback reason cleared.
                if (b == null || !b.StoreServed)
                {
                    if (_bound != null)
                    {
                        _bound.Source?.Dispose();
                        _bound = null;
                    }
                    _storeFallbackReason = null;
                    return null;
                }
                // Same path (case-insensitive) and same generation reuse the bound source. A
                // failed open (Source null) is not retried until the binding's path or generation
                // changes.
                if (_bound != null &&
                    string.Equals(_bound.Path, b.StorePath, StringComparison.OrdinalIgnoreCase) &&
                    _bound.Generation == b.Generation)
                    return _bound.Source == null ? null : _bound;

                // The previous source is released before the replacement opens, even when the open
                // then fails.
                _bound?.Source?.Dispose();
                var source = EdgeStoreSource.Open(b.StorePath);
                _bound = new StoreBound { Source = source, Path = b.StorePath, Generation = b.Generation };
                if (source == null)
                {
                    _storeFallbackReason = "store could not be opened for edges - reading the companion";
                    _logger.Info("Edge store: {Path} could not be opened for edges - reading the companion", b.StorePath);
                    return null;
                }
                _storeFallbackReason = null;
                _logger.Info("Edge store: reading edges from the analysis store {Path} (generation {Gen})",
                    b.StorePath, b.Generation);
                return _bound;
            }
        }

        /// <summary>Detects producer re-publication behind the bound source
        /// (a generation or version-stamp change) and fires the re-bind hook
        /// once per bound source.</summary>
        private bool MovedSince(StoreBound sb, EdgeStoreSnapshot snap)
        {
            lock (_storeGate)
            {
                // The first snapshot that carries a version stamp fixes the bound stamp; a later
                // different stamp counts as a move.
                if (sb.Stamp == null && snap.SelectedVersion != null)
                    sb.Stamp = snap.SelectedVersion;
                // Nullable comparison: a generation going from null to a value, or the reverse,
                // counts as moved.
                bool moved = snap.Generation != sb.Generation ||
                             (sb.Stamp != null &&
                              !string.Equals(sb.Stamp, snap.SelectedVersion, StringComparison.Ordinal));
                // The hook fires once per bound source, but later calls still return true, so
                // uncached reads keep answering Building until a re-bind replaces the bound
                // source.
                if (!moved || sb.MovedReported) return moved;
                sb.MovedReported = true;
            }
            // Logging and the callback run outside _storeGate so a slow callback does not block
            // other store readers.
            _logger.Info("Edge store: the store moved (generation {Bound} -> {Now}, version {Stamp} -> {NowStamp}) - whole-track points until the mood cache reloads",
                sb.Generation, snap.Generation, sb.Stamp, snap.SelectedVersion);
            // A throwing callback is logged and swallowed; the read still reports the move.
            try { _storeMoved?.Invoke(); }
            catch (Exception ex) { _logger.Warn("Edge store: store-moved callback failed ({Err})", ex.Message); }
            return true;
        }

        private EdgeLookup StoreTryGet(string sha, out EdgeRow row, out bool handled)
        {
            row = null; handled = false;
            var sb = BoundFor(ResolveStoreBinding());
            if (sb == null) return EdgeLookup.NoFile;
            // An empty hash under a bound store answers Ready with a null row without touching the
            // source.
            if (string.IsNullOrEmpty(sha)) { handled = true; return EdgeLookup.Ready; }
            // Cached entries are answered without a moved check; only uncached lookups observe a
            // store move.
            if (sb.Rows.TryGetValue(sha, out var cached))
            {
                handled = true;
                row = cached == NoRow ? null : cached;
                return EdgeLookup.Ready;
            }
            var r = sb.Source.TryGet(sha, out var track, out var snap);
            switch (r)
            {
                // handled stays false, so TryGet continues to the companion path.
                case EdgeStoreLookup.Unstamped:
                    lock (_storeGate) _storeFallbackReason = "store unstamped - reading the companion";
                    return EdgeLookup.NoFile;        // companion fallback
                // The store is bound and stamped but unreadable. The lookup is marked handled so
                // TryGet answers Building instead of quietly serving the companion.
                case EdgeStoreLookup.Unreadable:
                    handled = true;                  // degraded store: no quiet companion fallthrough
                    return EdgeLookup.Building;
            }
            handled = true;
            // A moved store answers Building and leaves the row uncached.
            if (MovedSince(sb, snap)) return EdgeLookup.Building;
            if (r == EdgeStoreLookup.Found)
            {
                sb.Rows[sha] = track.Row;
                Interlocked.Increment(ref sb.Hydrated);
                if (track.Row.Head.Status == EdgeStatus.Ok) Interlocked.Increment(ref sb.HeadOk);
                if (track.Row.Tail.Status == EdgeStatus.Ok) Interlocked.Increment(ref sb.TailOk);
                TallyStore(sb, track.Row.Head.Status);
                TallyStore(sb, track.Row.Tail.Status);
                row = track.Row;
            }
            else
            {
                // NotFound and Malformed both cache NoRow so repeated misses do not query the
                // source again.
                if (r == EdgeStoreLookup.Malformed) Interlocked.Increment(ref sb.Malformed);
                sb.Rows[sha] = NoRow;
            }
            return EdgeLookup.Ready;
        }

        /// <summary>
        /// Any status other than Ok, ShortContext or Failed counts as Unavailable here, whereas the
        /// companion's Tally ignores unlisted statuses.
        /// </summary>
        private static void TallyStore(StoreBound sb, EdgeStatus s)
        {
            switch (s)
            {
                case EdgeStatus.Ok: break;
                case EdgeStatus.ShortContext: Interlocked.Increment(ref sb.ShortContext); break;
                case EdgeStatus.Failed: Interlocked.Increment(ref sb.Failed); break;
                default: Interlocked.Increment(ref sb.Unavailable); break;
            }
        }

        /// <summary>
        /// Null means fall back to the companion; false is an authoritative "absent" from the
        /// store.
        /// </summary>
        private bool? StoreContains(string sha)
        {
            var sb = BoundFor(ResolveStoreBinding());
            if (sb == null) return null;
            var keys = sb.Keys;                      // the key set, loaded once per bound source
            if (keys == null)
            {
                keys = sb.Source.KeysAtSelectedVersion(out var snap);
                // Unreadable keys answer false rather than falling back to the companion.
                if (keys == null) return false;      // key presence unreadable
                if (snap.SelectedVersion == null) return null;   // lost stamp: companion fallback
                // Keys are not cached on a move, so the next call re-reads them.
                if (MovedSince(sb, snap)) return false;          // store moved since binding
                sb.Keys = keys;
            }
            return !string.IsNullOrEmpty(sha) && keys.Contains(sha);
        }

        private EdgeCoverage StoreCoverage()
        {
            var sb = BoundFor(ResolveStoreBinding());
            if (sb == null) return null;
            var snap = sb.Source.ReadSnapshot();
            if (snap == null || snap.SelectedVersion == null) return null;   // lost stamp: companion fallback
            var keys = sb.Keys;
            var cov = new EdgeCoverage
            {
                Present = true,
                Source = "store",
                State = snap.Generation != sb.Generation ? EdgeLookup.Building : EdgeLookup.Ready,
                Path = sb.Path,
                ProducerVersion = snap.SelectedVersion,
                FileTrackCount = keys?.Count ?? 0,
                Indexed = keys?.Count ?? 0,
                Hydrated = Volatile.Read(ref sb.Hydrated),
                HeadOk = Volatile.Read(ref sb.HeadOk),
                TailOk = Volatile.Read(ref sb.TailOk),
                ShortContext = Volatile.Read(ref sb.ShortContext),
                Unavailable = Volatile.Read(ref sb.Unavailable),
                Failed = Volatile.Read(ref sb.Failed),
                Malformed = Volatile.Read(ref sb.Malformed)
            };
            return cov;
        }

        /// <summary>Look up the edge row for a file hash.</summary>
        public EdgeLookup TryGet(string sha, out EdgeRow row)
        {
            row = null;
            if (_storeBinding != null)
            {
                var sLookup = StoreTryGet(sha, out row, out bool handled);
                if (handled) return sLookup;
            }

            var lookup = Current(out var l);
            // An empty hash on a Ready companion answers Ready with a null row.
            if (lookup != EdgeLookup.Ready || string.IsNullOrEmpty(sha)) return lookup;

            if (!l.Rows.TryGetValue(sha, out var cached))
                cached = Hydrate(l, sha);

            row = cached == NoRow ? null : cached;
            return EdgeLookup.Ready;
        }

        /// <summary>True when the edge source carries a row for the hash.
        /// Bulk callers use this instead of TryGet: it answers from the key
        /// index without hydrating and retaining each row.</summary>
        public bool Contains(string sha)
        {
            if (_storeBinding != null)
            {
                var keys = StoreContains(sha);
                if (keys.HasValue) return keys.Value;
            }
            if (Current(out var l) != EdgeLookup.Ready || string.IsNullOrEmpty(sha) || l.Index == null)
                return false;
            return l.Index.TryGet(CatalogSpanIndex.HashKey(sha), out _);
        }

        /// <summary>Health and coverage summary: the store's when a stamped
        /// store serves, otherwise the companion's.</summary>
        public EdgeCoverage Coverage()
        {
            if (_storeBinding != null)
            {
                var sCov = StoreCoverage();
                if (sCov != null) return sCov;
            }

            var lookup = Current(out var l);
            string fallbackReason;
            // The fallback reason is written under _storeGate, so it is read under the same lock.
            lock (_storeGate) fallbackReason = _storeFallbackReason;
            var cov = new EdgeCoverage
            {
                State = lookup,
                Path = FilePath,
                Source = "companion",
                Reason = lookup == EdgeLookup.Mismatch ? MismatchReason : fallbackReason
            };
            // Not Ready: only state, path and reason are reported.
            if (l == null) return cov;

            cov.Present = true;
            cov.Path = l.Path;
            cov.Contract = l.Header.Contract;
            cov.ProducerVersion = l.Header.ProducerVersion;
            cov.Extractor = l.Header.Extractor;
            cov.GeneratedUtc = l.Header.GeneratedUtc;
            cov.FileTrackCount = l.Header.TrackCount;
            cov.Indexed = l.Index?.Count ?? 0;
            cov.Hydrated = Volatile.Read(ref l.Hydrated);
            cov.HeadOk = Volatile.Read(ref l.HeadOk);
            cov.TailOk = Volatile.Read(ref l.TailOk);
            cov.ShortContext = Volatile.Read(ref l.ShortContext);
            cov.Unavailable = Volatile.Read(ref l.Unavailable);
            cov.Failed = Volatile.Read(ref l.Failed);
            cov.Malformed = Volatile.Read(ref l.Malformed);
            return cov;
        }

        /// <summary>Canonical companion path: the mbxedges.v1.json sitting
        /// beside the catalog file. Null for a catalog without a directory.</summary>
        public static string PathBeside(string catalogPath)
        {
            // For example, "C:\lib\catalog.db" gives "C:\lib\mbxedges.v1.json", while a bare
            // "catalog.db" has no directory and gives null.
            if (string.IsNullOrEmpty(catalogPath)) return null;
            var dir = Path.GetDirectoryName(catalogPath);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, FileName);
        }

        /// <summary>Test seam: true when a catalog-generation provider was
        /// injected.</summary>
        internal bool HasCatalogGenerationProvider => _catalogGeneration != null;

        public string FilePath { get { lock (_gate) return _path; } }
        public EdgeFileHeader Header { get { lock (_gate) return _loaded?.Header; } }
        /// <summary>
        /// Reports NoFile after Dispose regardless of the last build state.
        /// </summary>
        public EdgeLookup State { get { lock (_gate) return _disposed ? EdgeLookup.NoFile : _state; } }
        public string MismatchReason { get { lock (_gate) return _mismatchReason; } }

        /// <summary>
        /// The state a serving layer may act on: under a stamped
        /// analysis-store binding the store's own state wins (Ready, or
        /// Building when its generation moved); otherwise the companion state.
        /// </summary>
        public EdgeLookup ServingState
        {
            get
            {
                if (_storeBinding != null)
                {
                    var sb = BoundFor(ResolveStoreBinding());
                    if (sb != null)
                    {
                        var snap = sb.Source.ReadSnapshot();
                        // An unstamped snapshot falls through to the companion state, matching
                        // TryGet's fallback.
                        if (snap != null && snap.SelectedVersion != null)
                            return snap.Generation != sb.Generation ? EdgeLookup.Building : EdgeLookup.Ready;
                    }
                }
                return State;
            }
        }

        /// <summary>
        /// The catalog's generation, from the injected provider or read from
        /// the catalog record on disk. Null when either throws.
        /// </summary>
        private long? ResolveCatalogGeneration()
        {
            try
            {
                if (_catalogGeneration != null) return _catalogGeneration();
                // No provider: resolve by reading the catalog record directly.
                return MoodCache.ReadCatalogGenerationOnDisk(_catalogPath());
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Edge store: catalog generation provider threw");
                // A null result is treated as unknown, which skips the generation refusal in
                // Build.
                return null;
            }
        }

        private string ResolvePath()
        {
            try { return PathBeside(_catalogPath()); }
            catch (Exception ex) { _logger.Debug(ex, "Edge store: catalog path provider threw"); return null; }
        }

        /// <summary>
        /// Identifies a file version by existence, length and write time. Any failure, empty path
        /// or missing file yields the default, non-existing stamp.
        /// </summary>
        private struct Stamp
        {
            public bool Exists;
            public long Length;
            public DateTime WriteUtc;
            public static Stamp Of(string path)
            {
                try
                {
                    if (string.IsNullOrEmpty(path)) return default;
                    var fi = new FileInfo(path);
                    if (!fi.Exists) return default;
                    return new Stamp { Exists = true, Length = fi.Length, WriteUtc = fi.LastWriteTimeUtc };
                }
                catch { return default; }
            }
            /// <summary>
            /// A rewrite that keeps both length and write time compares the same.
            /// </summary>
            public bool Same(Stamp o) => Exists == o.Exists && Length == o.Length && WriteUtc == o.WriteUtc;
        }

        private EdgeLookup Current(out Loaded loaded)
        {
            EnsureFresh();
            lock (_gate)
            {
                loaded = null;
                if (_disposed) return EdgeLookup.NoFile;
                if (_state == EdgeLookup.Ready) loaded = _loaded;
                return _state;
            }
        }

        /// <summary>
        /// Decide whether the current edge generation can still serve, and
        /// start a new build if it cannot. Called from TryGet, Contains and
        /// Coverage; the file stat is throttled by FreshnessWindow so hot
        /// paths do not stat a potentially large file on every call. Two
        /// triggers, both funnel into StartBuildLocked: mbxedges.v1.json
        /// stamp or path change, and catalog generation change.
        /// </summary>
        private void EnsureFresh()
        {
            // Catalog generation trigger: deliberately outside the freshness
            // throttle.
            if (_catalogGeneration != null)
            {
                var current = ResolveCatalogGeneration();
                lock (_gate)
                {
                    // This check runs on every read, outside the throttle. It is skipped before
                    // the first build and while a build is in flight. The nullable comparison
                    // treats null against a value as a change.
                    if (!_disposed && _generation != 0 && _state != EdgeLookup.Building &&
                        current != _builtCatalogGeneration)
                    {
                        StartBuildLocked(_path);
                        // A rebuild started here skips the throttled stamp check for this call.
                        return;
                    }
                }
            }

            long now = DateTime.UtcNow.Ticks;
            // On the first call _nextFreshnessTicks is 0, so the check always runs. With the
            // default 60 s window, the next check waits 600,000,000 ticks.
            if (now < Volatile.Read(ref _nextFreshnessTicks)) return;
            Volatile.Write(ref _nextFreshnessTicks, now + FreshnessWindow.Ticks);
            Interlocked.Increment(ref _freshnessChecks);

            var path = ResolvePath();
            var stamp = Stamp.Of(path);
            var cgen = ResolveCatalogGeneration();
            lock (_gate)
            {
                if (_disposed) return;
                // Covers both the first build and a catalog path change, including a change to or
                // from null.
                if (_generation == 0 || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                {
                    StartBuildLocked(path);
                    return;
                }
                // The throttle window is already spent at this point, so a file change that lands
                // during a build is noticed only after the next full window.
                if (_state == EdgeLookup.Building) return;   // build already in flight

                // The current generation holds only when the stamp, the
                // index and the catalog generation are all unchanged.
                if (stamp.Same(_stamp) &&
                    (_loaded?.Index == null || _loaded.Index.LooksCurrent()) &&
                    cgen == _builtCatalogGeneration)
                    return;                                  // current generation holds
                // A vanished file goes to NoFile without a build. The recorded default stamp then
                // matches while the file stays missing, so no rebuild repeats.
                if (!stamp.Exists)
                {
                    bool was = _loaded != null;
                    _loaded = null;
                    _state = EdgeLookup.NoFile;
                    _stamp = stamp;
                    _builtCatalogGeneration = cgen;
                    _mismatchReason = null;
                    if (was) _logger.Info("mbxedges no longer present: {Path}", path);
                    return;
                }
                StartBuildLocked(path);
            }
        }

        /// <summary>
        /// Must be called holding _gate. Clearing _loaded makes readers see Building at once.
        /// </summary>
        private void StartBuildLocked(string path)
        {
            int gen = ++_generation;
            _path = path;
            _loaded = null;
            _state = EdgeLookup.Building;
            _mismatchReason = null;
            // Detached: the build never blocks readers. A task abandoned by
            // dispose or a newer generation discards its result.
            Task.Run(() => Build(gen, path));
        }

        private void Build(int gen, string path)
        {
            var sw = Stopwatch.StartNew();
            Stamp stamp = default;
            EdgeFileHeader header = null;
            CatalogSpanIndex index = null;
            bool ok = false;
            long? cgen = null;
            string mismatch = null;
            bool raced = false;
            try
            {
                // Bounded retry: the file may be replaced several times inside
                // one build. Exhausting the retries leaves the state Building,
                // never NoFile.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    header = null; index = null; ok = false; mismatch = null; raced = false;
                    stamp = Stamp.Of(path);
                    cgen = ResolveCatalogGeneration();
                    // A missing file leaves ok false and mismatch null, which ends in NoFile with
                    // no warning because stamp.Exists is false.
                    if (!stamp.Exists) break;               // result stands; Build applies NoFile below
                    header = EdgeFileHeader.Parse(path);
                    // A companion whose origin generation does not name the
                    // current catalog generation is refused. Null on either
                    // side keeps the file servable.
                    if (header != null && header.Generation.HasValue && cgen.HasValue &&
                        header.Generation.Value != cgen.Value)
                    {
                        mismatch = "companion origin.generation " + header.Generation.Value +
                            " is not the catalog's generation " + cgen.Value;
                        break;
                    }
                    // An unparseable header ends in NoFile and warns once per path.
                    if (header == null) break;
                    BeforeIndexBuild?.Invoke();
                    index = CatalogSpanIndex.Build(path);
                    if (index != null && !IndexedTheValidatedFile(path, stamp, header, index))
                    {
                        raced = true;
                        _logger.Debug("Edge file replaced between header validation and index build — retrying: {Path}", path);
                    }
                    else
                    {
                        // A header declaring zero tracks serves Ready even with no index; Hydrate
                        // then returns NoRow for every hash.
                        ok = index != null || header.TrackCount == 0;
                        break;
                    }
                }
                // The third attempt also raced. The stamp is reset to default so the next
                // freshness check sees a change on an existing file and starts another build.
                if (raced)
                {
                    // Retries exhausted: never serve a non-current
                    // generation as current.
                    header = null; index = null; ok = false;
                    stamp = default;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Edge index build threw for {Path}", path);
                ok = false;
                mismatch = null;
            }

            bool missingFileWarn = false;
            lock (_gate)
            {
                // A build superseded by a newer generation or by Dispose changes no state.
                if (_disposed || gen != _generation) return;   // superseded generation
                // One critical section: state, file identity and header
                // snapshot change together.
                _stamp = stamp;
                _builtCatalogGeneration = cgen;
                _mismatchReason = mismatch;
                if (ok)
                {
                    _loaded = new Loaded(path, header, index);
                    _state = EdgeLookup.Ready;
                }
                else if (mismatch != null)
                {
                    _loaded = null;
                    _state = EdgeLookup.Mismatch;
                }
                else
                {
                    _loaded = null;
                    _state = EdgeLookup.NoFile;
                    // Warns at most once per path for this instance's lifetime.
                    missingFileWarn = stamp.Exists && _warnedUnreadable.Add(path);
                }
            }

            if (ok) _logger.Info("Edge index built: {Count} rows, {Ms} ms, {ProducerVersion}",
                index?.Count ?? 0, sw.ElapsedMilliseconds, header.ProducerVersion);
            else if (mismatch != null) _logger.Warn(
                "mbxedges refused — {Reason}; edge transitions off until the triple is re-exported: {Path}",
                mismatch, path);
            else if (missingFileWarn) _logger.Warn(
                "mbxedges present but not readable as mbxedges.v1: {Path}", path);
        }

        // True only when the index covers the exact bytes that
        // EdgeFileHeader.Parse read: the index was built over the validated
        // stamp, the header re-parses to the same generation, and the stamp
        // is still unchanged.
        private static bool IndexedTheValidatedFile(string path, Stamp validated, EdgeFileHeader header, CatalogSpanIndex index)
        {
            // An index built over a different length or write time did not read the validated
            // bytes.
            if (index.CatalogLength != validated.Length || index.CatalogWriteTimeUtc != validated.WriteUtc)
                return false;
            var reparsed = EdgeFileHeader.Parse(path);
            if (reparsed == null || reparsed.Generation != header.Generation) return false;
            // The final stat catches a replacement that happened during the re-parse.
            return Stamp.Of(path).Same(validated);
        }

        private EdgeRow Hydrate(Loaded l, string sha)
        {
            var row = NoRow;
            bool malformed = false;
            var index = l.Index;
            long key = CatalogSpanIndex.HashKey(sha);
            if (index != null && index.TryGet(key, out _))
            {
                using (var doc = index.ReadRecord(key, sha))
                {
                    if (doc != null && doc.RootElement.TryGetProperty(sha, out var el))
                    {
                        if (EdgeRowParser.TryParse(el, out var parsed)) row = parsed;
                        else malformed = true;
                    }
                }
            }
            // When another thread added this hash first, its row is returned and only the winner
            // updates the counters, so each hash is counted once per generation.
            if (!l.Rows.TryAdd(sha, row))
                return l.Rows.TryGetValue(sha, out var existing) ? existing : row;

            if (malformed)
            {
                Interlocked.Increment(ref l.Malformed);
                _logger.Debug("Edge row refused as malformed: {Sha}", sha);
            }
            else if (row == NoRow)
            {
                _logger.Debug("No edge row for {Sha}", sha);
            }
            else
            {
                Interlocked.Increment(ref l.Hydrated);
                if (row.Head.Status == EdgeStatus.Ok) Interlocked.Increment(ref l.HeadOk);
                if (row.Tail.Status == EdgeStatus.Ok) Interlocked.Increment(ref l.TailOk);
                Tally(l, row.Head.Status);
                Tally(l, row.Tail.Status);
            }
            return row;
        }

        private static void Tally(Loaded l, EdgeStatus s)
        {
            switch (s)
            {
                case EdgeStatus.Ok: break;
                case EdgeStatus.ShortContext: Interlocked.Increment(ref l.ShortContext); break;
                case EdgeStatus.Unavailable: Interlocked.Increment(ref l.Unavailable); break;
                case EdgeStatus.Failed: Interlocked.Increment(ref l.Failed); break;
            }
        }

        private sealed class Loaded
        {
            public readonly string Path;
            public readonly EdgeFileHeader Header;
            public readonly CatalogSpanIndex Index;
            public readonly ConcurrentDictionary<string, EdgeRow> Rows =
                new ConcurrentDictionary<string, EdgeRow>(StringComparer.Ordinal);
            public int Hydrated, HeadOk, TailOk, ShortContext, Unavailable, Failed, Malformed;
            public Loaded(string path, EdgeFileHeader header, CatalogSpanIndex index)
            {
                Path = path; Header = header; Index = index;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                // Bumping the generation makes any in-flight build drop its result in Build.
                _generation++;          // any in-flight build discards its result
                _loaded = null;
                _state = EdgeLookup.NoFile;
            }
            lock (_storeGate)
            {
                _bound?.Source?.Dispose();
                _bound = null;
            }
        }
    }

    /// <summary>Point-in-time state of a store source for the edge adapter;
    /// <see cref="SelectedVersion"/> is the selected version stamp.</summary>
    internal sealed class EdgeStoreSnapshot
    {
        internal long? Generation;
        internal string SelectedVersion;
    }

    internal sealed class EdgeStoreTrack
    {
        internal EdgeRow Row;
        internal float[] HeadHpcp36;
        internal float[] TailHpcp36;
    }
}
