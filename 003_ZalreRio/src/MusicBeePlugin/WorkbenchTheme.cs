using System.Drawing;

namespace MusicBeePlugin
{
    /// <summary>The Workbench's colours, worked out from the MusicBee skin (AutoQDialog.ApplyTheme),
    /// for the controls that draw themselves: the mood channel plot and the Camelot wheel.</summary>
    public sealed class WorkbenchTheme
    {
        public Color Bg { get; set; }
        public Color Fg { get; set; }
        public Color Muted { get; set; }
        public Color Border { get; set; }
        public Color Surface { get; set; }
        public Color Accent { get; set; }
    }
}
