using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZalreRio.Shell.Overlay;

// Forget the saved overlay layout. Idempotent: strips every overlay-placement
// field back to the built-in geometry and returns the keys that changed.
public static class OverlayReset
{
    public static List<string> ApplyLayout(ShellConfig c)
    {
        var changed = new List<string>();
        if (c.OverlayBounds != null) { c.OverlayBounds = null; changed.Add("overlay.bounds"); }
        if (c.OverlayBoundsPlayer != null) { c.OverlayBoundsPlayer = null; changed.Add("overlay.bounds.player"); }
        if (c.OverlayBoundsTransport != null) { c.OverlayBoundsTransport = null; changed.Add("overlay.bounds.transport"); }
        // The comparison ignores case, so "FULL" is left as written and not reported.
        if (!string.Equals(c.OverlayMode, "full", StringComparison.OrdinalIgnoreCase))
        { c.OverlayMode = "full"; changed.Add("overlay.mode"); }
        var windows = c.OverlayWindowBounds;
        // Null and empty collections both count as unchanged, so a second call returns an empty
        // list. Non-empty ones are cleared in place rather than set to null.
        if (windows != null && windows.Count > 0) { c.OverlayWindowBounds!.Clear(); changed.Add("overlay.windows"); }
        var splits = c.OverlayCombinedSplits;
        if (splits != null && splits.Count > 0) { c.OverlayCombinedSplits!.Clear(); changed.Add("overlay.combinedSplits"); }
        var drawers = c.OverlayDrawers;
        if (drawers != null && drawers.Count > 0) { c.OverlayDrawers!.Clear(); changed.Add("overlay.drawers"); }
        return changed;
    }

    // Pin the Full window to the primary monitor's home rect so the shell gets
    // explicit bounds to restore.
    public static void PlaceAtHome(ShellConfig c, Rectangle primaryWorkArea, double scale)
    {
        Rectangle home = OverlayRules.HomeBounds(primaryWorkArea, scale);
        // Stored in X, Y, Width, Height order.
        c.OverlayBounds = new[] { home.X, home.Y, home.Width, home.Height };
        c.OverlayMode = "full";
    }
}
