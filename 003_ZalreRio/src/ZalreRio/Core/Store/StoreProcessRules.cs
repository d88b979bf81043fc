using System;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// What a hub may say about whether the truedat run behind a store record is still going.
    /// "The process has exited" only ever follows from the run's own record, and only when that
    /// record's timing matches the store record.
    /// </summary>
    internal static class StoreProcessRules
    {
        /// <summary>
        /// How far the store record's start may lie outside the run's start and end and still read
        /// as the same run.
        /// </summary>
        internal static readonly TimeSpan StartSlack = TimeSpan.FromSeconds(5);

        /// <summary>
        /// What the hub may say about a store record. <paramref name="truedatRun"/> is the record of
        /// the truedat run; no run record reads as <see cref="StoreProcessState.Unknown"/>.
        /// <c>Exited</c> needs the record's own start to fall within that run's start and end, widened
        /// by <see cref="StartSlack"/>: a different run's record never states the exit of this truedat.
        /// </summary>
        internal static StoreProcessState ForRecord(ToolRunInfo truedatRun, StoreResultRecord record)
        {
            if (truedatRun == null)
                return StoreProcessState.Unknown;
            // A live process wins over any timing check: it is running, whatever record it wrote.
            if (truedatRun.IsRunning)
                return StoreProcessState.Running;
            if (!truedatRun.StartedAtUtc.HasValue || !truedatRun.LastDurationMs.HasValue || record?.StartedUtc == null)
                return StoreProcessState.Unknown;

            // StartedAtUtc is taken as UTC whatever its Kind, so the value is not shifted by the
            // local zone.
            DateTimeOffset runStart = new DateTimeOffset(DateTime.SpecifyKind(truedatRun.StartedAtUtc.Value, DateTimeKind.Utc));
            DateTimeOffset runEnd = runStart + TimeSpan.FromMilliseconds(truedatRun.LastDurationMs.Value);
            DateTimeOffset recordStart = record.StartedUtc.Value;
            // Example: a run starting 10:00:00 with duration 60000 ms ends 10:01:00. A record
            // started between 09:59:55 and 10:01:05 counts as this run; any other start is
            // Unknown, never Exited.
            if (recordStart < runStart - StartSlack || recordStart > runEnd + StartSlack)
                return StoreProcessState.Unknown;
            return StoreProcessState.Exited;
        }
    }
}
