/*
 * Picks the on-screen bounds for a window as an [x, y, width, height] array. Saved bounds are
 * reused when work areas fully cover them; otherwise the window is centred over the owner or
 * fallback area and clamped into the fallback work area.
 */
namespace ZalreRio.Shell.Overlay;

internal static class NativeCastPlacement
{
    /// <summary>
    /// Caps each axis at the work area, e.g. a minimum of 800x600 on a 1280x500 area becomes
    /// 800x500.
    /// </summary>
    internal static Size LimitMinimumSize(Size minimum, Rectangle workArea)
        => new(Math.Min(minimum.Width, workArea.Width), Math.Min(minimum.Height, workArea.Height));

    internal static bool IsVisible(Rectangle bounds, IReadOnlyList<Rectangle> workAreas)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            return false;
        }
        // Sums overlap in long so width times height cannot overflow, and counts the window
        // visible only when overlap reaches its full area.
        long visible = 0;
        foreach (var area in workAreas) {
            var intersection = Rectangle.Intersect(bounds, area);
            if (intersection.Width > 0 && intersection.Height > 0) {
                visible += (long)intersection.Width * intersection.Height;
            }
        }
        return visible >= (long)bounds.Width * bounds.Height;
    }

    internal static bool TryRectangle(int[]? bounds, out Rectangle rectangle)
    {
        rectangle = default;
        // Needs exactly four values, width and height above 50, and right and bottom edges that
        // fit in int.
        if (bounds is null || bounds.Length != 4 || bounds[2] <= 50 || bounds[3] <= 50
            || (long)bounds[0] + bounds[2] > int.MaxValue || (long)bounds[1] + bounds[3] > int.MaxValue) {
            return false;
        }
        rectangle = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
        return true;
    }

    internal static int[] Resolve(int[]? saved, int[]? ownerBounds, IReadOnlyList<Rectangle> workAreas,
        Rectangle fallbackWorkArea, Size defaultSize)
    {
        var hasSaved = TryRectangle(saved, out var savedBounds);
        // Returns a copy so the result never shares the caller's saved array.
        if (hasSaved && IsVisible(savedBounds, workAreas)) return (int[])saved!.Clone();
        var referenceArea = TryRectangle(ownerBounds, out var owner) ? owner : fallbackWorkArea;
        // Size comes from saved bounds when valid, else the default, capped to the fallback work
        // area and kept at least 1.
        var width = Math.Max(1, Math.Min(hasSaved ? savedBounds.Width : defaultSize.Width, fallbackWorkArea.Width));
        var height = Math.Max(1, Math.Min(hasSaved ? savedBounds.Height : defaultSize.Height, fallbackWorkArea.Height));
        // Centres on the reference area, e.g. a 400x300 window over owner (0,0,1000,800) lands at
        // (300,250).
        var x = referenceArea.X + ((long)referenceArea.Width - width) / 2;
        var y = referenceArea.Y + ((long)referenceArea.Height - height) / 2;
        // Pulls the window back inside the fallback work area; the size cap above means it fits.
        x = Math.Max((long)fallbackWorkArea.Left, Math.Min((long)fallbackWorkArea.Right - width, x));
        y = Math.Max((long)fallbackWorkArea.Top, Math.Min((long)fallbackWorkArea.Bottom - height, y));
        return new[] { (int)x, (int)y, width, height };
    }
}
