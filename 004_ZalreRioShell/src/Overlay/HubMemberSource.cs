using System.Net.Http;
using System.Text.Json;
using PRIVIVIK;

namespace ZalreRio.Shell.Overlay;

/// <summary>Mirror of the caster's "window-able" member definition (charms.rs p2c, ADR-0004): caster-sourced,
/// on-caster member pages with a blocking label EAPI (readiness-gated, ADR-0007) — the candidate set the
/// member-window host window can actually point at.</summary>
public static class HubMemberSource
{
    /// <summary>Test seam: the member list is whatever <c>/charms/pages</c> returns - caster windows and
    /// mixer pane charms mixed ("members" is historical, kept for cockpit compatibility).</summary>
    public static IReadOnlyList<OverlayMemberInfo> Parse(string json)
    {
        var list = new List<OverlayMemberInfo>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Responses may come wrapped in a "data" envelope or bare; both are read the same way.
            if (root.TryGetProperty("data", out var d)) root = d;
            // A missing or non-array "members" gives an empty list, not a failure.
            if (!root.TryGetProperty("members", out var ms) || ms.ValueKind != JsonValueKind.Array) return list;
            foreach (var m in ms.EnumerateArray())
            {
                // GetString throws on a non-string value such as a number, which lands in the
                // catch below and drops the whole list.
                var windowId = m.TryGetProperty("windowId", out var w) ? w.GetString() : null;
                var page = m.TryGetProperty("page", out var p) ? p.GetString() : null;
                var label = m.TryGetProperty("label", out var l) ? l.GetString() : null;
                var source = m.TryGetProperty("sourceSpec", out var s) ? s.GetString() : null;
                var blocked = m.TryGetProperty("blocked", out var bl) ? bl.GetString() : null;
                // ADR-0004: caster-sourced, on-caster page with a blocking label EAPI - same criteria the
                // cockpit uses, so the pickable list matches what the member relay would resolve.
                // ADR-0047: the same member set now covers bridge-sourced workstation pages
                // (sourceSpec with a workstation id - the member relay reads that); a member entirely
                // out-of-process (no page on the control-side host either) stays out.
                if (string.IsNullOrWhiteSpace(windowId)
                    || (string.IsNullOrWhiteSpace(page) && string.IsNullOrWhiteSpace(blocked) && !OverlayBridgeRules.TryParseSource(source, out _, out _))) continue;
                // A missing page becomes an empty string, and a blank label falls back to the
                // window id.
                list.Add(new OverlayMemberInfo(windowId, page ?? "", string.IsNullOrWhiteSpace(label) ? windowId : label)
                {
                    SourceSpec = source,
                    Blocked = blocked,
                    Placement = m.TryGetProperty("placement", out var pl) ? pl.GetString() : null,
                    CharmId = m.TryGetProperty("charmId", out var ci) ? ci.GetString() : null,
                });
            }
        }
        catch (Exception e)
        {
            _log.Warn("Charm member list parse failed: {Err}", e.Message);
            // A fresh empty list, so members parsed before the failure are discarded too.
            return new List<OverlayMemberInfo>();
        }
        return list;
    }

    public static IReadOnlyList<OverlayMemberInfo> Fetch(string host, int port)
    {
        try
        {
            // Blocks the calling thread for up to three seconds.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var list = Parse(http.GetStringAsync($"http://{host}:{port}/charms/pages").GetAwaiter().GetResult());
            _log.Info("Charm member list: {Count} window-able member(s)", list.Count);
            return list;
        }
        catch (Exception e)
        {
            _log.Warn("Charm member list fetch failed: {Err}", e.Message);
            // Timeouts, refused connections and non-success statuses all end here, looking the
            // same as a caster with no members.
            return Array.Empty<OverlayMemberInfo>();
        }
    }

    private static readonly Logger _log = ShellLog.GetLogger("Overlay");
}
