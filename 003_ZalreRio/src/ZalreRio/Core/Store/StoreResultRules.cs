using System;
using System.Globalization;
using PRIVIVIK;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// The pure classification of a truedat verb's outcome record.
    /// </summary>
    internal static class StoreResultRules
    {
        /// <summary>
        /// Classify a record's exit code + outcome against whether the verb's
        /// process is still alive (<see cref="StoreProcessState"/>). A record
        /// without an exit code is Pending while the process runs or its state
        /// is unknown, and DiedBeforeFinalizing once the process has exited. A
        /// record WITH an exit code is classified by its outcome alone.
        /// </summary>
        internal static StoreResultKnowledge Classify(
            StoreResultRecord r,
            StoreProcessState process,
            out string why)
        {
            if (r == null)
                throw new ArgumentNullException("r");

            // Without an exit code, only a known exit means the process died. Running and every
            // other state count as Pending.
            if (!r.ExitCode.HasValue)
            {
                if (process == StoreProcessState.Exited)
                {
                    // The process is gone and never wrote an exit code.
                    why = "the process exited before writing its outcome";
                    return StoreResultKnowledge.DiedBeforeFinalizing;
                }

                // Any state other than Running and Exited gets the "not yet known" wording.
                why = process == StoreProcessState.Running
                    ? "the run has not finished"
                    : "the outcome is not yet known";
                return StoreResultKnowledge.Pending;
            }

            // A null Outcome falls to default, and its message shows the outcome as ''.
            switch (r.Outcome)
            {
                case StoreResultRecord.OutcomeCompleted:
                    // Completed is decided by the outcome alone, so a nonzero exit code with
                    // "completed" still lands here. IsSuccess rejects that pairing.
                    why = "completed with exit code " + r.ExitCode.Value.ToString();
                    return StoreResultKnowledge.Completed;
                case StoreResultRecord.OutcomeFailed:
                    // The record's own Reason takes precedence over the generated exit-code text.
                    why = r.Reason ?? ("failed with exit code " + r.ExitCode.Value.ToString());
                    return StoreResultKnowledge.Failed;
                case StoreResultRecord.OutcomeInterrupted:
                    why = r.Reason ?? ("interrupted with exit code " + r.ExitCode.Value.ToString());
                    return StoreResultKnowledge.Interrupted;
                default:
                    why = "outcome '" + r.Outcome + "' is not one this hub knows";
                    return StoreResultKnowledge.UnknownOutcome;
            }
        }

        /// <summary>
        /// A successful run: exit code 0 AND outcome completed.
        /// </summary>
        internal static bool IsSuccess(StoreResultRecord r)
        {
            return r != null
                && r.ExitCode.HasValue
                && r.ExitCode.Value == 0
                && r.Outcome == StoreResultRecord.OutcomeCompleted;
        }

        /// <summary>The generation as text ("not yet known" when absent).</summary>
        internal static string DescribeGeneration(long? generation)
        {
            return generation.HasValue
                ? generation.Value.ToString(CultureInfo.InvariantCulture)
                : "not yet known";
        }

        internal static string DescribeSchemaVersion(int? schemaVersion)
        {
            return schemaVersion.HasValue
                ? "v" + schemaVersion.Value.ToString(CultureInfo.InvariantCulture)
                : "store not read";
        }

        internal static string DescribeFinished(DateTimeOffset? finishedUtc)
        {
            // UtcDateTime has Utc kind, so "o" ends in Z, e.g. T10:00:00.0000000Z.
            return finishedUtc.HasValue
                ? finishedUtc.Value.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)
                : "not yet known";
        }

        /// <summary>
        /// A finish time exists exactly when an exit code does.
        /// </summary>
        internal static bool FinishedAgreesWithExitCode(StoreResultRecord r)
        {
            return r.FinishedUtc.HasValue == r.ExitCode.HasValue;
        }
    }
}
