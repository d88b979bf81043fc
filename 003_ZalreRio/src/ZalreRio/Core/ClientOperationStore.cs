using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    public enum ClientOperationStage { Preparing, Running, Transferring, Ending, Finished }

    public enum ClientOperationOutcome { InProgress, Completed, Failed, Rejected, Disconnected }

    /// <summary>Answer to an operator's request to end a transfer.</summary>
    public enum ClientEndResult { Requested, NotFound, AlreadyEnding, AlreadyFinished, NotEndable }

    /// <summary>How a row's stream ties to a playback controller; Ambiguous until a report identifies one.</summary>
    public enum PlaybackAssociationState { Ambiguous, Associated, ConflictingAssociations }

    /// <summary>
    /// The operations table behind ClientActivityRegistry (which serialises all calls under its Gate):
    /// one row per HTTP request or WebSocket while it runs, then kept as recent history for up to
    /// 15 minutes, at most 50 rows per client. Work past the table's capacity runs untracked and is
    /// counted as omitted.
    /// </summary>
    internal sealed class ClientOperationStore
    {
        internal sealed class Record
        {
            internal ClientOperationRow Row;
            internal Action Stop;
            internal bool StopRequested;
        }

        internal static readonly TimeSpan RecentLifetime = TimeSpan.FromMinutes(15);
        internal const int PerClient = 50;
        private readonly int _capacity;
        private readonly Dictionary<long, Record> _active = new Dictionary<long, Record>();
        private readonly LinkedList<ClientOperationRow> _recent = new LinkedList<ClientOperationRow>();
        private readonly Dictionary<string, int> _untracked = new Dictionary<string, int>();
        private readonly Dictionary<string, long> _droppedRecent = new Dictionary<string, long>();
        private long _nextId;
        private long _globalDroppedRecent;

        internal ClientOperationStore(int capacity = 4096) { _capacity = capacity; }

        /// <summary>A new running row, or null when the table is full (the work then runs untracked).</summary>
        internal Record Begin(string address, bool socket, DateTime now)
        {
            if (_active.Count >= _capacity)
            {
                _untracked[address ?? ""] = Untracked(address) + 1;
                return null;
            }
            var row = new ClientOperationRow { Id = ++_nextId, Address = address, StartedUtc = now, LastActivityUtc = now };
            var record = new Record { Row = row };
            _active.Add(row.Id, record);
            return record;
        }

        /// <summary>Moves a row to the recent history, settling an outcome nobody set from the status code.</summary>
        internal void Finish(Record record, string address, int statusCode, DateTime now)
        {
            if (record == null)
            {
                int n = Untracked(address);
                if (n <= 1) _untracked.Remove(address ?? ""); else _untracked[address ?? ""] = n - 1;
                return;
            }
            if (!_active.Remove(record.Row.Id)) return;
            var row = record.Row;
            row.Stage = ClientOperationStage.Finished;
            row.FinishedUtc = now;
            row.LastActivityUtc = now;
            row.CanEnd = false;
            if (statusCode > 0 && row.HttpStatus == null) row.HttpStatus = statusCode;
            if (record.StopRequested)
            {
                row.Outcome = ClientOperationOutcome.Disconnected;
                row.Reason = "Ended by the operator";
            }
            else if (row.Outcome == ClientOperationOutcome.InProgress)
            {
                int status = row.HttpStatus ?? statusCode;
                row.Outcome = status == 401 || status == 403 || status == 413 || status == 429 || status == 503
                    ? ClientOperationOutcome.Rejected
                    : status >= 400 ? ClientOperationOutcome.Failed : ClientOperationOutcome.Completed;
            }
            _recent.AddFirst(row);
            var mine = _recent.Where(r => r.Address == row.Address).Skip(PerClient).ToList();
            foreach (var old in mine) Drop(old);
            while (_recent.Count > _capacity) Drop(_recent.Last.Value);
        }

        /// <summary>Asks a running transfer to end; <paramref name="stop"/> is the abort to run outside the lock.</summary>
        internal ClientEndResult RequestEnd(long operationId, DateTime now, out Action stop)
        {
            stop = null;
            if (!_active.TryGetValue(operationId, out var record))
                return _recent.Any(r => r.Id == operationId) ? ClientEndResult.AlreadyFinished : ClientEndResult.NotFound;
            if (record.StopRequested) return ClientEndResult.AlreadyEnding;
            if (record.Stop == null || record.Row.Stream == null) return ClientEndResult.NotEndable;
            record.StopRequested = true;
            record.Row.Stage = ClientOperationStage.Ending;
            record.Row.CanEnd = false;
            record.Row.LastActivityUtc = now;
            stop = record.Stop;
            return ClientEndResult.Requested;
        }

        /// <summary>Copies of one client's rows (all clients for a null address), newest first.</summary>
        internal ClientOperationSnapshot Snapshot(string address, DateTime now)
        {
            Expire(now);
            var active = _active.Values.Select(r => r.Row).Where(r => address == null || r.Address == address)
                .OrderByDescending(r => r.StartedUtc).ThenByDescending(r => r.Id).ToList();
            var recent = _recent.Where(r => address == null || r.Address == address).ToList();
            long dropped;
            _droppedRecent.TryGetValue(address ?? "", out dropped);
            return new ClientOperationSnapshot
            {
                Active = active.Take(PerClient).Select(r => r.Copy()).ToArray(),
                Recent = recent.Take(PerClient).Select(r => r.Copy()).ToArray(),
                OmittedActive = Math.Max(0, active.Count - PerClient) + (address == null ? _untracked.Values.Sum() : Untracked(address)),
                OmittedRecent = address == null ? _globalDroppedRecent : dropped,
                GlobalOmittedActive = _untracked.Values.Sum(),
                GlobalOmittedRecent = _globalDroppedRecent,
            };
        }

        /// <summary>The running rows that carry a stream.</summary>
        internal ClientOperationRow[] ActiveStreams()
        {
            return _active.Values.Select(r => r.Row).Where(r => r.Stream != null).ToArray();
        }

        /// <summary>Running and recent rows whose stream names a playback observation.</summary>
        internal IEnumerable<ClientOperationRow> ObservedStreams()
        {
            return _active.Values.Select(r => r.Row).Concat(_recent)
                .Where(r => r.Stream?.PlaybackObservationId != null).ToList();
        }

        private int Untracked(string address)
        {
            int n;
            return _untracked.TryGetValue(address ?? "", out n) ? n : 0;
        }

        private void Expire(DateTime now)
        {
            while (_recent.Last != null && now - _recent.Last.Value.FinishedUtc.Value >= RecentLifetime)
                _recent.RemoveLast();
        }

        private void Drop(ClientOperationRow row)
        {
            _recent.Remove(row);
            long n;
            _droppedRecent.TryGetValue(row.Address ?? "", out n);
            _droppedRecent[row.Address ?? ""] = n + 1;
            _globalDroppedRecent++;
        }
    }
}
