namespace ZalreRio.Core
{
    /// <summary>The hub's theme (HubSettings.Theme): two colour modes and which one is active.</summary>
    public class ThemeSettings
    {
        /// <summary>1 = Mode1, 2 = Mode2.</summary>
        public int ActiveMode { get; set; } = 1;
        public ThemeMode Mode1 { get; set; } = new ThemeMode();
        public ThemeMode Mode2 { get; set; } = new ThemeMode();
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
    }
}
