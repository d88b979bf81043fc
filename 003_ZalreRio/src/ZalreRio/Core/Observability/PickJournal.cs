using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalreRio.Core.Observability
{
    /// <summary>
    /// Pick-journal store. Always-on capture ring (see <see cref="Record"/>) plus an optional
    /// on-disk file with one JSON object per line, UTF-8 no BOM.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Size bound.</b> <see cref="MaxFileBytes"/> per file, <see cref="MaxArchives"/>
    /// archives (<c>autoq-picks.1.log</c>/<c>autoq-picks.2.log</c>), oldest dropped and the live
    /// file rolled when it passes the bound, so the total footprint stays at about
    /// <c>MaxFileBytes x (1 + MaxArchives)</c> = ~15 MB.
    /// </para>
    /// <para>
    /// <b>Turn on.</b> The file is written only once <see cref="Configure"/> has supplied a
    /// directory and its gate predicate returns <c>true</c>.
    /// </para>
    /// <para>
    /// <b>Ring + always-log.</b> Every recorded pick, including ones the file gate drops, is
    /// kept in a small in-memory ring (<see cref="Recent"/>) and its headline is logged.
    /// </para>
    /// <para>
    /// Failures are swallowed and deliberately silent: a journal that throws on every pick is
    /// worse than a journal that loses a few.
    /// </para>
    /// </remarks>
    public static class PickJournal
    {
        /// <summary>In-memory ring size - how many recent picks <see cref="Record"/> keeps. <see cref="Record"/> ALWAYS captures (the ring + the always-log), even when the on-disk gate is off.</summary>
        public const int RingSize = 20;

        /// <summary>Per-file size bound.</summary>
        public const int MaxFileBytes = 5 * 1000 * 1000;

        /// <summary>How many archived files (<c>.1</c>/<c>.2</c>) to keep. Worst-case disk usage is <c>MaxFileBytes x (MaxArchives + 1)</c>.</summary>
        public const int MaxArchives = 2;

        /// <summary>File name of the live journal inside the configured directory.</summary>
        public const string FileName = "autoq-picks.log";

        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ.PickJournal");

        // The ring never writes a file - it is the always-on capture that feeds
        // Recent() and the always-log below.
        private static readonly object _ringLock = new object();
        /// <summary>
        /// Newest pick sits at the head and the tail is trimmed, so the ring never holds more than
        /// RingSize entries.
        /// </summary>
        private static readonly LinkedList<PickRecord> _ring = new LinkedList<PickRecord>();

        // The on-disk journal is gated on the optional Configure() dir + gate.
        private static readonly object _fileLock = new object();
        /// <summary>
        /// _dir and _enabled are written and read under _ringLock, not _fileLock, so Record always
        /// reads them as a matching pair.
        /// </summary>
        private static string _dir;
        private static Func<bool> _enabled;

        /// <summary>
        /// Seeds both knobs (the log directory and the on-disk gate predicate) and clears the
        /// ring. A host can call this once at start and any number of times later.
        /// </summary>
        public static void Configure(string logDirectory, Func<bool> journalEnabled)
        {
            // Clearing the ring here means picks recorded before a reconfigure no longer show in
            // Recent().
            lock (_ringLock)
            {
                _dir = logDirectory;
                _enabled = journalEnabled;
                _ring.Clear();
            }
        }

        /// <summary>The most recent picks, newest first.</summary>
        public static IReadOnlyList<PickRecord> Recent()
        {
            // Copies under the lock so callers iterate a snapshot while Record keeps mutating the
            // list; head-first order gives newest first.
            lock (_ringLock) return new List<PickRecord>(_ring);
        }

        /// <summary>
        /// Record one finished select. Always adds to the ring + logs the compact headline
        /// (the always-log), then additionally persists one JSON line (size-rotated) to the optional <see cref="Configure"/> dir when the gate is on.
        /// </summary>
        public static void Record(PickRecord rec)
        {
            // A null record is dropped entirely: no ring entry, no log line, no file write.
            if (rec == null) return;
            string dir; Func<bool> gate;
            lock (_ringLock)
            {
                // With RingSize 20, the 21st pick evicts the oldest, keeping 20.
                _ring.AddFirst(rec);
                while (_ring.Count > RingSize) _ring.RemoveLast();
                // Captured inside the lock so the file work below runs without holding it; a
                // Configure racing this call takes effect from the next pick.
                dir = _dir; gate = _enabled;
            }

            // Always-log: the compact headline at INFO, so a pick is readable
            // from the log without a dump.
            try
            {
                // A failing headline is swallowed so the ring entry and the file write still
                // happen.
                _logger.Info(PickTraceFormatter.Headline(rec));
            }
            catch { }

            // Both a gate and a non-empty directory are required; either one missing keeps the
            // file off.
            if (gate == null || string.IsNullOrEmpty(dir)) return;
            // The gate runs on every pick, so flipping the setting it reads applies without
            // another Configure; a throwing gate counts as off.
            if (!SafeEnabled(gate)) return;
            Append(dir, PickTraceFormatter.ToJson(rec));
        }

        private static bool SafeEnabled(Func<bool> gate)
        {
            try { return gate(); }
            catch { return false; }
        }

        private static void Append(string dir, string json)
        {
            try
            {
                string path = Path.Combine(dir, FileName);
                // One lock around roll and append, so two threads can't both roll the same file or
                // append into one being moved.
                lock (_fileLock)
                {
                    RotateIfNeeded(dir, path);
                    // No BOM, and each record ends in a newline, so the file stays one JSON object
                    // per line.
                    File.AppendAllText(path, json + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Best-effort: never let a journal write fault the matcher. Deliberately silent.
            }
        }

        /// <summary>
        /// Roll the live file once it is past <see cref="MaxFileBytes"/>. The live file is
        /// recreated by the next <see cref="Append"/> (<see cref="File.AppendAllText(string, string, Encoding)"/> creates on first write).
        /// </summary>
        /// <remarks>
        /// The live file is moved OUT of the numbered chain first (to a fixed scratch file)
        /// before the chain itself is renumbered, so the renames only ever shift existing
        /// archives into free slots. A scratch file left behind by a failed roll is discarded
        /// at the start of the next roll, never re-attached to the chain.
        /// </remarks>
        private static void RotateIfNeeded(string dir, string path)
        {
            var live = new FileInfo(path);
            // Checked before the append, so a file can end up past MaxFileBytes by up to one line;
            // exactly 5,000,000 bytes does not roll.
            if (!live.Exists || live.Length <= MaxFileBytes) return;

            string rollover = Path.Combine(dir, "autoq-picks.rotating.tmp");

            try
            {
                // Orphan check: anything still parked in the scratch file at the start of a roll
                // is dropped before the live file is moved.
                if (File.Exists(rollover))
                {
                    // Runs only when the live file is already over the bound, so an orphan can sit
                    // on disk until the next roll.
                    File.Delete(rollover);
                    _logger.Warn("Pick journal: discarded an orphaned rotation fragment ({Path}) left by a previous failed rotation - its contents are lost", rollover);
                }
                // Move the live file out of the chain FIRST so the renames below never land on
                // top of the live data.
                File.Move(path, rollover);
            }
            catch
            {
                // Best-effort: a journal that faults the host is worse than a few lost renames.
                // The next append simply re-tries the roll.
                return;
            }

            try
            {
                // Drop the oldest archive to keep the chain bounded.
                string oldest = Path.Combine(dir, "autoq-picks." + MaxArchives + ".log");
                // With MaxArchives 2 this is autoq-picks.2.log.
                if (File.Exists(oldest)) File.Delete(oldest);

                // Shift each archive up one slot, highest first so nothing collides.
                for (int i = MaxArchives - 1; i >= 1; i--)
                {
                    // With MaxArchives 2 the loop runs once, moving .1 to .2.
                    string from = Path.Combine(dir, "autoq-picks." + i + ".log");
                    string to = Path.Combine(dir, "autoq-picks." + (i + 1) + ".log");
                    if (File.Exists(from))
                    {
                        if (File.Exists(to)) File.Delete(to);
                        File.Move(from, to);
                    }
                }

                // The rollover lands on .1 (most recent archive).
                string archive1 = Path.Combine(dir, "autoq-picks.1.log");
                // Normally already empty after the shift; deleting keeps the move from failing if
                // it isn't.
                if (File.Exists(archive1)) File.Delete(archive1);
                File.Move(rollover, archive1);
            }
            catch
            {
                // Best-effort, as above. A failure leaves the scratch file in place - the next
                // roll's orphan check discards it.
            }
        }
    }
}
