/*
 * Builds a colour palette for WinForms controls and menus from the host player's skin, read
 * through a caller-supplied delegate, or from system colours when high contrast is on. Read
 * fetches a few skin colours, each with a fallback, and adjusts them with the static colour
 * helpers so that text, fields and the accent stay readable against the panel surface. Apply then
 * walks a control tree and pushes the palette onto it, and ApplyMenu does the same for tool strips
 * through a private renderer and colour table. SameAs lets a caller tell whether a newly read
 * palette differs from the one already applied.
 */
namespace MBXCast
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using MusicBeePlugin;

    /// <summary>
    /// Colours read from (or derived from) the active MusicBee skin so Cast
    /// follows it instead of carrying its own palette. When High Contrast is on
    /// the system palette wins.
    /// </summary>
    internal sealed class CastTheme
    {
        public Color Background;
        public Color Foreground;
        public Color FieldBackground;
        public Color FieldForeground;
        public Color Muted;
        public Color Border;
        public Color ButtonBackground;
        public Color ButtonForeground;
        public Color Accent;
        public Color AccentText;
        public Color Hover;
        public bool HighContrast;

        // Reads one skin colour, kept opaque: a skin element may carry an alpha,
        // but every background here is painted fully and needs a real colour.
        public static CastTheme Read(System.Func<Plugin.SkinElement, Plugin.ElementComponent, int> read, bool highContrast, System.Action<string> log = null)
        {
            // In high contrast the reader delegate is never called, and the system colours are
            // used unchanged, without any contrast adjustment.
            if (highContrast)
            {
                return new CastTheme
                {
                    HighContrast = true,
                    Background = SystemColors.Window,
                    Foreground = SystemColors.WindowText,
                    FieldBackground = SystemColors.Window,
                    FieldForeground = SystemColors.WindowText,
                    Muted = SystemColors.GrayText,
                    Border = SystemColors.WindowText,
                    ButtonBackground = SystemColors.Control,
                    ButtonForeground = SystemColors.ControlText,
                    Accent = SystemColors.Highlight,
                    AccentText = SystemColors.HighlightText,
                    Hover = SystemColors.Highlight,
                };
            }

            // The local Skin function captures this flag, so only the first failing read in one
            // Read call is logged.
            var reported = false;
            Color Skin(Plugin.SkinElement element, Plugin.ElementComponent component, Color fallback)
            {
                // With no reader, every colour is its fallback, but the fallbacks still pass
                // through the same contrast and blending steps below.
                if (read == null)
                {
                    return fallback;
                }

                try
                {
                    var value = read(element, component);
                    // The inner FromArgb unpacks the int as ARGB, and the outer call keeps its RGB
                    // while forcing alpha to 255.
                    return Color.FromArgb(255, Color.FromArgb(value));
                }
                catch (Exception e)
                {
                    // Any exception from the reader is swallowed here, and the fallback colour
                    // takes its place.
                    if (!reported)
                    {
                        reported = true;
                        log?.Invoke("Settings skin color unavailable: " + e.GetType().Name);
                    }

                    return fallback;
                }
            }

            var surface = Skin(Plugin.SkinElement.SkinInputPanel, Plugin.ElementComponent.ComponentBackground, SystemColors.Control);
            var ink = EnsureContrast(Skin(Plugin.SkinElement.SkinInputPanelLabel, Plugin.ElementComponent.ComponentForeground, SystemColors.ControlText), surface);

            var inputFill = Skin(Plugin.SkinElement.SkinInputControl, Plugin.ElementComponent.ComponentBackground, SystemColors.Window);
            // On a dark panel, a field fill much lighter than the surface is pulled back towards
            // it. For example, with surface luma 0.2 and fill luma 0.5 (more than 0.42), the
            // result lies about 0.2 + 0.55 × 0.3 ≈ 0.365 in luma.
            if (Luma(surface) < 0.5 && Luma(inputFill) > Luma(surface) + 0.22)
            {
                inputFill = Blend(surface, inputFill, 0.55);
            }

            // The fallback button fill is the surface moved 12% towards the text colour, so it
            // reads as slightly raised.
            var buttonFill = Skin(Plugin.SkinElement.SkinButton, Plugin.ElementComponent.ComponentBackground, Blend(surface, ink, 0.12));
            var buttonInk = EnsureContrast(Skin(Plugin.SkinElement.SkinButton, Plugin.ElementComponent.ComponentForeground, ink), buttonFill);

            var outline = Skin(Plugin.SkinElement.SkinInputControl, Plugin.ElementComponent.ComponentBorder, SystemColors.Highlight);
            // Chroma is the spread between the largest and smallest channel. For example,
            // (128,128,140) gives 12, which is under 26, so it counts as grey.
            if (Chroma(outline) < 26)
            {
                // Skins often paint their input borders achromatic; the system
                // highlight is used as the accent instead.
                outline = SystemColors.Highlight;
            }

            // The accent must differ from the surface by at least 0.28 in luma, or it is darkened
            // or lightened until it does.
            outline = EnsureVisible(outline, surface, 0.28);

            return new CastTheme
            {
                Background = surface,
                Foreground = ink,
                FieldBackground = inputFill,
                FieldForeground = EnsureContrast(ink, inputFill),
                Muted = MutedText(ink, surface),
                Border = Blend(surface, ink, 0.25),
                ButtonBackground = buttonFill,
                ButtonForeground = buttonInk,
                Accent = outline,
                AccentText = EnsureContrast(ink, outline),
                Hover = Blend(buttonFill, buttonInk, 0.15),
            };
        }

        /// <summary>
        /// Color equality also compares known-colour identity, so a system colour and an ARGB
        /// colour with the same value count as different here.
        /// </summary>
        public bool SameAs(CastTheme other)
        {
            return other != null
                && HighContrast == other.HighContrast
                && Background == other.Background
                && Foreground == other.Foreground
                && FieldBackground == other.FieldBackground
                && FieldForeground == other.FieldForeground
                && Muted == other.Muted
                && Border == other.Border
                && ButtonBackground == other.ButtonBackground
                && ButtonForeground == other.ButtonForeground
                && Accent == other.Accent
                && AccentText == other.AccentText
                && Hover == other.Hover;
        }

        public void Apply(Control control)
        {
            // CastPanel themes itself, and the early return means its children are neither walked
            // nor invalidated by this method.
            var panel = control as CastPanel;
            if (panel != null)
            {
                panel.ApplyTheme(this);
                return;
            }

            // These base colours are set first, and the branches below override them for combo
            // boxes and buttons.
            control.BackColor = Background;
            control.ForeColor = Foreground;

            var switcher = control as CastSharingSwitch;
            if (switcher != null)
            {
                // The sharing switch receives the whole palette rather than just the two colours
                // set above.
                switcher.Palette = this;
            }

            if (control is ComboBox combo)
            {
                // FlatStyle belongs to the native drop button; the open list
                // stays owned by Windows.
                combo.BackColor = FieldBackground;
                combo.ForeColor = FieldForeground;
                combo.FlatStyle = FlatStyle.Flat;
            }
            else if (control is Button button)
            {
                // Naked links keep the panel surface; actions take the skin's
                // button fill. Both paint the filled-hover colour on BackColor.
                var naked = button.Name == "castPrimary" || button.Name == "castSettings";
                button.UseVisualStyleBackColor = false;
                button.FlatStyle = FlatStyle.Flat;
                // Naked buttons are recognised only by these Name strings, so renaming either
                // control changes how it is styled.
                button.BackColor = naked ? Color.Transparent : ButtonBackground;
                button.ForeColor = naked ? Foreground : ButtonForeground;
                button.FlatAppearance.BorderColor = Border;
                if (naked)
                {
                    // Links have no visible outline at rest.
                    button.FlatAppearance.BorderSize = 0;
                }

                button.FlatAppearance.MouseOverBackColor = Hover;
                // The pressed colour comes from the panel colours, not the button colours, so it
                // is the same for links and action buttons.
                button.FlatAppearance.MouseDownBackColor = Blend(Background, Foreground, 0.2);
            }
            else if (control is Label label)
            {
                // A disabled label is painted by the OS in a gray that ignores
                // the text colour, so it is painted in the muted colour instead.
                // The handler is unhooked first so applying the theme again does
                // not stack handlers.
                label.Paint -= PaintDisabledLabel;
                label.Paint += PaintDisabledLabel;
            }

            // Children are themed depth first, so every nested control gets the same palette.
            foreach (Control child in control.Controls)
            {
                Apply(child);
            }

            // Invalidating forces a repaint, so the new colours show at once.
            control.Invalidate();
        }

        private static void PaintDisabledLabel(object sender, PaintEventArgs e)
        {
            // The cast holds because Apply attaches this handler only to labels.
            var label = (Label)sender;
            // Enabled labels, and every label under system high contrast, keep their normal
            // painting.
            if (label.Enabled || SystemInformation.HighContrast)
            {
                return;
            }

            // The Paint event runs after the label's own drawing, so the gray text is covered with
            // the background before the text is drawn again.
            using (var background = new SolidBrush(label.BackColor))
            {
                e.Graphics.FillRectangle(background, label.ClientRectangle);
            }

            // These flags roughly match how a Label lays out text. AutoEllipsis swaps word
            // wrapping for a single ellipsised line.
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            if (label.AutoEllipsis)
            {
                flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            }

            if (!label.UseMnemonic)
            {
                flags |= TextFormatFlags.NoPrefix;
            }

            // The muted colour is worked out from the label's own fore and back colours, not from
            // the palette.
            TextRenderer.DrawText(e.Graphics, label.Text, label.Font, label.ClientRectangle, MutedText(label.ForeColor, label.BackColor), flags);
        }

        // Menus are native popups; owner-drawing them is what makes them
        // follow the panel colours instead of the OS chrome.
        public void ApplyMenu(ToolStrip strip)
        {
            strip.BackColor = Background;
            strip.ForeColor = Foreground;
            // High contrast falls back to the system renderer, so the colour table below does not
            // apply then.
            strip.Renderer = HighContrast ? (ToolStripRenderer)new ToolStripSystemRenderer() : new MenuRenderer(this);
            foreach (ToolStripItem item in strip.Items)
            {
                item.BackColor = Background;
                item.ForeColor = Foreground;
                var menu = item as ToolStripMenuItem;
                if (menu != null && menu.HasDropDownItems)
                {
                    // A submenu's DropDown is itself a ToolStrip, so nested menus are themed by
                    // recursion.
                    ApplyMenu(menu.DropDown);
                }
            }
        }

        private sealed class MenuColors : ProfessionalColorTable
        {
            private readonly CastTheme _p;

            public MenuColors(CastTheme palette)
            {
                _p = palette;
                // Turning off system colours makes the professional renderer use the overrides
                // below.
                UseSystemColors = false;
            }

            public override Color ToolStripDropDownBackground { get { return _p.Background; } }
            public override Color ImageMarginGradientBegin { get { return _p.Background; } }
            public override Color ImageMarginGradientMiddle { get { return _p.Background; } }
            public override Color ImageMarginGradientEnd { get { return _p.Background; } }
            public override Color MenuBorder { get { return _p.Border; } }
            public override Color MenuItemBorder { get { return _p.Hover; } }
            public override Color MenuItemSelected { get { return _p.Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return _p.Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return _p.Hover; } }
            public override Color MenuItemPressedGradientBegin { get { return _p.Hover; } }
            public override Color MenuItemPressedGradientMiddle { get { return _p.Hover; } }
            public override Color MenuItemPressedGradientEnd { get { return _p.Hover; } }
            public override Color CheckBackground { get { return _p.Hover; } }
            public override Color CheckSelectedBackground { get { return _p.Hover; } }
            public override Color CheckPressedBackground { get { return _p.Hover; } }
            public override Color SeparatorDark { get { return _p.Border; } }
            public override Color SeparatorLight { get { return _p.Background; } }
        }

        private sealed class MenuRenderer : ToolStripProfessionalRenderer
        {
            private readonly CastTheme _p;

            public MenuRenderer(CastTheme palette) : base(new MenuColors(palette))
            {
                _p = palette;
                // Windows menus are square; the rounded default read as a
                // different control from the panel's own buttons.
                RoundedEdges = false;
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // On a selected item the text is checked against the hover colour, because that is
                // what paints behind it.
                e.TextColor = e.Item.Enabled
                    ? EnsureContrast(_p.Foreground, e.Item.Selected ? _p.Hover : _p.Background)
                    : _p.Muted;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                e.ArrowColor = e.Item.Enabled ? _p.Foreground : _p.Muted;
                base.OnRenderArrow(e);
            }
        }

        internal static Color Blend(Color a, Color b, double t)
        {
            // A t of 0 gives a and 1 gives b. The callers here pass t between 0 and 1, which keeps
            // each channel within 0 to 255; fractions are truncated. For example, blending black
            // to white at 0.12 gives 30 per channel.
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        internal static double Luma(Color c)
        {
            // This uses Rec. 601 weights scaled to the range 0 to 1. For example, white is 1.0 and
            // pure red (255,0,0) is 0.299.
            return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        }

        internal static Color EnsureContrast(Color fg, Color bg)
        {
            // If the luma gap is under 0.45, the foreground is replaced by near-black or
            // near-white, whichever sits opposite the background.
            if (Math.Abs(Luma(fg) - Luma(bg)) >= 0.45)
            {
                return fg;
            }

            return Luma(bg) > 0.5 ? Color.FromArgb(255, 25, 25, 25) : Color.FromArgb(255, 235, 235, 235);
        }

        // Secondary text is blended towards the panel colour, by at most 40%
        // and never closer than a lightness gap of 0.3.
        internal static Color MutedText(Color fg, Color bg)
        {
            var ratio = Math.Abs(Luma(fg) - Luma(bg));
            // Because luma is linear in Blend, the remaining gap is ratio × (1 − t), which is 0.3
            // unless the cap applies. For example, a ratio of 0.45 gives t ≈ 0.333, while a ratio
            // of 0.8 gives 0.625, capped to 0.40.
            var t = ratio <= 0.3 ? 0.0 : Math.Min(0.40, 1.0 - 0.30 / ratio);
            return Blend(fg, bg, t);
        }

        private static int Chroma(Color c)
        {
            return Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
        }

        // A skin accent can be nearly the panel colour, which makes the ON
        // state of the sharing switch disappear. Blend towards black, then
        // white, until a minimum lightness gap exists.
        private static Color EnsureVisible(Color c, Color bg, double minDelta)
        {
            // Alpha is forced again because callers may pass a system colour directly.
            var resolved = Color.FromArgb(255, c);
            if (Math.Abs(Luma(resolved) - Luma(bg)) >= minDelta)
            {
                return resolved;
            }

            // Blends towards black from 10% to 90% are tried first, then towards white, and the
            // first candidate that clears the gap wins. For example, with background luma 0.5 and
            // colour luma 0.45, 60% black gives about 0.18, a gap of 0.32.
            var step = new[] { Color.Black, Color.White };
            foreach (var target in step)
            {
                for (var t = 1; t <= 9; t++)
                {
                    var candidate = Blend(resolved, target, t / 10.0);
                    if (Math.Abs(Luma(candidate) - Luma(bg)) >= minDelta)
                    {
                        return candidate;
                    }
                }
            }

            // If no step clears the gap, the colour is pushed 90% towards whichever pole lies
            // opposite the background.
            return Blend(resolved, Luma(bg) > 0.5 ? Color.Black : Color.White, 0.9);
        }
    }
}
