/*
 * Turns mood-store state, notices and the last store result into string-keyed dictionaries for the
 * diagnostic JSON. Missing inputs show up as null values rather than missing keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// The JSON blocks the diagnostic endpoints show for the mood store: a notice, the store's
    /// state, and the last store result. Enum values are written in lower case; absent data is null.
    /// </summary>
    internal static class StoreStatusView
    {
        internal static Dictionary<string, object> Notice(StoreNotice notice)
        {
            // A null notice gives null, so a notice-free store shows "notice": null.
            if (notice == null) return null;
            return new Dictionary<string, object>
            {
                ["id"] = notice.Id,
                ["level"] = notice.Level.ToString().ToLowerInvariant(),
                ["text"] = notice.Text,
                ["toast"] = notice.Toast,
            };
        }

        internal static Dictionary<string, object> Store(StoreState? state, int? version, string reason,
            StoreNotice notice, SqliteProbeFailure? probeFailure, string served, long? generation,
            long? latestGeneration, bool? stale, long? exportGeneration)
        {
            // Every key is always present. For example, state Ready with nothing else known gives
            // "state":"ready" and nulls elsewhere. Ready is only an illustrative name here.
            return new Dictionary<string, object>
            {
                ["state"] = state?.ToString().ToLowerInvariant(),
                ["version"] = version,
                ["reason"] = reason,
                ["notice"] = Notice(notice),
                ["probeFailure"] = probeFailure == null || probeFailure == SqliteProbeFailure.None
                    ? null : probeFailure.ToString(),
                ["served"] = served,
                ["generation"] = generation,
                ["latestGeneration"] = latestGeneration,
                ["stale"] = stale,
                ["exportGeneration"] = exportGeneration,
            };
        }

        internal static Dictionary<string, object> Result(StoreResultRecord record, StoreResultKnowledge? knowledge,
            string why, StoreProcessState processState)
        {
            // When record is null, present is false and every record-based field is null. The
            // knowledge, why and process fields are still filled in.
            return new Dictionary<string, object>
            {
                ["present"] = record != null,
                ["knowledge"] = knowledge?.ToString(),
                ["why"] = why,
                ["process"] = processState.ToString().ToLowerInvariant(),
                ["verb"] = record?.Verb,
                ["outcome"] = record?.Outcome,
                ["reason"] = record?.Reason,
                ["exitCode"] = record?.ExitCode,
                ["startedUtc"] = record?.StartedUtc,
                ["finishedUtc"] = record?.FinishedUtc,
                ["generation"] = record?.Store?.Generation,
                ["exportGeneration"] = record?.Export?.Generation,
                ["messages"] = StoreNotices.DisplayedFromRecord(record)
                    .Select(m => new Dictionary<string, object> { ["id"] = m.Id, ["text"] = m.Text, ["action"] = m.Action })
                    .ToList(),
            };
        }
    }
}
