/*
 * Keeps a JSON file of device sightings, with one record per normalized MAC, and answers lookups
 * by receiver id and group. The constructor loads and repairs the file once. Remember then merges
 * each sighting into the in-memory list under a lock. It writes the whole list when something
 * changed, an earlier write failed, nothing has been written yet, or the write interval has
 * passed. Readers take the same lock and get copies, so callers cannot alter the stored records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// device-wake.json — what the hub has seen of each device, keyed by MAC.
    ///
    /// Load drops records with no usable MAC, folds records that share a MAC into one,
    /// and repairs a receiver id held by two MACs (the latest keeps it).
    /// </summary>
    public sealed partial class DeviceWakeStore
    {
        public const string FileName = "device-wake.json";

        static readonly Logger Log = HubLogger.GetLogger("Wake");
        readonly string _path;
        /// <summary>
        /// Clock for LastSeenUtc and for throttling writes; it can be replaced in tests.
        /// </summary>
        readonly Func<DateTime> _now;
        List<DeviceWakeRecord> _records;
        /// <summary>
        /// Null until this instance first saves successfully, so the first Remember always writes.
        /// </summary>
        DateTime? _lastWriteUtc;
        /// <summary>
        /// Set when Save fails, so the next Remember retries the write even if nothing changed.
        /// </summary>
        bool _unsaved;
        /// <summary>
        /// Guards _records, _lastWriteUtc and _unsaved.
        /// </summary>
        readonly object _gate = new object();

        /// <summary>
        /// An unchanged LastSeenUtc is worth one write about this often.
        /// </summary>
        public static readonly TimeSpan LastSeenWriteInterval = TimeSpan.FromMinutes(10);

        public DeviceWakeStore(string folder, Func<DateTime> now = null)
        {
            // A null folder means the current directory.
            _path = Path.Combine(folder ?? ".", FileName);
            _now = now ?? (() => DateTime.UtcNow);
            _records = Load();
        }

        /// <summary>
        /// Remember what <paramref name="seen"/> carries, by MAC. Only a non-empty field
        /// overwrites a known one.
        /// </summary>
        public void Remember(DeviceWakeRecord seen)
        {
            // A null result from NormalizeMac means the value is not taken as a MAC, and the
            // sighting is dropped.
            string mac = NormalizeMac(seen == null ? null : seen.Mac);
            if (mac == null)
            {
                // Logs only when some text was given, so a sighting with no MAC is dropped
                // silently.
                if (!string.IsNullOrWhiteSpace(seen == null ? null : seen.Mac))
                    Log.Debug("Not remembered: {Mac} is not a MAC", seen.Mac);
                return;
            }
            lock (_gate)
            {
                DateTime now = _now();
                var r = _records.FirstOrDefault(x => x.Mac == mac);
                bool isNew = r == null;
                if (isNew)
                    _records.Add(r = new DeviceWakeRecord { Mac = mac });
                // A snapshot taken before the merge, used to tell whether a persisted field moved.
                var before = Copy(r);
                MergeInto(r, seen);
                r.LastSeenUtc = now;
                // LastSeenUtc is left out of the comparison: it always moves on a sighting.
                bool changed = isNew
                    || r.Ip != before.Ip
                    || r.Name != before.Name
                    || r.ReceiverId != before.ReceiverId
                    || r.Family != before.Family
                    || r.DeviceId != before.DeviceId
                    || r.GroupId != before.GroupId;
                // The sighting's own receiver id is checked, not the merged one. A receiver is
                // taken from other MACs only when this sighting claims it. For example, if A holds
                // R1 and B is seen with R1, A's receiver is cleared and the file is saved.
                if (!string.IsNullOrWhiteSpace(seen.ReceiverId))
                {
                    foreach (var other in _records.Where(x =>
                        !ReferenceEquals(x, r)
                        && string.Equals(x.ReceiverId, r.ReceiverId, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.Info("Receiver {Receiver} moved from {Old} to {New}",
                            r.ReceiverId, other.Mac, r.Mac);
                        other.ReceiverId = null;
                        changed = true;
                    }
                }
                Log.Debug("Remembered {Mac} at {Ip} (new={New}, changed={Changed}, receiver={Receiver}, group={Group})",
                    r.Mac, r.Ip, isNew, changed, r.ReceiverId, r.GroupId);
                // Throttles unchanged sightings. With the last write at 12:00, one at 12:05 skips
                // the write, while one at 12:10 writes, because ten minutes is not less than the
                // interval. LastSeenUtc is still updated in memory when the write is skipped.
                if (!changed && !_unsaved
                    && _lastWriteUtc.HasValue
                    && now - _lastWriteUtc.Value < LastSeenWriteInterval)
                    return;
                // Saving inside the lock keeps file writes from overlapping.
                Save(now);
            }
        }

        /// <summary>
        /// A record by receiver id, or null.
        /// </summary>
        public DeviceWakeRecord ByReceiver(string receiverId)
        {
            // A null or empty receiver id matches nothing and yields null. Matching ignores case.
            lock (_gate)
                return Copy(_records.FirstOrDefault(r =>
                    !string.IsNullOrEmpty(receiverId) && string.Equals(r.ReceiverId, receiverId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The records in a group, as remembered.
        /// </summary>
        public IReadOnlyList<DeviceWakeRecord> GroupMembers(string groupId)
        {
            // An empty group id gives an empty list rather than the records with no group.
            lock (_gate)
                return string.IsNullOrEmpty(groupId)
                    ? (IReadOnlyList<DeviceWakeRecord>)new List<DeviceWakeRecord>()
                    : _records.Where(r => string.Equals(r.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
                              .Select(Copy).ToList();
        }

        public IReadOnlyList<DeviceWakeRecord> All()
        {
            lock (_gate)
                return _records.Select(Copy).ToList();
        }

        static string Keep(string seen, string known) => string.IsNullOrWhiteSpace(seen) ? known : seen;

        /// <summary>
        /// Mac and LastSeenUtc are left alone, and each caller sets the time itself.
        /// </summary>
        static void MergeInto(DeviceWakeRecord r, DeviceWakeRecord seen)
        {
            r.Ip = Keep(seen.Ip, r.Ip);
            r.Name = Keep(seen.Name, r.Name);
            r.ReceiverId = Keep(seen.ReceiverId, r.ReceiverId);
            r.Family = Keep(seen.Family, r.Family);
            r.DeviceId = Keep(seen.DeviceId, r.DeviceId);
            r.GroupId = Keep(seen.GroupId, r.GroupId);
        }

        internal static DeviceWakeRecord Copy(DeviceWakeRecord r) => r == null ? null : new DeviceWakeRecord
        {
            Mac = r.Mac, Ip = r.Ip, Name = r.Name, ReceiverId = r.ReceiverId,
            Family = r.Family, DeviceId = r.DeviceId, GroupId = r.GroupId, LastSeenUtc = r.LastSeenUtc
        };

        List<DeviceWakeRecord> Load()
        {
            try
            {
                if (!File.Exists(_path)) return new List<DeviceWakeRecord>();
                var recs = System.Text.Json.JsonSerializer.Deserialize<List<DeviceWakeRecord>>(
                    File.ReadAllText(_path), JsonOptions.Read) ?? new List<DeviceWakeRecord>();
                // Order matters: blank MACs go first, the rest are normalized, then those that
                // fail normalization are dropped.
                recs.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.Mac));
                foreach (var x in recs) x.Mac = NormalizeMac(x.Mac);
                recs.RemoveAll(x => x.Mac == null);
                // One record per MAC, folded oldest first so the latest
                // sighting's values win.
                var byMac = new List<DeviceWakeRecord>();
                foreach (var x in recs.OrderBy(x => x.LastSeenUtc))
                {
                    var m = byMac.FirstOrDefault(k => k.Mac == x.Mac);
                    if (m == null) { byMac.Add(x); continue; }
                    MergeInto(m, x);
                    // Because of the ascending order, this ends as the latest time for that MAC.
                    m.LastSeenUtc = x.LastSeenUtc;
                }
                // A receiver id held by two MACs stays on the latest record.
                foreach (var g in byMac.Where(x => !string.IsNullOrWhiteSpace(x.ReceiverId))
                                       .GroupBy(x => x.ReceiverId, StringComparer.OrdinalIgnoreCase)
                                       .Where(g => g.Count() > 1))
                    foreach (var r in g.OrderByDescending(x => x.LastSeenUtc).Skip(1))
                    {
                        // Only the newest holder keeps the receiver. With equal times, the one
                        // earlier in byMac keeps it.
                        Log.Info("device-wake.json: receiver {Receiver} held by two MACs, kept on the latest; cleared from {Mac}",
                            r.ReceiverId, r.Mac);
                        r.ReceiverId = null;
                    }
                recs = byMac;
                Log.Debug("device-wake.json loaded: {Count} records", recs.Count);
                return recs;
            }
            catch (Exception ex)
            {
                // A damaged file is treated as empty, not as a crash: the hub
                // keeps running, and the next write replaces it.
                Log.Warn("device-wake.json unreadable, starting empty: {Message}", ex.Message);
                return new List<DeviceWakeRecord>();
            }
        }

        void Save(DateTime now)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Writing to a temporary file first leaves the previous file intact if the write
                // fails. File.Replace keeps the old copy as .bak.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_records, JsonOptions.Default));
                if (File.Exists(_path)) File.Replace(tmp, _path, _path + ".bak");
                else File.Move(tmp, _path);
                // Advanced only on success, so a failed write does not restart the throttle
                // interval.
                _lastWriteUtc = now;
                _unsaved = false;
            }
            catch (Exception ex)
            {
                // The records stay in memory, and the flag makes the next Remember write again.
                _unsaved = true;
                Log.Warn("device-wake.json not saved: {Message}", ex.Message);
            }
        }
    }
}
