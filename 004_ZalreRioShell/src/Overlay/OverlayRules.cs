namespace ZalreRio.Shell.Overlay;

/// <summary>The geometry of overlay windows and the Charm Bar: sizes at a scale, docking and clamping to a work area.</summary>
public static class OverlayRules
{
    /// <summary>The thinnest the Charm Bar may get, in design pixels (100% scale).</summary>
    public const int RailMinThicknessDesign = 44;
    public const int DefaultIconSize = 48;
    private const int IconPadding = 28;
    private const int EdgeMargin = 8;
    private const int HomeMargin = 24;

    public static int Scale(int design, double scale) => (int)Math.Round(design * (scale > 0 ? scale : 1.0));

    /// <summary>The rail's icon diameter: unset is the default, the rest kept between 24 and 96.</summary>
    public static int NormalizeIconSize(int size) => size <= 0 ? DefaultIconSize : Clamp(size, 24, 96);

    /// <summary>The bar's design size for a side: icon plus padding across, the rail's design length along.</summary>
    public static Size BarDesignSize(BarSide side, int iconSize)
    {
        var thickness = Math.Max(RailMinThicknessDesign, NormalizeIconSize(iconSize) + IconPadding);
        var length = OverlayViews.Rail.DesignHeight;
        return BarSides.IsHorizontal(side) ? new Size(length, thickness) : new Size(thickness, length);
    }

    /// <summary>The bar's length along its edge: the design length, at most the edge itself.</summary>
    public static int RailDefaultLength(Rectangle area, BarSide side, double scale)
        => Math.Min(Scale(OverlayViews.Rail.DesignHeight, scale), BarSides.IsHorizontal(side) ? area.Width : area.Height);

    /// <summary>The bar flush against <paramref name="side"/> of the work area, centred along it.</summary>
    public static Rectangle DockBar(Rectangle area, BarSide side, Size size, double scale = 1.0)
    {
        var minThickness = Scale(RailMinThicknessDesign, scale);
        if (BarSides.IsHorizontal(side))
        {
            int w = Math.Min(size.Width, area.Width), h = Math.Min(Math.Max(size.Height, minThickness), area.Height);
            return new Rectangle(area.Left + (area.Width - w) / 2, side == BarSide.Top ? area.Top : area.Bottom - h, w, h);
        }
        int bw = Math.Min(Math.Max(size.Width, minThickness), area.Width), bh = Math.Min(size.Height, area.Height);
        return new Rectangle(side == BarSide.Left ? area.Left : area.Right - bw, area.Top + (area.Height - bh) / 2, bw, bh);
    }

    /// <summary>The Normal view's size at a scale, at most the work area.</summary>
    public static Size DefaultSize(Rectangle area, double scale)
        => new(Math.Min(Scale(OverlayViews.Normal.DesignWidth, scale), area.Width), Math.Min(Scale(OverlayViews.Normal.DesignHeight, scale), area.Height));

    /// <summary>
    /// Saved bounds made to fit the work area: no larger than it, no smaller than the thinnest bar,
    /// wholly inside it. Missing or empty bounds give <paramref name="defaultSize"/> centred in the area.
    /// </summary>
    public static Rectangle ClampBounds(int[]? bounds, Rectangle area, Size defaultSize, double scale)
    {
        if (bounds is null || bounds.Length != 4 || bounds[2] <= 0 || bounds[3] <= 0)
        {
            int dw = Math.Min(defaultSize.Width, area.Width), dh = Math.Min(defaultSize.Height, area.Height);
            return new Rectangle(area.Left + (area.Width - dw) / 2, area.Top + (area.Height - dh) / 2, dw, dh);
        }
        var min = Scale(RailMinThicknessDesign, scale);
        int w = Clamp(bounds[2], Math.Min(min, area.Width), area.Width), h = Clamp(bounds[3], Math.Min(min, area.Height), area.Height);
        return new Rectangle(Clamp(bounds[0], area.Left, area.Right - w), Clamp(bounds[1], area.Top, area.Bottom - h), w, h);
    }

    /// <summary>Keeps a window inside the work area; unless it may sit flush, a margin from every edge.</summary>
    public static Rectangle KeepReachable(Rectangle rect, Rectangle area, OverlayPlacement placement, double scale)
    {
        var m = placement == OverlayPlacement.AllowFlush ? 0 : Math.Min(Scale(EdgeMargin, scale), Math.Min(area.Width, area.Height) / 4);
        int w = Math.Min(rect.Width, area.Width - 2 * m), h = Math.Min(rect.Height, area.Height - 2 * m);
        return new Rectangle(Clamp(rect.X, area.Left + m, area.Right - m - w), Clamp(rect.Y, area.Top + m, area.Bottom - m - h), w, h);
    }

    /// <summary>Moves a window that overlaps the bar to the bar's open side, shrunk to the room left there.</summary>
    public static Rectangle ClearOfBar(Rectangle rect, Rectangle bar, BarSide side, Rectangle area, double scale)
    {
        if (!rect.IntersectsWith(bar)) return rect;
        var gap = Scale(EdgeMargin, scale);
        int x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;
        switch (side)
        {
            case BarSide.Left: x = bar.Right + gap; w = Math.Min(w, Math.Max(1, area.Right - x)); break;
            case BarSide.Right: w = Math.Min(w, Math.Max(1, bar.Left - gap - area.Left)); x = bar.Left - gap - w; break;
            case BarSide.Top: y = bar.Bottom + gap; h = Math.Min(h, Math.Max(1, area.Bottom - y)); break;
            default: h = Math.Min(h, Math.Max(1, bar.Top - gap - area.Top)); y = bar.Top - gap - h; break;
        }
        return new Rectangle(Clamp(x, area.Left, area.Right - w), Clamp(y, area.Top, area.Bottom - h), w, h);
    }

    /// <summary>The Normal window's home: its default size at the right of the work area, centred in height.</summary>
    public static Rectangle HomeBounds(Rectangle area, double scale)
    {
        var size = DefaultSize(area, scale);
        return new Rectangle(Math.Max(area.Left, area.Right - Scale(HomeMargin, scale) - size.Width), area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);
    }

    /// <summary>http://host:port/path, with an IPv6 host bracketed and the path rooted.</summary>
    public static string ComposeUrl(string host, int port, string path)
    {
        var h = host.IndexOf(':') >= 0 && !host.StartsWith("[") ? "[" + host + "]" : host;
        return "http://" + h + ":" + port + (path.StartsWith("/") ? path : "/" + path);
    }

    private static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));
}
