/*
 * Defines the detail types carried by the client operations table: proxy details, stream details,
 * playback controller reports, ownership changes, rows, and a snapshot holding active and recent
 * rows with overflow counts. Each Copy method returns a copy whose arrays and nested objects are
 * separate from the source's, so changing them on a copy leaves the source untouched. The stream
 * copy also cleans its text fields.
 */
using System;
using System.Collections.Concurrent;

namespace ZalreRio.Core
{
    /// Client/proxy details for one proxied request.
    public sealed class ClientProxyInfo
    {
        public string TargetOrigin { get; set; }
        public string Method { get; set; }
        public string Action { get; set; }
        public string Stage { get; set; }
        public string Outcome { get; set; }
        public string OutcomeCode { get; set; }
        public bool ConnectionAttempted { get; set; }
        /// <summary>
        /// Nullable, so a missing upstream status stays distinct from any status code.
        /// </summary>
        public int? UpstreamStatus { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public double ElapsedMs { get; set; }

        internal ClientProxyInfo Copy()
        {
            // A shallow clone is a full copy here because every member is a string or a value
            // type.
            return (ClientProxyInfo)MemberwiseClone();
        }
    }

    /// One per-client playback-controller report.
    public sealed class PlaybackControllerReport
    {
        public string Address { get; internal set; }
        public string Holder { get; internal set; }
        public string Page { get; internal set; }
        public string ObservationId { get; internal set; }
        public string OriginalFile { get; internal set; }
        public long PositionMs { get; internal set; }
        public bool Playing { get; internal set; }
        public string Sink { get; internal set; }
        public string Readiness { get; internal set; }
        public string ReportedLanBase { get; internal set; }
        public DateTime ReportedUtc { get; internal set; }
        /// <summary>
        /// Defaults to an empty array; Copy clones it, so it must not be null when a copy is taken.
        /// </summary>
        public string[] FetchingAddresses { get; internal set; } = Array.Empty<string>();
        internal string OwnershipToken;
        internal string HubEpoch;
        internal PlaybackControllerReport Copy()
        {
            PlaybackControllerReport copy = (PlaybackControllerReport)MemberwiseClone();
            // MemberwiseClone would share the array with the source, so it is cloned separately;
            // the internal token and epoch fields are copied with the rest.
            copy.FetchingAddresses = (string[])FetchingAddresses.Clone();
            return copy;
        }
    }

    /// A change of the playback owner within a hub epoch.
    public sealed class PlaybackOwnershipChange
    {
        /// <summary>
        /// Holder names and tokens are internal, so outside the assembly only epoch, revision, time
        /// and cause are visible.
        /// </summary>
        internal string PreviousHolder;
        internal string PreviousToken;
        internal string CurrentHolder;
        internal string CurrentToken;
        public string HubEpoch { get; internal set; }
        public long Revision { get; internal set; }
        public DateTime ChangedUtc { get; internal set; }
        public string Cause { get; internal set; }
    }

    public sealed class ClientStreamInfo
    {
        public string OriginalFile { get; set; }
        public string Title { get; set; }
        public string ContentType { get; set; }
        public bool Converted { get; set; }
        /// <summary>
        /// Size and range figures are nullable, so an unknown value is kept apart from zero.
        /// </summary>
        public long? FileBytes { get; set; }
        public long? RangeStart { get; set; }
        public long? RangeEnd { get; set; }
        public long? ExpectedBytes { get; set; }
        public string PlaybackObservationId { get; set; }
        /// "cast" or "browser"; any other value is dropped on copy.
        public string RequestedSink { get; set; }

        internal ClientStreamInfo Copy()
        {
            // Text fields are cleaned rather than copied verbatim, so a copy can differ from its
            // source: file paths keep up to 2048 characters, observation IDs 64 and other text
            // 160.
            return new ClientStreamInfo {
                OriginalFile = Clean(OriginalFile, 2048), Title = Clean(Title),
                ContentType = Clean(ContentType), Converted = Converted,
                FileBytes = FileBytes, RangeStart = RangeStart, RangeEnd = RangeEnd,
                ExpectedBytes = ExpectedBytes, PlaybackObservationId = Clean(PlaybackObservationId, 64),
                RequestedSink = RequestedSink == "cast" || RequestedSink == "browser" ? RequestedSink : null
            };
        }
        /// <summary>
        /// Takes the first limit characters and then removes control characters, so the result can
        /// be shorter than the limit: "ab\ncd" becomes "abcd".
        /// </summary>
        internal static string Clean(string value, int limit = 160)
        {
            return value == null ? null :
                new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Take(value, limit), c => !char.IsControl(c))));
        }
    }

    public sealed class ClientOperationRow
    {
        public long Id { get; internal set; }
        public string Address { get; internal set; }
        public string Method { get; internal set; }
        public string Operation { get; internal set; }
        public ClientOperationStage Stage { get; internal set; }
        public ClientOperationOutcome Outcome { get; internal set; }
        public string Reason { get; internal set; }
        /// <summary>
        /// A new row counts as one occurrence.
        /// </summary>
        public long Occurrences { get; internal set; } = 1;
        public DateTime StartedUtc { get; internal set; }
        public DateTime LastActivityUtc { get; internal set; }
        public DateTime? FinishedUtc { get; internal set; }
        public long BytesIn { get; internal set; }
        public long BytesOut { get; internal set; }
        public int? HttpStatus { get; internal set; }
        public ClientStreamInfo Stream { get; internal set; }
        public ClientProxyInfo Proxy { get; internal set; }
        public string[] Subscriptions { get; internal set; } = Array.Empty<string>();
        /// <summary>
        /// Default text held until another ownership state is assigned.
        /// </summary>
        public string OwnershipState { get; internal set; } = "Controller not identified";
        public string ConnectionId { get; internal set; }
        public bool CanEnd { get; internal set; }
        public PlaybackAssociationState AssociationState { get; internal set; }
        public PlaybackControllerReport ControllerReport { get; internal set; }
        public PlaybackControllerReport HistoricalController { get; internal set; }
        public int ConflictingReports { get; internal set; }
        internal ClientOperationRow Copy()
        {
            // Starts shallow, then replaces each nested object and the subscription array with its
            // own copy; a null nested object stays null.
            ClientOperationRow copy = (ClientOperationRow)MemberwiseClone();
            copy.Stream = Stream == null ? null : Stream.Copy();
            copy.Proxy = Proxy == null ? null : Proxy.Copy();
            copy.Subscriptions = (string[])Subscriptions.Clone();
            copy.ControllerReport = ControllerReport == null ? null : ControllerReport.Copy();
            copy.HistoricalController = HistoricalController == null ? null : HistoricalController.Copy();
            return copy;
        }
    }

    public sealed class ClientOperationSnapshot
    {
        public ClientOperationRow[] Active { get; internal set; }
        public ClientOperationRow[] Recent { get; internal set; }
        public int OmittedActive { get; internal set; }
        public long OmittedRecent { get; internal set; }
        /// Overflow omitted across the whole table.
        public int GlobalOmittedActive { get; internal set; }
        public long GlobalOmittedRecent { get; internal set; }
        public long OmittedCorrelations { get; internal set; }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public PlaybackControllerReport[] ControllerReports { get; internal set; } = Array.Empty<PlaybackControllerReport>();
    }
}
