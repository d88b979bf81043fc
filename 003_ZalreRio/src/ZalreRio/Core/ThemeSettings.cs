namespace ZalreRio.Core
{
    /// <summary>The hub's theme (HubSettings.Theme): two colour modes and which one is active.</summary>
    public class ThemeSettings
    {
        /// <summary>1 = Mode1, 2 = Mode2.</summary>
        public int ActiveMode { get; set; } = 1;
        public ThemeMode Mode1 { get; set; } = new ThemeMode();
        public ThemeMode Mode2 { get; set; } = new ThemeMode();
        /// <summary>Lets the hub's pages be pinch-zoomed on touch devices.</summary>
        public bool DisablePinchZoomLock { get; set; }

        /// <summary>Brings the active mode and every colour back into range: hues 0-360, the rest 0-100.</summary>
        public void Validate()
        {
            ActiveMode = System.Math.Max(1, System.Math.Min(2, ActiveMode));
            (Mode1 ?? (Mode1 = new ThemeMode())).Validate();
            (Mode2 ?? (Mode2 = new ThemeMode())).Validate();
        }
    }

    /// <summary>One colour mode of the theme, as hue/saturation/lightness per role plus an intensity.</summary>
    public class ThemeMode
    {
        public int AccentHue { get; set; }
        public int AccentSaturation { get; set; }
        public int AccentLightness { get; set; }
        public int BgHue { get; set; }
        public int BgSaturation { get; set; }
        public int BgLightness { get; set; }
        public int SurfaceHue { get; set; }
        public int SurfaceSaturation { get; set; }
        public int SurfaceLightness { get; set; }
        public int TextHue { get; set; }
        public int TextSaturation { get; set; }
        public int TextLightness { get; set; }
        public int Intensity { get; set; }

        internal void Validate()
        {
            AccentHue = Hue(AccentHue); BgHue = Hue(BgHue); SurfaceHue = Hue(SurfaceHue); TextHue = Hue(TextHue);
            AccentSaturation = Pct(AccentSaturation); AccentLightness = Pct(AccentLightness);
            BgSaturation = Pct(BgSaturation); BgLightness = Pct(BgLightness);
            SurfaceSaturation = Pct(SurfaceSaturation); SurfaceLightness = Pct(SurfaceLightness);
            TextSaturation = Pct(TextSaturation); TextLightness = Pct(TextLightness);
            Intensity = Pct(Intensity);
        }

        private static int Hue(int v) => System.Math.Max(0, System.Math.Min(360, v));
        private static int Pct(int v) => System.Math.Max(0, System.Math.Min(100, v));
    }
}
