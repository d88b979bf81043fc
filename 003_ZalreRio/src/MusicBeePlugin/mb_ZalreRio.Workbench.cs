using System;
using System.Windows.Forms;

namespace MusicBeePlugin
{
    // The AutoQ Workbench: Tools > ZalreRio > AutoQ Workbench toggles it. It floats over MusicBee's
    // window; docking needs a MusicBee panel for it, which this plugin gets from no host call, so
    // CanDock says no and a relocate request keeps it floating.
    public partial class Plugin
    {
        private AutoQDialog? _workbench;

        partial void ToggleWorkbench(ref bool shown)
        {
            if (_controller == null || _adapter == null) return;
            shown = OnUi(() =>
            {
                // Its Close button only hides it (OnFormClosing); toggling off ends it.
                if (_workbench != null && !_workbench.IsDisposed && _workbench.Visible) { _workbench.Dispose(); _workbench = null; return; }
                if (_workbench == null || _workbench.IsDisposed)
                {
                    _workbench = new AutoQDialog(_controller, _adapter) { CanDock = () => false };
                    _workbench.RelocateRequested += embedded => _workbench.ApplyLocation(false);
                    _workbench.ApplyLocation(false);
                }
                _workbench.Show(MainWindow());
                _workbench.BringToFront();
            });
        }

        partial void CloseWorkbench() => _workbench?.Dispose();
    }
}
