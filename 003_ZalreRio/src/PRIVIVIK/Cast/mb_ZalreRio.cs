using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

#if !ZALRERIO_PLUGIN
namespace PRIVIVIK.Cast {
    public sealed class NativeCastQueueProjection {
        public NativeCastQueueObservation Expected { get; }
        public IReadOnlyList<NativeCastQueueSource> AppendRows { get; }
        public IReadOnlyList<string> AppendFileUrls { get; }
        public int? RemoveIndex { get; }
        public IReadOnlyList<int> MoveIndices { get; }
        public int? BeforeIndex { get; }
        public int NativeDestinationIndex { get; }
        public IReadOnlyList<int> OldIndexByNewRow { get; }
        public IReadOnlyList<NativeCastQueueSource> RowsAfter { get; }
        public IReadOnlyList<int> PlayOrderAfter { get; }
        public int CurrentIndexAfter { get; }

        private NativeCastQueueProjection(NativeCastQueueObservation expected, IReadOnlyList<NativeCastQueueSource> appendRows,
                int? removeIndex, IReadOnlyList<int> moveIndices = null, int? beforeIndex = null, bool unresolvedFiles = false) {
            Expected = expected ?? throw new ArgumentNullException("expected");
            if (string.IsNullOrWhiteSpace(expected.Observation)) {
                throw new ArgumentException("A complete expected native observation is required", "expected");
            }
            List<int> oldIndexByNewRow = Enumerable.Range(0, expected.Rows.Count).ToList();
            List<int> playOrder = expected.PlayOrder.ToList();
            if (moveIndices != null) {
                int[] moved = moveIndices.ToArray();
                HashSet<int> movedSet = new HashSet<int>(moved);
                HashSet<int> upcoming = new HashSet<int>(expected.PlayOrder);
                if (moved.Length == 0 || movedSet.Count != moved.Length || moved.Any(i =>
                        i < 0 || i >= expected.Rows.Count || i == expected.CurrentIndex || !upcoming.Contains(i))) {
                    throw new ArgumentException("Move must name distinct observed upcoming rows", "moveIndices");
                }
                if (beforeIndex.HasValue && (beforeIndex.Value == expected.CurrentIndex
                        || !upcoming.Contains(beforeIndex.Value)
                        || beforeIndex.Value < 0
                        || beforeIndex.Value >= expected.Rows.Count
                        || movedSet.Contains(beforeIndex.Value))) {
                    throw new ArgumentException("Move anchor must name another observed upcoming row", "beforeIndex");
                }
                MoveIndices = Array.AsReadOnly(moved);
                BeforeIndex = beforeIndex;
                oldIndexByNewRow.RemoveAll(movedSet.Contains);
                playOrder.RemoveAll(movedSet.Contains);
                int insertAt = beforeIndex.HasValue ? oldIndexByNewRow.IndexOf(beforeIndex.Value) : oldIndexByNewRow.Count;
                NativeDestinationIndex = insertAt == 0 ? -1 : oldIndexByNewRow[insertAt - 1];
                oldIndexByNewRow.InsertRange(insertAt, moved);
                playOrder.InsertRange(beforeIndex.HasValue ? playOrder.IndexOf(beforeIndex.Value) : playOrder.Count, moved);
            } else if (removeIndex.HasValue) {
                int index = removeIndex.Value;
                if (index < 0 || index >= expected.Rows.Count || index == expected.CurrentIndex || !expected.PlayOrder.Contains(index)) {
                    throw new ArgumentException("Removal must name an observed upcoming row", "removeIndex");
                }
                oldIndexByNewRow.Remove(index);
                playOrder.RemoveAll(i => i == index);
            } else {
                if (appendRows == null) {
                    throw new ArgumentNullException("appendRows");
                }
                if (appendRows.Count == 0 || appendRows.Any(r => r == null || string.IsNullOrWhiteSpace(r.RawUrl))) {
                    throw new ArgumentException("A nonempty batch of native source descriptors is required", "appendRows");
                }
                AppendRows = Array.AsReadOnly(appendRows.ToArray());
                if (unresolvedFiles) {
                    AppendFileUrls = Array.AsReadOnly(AppendRows.Select(r => r.RawUrl).ToArray());
                }
                int[] appended = Enumerable.Range(0, AppendRows.Count).Select(i => -i - 1).ToArray();
                oldIndexByNewRow.AddRange(appended);
                playOrder.AddRange(appended);
            }
            RemoveIndex = removeIndex;
            OldIndexByNewRow = oldIndexByNewRow.AsReadOnly();
            RowsAfter = Array.AsReadOnly(oldIndexByNewRow.Select(i => i >= 0 ? expected.Rows[i] : AppendRows[-i - 1]).ToArray());
            Dictionary<int, int> newIndex = oldIndexByNewRow
                .Select((old, at) => new { old, at })
                .ToDictionary(p => p.old, p => p.at);
            PlayOrderAfter = Array.AsReadOnly(playOrder.Select(i => newIndex[i]).ToArray());
            CurrentIndexAfter = expected.CurrentIndex < 0 ? -1 : newIndex[expected.CurrentIndex];
        }

