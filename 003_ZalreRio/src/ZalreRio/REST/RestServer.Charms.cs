using System.IO;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The charms folder beside the settings file (as CharmPresentationCatalog reads it); null without one.</summary>
        public string CharmsFolder => string.IsNullOrEmpty(Settings.SettingsPath) ? null
            : Path.Combine(Path.GetDirectoryName(Settings.SettingsPath), "charms");
    }
}
