/*
 * Parses a Cast receiver status JSON into an immutable record of its running applications, and
 * defines the exceptions raised when a receiver refuses a preflight or a takeover fails. Parse
 * checks the document shape, skips idle-screen entries and validates the three identity strings
 * through Required. The private constructor then builds a sorted identity string, so two
 * observations of the same applications compare equal whatever their order. Every malformed shape
 * throws the same FormatException from Unknown instead of yielding an empty receiver.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One observed Cast application on a receiver. Only the app id, session id and transport id
    /// act as identity; the display name is not part of it.
    /// </summary>
    public sealed class CastReceiverObservation
    {
        public sealed class Application
        {
            public string AppId { get; }
            public string SessionId { get; }
            public string TransportId { get; }
            public string DisplayName { get; }

            internal Application(string app, string session, string transport, string name)
            {
                AppId = app;
                SessionId = session;
                TransportId = transport;
                DisplayName = name;
            }
        }

        public System.Collections.Generic.IReadOnlyList<Application> Applications { get; }
        /// <summary>
        /// Idle screens are dropped during parsing, so a receiver showing only its idle screen
        /// counts as unoccupied.
        /// </summary>
        public bool Occupied => Applications.Count != 0;
        /// <summary>
        /// JoinMediaSessionId starts at 0, so CanJoin stays false until something sets it to a
        /// positive value.
        /// </summary>
        public bool CanJoin => JoinMediaSessionId > 0;
        internal int JoinMediaSessionId { get; set; }
        internal bool MediaInspectionConfirmed { get; set; }
        /// <summary>
        /// Canonical serialization used for equality, including transport IDs.
        /// </summary>
        internal string Identity { get; }

        private CastReceiverObservation(System.Collections.Generic.List<Application> apps)
        {
            Applications = apps.AsReadOnly();
            // Each app becomes a JSON array of its three ids, and those strings are sorted
            // ordinally and serialized again. Display names and list order never affect Identity,
            // so apps listed as B then A give the same Identity as A then B.
            Identity = JsonSerializer.Serialize(Array.ConvertAll(apps.ConvertAll(a =>
                JsonSerializer.Serialize(new[] { a.AppId, a.SessionId, a.TransportId })).ToArray(), s => s)
                .OrderBy(a => a, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Parse a receiver status. Missing applications are a known empty receiver; an explicitly
        /// named idle screen is ignored, other malformed fields are rejected without becoming empty.
        /// </summary>
        internal static CastReceiverObservation Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.Object)
                throw Unknown();
            var apps = new System.Collections.Generic.List<Application>();
            // A missing applications property means a known empty receiver, which is distinct from
            // a malformed one.
            if (!status.TryGetProperty("applications", out var arr)) return new CastReceiverObservation(apps);
            // A list of more than 16 entries is rejected as a whole rather than truncated.
            if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() > 16) throw Unknown();
            foreach (var app in arr.EnumerateArray())
            {
                if (app.ValueKind != JsonValueKind.Object) throw Unknown();
                // When isIdleScreen is present it must be a JSON boolean: true skips the entry,
                // and any other kind, such as the string "true", throws.
                if (app.TryGetProperty("isIdleScreen", out var idle))
                {
                    if (idle.ValueKind == JsonValueKind.True) continue;
                    if (idle.ValueKind != JsonValueKind.False) throw Unknown();
                }
                string id = Required(app, "appId"), session = Required(app, "sessionId"),
                    transport = Required(app, "transportId");
                // displayName falls back to appId when it is missing, not a string, null or longer
                // than 256 characters. Unlike the identity fields, it is not checked for control
                // characters or blank text.
                string name = app.TryGetProperty("displayName", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() : id;
                if (name == null || name.Length > 256) name = id;
                apps.Add(new Application(id, session, transport, name));
            }
            return new CastReceiverObservation(apps);
        }

        private static string Required(JsonElement app, string key)
        {
            // Only non-blank strings of at most 256 characters with no control characters pass,
            // and one bad entry fails the whole parse.
            if (!app.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String) throw Unknown();
            string text = value.GetString();
            if (string.IsNullOrWhiteSpace(text) || text.Length > 256
                || System.Linq.Enumerable.Any(text, char.IsControl)) throw Unknown();
            return text;
        }

        /// <summary>
        /// Every rejection shares this message, so a caller cannot tell which field failed.
        /// </summary>
        private static FormatException Unknown() => new(
            "The speaker did not identify its current applications. Retry the speaker check.");
    }

    /// <summary>A receiver refused a preflight.</summary>
    public sealed class CastRefusedException(string reason, string message) : Exception(message)
    {
        public string Reason { get; private set; } = reason;
    }

    /// <summary>A typed takeover failure.</summary>
    public sealed class CastTakeoverException : Exception
    {
        public string Code { get; }
        public string Confirmation { get; }
        public DateTime? ExpiresUtc { get; }
        public string ReceiverId { get; }
        public CastReceiverObservation Observation { get; }

        /// <summary>
        /// Only code and message are required; all other context defaults to null.
        /// </summary>
        public CastTakeoverException(
            string code,
            string message,
            string receiverId = null,
            CastReceiverObservation observation = null,
            string confirmation = null,
            DateTime? expiresUtc = null) : base(message)
        {
            Code = code;
            ReceiverId = receiverId;
            Observation = observation;
            Confirmation = confirmation;
            ExpiresUtc = expiresUtc;
        }
    }
}