        public static NativeCastQueueProjection Append(NativeCastQueueObservation expected, IReadOnlyList<NativeCastQueueSource> rows) {
            return new NativeCastQueueProjection(expected, rows, null);
        }

        public static NativeCastQueueProjection Remove(NativeCastQueueObservation expected, int index) {
            return new NativeCastQueueProjection(expected, null, index);
        }

        public static NativeCastQueueProjection Move(NativeCastQueueObservation expected, IReadOnlyList<int> indices, int? beforeIndex) {
            return new NativeCastQueueProjection(expected, null, null, indices ?? throw new ArgumentNullException("indices"), beforeIndex);
        }

        public static NativeCastQueueProjection AppendFiles(NativeCastQueueObservation expected, IReadOnlyList<string> urls) {
            NativeCastQueueSource[] rows = (urls ?? throw new ArgumentNullException("urls"))
                .Select(url => new NativeCastQueueSource(url, null))
                .ToArray();
            return new NativeCastQueueProjection(expected, rows, null, null, null, true);
        }

        public bool MatchesResult(NativeCastQueueObservation actual) {
            if (AppendFileUrls != null) {
                return false;
            }
            if (actual == null || actual.Observation == Expected.Observation) {
                return false;
            }
            if (actual.Rows.Count != RowsAfter.Count || actual.CurrentIndex != CurrentIndexAfter) {
                return false;
            }
            for (int i = 0; i < RowsAfter.Count; i++) {
                NativeCastQueueSource want = RowsAfter[i];
                NativeCastQueueSource got = actual.Rows[i];
                if (got == null || want == null || got.RawUrl != want.RawUrl) {
                    return false;
                }
                if (got.RawTrackNo != want.RawTrackNo) {
                    return false;
                }
            }
            return PlayOrderAfter.SequenceEqual(actual.PlayOrder);
        }
    }

    public sealed class NativeCastQueueProjectionResult {
        public NativeCastProjectionOutcome Outcome { get; }
        public NativeCastQueueObservation Observation { get; }

        public NativeCastQueueProjectionResult(NativeCastProjectionOutcome outcome, NativeCastQueueObservation observation = null) {
            Outcome = outcome;
            Observation = observation;
        }
    }

    public static class PreferredSpeakerLease {
        public const int HeartbeatsPerLease = 3;

        public static TimeSpan HeartbeatFor(int? reportedLeaseSeconds) {
            TimeSpan lease = reportedLeaseSeconds.HasValue && reportedLeaseSeconds.Value > 0
                ? TimeSpan.FromSeconds(reportedLeaseSeconds.Value)
                : LegacyDuration;
            return TimeSpan.FromTicks(lease.Ticks / HeartbeatsPerLease);
        }

        public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(22);
        public static readonly TimeSpan Duration = TimeSpan.FromTicks(Heartbeat.Ticks * HeartbeatsPerLease);
        public static readonly TimeSpan LegacyDuration = TimeSpan.FromSeconds(15);
    }
}

