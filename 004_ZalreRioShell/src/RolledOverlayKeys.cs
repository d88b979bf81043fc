namespace ZalreRio.Shell;

using System.Text.Json;

// Keys that have been folded into a single engine.* switch, with the engine key
// that now owns them.
public static class RolledOverlayKeys
{
    public static readonly IReadOnlyDictionary<string, string> Retired
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["overlay.sets.enabled"]        = "overlay.engine.sets",
            ["overlay.charmWindows.enabled"] = "overlay.engine.charmWindows",
        };

    // Drops every case-variant of each retired key, returning what was removed so
    // the caller can log it.
    public static IReadOnlyList<string> Strip(IDictionary<string, JsonElement> extra)
    {
        // A null or empty map yields an empty list and nothing is touched.
        if (extra is null || extra.Count == 0) return [];

        var removed = new List<string>();
        // extra may hold several casings of one key, so matches are copied with ToList before
        // removal, which keeps the Keys enumeration valid.
        foreach (var key in Retired.Keys)
            foreach (var variant in extra.Keys.Where(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                extra.Remove(variant);
                removed.Add(variant);
            }
        return removed;
    }
}
