/*
 * Plain data holders for a command palette entry and a footer link. Every string starts as an
 * empty string, not null, and a footer link starts enabled.
 */
namespace ZalreRio.Core
{
    /// <summary>An entry in the Cmd+K command palette.</summary>
    public class CommandPaletteAction
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public class FooterLink
    {
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }
}