#endif
namespace ZalreRio.Core {
    public abstract class ProfileSelectionConverter<T> : JsonConverter<T?> where T : struct, Enum {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            if (reader.TokenType == JsonTokenType.Null) {
                return null;
            }
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int number)) {
                return (T)Enum.ToObject(typeof(T), number);
            }
            using (JsonDocument.ParseValue(ref reader)) {
            }
            return (T)Enum.ToObject(typeof(T), -1);
        }

        public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options) {
            if (value.HasValue) {
                writer.WriteNumberValue(Convert.ToInt32(value.Value));
                return;
            }
            writer.WriteNullValue();
        }
    }

    public sealed class NetworkAccessProfileConverter : ProfileSelectionConverter<NetworkAccessProfile> {
    }

    public sealed class PartyAdmissionModeConverter : ProfileSelectionConverter<PartyAdmissionMode> {
    }

    public static class AccessProfilePolicy {
        public static bool HasSelection(HubSettings s) {
            return s.AccessProfile.HasValue || s.PartyAdmission.HasValue;
        }

        public static bool IsValid(HubSettings s) {
            if (s.AccessProfile.HasValue && !Enum.IsDefined(typeof(NetworkAccessProfile), s.AccessProfile.Value)) {
                return false;
            }
            if (s.PartyAdmission.HasValue) {
                return Enum.IsDefined(typeof(PartyAdmissionMode), s.PartyAdmission.Value);
            }
            return true;
        }

        public static bool RestrictsRemoteAdministration(HubSettings s) {
            if (IsValid(s)) {
                return s.AccessProfile == NetworkAccessProfile.SharedLan;
            }
            return true;
        }

        public static bool RestrictsRemoteLibraryWrites(HubSettings s) {
            return RestrictsRemoteAdministration(s);
        }

        public static bool IsListed(HubSettings s, IPAddress ip) {
            if (ip == null) {
                return false;
            }
            List<string> listed = s.FilterAllowedIps;
            if (listed == null) {
                return false;
            }
            return listed.Any(entry =>
                IPAddress.TryParse(entry, out IPAddress parsed)
                && ClientAccessRules.Canonical(parsed) == ClientAccessRules.Canonical(ip));
        }

        public static bool StillAdmitted(HubSettings s, IPAddress peer, bool isLocal, bool partyActive) {
            return Admit(s, peer, isLocal, partyActive) != ClientAdmission.Denied;
        }

        public static ClientAdmission Admit(HubSettings s, IPAddress peer, bool isLocal, bool partyActive) {
            if (isLocal) {
                return ClientAdmission.Ordinary;
            }
            if (!IsValid(s)) {
                return ClientAdmission.Denied;
            }
            string legacy = ClientAccessRules.DescribeLegacy(s, peer, false);
            if (legacy == "Banned") {
                return ClientAdmission.Denied;
            }
            if (!HasSelection(s)) {
                return legacy == "Allowed" ? ClientAdmission.Ordinary : ClientAdmission.Denied;
            }
            if (!s.AllowRemoteConnections || peer == null) {
                return ClientAdmission.Denied;
            }
            bool listed = IsListed(s, peer);
            if (partyActive && s.PartyAdmission == PartyAdmissionMode.ManagedJoin && !listed) {
                return ClientAdmission.Denied;
            }
            if (s.AccessProfile == NetworkAccessProfile.SharedLan ? listed : legacy == "Allowed") {
                return ClientAdmission.Ordinary;
            }
            if (partyActive && s.PartyAdmission == PartyAdmissionMode.FreeJoin) {
                return ClientAdmission.GuestOnly;
            }
            return ClientAdmission.Denied;
        }
    }

    public sealed class ActionEntry {
        private const string Arrow = "→";
        private const char Star = '★';

        private ActionEntry(UndoKind kind, string description, ActionOrigin origin, ActionSource source) {
            Kind = kind;
            Description = description ?? string.Empty;
            Origin = origin;
            Source = source;
            QueueBefore = EmptyQueue;
            TrackUrl = string.Empty;
            PreviousValue = string.Empty;
            RecordedUtc = DateTime.UtcNow;
        }

        public long Id { get; internal set; }
        public UndoKind Kind { get; }
        public ActionOrigin Origin { get; internal set; }
        public ActionSource Source { get; internal set; }
        public bool Undone { get; internal set; }
        public string ClientAddress { get; internal set; }
        public string ClientName { get; internal set; }
        public string Description { get; }
        public IReadOnlyList<string> QueueBefore { get; private set; }
        internal long QueueVersion { get; set; }

        internal void ReleaseQueuePayload() {
            QueueBefore = EmptyQueue;
        }

        public string TrackUrl { get; private set; }
        public string PreviousValue { get; private set; }
        public float PreviousVolume { get; private set; }
        public bool PreviousMute { get; private set; }
        public int PositionMs { get; private set; }
        public DateTime RecordedUtc { get; internal set; }

        public static ActionEntry Queue(IEnumerable<string> before, string description, ActionOrigin origin, ActionSource source) {
            List<string> snapshot = new List<string>();
            if (before != null) {
                snapshot.AddRange(before);
            }
            return new ActionEntry(UndoKind.Queue, description, origin, source) { QueueBefore = snapshot.AsReadOnly() };
        }

        public static ActionEntry Volume(float previous, float now, ActionOrigin origin, ActionSource source) {
            string description = "volume " + Percent(previous) + " " + Arrow + " " + Percent(now);
            return new ActionEntry(UndoKind.Volume, description, origin, source) { PreviousVolume = previous };
        }

        public static ActionEntry Mute(bool previousMute, ActionOrigin origin, ActionSource source) {
            return new ActionEntry(UndoKind.Mute, previousMute ? "unmuted" : "muted", origin, source) { PreviousMute = previousMute };
        }

        public static ActionEntry Ban(string trackUrl, string title, ActionOrigin origin, ActionSource source) {
            return new ActionEntry(UndoKind.Ban, "banned " + Title(title), origin, source) { TrackUrl = trackUrl ?? string.Empty };
        }

        public static ActionEntry Rating(string trackUrl, string title, string previousValue, string newValue, ActionOrigin origin, ActionSource source) {
            string stars = Stars(newValue);
            string description = stars.Length > 0 ? "rated " + Title(title) + " " + stars : "rated " + Title(title);
            return new ActionEntry(UndoKind.Rating, description, origin, source) {
                TrackUrl = trackUrl ?? string.Empty,
                PreviousValue = previousValue ?? string.Empty
            };
        }

        public static ActionEntry Love(string trackUrl, string title, string previousValue, bool loved, ActionOrigin origin, ActionSource source) {
            return new ActionEntry(UndoKind.Love, (loved ? "loved " : "unloved ") + Title(title), origin, source) {
                TrackUrl = trackUrl ?? string.Empty,
                PreviousValue = previousValue ?? string.Empty
            };
        }

        public static ActionEntry Skip(string trackUrl, string title, int positionMs, ActionOrigin origin, ActionSource source) {
            return new ActionEntry(UndoKind.Skip, "skipped " + Title(title), origin, source) {
                TrackUrl = trackUrl ?? string.Empty,
                PositionMs = positionMs
            };
        }

        private static string Title(string title) {
            return string.IsNullOrWhiteSpace(title) ? "track" : title;
        }

        private static string Percent(float level) {
            int percent = (int)Math.Round(level * 100d, MidpointRounding.AwayFromZero);
            if (percent < 0) {
                percent = 0;
            }
            if (percent > 100) {
                percent = 100;
            }
            return percent.ToString(CultureInfo.InvariantCulture);
        }

        private static string Stars(string ratingValue) {
            if (string.IsNullOrWhiteSpace(ratingValue)
                    || !double.TryParse(ratingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double rating)) {
                return string.Empty;
            }
            int count = (int)Math.Round(rating, MidpointRounding.AwayFromZero);
            if (count < 0) {
                count = 0;
            }
            if (count > 5) {
                count = 5;
            }
            return new string(Star, count);
        }

        private static readonly IReadOnlyList<string> EmptyQueue = new List<string>(0).AsReadOnly();
    }
}
