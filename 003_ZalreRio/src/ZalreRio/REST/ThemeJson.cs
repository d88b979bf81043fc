using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// The theme document's wire concerns — reading an incoming PUT back into the store —
    /// split from <see cref="ThemeEndpoints"/> so the endpoint file keeps the route handlers.
    /// Same assembly, so the handlers call <c>ApplyMode</c> unchanged.
    /// </summary>
    internal static class ThemeJson
    {
        /// <summary>
        /// Only properties present in the PUT body are written; absent ones keep the stored value,
        /// so a partial document is a partial update. GetInt32 throws on a non-number or a value
        /// outside int, and fields assigned before the throw stay changed. No range check happens
        /// here.
        /// </summary>
        internal static void ApplyMode(JsonElement src, ThemeMode target)
        {
            if (src.TryGetProperty("accentHue", out var ah)) target.AccentHue = ah.GetInt32();
            if (src.TryGetProperty("accentSaturation", out var asa)) target.AccentSaturation = asa.GetInt32();
            if (src.TryGetProperty("accentLightness", out var al)) target.AccentLightness = al.GetInt32();
            if (src.TryGetProperty("bgHue", out var bh)) target.BgHue = bh.GetInt32();
            if (src.TryGetProperty("bgSaturation", out var bs)) target.BgSaturation = bs.GetInt32();
            if (src.TryGetProperty("bgLightness", out var bl)) target.BgLightness = bl.GetInt32();
            if (src.TryGetProperty("surfaceHue", out var sh)) target.SurfaceHue = sh.GetInt32();
            if (src.TryGetProperty("surfaceSaturation", out var ss)) target.SurfaceSaturation = ss.GetInt32();
            if (src.TryGetProperty("surfaceLightness", out var sl)) target.SurfaceLightness = sl.GetInt32();
            if (src.TryGetProperty("textHue", out var th)) target.TextHue = th.GetInt32();
            if (src.TryGetProperty("textSaturation", out var ts)) target.TextSaturation = ts.GetInt32();
            if (src.TryGetProperty("textLightness", out var tl)) target.TextLightness = tl.GetInt32();
            if (src.TryGetProperty("intensity", out var inten)) target.Intensity = inten.GetInt32();
        }
    }
}
