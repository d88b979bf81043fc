using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PRIVIVIK.Cast;

public static class CastReceiverParser
{
    /// <summary>
    /// A receiver built from one mDNS answer: the stable id — the record's unique id, else
    /// host:port — plus display name, endpoint and model.
    /// </summary>
    public static CastReceiver FromMdns(string instanceName, string ip, ushort port,
        IDictionary<string, string> txt)
    {
        // A null TXT map is read as empty, so every key lookup yields null.
        txt ??= new Dictionary<string, string>();
        string name = Get(txt, "fn");
        if (string.IsNullOrEmpty(name))
        {
            // Without an fn entry, the instance name is cut at its first dot, for example
            // "Kitchen._googlecast._tcp.local" becomes "Kitchen". A leading dot keeps the whole
            // name.
            name = instanceName ?? "";
            int dot = name.IndexOf('.');
            if (dot > 0) name = name[..dot];
        }
        string id = Get(txt, "id");
        // Port 0 is read as unset and replaced with 8009.
        int p = port != 0 ? port : 8009;
        return new CastReceiver
        {
            Id = string.IsNullOrEmpty(id) ? ip + ":" + p : id,
            Name = name,
            Address = ip,
            Port = p,
            Model = Get(txt, "md"),
        };
    }

    /// <summary>
    /// Fold /setup/eureka_info into a receiver discovered over mDNS. Only the human name, cast build,
    /// and multizone capability replace state — identity remains the mDNS id, so a second endpoint
    /// (two network interfaces) can't mint a second identity for one physical receiver. Best-effort:
    /// leaves the receiver unchanged on anything unparseable.
    /// </summary>
    public static void ApplyEurekaInfo(CastReceiver r, string json)
    {
        if (r == null || json == null) return;
        string s = json.TrimStart();
        // Text that does not start with an object brace is skipped without throwing. The full
        // original string is parsed, since leading whitespace is valid JSON.
        if (s.Length == 0 || s[0] != '{') return;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            if (root.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
            {
                string cleaned = name.GetString();
                // An empty name keeps the name already taken from mDNS.
                if (!string.IsNullOrEmpty(cleaned)) r.Name = cleaned;
            }
            if (root.TryGetProperty("cast_build_revision", out var build) && build.ValueKind == JsonValueKind.String)
                r.CastBuild = build.GetString();
            // A multizone flag that is present but not true sets false. An absent flag leaves the
            // earlier value.
            if (root.TryGetProperty("device_info", out var info) && info.ValueKind == JsonValueKind.Object
                && info.TryGetProperty("capabilities", out var caps) && caps.ValueKind == JsonValueKind.Object
                && caps.TryGetProperty("multizone_supported", out var mz))
                r.MultizoneSupported = mz.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { } // unexpected document shape — keep basic record
    }

    private static string Get(IDictionary<string, string> d, string k)
        => d.TryGetValue(k, out var v) ? v : null;
}
