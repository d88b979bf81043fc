/*
 * Defines fixed capability records (keys, labels, resize and fullscreen flags, and design, minimum
 * and maximum sizes) for the overlay views, and resolves a client mode or view key to one of them.
 * Lookups by mode search only All, while lookups by key also search Known, which adds Rail.
 * Switcher appears in neither array, so neither lookup returns it. Any lookup that finds nothing
 * falls back to Normal.
 */
using System;
using System.Windows.Forms;

namespace ZalreRio.Shell.Overlay
{
    /// <summary>Fixed design geometry and flags for one view.</summary>
    public static class OverlayViews
    {
        /// <summary>
        /// Switcher sets no Mode, and because it is in neither All nor Known, code must reference
        /// this field directly to use it.
        /// </summary>
        public static readonly OverlayViewCapabilities Switcher = new()
        {
            Key             = "switcher",
            Label           = "View Switcher",
            CanFullScreen   = false,
            CanResizeWidth  = true,
            CanResizeHeight = true,
            CanReposition   = true,
            DesignWidth     = 420,
            DesignHeight    = 360,
            MinWidth        = 220,
            MinHeight       = 140,
            MaxWidth        = 0,
            MaxHeight       = 0,
            HostChrome      = true,
        };

        /// <summary>
        /// Normal is the only view here that allows fullscreen, and it is the fallback result for
        /// both For overloads.
        /// </summary>
        public static readonly OverlayViewCapabilities Normal = new()
        {
            Mode            = OverlayMode.Full,
            Key             = "full",
            Label           = "Normal",
            CanFullScreen   = true,
            CanResizeWidth  = true,
            CanResizeHeight = true,
            CanReposition   = true,
            DesignWidth     = 420,
            DesignHeight    = 900,
            MinWidth        = 160,
            MinHeight       = 360,
            MaxWidth        = 0,
            MaxHeight       = 0,
            HostChrome      = true,
        };

        /// <summary>
        /// Height is locked: resizing height is off, and the height range is 72 to 80 around a
        /// design height of 80. Width can also be capped by MaxWorkAreaWidthFraction, as well as by
        /// MaxWidth.
        /// </summary>
        public static readonly OverlayViewCapabilities Horizontal = new()
        {
            Mode            = OverlayMode.Player,
            Key             = "player",
            Label           = "Horizontal",
            CanFullScreen   = false,
            CanResizeWidth  = true,
            CanResizeHeight = false,
            CanReposition   = true,
            DesignWidth     = 700,
            DesignHeight    = 80,
            MinWidth        = 420,
            MinHeight       = 72,
            MaxWidth        = 1400,
            MaxHeight       = 80,
            MaxWorkAreaWidthFraction = 0.8,
            HostChrome      = false,
        };

        /// <summary>
        /// The design width equals the minimum width of 260, so this view can only grow wider, up
        /// to 520. RemembersSize is false here.
        /// </summary>
        public static readonly OverlayViewCapabilities Mini = new()
        {
            Mode            = OverlayMode.Transport,
            Key             = "transport",
            Label           = "Mini",
            CanFullScreen   = false,
            CanResizeWidth  = true,
            CanResizeHeight = false,
            CanReposition   = true,
            DesignWidth     = 260,
            DesignHeight    = 64,
            MinWidth        = 260,
            MinHeight       = 56,
            MaxWidth        = 520,
            MaxHeight       = 64,
            MaxWorkAreaWidthFraction = 0.8,
            HostChrome      = false,
            RemembersSize   = false,
        };

        /// <summary>Charm bar — the persistent slim rail of one row per surface.</summary>
        public static readonly OverlayViewCapabilities Rail = new()
        {
            Key             = "rail",
            Label           = "Charm Bar",
            CanFullScreen   = false,
            CanResizeWidth  = true,
            CanResizeHeight = true,
            CanReposition   = true,
            DesignWidth     = 76,
            DesignHeight    = 320,
            MinWidth        = OverlayRules.RailMinThicknessDesign,
            MaxWidth        = 0,
            MinHeight       = 64,
            MaxHeight       = 0,
            // No host title-bar chrome: it is a compact button bar, not a window.
            HostChrome      = false,
            // The bar may sit flush against the screen edge.
            Placement       = OverlayPlacement.AllowFlush,
        };

        /// <summary>All overlay views in priority/mode order.</summary>
        public static readonly OverlayViewCapabilities[] All = new[]
        {
            Normal,
            Horizontal,
            Mini,
        };

        /// <summary>Main overlay views plus the rail surface.</summary>
        public static readonly OverlayViewCapabilities[] Known = new[]
        {
            Normal,
            Horizontal,
            Mini,
            Rail,
        };

        /// <summary>Capabilities for a client mode.</summary>
        public static OverlayViewCapabilities For(OverlayMode mode)
        {
            // All is searched in array order and the first Mode match wins, so if two entries
            // shared a mode, the earlier one would be returned.
            foreach (var c in All)
                if (c.Mode == mode) return c;
            // A mode that matches no entry in All, including Rail's, resolves to Normal.
            return Normal;
        }

        /// <summary>Capabilities for a client view key (e.g. "player").</summary>
        public static OverlayViewCapabilities For(string key)
        {
            // A null key becomes empty, and surrounding whitespace is ignored, so " Player "
            // matches the "player" key and returns Horizontal.
            var want = (key ?? "").Trim();
            // A blank key skips the key search and goes straight to mode parsing.
            if (want.Length > 0)
            {
                // The search covers Known, so "rail" resolves here, even though For(OverlayMode)
                // can never return Rail.
                foreach (var c in Known)
                    if (string.Equals(c.Key, want, System.StringComparison.OrdinalIgnoreCase))
                        return c;
            }
            // The original key, not the trimmed one, is passed to the mode parser. The result then
            // goes through For(OverlayMode), which returns Normal when no mode matches.
            return For(OverlayModeNames.Parse(key));
        }
    }
}
