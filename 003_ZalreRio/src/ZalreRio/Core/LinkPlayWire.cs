using System;
// The bytes a LinkPlay device actually speaks, kept free of HTTP and of the model so that they
// can be tested without a network.
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// The LinkPlay HTTP API — what the device speaks, free of any HTTP, so it can be tested
    /// against bytes rather than a network. Logic here changes no device behaviour.
    /// </summary>
    public static class LinkPlayWire
    {
        /// <summary>
        /// Percent-encodes one command for the <c>command=</c> parameter.
        ///
        /// Everything is escaped except the unreserved set, with one exception: <c>setPlayerCmd:vol:80</c>
        /// is sent with its colons intact, and the output here keeps them.
        /// </summary>
        public static string EncodeCommand(string command)
        {
            // Null or empty gives an empty parameter, i.e. a URL ending in "command=".
            if (string.IsNullOrEmpty(command))
                return string.Empty;

            // EscapeDataString leaves only letters, digits and "-_.~" bare: "setPlayerCmd:vol:80"
            // becomes "setPlayerCmd%3Avol%3A80" here, and a space becomes %20.
            string encoded = Uri.EscapeDataString(command);

            // Scoped to colons: the seam has to stay in the request, but spaces and the rest of the
            // reserved set are percent-encoded in full.
            return encoded.Replace("%3A", ":").Replace("%3a", ":");
        }

        /// <summary>The full URL for one command on one device.</summary>
        public static string CommandUrl(string ip, string command)
            => $"https://{ip}/httpapi.asp?command={EncodeCommand(command)}";

        /// <summary>
        /// Whether a body is the device taking a command, as opposed to anything else.
        ///
        /// A <c>setPlayerCmd</c> the device acted on answers <c>OK</c>, and one it did not act on
        /// also answers <c>OK</c>. So this one only means the command took, and never that it
        /// worked; for <c>getPlayerStatus</c> the protocol answers with JSON instead, and
        /// <see cref="TryParseStatus"/> is the test that does.
        /// </summary>
        public static bool IsAck(string body) => body != null && body.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads <c>getPlayerStatus</c>'s body. Fields may arrive as strings — <c>"40"</c>, <c>"0"</c> —
        /// or as numbers.
        /// </summary>
        public static bool TryParseStatus(string json, out int volume, out bool muted, out string mode)
        {
            volume = 0;
            muted = false;
            mode = null;

            // Blank input is refused without calling the parser.
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // An array or a bare scalar at the root is not a status.
                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                // Any one of the three fields is enough: {"mode":"10"} returns true with volume 0
                // and muted false.
                bool parsedAnything = false;

                // "vol":"130" and "vol":130 both end up as 100.
                if (TryReadInt(root, "vol", out int v)) { volume = Clamp(v); parsedAnything = true; }
                // Any non-zero value is muted: "mute":"2" reads as true.
                if (TryReadInt(root, "mute", out int m)) { muted = m != 0; parsedAnything = true; }
                if (root.TryGetProperty("mode", out JsonElement modeEl))
                {
                    // A numeric mode keeps its raw text, so 31 and "31" both reach SourceIdForMode
                    // as "31".
                    mode = modeEl.ValueKind == JsonValueKind.String ? modeEl.GetString() : modeEl.ToString();
                    parsedAnything = true;
                }

                return parsedAnything;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the fields of <c>getStatusEx</c> that identify the speaker: its own name and the internal project code.
        /// </summary>
        public static bool TryParseIdentity(string json, out string name, out string model)
        {
            name = null;
            model = null;

            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                // A DeviceName that is not a JSON string is ignored rather than converted.
                if (root.TryGetProperty("DeviceName", out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String)
                    name = nameEl.GetString();
                if (root.TryGetProperty("project", out JsonElement modelEl) && modelEl.ValueKind == JsonValueKind.String)
                    model = modelEl.GetString();
                // `priv_prj` is used only as a fallback when `project` is missing or empty.
                if (string.IsNullOrEmpty(model) && root.TryGetProperty("priv_prj", out JsonElement privPrjEl) && privPrjEl.ValueKind == JsonValueKind.String)
                    model = privPrjEl.GetString();

                // Succeeds with only one of the two, so name can be null while model is set, or
                // the reverse.
                return name != null || model != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// The LinkPlay input set, and the names this app uses for them.
        ///
        /// The device does not say which of these a given model has — it only accepts or refuses
        /// one. Phono is listed even though only models with a phono stage have it; the device
        /// refuses the command where it has no such input, it is not dropped here.
        /// </summary>
        public static IReadOnlyList<EndpointSource> Sources()
        {
            // A new list and new entries on every call, so callers may set Active on the entries
            // freely.
            return new List<EndpointSource>
            {
                new EndpointSource { SourceId = "wifi",      Name = "Network / Wi-Fi", Type = "network" },
                new EndpointSource { SourceId = "bluetooth", Name = "Bluetooth",       Type = "bluetooth" },
                new EndpointSource { SourceId = "line-in",   Name = "Line In",         Type = "line" },
                new EndpointSource { SourceId = "line-in2",  Name = "Line In 2",       Type = "line" },
                new EndpointSource { SourceId = "optical",   Name = "Optical",         Type = "optical" },
                new EndpointSource { SourceId = "co-axial",  Name = "Coaxial",         Type = "coaxial" },
                new EndpointSource { SourceId = "phono",     Name = "Phono",           Type = "phono" },
                new EndpointSource { SourceId = "udisk",     Name = "USB Disk",        Type = "usb" },
                new EndpointSource { SourceId = "PCUSB",     Name = "USB DAC",         Type = "usb" }
            };
        }

        /// <summary>
        /// The source a <c>mode</c> value in <c>getPlayerStatus</c> corresponds to, or
        /// <c>null</c> for a mode this app has no name for yet.
        ///
        /// The network transports (vtuner 10, mystyle/tidal 20, recentplayback 16, AirPlay 36,
        /// 31 Spotify, 32 LyrPlay) and the idle modes all fold to the readable <c>wifi</c>.
        /// </summary>
        public static string SourceIdForMode(string mode)
        {
            if (string.IsNullOrEmpty(mode))
                return null;

            // Trimmed, then matched exactly: " 40 " maps to line-in, but "040" does not.
            switch (mode.Trim())
            {
                case "10":
                case "20":
                case "16":
                case "36":
                case "31":
                case "32":
                // Idle modes, not transports. Folded to wifi: persisting "0" filed the endpoint under
                // endpoint-0, which is both unreadable and shared by every speaker left idle.
                case "0":
                case "1":
                case "2":
                    return "wifi";
                case "11":
                    return "udisk";
                case "40":
                    return "line-in";
                case "41":
                    return "bluetooth";
                case "43":
                    return "optical";
                case "45":
                    return "co-axial";
                case "47":
                    return "line-in2";
                case "51":
                    return "PCUSB";
                case "54":
                    return "phono";
                // SetSourceAsync treats null as a mismatch, so a switch onto an unmapped mode is
                // reported as failed.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether <paramref name="sourceId"/> is one of the inputs in <see cref="Sources"/> —
        /// the check done before sending a switch, so a typo becomes a refusal rather than a
        /// command the device would silently ignore.
        /// </summary>
        public static bool IsKnownSource(string sourceId)
        {
            if (string.IsNullOrEmpty(sourceId))
                return false;

            // Rebuilds the nine-entry table on every call and compares ignoring case, so "pcusb"
            // is accepted.
            foreach (var source in Sources())
            {
                if (string.Equals(source.SourceId, sourceId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Clamps into the <c>0..100</c> range the device accepts, so a caller cannot send
        /// a value the firmware never shows.</summary>
        public static int Clamp(int volume)
        {
            if (volume < 0) return 0;
            if (volume > 100) return 100;
            return volume;
        }

        private static bool TryReadInt(JsonElement root, string name, out int value)
        {
            value = 0;
            if (!root.TryGetProperty(name, out JsonElement el))
                return false;

            // TryGetInt32 fails on 40.5 or on a number outside the int range, and the field then
            // counts as absent.
            if (el.ValueKind == JsonValueKind.Number)
                return el.TryGetInt32(out value);
            if (el.ValueKind == JsonValueKind.String)
                return int.TryParse(el.GetString(), out value);
            return false;
        }
    }
}
