/*
 * Keeps the set of banned track paths in memory and mirrors it to a text file. The constructor
 * loads the file once; Ban and Unban edit the dictionary under one lock and call Changed, which
 * bumps Version and rewrites the whole file. GetAll hands out copies ordered by timestamp, so
 * callers cannot alter stored entries. Malformed lines are skipped on load, and load or save
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>Who put a track on the ban list.</summary>
    public enum BanSource { User }

    public class BanEntry
    {
        public string TrackPath { get; set; }
        public BanSource Source { get; set; }
        public string Reason { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// The tracks the native queue never picks, keyed by path (compared as MusicBee paths), kept in
    /// banned.txt beside influences.txt: one TIMESTAMP|SOURCE|PATH|REASON line a track, written at
    /// each change. <see cref="Version"/> moves on every change so pollers refetch only then.
    /// </summary>
    public class BanList
    {
        private static readonly Logger _logger = HubLogger.GetLogger("BanList");

        private readonly string _filePath;
        /// <summary>
        /// A repeat ban of the same path replaces its entry, timestamp included, rather than adding
        /// a second.
        /// </summary>
        private readonly Dictionary<string, BanEntry> _bans = new Dictionary<string, BanEntry>(PathComparer.Instance);
        /// <summary>
        /// Guards both _bans and _version; Changed runs inside it, so two threads cannot interleave
        /// file writes.
        /// </summary>
        private readonly object _lock = new object();
        private int _version;

        public BanList(string dataPath)
        {
            _filePath = Path.Combine(dataPath, "banned.txt");
            Load();
        }

        public int Version { get { lock (_lock) return _version; } }

        /// <summary>Raised after each ban with the track's path (the hub journals it).</summary>
        public event Action<string> Banned;

        public bool IsBanned(string trackPath)
        {
            if (string.IsNullOrEmpty(trackPath)) return false;
            lock (_lock) return _bans.ContainsKey(trackPath);
        }

        public BanEntry[] GetAll()
        {
            // Entries are copied inside the lock, so later bans cannot change what the caller
            // already holds.
            lock (_lock)
                return _bans.Values.OrderBy(b => b.Timestamp).Select(Copy).ToArray();
        }

        public void Ban(string trackPath, BanSource source, string reason)
        {
            if (string.IsNullOrEmpty(trackPath)) return;
            lock (_lock)
            {
                // Line breaks in the reason become spaces because each entry must stay on one file
                // line.
                _bans[trackPath] = new BanEntry
                {
                    TrackPath = trackPath, Source = source, Timestamp = DateTime.Now,
                    Reason = (reason ?? "").Replace('\r', ' ').Replace('\n', ' '),
                };
                Changed();
            }
            // Logging and the Banned event happen after the lock is released, so handlers run
            // without it held.
            _logger.Info("Banned {Path} ({Source}): {Reason}", trackPath, source, reason);
            Banned?.Invoke(trackPath);
        }

        /// <summary>False when the track was not banned.</summary>
        public bool Unban(string trackPath)
        {
            if (string.IsNullOrEmpty(trackPath)) return false;
            lock (_lock)
            {
                // Unbanning an unknown path returns false without rewriting the file or moving
                // Version.
                if (!_bans.Remove(trackPath)) return false;
                Changed();
            }
            _logger.Info("Unbanned {Path}", trackPath);
            return true;
        }

        private static BanEntry Copy(BanEntry b) => new BanEntry
        {
            TrackPath = b.TrackPath, Source = b.Source, Reason = b.Reason, Timestamp = b.Timestamp
        };

        private void Changed()
        {
            // Version moves even if the save below fails, so pollers still see the in-memory
            // change.
            _version++;
            var lines = new List<string> { "# ZalreRio Ban List", "# Format: TIMESTAMP|SOURCE|PATH|REASON", "" };
            lines.AddRange(_bans.Values.OrderBy(b => b.Timestamp).Select(b =>
                $"{b.Timestamp:yyyy-MM-dd HH:mm:ss}|{b.Source}|{b.TrackPath}|{b.Reason}"));
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Writing a temporary file first, then replacing banned.txt and keeping the old
                // one as .bak, leaves the previous file intact if the write fails.
                var tmp = _filePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, _filePath + ".bak");
                else
                    File.Move(tmp, _filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save ban list");
            }
        }

        private void Load()
        {
            // A missing banned.txt is a normal first-run state.
            if (!File.Exists(_filePath)) return;
            try
            {
                foreach (var line in File.ReadAllLines(_filePath))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                    // The limit of four parts lets a reason keep its own '|':
                    // "T|User|C:\a.mp3|too|loud" gives the reason "too|loud".
                    var parts = trimmed.Split(new[] { '|' }, 4);
                    // Drops lines with fewer than three fields, a blank path or an unknown source
                    // name; the source name matches case-insensitively.
                    if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[2])
                        || !Enum.TryParse(parts[1], true, out BanSource source)) continue;
                    // An unreadable timestamp becomes DateTime.MinValue, so that entry sorts first
                    // in GetAll and in the next save.
                    if (!DateTime.TryParse(parts[0], out var timestamp)) timestamp = DateTime.MinValue;
                    _bans[parts[2].Trim()] = new BanEntry
                    {
                        TrackPath = parts[2].Trim(), Source = source, Timestamp = timestamp,
                        Reason = parts.Length > 3 ? parts[3] : "",
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load ban list");
            }
        }
    }
}
