/*
 * Correlates controller reports, streamed files and hub ownership changes in memory, and uses that
 * to annotate operation snapshots. Report keeps the latest report per address and holder, and ties
 * each valid observation id and file to the first controller seen, marking the tie ambiguous when
 * another controller claims it. RecordOwnership tracks the newest change per hub epoch and which
 * holder/token pairs lost ownership. Maintain, given the active rows, pins their associations and
 * expires the rest after Lifetime. Decorate reads all three maps to fill rows and classify cast
 * ownership, and overflow drops are counted in _omitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    internal sealed class PlaybackObservationStore
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Correlation for one observation id and file: First is the latest report from the first
        /// controller seen, and Last is the newest report time from any controller. Conflicts
        /// counts reports from other controllers and stops at int.MaxValue.
        /// </summary>
        private sealed class Association
        {
            internal PlaybackControllerReport First;
            internal bool Ambiguous;
            internal bool CastReported;
            internal int Conflicts;
            internal DateTime Last;
        }
        private sealed class EndEvidence
        {
            internal string Cause;
            internal DateTime At;
        }

        private readonly Dictionary<string, Association> _associations = new Dictionary<string, Association>();
        private readonly Dictionary<string, PlaybackControllerReport> _controllers = new Dictionary<string, PlaybackControllerReport>();
        private readonly Dictionary<string, EndEvidence> _ended = new Dictionary<string, EndEvidence>();
        /// <summary>
        /// Epochs already replaced; later changes for them are ignored. Once 64 are held, further
        /// epoch switches are refused.
        /// </summary>
        private readonly HashSet<string> _oldEpochs = new HashSet<string>();
        private PlaybackOwnershipChange _current;
        /// <summary>
        /// Association keys of active rows, rebuilt by Maintain; they are exempt from expiry and
        /// eviction.
        /// </summary>
        private HashSet<string> _pinned = new HashSet<string>();
        private HashSet<string> _pinnedOwners = new HashSet<string>();
        private long _omitted;

        // Paths compare case-insensitively and slash-agnostically on Windows.
        private static string FileKey(string file) { return (file ?? "").Replace('\\', '/').ToLowerInvariant(); }
        private static string Key(string observation, string file) { return observation + "|" + FileKey(file); }
        private static string OwnerKey(string epoch, string holder, string token) { return epoch + "|" + holder + "|" + token; }
        private static string OwnerKey(PlaybackControllerReport r) { return OwnerKey(r.HubEpoch, r.Holder, r.OwnershipToken); }
        private static bool SameController(PlaybackControllerReport a, PlaybackControllerReport b)
        {
            return a.Address == b.Address && a.Holder == b.Holder && a.HubEpoch == b.HubEpoch && a.OwnershipToken == b.OwnershipToken;
        }

        /// <summary>
        /// Only the first 128 active rows with an observation id are pinned. Pinned owners are
        /// computed before expiry, so end evidence for a pinned association's controller outlives
        /// Lifetime. Controller reports are never pinned.
        /// </summary>
        internal void Maintain(ClientOperationRow[] active, DateTime now)
        {
            _pinned = new HashSet<string>(active.Where(r => r.Stream?.PlaybackObservationId != null).Take(128)
                .Select(r => Key(r.Stream.PlaybackObservationId, r.Stream.OriginalFile)));
            _pinnedOwners = new HashSet<string>(_pinned.Where(k => _associations.ContainsKey(k)).Select(k => OwnerKey(_associations[k].First)));
            foreach (var key in _associations.Where(p => !_pinned.Contains(p.Key) && now - p.Value.Last >= Lifetime).Select(p => p.Key).ToArray())
                _associations.Remove(key);
            foreach (var key in _controllers.Where(p => now - p.Value.ReportedUtc >= Lifetime).Select(p => p.Key).ToArray())
                _controllers.Remove(key);
            foreach (var key in _ended.Where(p => !_pinnedOwners.Contains(p.Key) && now - p.Value.At >= Lifetime).Select(p => p.Key).ToArray())
                _ended.Remove(key);
        }

        internal void Report(PlaybackControllerReport report)
        {
            var latestKey = report.Address + "|" + report.Holder;
            // At 4096 entries a new address|holder evicts the oldest report; refreshing an
            // existing key never evicts.
            if (_controllers.Count >= 4096 && !_controllers.ContainsKey(latestKey))
            {
                _controllers.Remove(_controllers.OrderBy(p => p.Value.ReportedUtc).First().Key);
                _omitted++;
            }
            _controllers[latestKey] = report.Copy();
            if (!ListenHereHolder.IsValidId(report.ObservationId) || string.IsNullOrEmpty(report.OriginalFile)) return;
            var key = Key(report.ObservationId, report.OriginalFile);
            if (!_associations.TryGetValue(key, out var a))
            {
                // Evicts the least recently reported unpinned association; if every entry is
                // pinned, the report gets no association.
                if (_associations.Count >= 4096)
                {
                    var victim = _associations.Where(p => !_pinned.Contains(p.Key)).OrderBy(p => p.Value.Last).Select(p => p.Key).FirstOrDefault();
                    if (victim == null) { _omitted++; return; } // all pinned: omit explicit coverage
                    _associations.Remove(victim); _omitted++;
                }
                _associations.Add(key, new Association { First = report.Copy(), Last = report.ReportedUtc, CastReported = report.Sink == "cast" });
            }
            else
            {
                if (report.ReportedUtc > a.Last) a.Last = report.ReportedUtc;
                a.CastReported |= report.Sink == "cast";
                // A different controller makes the association permanently ambiguous, while a
                // newer report from the first controller still refreshes First.
                if (!SameController(a.First, report)) { a.Ambiguous = true; if (a.Conflicts < int.MaxValue) a.Conflicts++; }
                else if (report.ReportedUtc >= a.First.ReportedUtc) a.First = report.Copy();
            }
        }

        internal void RecordOwnership(PlaybackOwnershipChange change)
        {
            if (change == null) return;
            // An epoch switch archives the current epoch and drops its end evidence. For example,
            // with current epoch A, a change for B archives A and becomes current; a later change
            // for A is then ignored.
            if (_current != null && change.HubEpoch != _current.HubEpoch)
            {
                if (_oldEpochs.Contains(change.HubEpoch)) return;
                if (_oldEpochs.Count >= 64) { _omitted++; return; }
                _oldEpochs.Add(_current.HubEpoch);
                _current = null;
                _ended.Clear();
            }
            // Only a change naming the previous holder and token records end evidence, and any
            // cause other than "released" is stored as "displaced".
            if (change.PreviousHolder != null && change.PreviousToken != null)
            {
                var k = OwnerKey(change.HubEpoch, change.PreviousHolder, change.PreviousToken);
                if (_ended.Count >= 4096 && !_ended.ContainsKey(k))
                {
                    var retained = _ended.Where(p => !_pinnedOwners.Contains(p.Key)).OrderBy(p => p.Value.At).Select(p => p.Key).FirstOrDefault();
                    if (retained != null) { _ended.Remove(retained); _omitted++; }
                }
                if (_ended.Count < 4096 || _ended.ContainsKey(k)) _ended[k] = new EndEvidence { Cause = change.Cause == "released" ? "released" : "displaced", At = change.ChangedUtc };
                else _omitted++;
            }
            // Within an epoch only a higher Revision replaces the current change, so late or
            // repeated changes cannot roll it back.
            if (_current == null || change.Revision > _current.Revision) _current = change;
        }

        /// <summary>
        /// Every observed row must have a Stream. A null address returns all controller reports. A
        /// report gets FetchingAddresses only as the unambiguous first controller of its
        /// association: up to 128 distinct addresses of observed rows with the same key.
        /// </summary>
        internal void Decorate(ClientOperationSnapshot snapshot, string address, DateTime now, IEnumerable<ClientOperationRow> observed)
        {
            var observedByKey = observed.ToLookup(r => Key(r.Stream.PlaybackObservationId, r.Stream.OriginalFile));
            snapshot.ControllerReports = _controllers.Values.Where(r => address == null || r.Address == address).Select(r => r.Copy()).ToArray();
            foreach (var report in snapshot.ControllerReports)
            {
                var key = Key(report.ObservationId, report.OriginalFile);
                if (_associations.TryGetValue(key, out var association) && !association.Ambiguous && SameController(report, association.First))
                    report.FetchingAddresses = observedByKey[key].Select(r => r.Address).Distinct().Take(128).ToArray();
            }
            snapshot.OmittedCorrelations = _omitted;
            foreach (var row in snapshot.Active.Concat(snapshot.Recent))
            {
                // Finished rows are skipped once their association has had no report for Lifetime;
                // active rows are decorated whatever their age.
                if (row.Stream?.PlaybackObservationId == null ||
                    !_associations.TryGetValue(Key(row.Stream.PlaybackObservationId, row.Stream.OriginalFile), out var association) ||
                    (row.FinishedUtc.HasValue && now - association.Last >= Lifetime)) continue;
                row.AssociationState = association.Ambiguous ? PlaybackAssociationState.ConflictingAssociations : PlaybackAssociationState.Associated;
                row.HistoricalController = association.First.Copy();
                row.ControllerReport = association.Ambiguous ? null : association.First.Copy();
                if (row.ControllerReport != null) row.ControllerReport.FetchingAddresses = observedByKey[Key(row.Stream.PlaybackObservationId, row.Stream.OriginalFile)].Select(r => r.Address).Distinct().Take(128).ToArray();
                row.ConflictingReports = association.Conflicts;
                row.OwnershipState = ClassifyCastOwnership(association, row.Stream.RequestedSink, now);
            }
        }

        /// <summary>
        /// Checks run in order: ambiguity, missing token or epoch mismatch, non-cast sink, end
        /// evidence, then whether the report still holds the current token. Age is clamped at 0, so
        /// against the 15000 ms limit a report 10 s old is "Controller current" and one 20 s old is
        /// "Controller report stale".
        /// </summary>
        private string ClassifyCastOwnership(Association association, string sinkHint, DateTime now)
        {
            var report = association.First;
            if (association.Ambiguous)
                return association.CastReported || sinkHint == "cast" ? "Ambiguous cast association" : "Ambiguous association";
            if (report.OwnershipToken == null || _current == null || report.HubEpoch != _current.HubEpoch) return "Ownership unknown";
            if (report.Sink != "cast") return "Reported local playback";
            if (_ended.TryGetValue(OwnerKey(report), out var end)) return "Orphaned; controller " + end.Cause;
            if (report.Holder != _current.CurrentHolder || report.OwnershipToken != _current.CurrentToken) return "Ownership unknown";
            var age = Math.Max(0, (now - report.ReportedUtc).TotalMilliseconds);
            return age <= 15000 ? "Controller current" : "Controller report stale";
        }
    }
}
