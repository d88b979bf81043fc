using System.Drawing;

namespace ZalreRio.Shell.Input;

/// <summary>
/// The shared taskbar-following placement for OSD-style panels. Owns nothing:
/// no layout, no metrics, no window. It resolves WHERE a panel goes from WHAT
/// the taskbar measures, and does nothing else.
///
/// A panel conforms to the taskbar through this one seam. It asks this value
/// where it sits and parks there. The position is recomputed from the panel's
/// own size on every pass. Because the position is derived and never cached
/// beyond the live location, it cannot drift.
/// </summary>
public readonly record struct OsdPlacement(Rectangle Taskbar, int BottomGap, int ExtraLift)
{
    /// <summary>Where a panel of <paramref name="panel"/>'s size belongs right
    /// now, as given by <see cref="OsdAnchor.PanelPosition"/>. It is derived
    /// fresh on each call.</summary>
    public Point At(Size panel) => OsdAnchor.PanelPosition(Taskbar, panel, BottomGap, ExtraLift);

    /// <summary>Parks an OSD-style panel at the measured taskbar and shows it.
    ///
    /// If the panel's size differs from what this call started with, its
    /// position is derived once more and applied again. <c>At</c> is pure
    /// geometry, so deriving it again is a plain recompute. Returns the size
    /// the panel had when the call started.</summary>
    public static Size Place(IPlaceablePanel panel, OsdPlacement placement)
    {
        var before = panel.Size;
        // Positioned before showing, so the panel first appears at its final spot.
        panel.Location = placement.At(before);
        // A panel that is already visible is only moved.
        if (!panel.Visible) panel.Show();
        // Show can leave the panel a different size, so the first position no longer matches it;
        // deriving again from the current size keeps it aligned to the taskbar.
        if (panel.Size != before) panel.Location = placement.At(panel.Size);
        return before;
    }
}
