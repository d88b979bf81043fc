/*
 * Turns a JSON "rect", scaled by a positive factor, into a pixel rectangle that lies wholly inside
 * the client size, or reports failure.
 */
using System.Drawing;
using System.Text.Json;

namespace ZalreRio.Shell.Overlay;

internal static class NativePaneRules
{
    public static bool TryBounds(JsonElement root, Size client, double scale, out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0
            || !root.TryGetProperty("rect", out var rect)
            || rect.ValueKind != JsonValueKind.Object) return false;
        // A missing or non-numeric field yields NaN, which the check below rejects.
        double number(string key) => rect.TryGetProperty(key, out var e)
            && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) ? d : double.NaN;
        var x = number("x") * scale;
        var y = number("y") * scale;
        var width = number("width") * scale;
        var height = number("height") * scale;
        if (double.IsNaN(x + y + width + height) || double.IsInfinity(x + y + width + height) || x < 0 || y < 0 || width < 1 || height < 1
            || x + width > client.Width || y + height > client.Height) return false;
        // Rounds edges inward to whole pixels, e.g. x 10.4 and width 20.2 give left 11, right 30,
        // width 19.
        bounds = Rectangle.FromLTRB((int)Math.Ceiling(x), (int)Math.Ceiling(y),
            (int)Math.Floor(x + width), (int)Math.Floor(y + height));
        return bounds.Width > 0 && bounds.Height > 0;
    }
}
