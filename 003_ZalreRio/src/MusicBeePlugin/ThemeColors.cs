namespace MusicBeePlugin
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Colour arithmetic for windows that follow the MusicBee skin: blends, lightness (luma) and
    /// the contrast fixes that keep text and accents readable on any skin. The MBXCast panel's
    /// CastTheme uses the same rules.
    /// </summary>
    public static class ThemeColors
    {
        /// <summary><paramref name="a"/> moved <paramref name="t"/> (0..1) of the way to <paramref name="b"/>, opaque.</summary>
        public static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Perceived lightness, 0 (black) to 1 (white).</summary>
        public static double Luma(Color c)
        {
            return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        }

        /// <summary><paramref name="fg"/> when it stands out from <paramref name="bg"/>; else near-black or near-white.</summary>
        public static Color EnsureContrast(Color fg, Color bg)
        {
            if (Math.Abs(Luma(fg) - Luma(bg)) >= 0.45) return fg;
            return Luma(bg) > 0.5 ? Color.FromArgb(255, 25, 25, 25) : Color.FromArgb(255, 235, 235, 235);
        }

        /// <summary>Secondary text: blended towards the panel by at most 40%, never closer than a lightness gap of 0.3.</summary>
        public static Color MutedText(Color fg, Color bg)
        {
            var ratio = Math.Abs(Luma(fg) - Luma(bg));
            var t = ratio <= 0.3 ? 0.0 : Math.Min(0.40, 1.0 - 0.30 / ratio);
            return Blend(fg, bg, t);
        }

        /// <summary>Colourfulness: the spread between the strongest and weakest channel (0..255).</summary>
        public static int Chroma(Color c)
        {
            return Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
        }

        /// <summary>Distance between two hues on the colour wheel, in degrees (0..180).</summary>
        public static double HueGap(Color a, Color b)
        {
            var d = Math.Abs(a.GetHue() - b.GetHue()) % 360.0;
            return d > 180.0 ? 360.0 - d : d;
        }

        /// <summary>An accent kept apart from the panel: blended towards black, then white, until the lightness gap reaches <paramref name="minDelta"/>.</summary>
        public static Color EnsureVisible(Color c, Color bg, double minDelta)
        {
            var resolved = Color.FromArgb(255, c);
            if (Math.Abs(Luma(resolved) - Luma(bg)) >= minDelta) return resolved;
            foreach (var target in new[] { Color.Black, Color.White })
            {
                for (var t = 1; t <= 9; t++)
                {
                    var candidate = Blend(resolved, target, t / 10.0);
                    if (Math.Abs(Luma(candidate) - Luma(bg)) >= minDelta) return candidate;
                }
            }
            return Blend(resolved, Luma(bg) > 0.5 ? Color.Black : Color.White, 0.9);
        }
    }
}
