/*
 * Reads a receiver status JSON reply into a CastReceiverObservation listing the non-idle
 * applications, and defines the exception used for takeover failures. Parse checks the shape
 * strictly and throws FormatException on anything unexpected. The constructor derives an
 * order-independent Identity from each app's ids. CastTakeoverException carries a code plus an
 * optional receiver id, observation, confirmation and expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PRIVIVIK.Cast {
    public sealed partial class CastReceiverObservation {
        public IReadOnlyList<Application> Applications { get; }
        public bool Occupied => Applications.Count > 0;
        /// <summary>
        /// JoinMediaSessionId starts at 0, so CanJoin stays false until internal code sets a
        /// positive id.
        /// </summary>
        public bool CanJoin => JoinMediaSessionId > 0;
        internal int JoinMediaSessionId { get; set; }
        internal bool MediaInspectionConfirmed { get; set; }
        private CastReceiverObservation(List<Application> apps) {
            Applications = apps.AsReadOnly();
            // Each app becomes a JSON array of its app, session and transport ids. These strings
            // are sorted ordinally before serializing, so the same apps reported in any order
            // yield the same Identity.
            Identity = JsonSerializer.Serialize(apps.Select(a => JsonSerializer.Serialize(new[]{ a.AppId, a.SessionId, a.TransportId })).OrderBy(a=>a, StringComparer.Ordinal).ToArray());
        }
        internal string Identity { get; }
        internal static CastReceiverObservation Parse(string json) {
            // Invalid JSON text throws from JsonDocument.Parse here, not the FormatException
            // below.
            using (var doc = JsonDocument.Parse(json)) {
                var root = doc.RootElement;
                JsonElement status;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("status", out status) || status.ValueKind != JsonValueKind.Object)
                    throw Unknown();
                JsonElement apps;
                var list = new List<Application>();
                // No applications at all is the idle home screen: nothing is running to take over.
                if (!status.TryGetProperty("applications", out apps)) return new CastReceiverObservation(list);
                // A non-array applications value, or one with more than 16 entries, is rejected
                // rather than partly read.
                if (apps.ValueKind != JsonValueKind.Array || apps.GetArrayLength() > 16) throw Unknown();
                foreach (var a in apps.EnumerateArray()) {
                    if (a.ValueKind != JsonValueKind.Object) throw Unknown();
                    JsonElement idle;
                    if (a.TryGetProperty("isIdleScreen", out idle)) {
                        // Idle-screen entries are skipped, so a receiver showing only its home
                        // screen is not Occupied; a non-boolean flag is rejected.
                        if (idle.ValueKind == JsonValueKind.True) continue;
                        if (idle.ValueKind != JsonValueKind.False) throw Unknown();
                    }
                    var aid = Required(a, "appId"); var sid = Required(a, "sessionId"); var tid = Required(a, "transportId");
                    JsonElement name;
                    var friendly = a.TryGetProperty("displayName", out name) && name.ValueKind == JsonValueKind.String ? name.GetString() : aid;
                    // DisplayName falls back to the app id when it is missing, not a string, JSON
                    // null, or longer than 256 characters.
                    if (friendly == null || friendly.Length > 256) friendly = aid;
                    list.Add(new Application(aid, sid, tid, friendly));
                }
                return new CastReceiverObservation(list);
            }
        }
        private static FormatException Unknown() => new FormatException("The speaker did not identify its current applications. Retry the speaker check.");
        public sealed class Application { public string AppId { get; } public string SessionId { get; } public string TransportId { get; } public string DisplayName { get; } internal Application(string app,string session,string transport,string name) { AppId=app; SessionId=session; TransportId=transport; DisplayName=name; } }
    }
    public sealed class CastTakeoverException : Exception {
        public string Code { get; } public string Confirmation { get; } public DateTime? ExpiresUtc { get; } public string ReceiverId { get; } public CastReceiverObservation Observation { get; }
        public CastTakeoverException(string code,string message,string receiverId=null,CastReceiverObservation observation=null,string confirmation=null,DateTime? expiresUtc=null) : base(message) { Code=code; ReceiverId=receiverId; Observation=observation; Confirmation=confirmation; ExpiresUtc=expiresUtc; }
    }
}
