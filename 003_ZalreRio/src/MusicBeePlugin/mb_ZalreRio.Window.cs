using System;
using System.Threading;

namespace MusicBeePlugin
{
    // MusicBee's main window as the plugin's UI context (MusicBeeWindowContext in plugin.cs); the
    // Initialise context stays its fallback until that window exists.
    public partial class Plugin
    {
        partial void CreateWindowContext(SynchronizationContext? initialiseContext, ref SynchronizationContext? ui)
        {
            ui = new MusicBeeWindowContext(() => _api.MB_GetWindowHandle(), initialiseContext, line => Log.Info(line));
        }
    }
}
