using System;
using System.Collections.Generic;
using PRIVIVIK;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// The store-result.json read model — one store's outcome record for one
    /// verb, as parsed and validated by <see cref="StoreResultReader"/>.
    /// </summary>
    internal sealed class StoreResultRecord
    {
        internal const string ExpectedKind = "store-result";
        /// <summary>The newest schemaVersion this reader understands; anything higher is refused.</summary>
        internal const int SupportedSchemaVersion = 1;

        /// <summary>
        /// After a successful parse this is within 1..SupportedSchemaVersion.
        /// </summary>
        internal int SchemaVersion;
        internal string Verb;
        internal DateTimeOffset? StartedUtc;
        internal DateTimeOffset? FinishedUtc;
        internal DateTimeOffset? WrittenUtc;
        /// <summary>
        /// The reader refuses a record whose exitCode and finishedUtc are not both present or both
        /// null.
        /// </summary>
        internal int? ExitCode;          // null = no closed result yet
        internal string Outcome;
        internal string Reason;
        internal StoreResultStore Store;
        internal StoreResultExport Export;

        /// <summary>
        /// These are matched with an exact, case-sensitive switch in StoreResultRules, so
        /// "Completed" counts as an unknown outcome.
        /// </summary>
        internal const string OutcomeCompleted = "completed";
        internal const string OutcomeFailed = "failed";
        internal const string OutcomeInterrupted = "interrupted";

        /// <summary>
        /// The fixed reason used when a run has not reported its outcome.
        /// </summary>
        internal const string ProvisionalReason = "the scan has not reported its outcome yet";

        /// <summary>
        /// The optional `messages` list; empty when the key is absent or null.
        /// </summary>
        internal IReadOnlyList<StoreResultMessage> Messages = Array.Empty<StoreResultMessage>();
    }

    /// <summary>
    /// The `store` object: which store the result applies to.
    /// </summary>
    internal sealed class StoreResultStore
    {
        internal string Path;
        internal int? SchemaVersion;
        internal long? Generation;
        internal string TruedatVersion;
    }

    /// <summary>
    /// The `export` object: an absent or null `performed` stays false.
    /// </summary>
    internal sealed class StoreResultExport
    {
        /// <summary>
        /// This defaults to false when performed is absent or null.
        /// </summary>
        internal bool Performed;
        internal long? Generation;
        internal StoreResultArtifact Catalog;
        internal StoreResultArtifact Sidecar;
        internal StoreResultArtifact Companion;
    }

    /// <summary>An artifact: path, sha256, bytes.</summary>
    internal sealed class StoreResultArtifact
    {
        internal string Path;
        internal string Sha256;
        internal long? Bytes;
    }

    /// <summary>
    /// One entry of the optional `messages` array. Id is the match key;
    /// Text is required; Action optional.
    /// </summary>
    internal sealed class StoreResultMessage
    {
        internal string Id;
        internal string Text;
        internal string Action;
    }
}
