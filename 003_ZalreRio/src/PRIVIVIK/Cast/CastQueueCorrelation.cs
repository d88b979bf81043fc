/*
 * Get-only result types for a Cast queue and a request-id helper: a snapshot holds the upcoming
 * occurrences under a revision and an admission sequence, and an occurrence may point at a native
 * source. A receipt pairs a decision with its sequence and occurrences, plus optional remote
 * policy, position and selection details. CastRequestId ties each request id to an admission
 * sequence, and TryReadSequence recovers that sequence from the id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIVIVIK.Cast
{
    public sealed class CastQueueSnapshot
    {
        public long Revision { get; }
        public long AdmissionSequence { get; }
        public IReadOnlyList<CastQueueOccurrence> Upcoming { get; }

        internal CastQueueSnapshot(long revision, long admissionSequence,
            IReadOnlyList<CastQueueOccurrence> upcoming)
        {
            Revision = revision;
            AdmissionSequence = admissionSequence;
            Upcoming = upcoming;
        }
    }

    public sealed class CastNativeSourceReference
    {
        public string Observation { get; }
        public int PhysicalIndex { get; }
        public NativeCastQueueSource Source { get; }

        internal CastNativeSourceReference(string observation, int physicalIndex,
            NativeCastQueueSource source)
        {
            Observation = observation;
            PhysicalIndex = physicalIndex;
            Source = source;
        }
    }

    public sealed class CastQueueOccurrence
    {
        public long Id { get; }
        public string TrackKey { get; }
        public CastNativeSourceReference NativeSource { get; }

        /// <summary>
        /// An occurrence built this way has a null NativeSource.
        /// </summary>
        internal CastQueueOccurrence(long id, string trackKey)
            : this(id, trackKey, null) { }

        internal CastQueueOccurrence(long id, string trackKey,
            CastNativeSourceReference nativeSource)
        {
            Id = id;
            TrackKey = trackKey;
            NativeSource = nativeSource;
        }
    }

    public sealed class CastQueueReceipt
    {
        public CastQueueDecision Decision { get; }
        public long Sequence { get; }
        public IReadOnlyList<CastQueueOccurrence> Occurrences { get; }
        public CastRemoteQueuePolicy? RemotePolicy { get; }
        public CastQueuePosition? EffectivePosition { get; }
        public int? SelectedItemId { get; }
        public CastSelectionOutcome? SelectionOutcome { get; }

        internal CastQueueReceipt(CastQueueDecision decision, long sequence,
            IReadOnlyList<CastQueueOccurrence> occurrences,
            CastRemoteQueuePolicy? remotePolicy = null,
            CastQueuePosition? effectivePosition = null,
            int? selectedItemId = null,
            CastSelectionOutcome? selectionOutcome = null)
        {
            Decision = decision;
            Sequence = sequence;
            Occurrences = occurrences;
            RemotePolicy = remotePolicy;
            EffectivePosition = effectivePosition;
            SelectedItemId = selectedItemId;
            SelectionOutcome = selectionOutcome;
        }
    }

    public static class CastRequestId
    {
        /// <summary>
        /// The id is the sequence in invariant digits, a colon, then a GUID as 32 hex digits with
        /// no hyphens; 42 gives "42:" followed by those 32 digits. A negative sequence throws, so
        /// every id made here has a parseable prefix.
        /// </summary>
        public static string Create(long admissionSequence)
        {
            if (admissionSequence < 0) throw new ArgumentOutOfRangeException(nameof(admissionSequence));
            return admissionSequence.ToString(CultureInfo.InvariantCulture) +
                ":" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Splits at the first colon: the id must be non-null and at most 128 characters, and the
        /// colon can be neither first nor last. The tail after it must not be blank, and the prefix
        /// must parse with NumberStyles.None, so "7:abc" gives 7 while "-1:x", " 5:x" and ":x"
        /// fail. On any false result, sequence is 0.
        /// </summary>
        public static bool TryReadSequence(string requestId, out long sequence)
        {
            sequence = 0;
            int split = requestId?.IndexOf(':') ?? -1;
            return requestId != null && requestId.Length <= 128 && split > 0 &&
                split < requestId.Length - 1 &&
                !string.IsNullOrWhiteSpace(requestId.Substring(split + 1)) &&
                long.TryParse(requestId.Substring(0, split), NumberStyles.None,
                    CultureInfo.InvariantCulture, out sequence);
        }
    }
}
