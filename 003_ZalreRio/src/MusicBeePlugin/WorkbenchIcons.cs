/*
 * Draws icons into new square bitmaps of the requested size, all in one colour. The caller owns
 * each returned Bitmap. Save draws a full floppy disk. SaveStation draws a smaller floppy in the
 * bottom-left corner and two arcs above it on the right. Both use the shared Floppy helper.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MusicBeePlugin
{
    /// <summary>The Workbench's button icons, drawn in the button's text colour at the size asked for.</summary>
    public static class WorkbenchIcons
    {
        /// <summary>A floppy disk: save.</summary>
        public static Bitmap Save(int size, Color color)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
                Floppy(g, new RectangleF(1, 1, size - 2.5f, size - 2.5f), color);
            return bmp;
        }

        /// <summary>A smaller floppy under broadcast arcs: save as a station.</summary>
        public static Bitmap SaveStation(int size, Color color)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, Math.Max(1f, size / 14f)))
            {
                // The floppy takes 62% of the side. For size 32, s is about 19.8 and its top is
                // about 11.2, which leaves a 1-pixel margin at the bottom.
                float s = size * 0.62f;
                Floppy(g, new RectangleF(1, size - s - 1, s, s), color);
                // Anti-aliasing is switched on only after the floppy is drawn, so only the arcs
                // are smoothed.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int i = 1; i <= 2; i++)
                {
                    // The radii are 0.2 and 0.4 of the size, both centred at (0.72, 0.28) of the
                    // size. Each arc sweeps 70° from -80°, towards the upper right.
                    float r = size * 0.2f * i;
                    g.DrawArc(pen, size * 0.72f - r, size * 0.28f - r, 2 * r, 2 * r, -80, 70);
                }
            }
            return bmp;
        }

        private static void Floppy(Graphics g, RectangleF r, Color color)
        {
            // The stroke is a twelfth of the width, never below 1 pixel.
            using (var pen = new Pen(color, Math.Max(1f, r.Width / 12f)))
            using (var brush = new SolidBrush(color))
            {
                // The corner cut off the top right edge is 22% of the width.
                float notch = r.Width * 0.22f;
                g.DrawPolygon(pen, new[]
                {
                    new PointF(r.Left, r.Top), new PointF(r.Right - notch, r.Top), new PointF(r.Right, r.Top + notch),
                    new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom),
                });
                // The filled shutter at the top, followed by the outlined label in the lower part.
                g.FillRectangle(brush, r.Left + r.Width * 0.25f, r.Top, r.Width * 0.4f, r.Height * 0.3f);
                g.DrawRectangle(pen, r.Left + r.Width * 0.2f, r.Top + r.Height * 0.55f, r.Width * 0.6f, r.Height * 0.45f);
            }
        }
    }
}
