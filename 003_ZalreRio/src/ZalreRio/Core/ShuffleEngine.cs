/*
 * Tracks one shuffle cycle over a pool of track paths and stores it as two files. ShuffleEngine
 * keeps the pool and the played set under one lock, and copies played tracks, pool size and reset
 * time into its ShuffleState. It also bumps a version counter whenever a pool change, a new mark
 * or a reset runs. ShuffleState.Load result goes to the constructor, MarkPlayed follows each play,
 * and Save on State writes it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// TrueShuffle's saved cycle: the tracks played since the last reset. A state path names
    /// shuffle/state_&lt;name&gt; beside zalrerio.json: &lt;path&gt;.meta.json holds totalTracks and lastReset,
    /// &lt;path&gt;.played the played tracks, one a line.
    /// </summary>
    public class ShuffleState
    {
        public List<string> Played { get; set; } = new List<string>();
        public DateTime? LastReset { get; set; }
        public int TotalTracks { get; set; }

        public void Save(string path)
        {
            // An empty path skips saving. The played list is written first, one path a line, then
            // the meta file.
            if (string.IsNullOrEmpty(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path + ".played", Played);
            File.WriteAllText(path + ".meta.json", JsonSerializer.Serialize(new { totalTracks = TotalTracks, lastReset = LastReset }));
        }

        public static ShuffleState Load(string path)
        {
            var state = new ShuffleState();
            try
            {
                // From the meta file only lastReset is taken, and only when it is a string that
                // parses as a date. The engine sets TotalTracks from its pool.
                if (!string.IsNullOrEmpty(path) && File.Exists(path + ".meta.json"))
                    using (var meta = JsonDocument.Parse(File.ReadAllText(path + ".meta.json")))
                        if (meta.RootElement.TryGetProperty("lastReset", out var reset) && reset.ValueKind == JsonValueKind.String && reset.TryGetDateTime(out var at)) state.LastReset = at;
                if (!string.IsNullOrEmpty(path) && File.Exists(path + ".played"))
                    state.Played = File.ReadAllLines(path + ".played").Where(l => l.Length > 0).ToList();
            }
            catch { }
            return state;
        }
    }

    /// <summary>
    /// TrueShuffle: every track of the pool plays once before any plays again. The cycle is
    /// complete when every pool track is marked; UnplayedVersion moves on every change.
    /// </summary>
    public class ShuffleEngine
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _pool = new HashSet<string>(PathComparer.Instance);
        private readonly HashSet<string> _played = new HashSet<string>(PathComparer.Instance);
        /// <summary>
        /// Callers compare this counter to tell whether an unplayed list they hold is out of date.
        /// </summary>
        private int _version;

        public ShuffleEngine(IEnumerable<string> pool, ShuffleState state = null)
        {
            // A new state starts its cycle now. A loaded state keeps its LastReset, which is null
            // when its meta file was absent.
            State = state ?? new ShuffleState { LastReset = DateTime.UtcNow };
            SetPool(pool);
            // The pool is set first, so saved marks for tracks outside it are not copied into the
            // played set.
            foreach (var url in State.Played) if (_pool.Contains(url)) _played.Add(url);
        }

        public ShuffleState State { get; }

        public int UnplayedVersion { get { lock (_lock) return _version; } }

        /// <summary>Replaces the pool (a library rescan); played marks outside it are dropped.</summary>
        public void SetPool(IEnumerable<string> pool)
        {
            lock (_lock)
            {
                _pool.Clear();
                // A null pool empties the pool. Null, empty and duplicate paths are left out, so
                // TotalTracks counts distinct paths.
                foreach (var url in pool ?? Enumerable.Empty<string>()) if (!string.IsNullOrEmpty(url)) _pool.Add(url);
                // Marks outside the new pool are dropped; the version moves even when nothing
                // changed.
                _played.IntersectWith(_pool);
                State.TotalTracks = _pool.Count;
                _version++;
            }
        }

        public bool IsInCyclePool(string url) { lock (_lock) return url != null && _pool.Contains(url); }

        public void MarkPlayed(string url)
        {
            lock (_lock)
            {
                // A null path, a path outside the pool or one already played changes nothing and
                // leaves the version as it was.
                if (url == null || !_pool.Contains(url) || !_played.Add(url)) return;
                // State.Played becomes a fresh copy of the set, in the set's order rather than
                // play order.
                State.Played = _played.ToList();
                _version++;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _played.Clear();
                State.Played = new List<string>();
                State.LastReset = DateTime.UtcNow;
                _version++;
            }
        }

        /// <summary>
        /// An empty pool is never complete. Marks stay inside the pool, so a full count means every
        /// pool track is marked.
        /// </summary>
        public bool IsComplete() { lock (_lock) return _pool.Count > 0 && _played.Count >= _pool.Count; }

        public string[] GetPlayedTracks() { lock (_lock) return _played.ToArray(); }

        public string[] GetUnplayedTracks() { lock (_lock) return _pool.Where(u => !_played.Contains(u)).ToArray(); }

        public int GetPlayedCount() { lock (_lock) return _played.Count; }

        public int GetTotalCount() { lock (_lock) return _pool.Count; }

        /// <summary>Percent of the cycle played, 0..100.</summary>
        public double GetProgress() { lock (_lock) return _pool.Count == 0 ? 0 : 100.0 * _played.Count / _pool.Count; }
    }
}
