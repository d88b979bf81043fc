/*
 * Builds CastReceiver records from mDNS discovery data, then enriches them from a device's
 * eureka_info JSON. FromMdns fills fields from TXT keys with fallbacks; ApplyEurekaInfo later
 * overwrites only the fields it could read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PRIVIVIK.Cast {
    public static class CastReceiverParser {
        public static CastReceiver FromMdns(string instanceName, string ip, ushort port, IDictionary<string, string> txt) {
            txt = txt ?? new Dictionary<string, string>();
            var fn = Get(txt, "fn");
            // Without fn, the instance name up to its first dot is used, so
            // "Kitchen._googlecast._tcp.local" becomes "Kitchen"; a leading dot keeps the whole
            // name.
            if (string.IsNullOrEmpty(fn)) { fn = instanceName ?? ""; var d = fn.IndexOf('.'); if (d > 0) fn = fn.Substring(0, d); }
            var id = Get(txt, "id");
            // Port 0 maps to 8009; without an id, Id becomes the address plus ":8009" or the given
            // port.
            var p = port == 0 ? 8009 : (int)port;
            return new CastReceiver {
                Id      = string.IsNullOrEmpty(id) ? ip + ":" + p : id,
                Name    = fn, Address = ip, Port = p,
                Model   = Get(txt, "md"),
            };
        }
        // /setup/eureka_info: friendly name, build, and whether the device advertises
        // multizone (group) support.
        public static void ApplyEurekaInfo(CastReceiver r, string json) {
            // Blank text, or text not starting with '{' after leading whitespace, is ignored and
            // the receiver stays unchanged.
            if (r == null || string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{') return;
            string name = null, build = null; bool? mz = null;
            try {
                using (var doc = JsonDocument.Parse(json)) {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return;
                    JsonElement v;
                    if (root.TryGetProperty("name", out v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString())) name = v.GetString();
                    if (root.TryGetProperty("cast_build_revision", out v) && v.ValueKind == JsonValueKind.String) build = v.GetString();
                    JsonElement di, cap;
                    // Any multizone_supported value other than JSON true counts as false.
                    if (root.TryGetProperty("device_info", out di) && di.ValueKind == JsonValueKind.Object
                        && di.TryGetProperty("capabilities", out cap) && cap.ValueKind == JsonValueKind.Object
                        && cap.TryGetProperty("multizone_supported", out v))
                        mz = v.ValueKind == JsonValueKind.True;
                }
            } catch (JsonException) { return; } catch (InvalidOperationException) { return; }
            // Values are written only after parsing ends without error, so malformed JSON never
            // leaves a half-updated receiver.
            if (name != null) r.Name = name;
            if (build != null) r.CastBuild = build;
            if (mz.HasValue) r.MultizoneSupported = mz.Value;
        }
        private static string Get(IDictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : null; }
    }
}
