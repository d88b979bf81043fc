using System;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.REST;

namespace MusicBeePlugin
{
    // The Settings and Client Management windows, opened from Tools > ZalreRio, Configure and the
    // hub's open-settings route; both belong to MusicBee's window and run on its UI thread.
    public partial class Plugin
    {
        private SettingsForm? _settingsForm;
        private ClientManagementDialog? _clientDialog;

        private Control? MainWindow() => _api.MB_GetWindowHandle == null ? null : Control.FromHandle(_api.MB_GetWindowHandle());

        // Runs action on MusicBee's UI thread: directly there, else posted to MusicBee's window.
        private bool OnUi(Action action)
        {
            Control? window = MainWindow();
            if (window != null && window.InvokeRequired) window.BeginInvoke(action);
            else action();
            return true;
        }

        partial void ShowSettingsWindow(ref bool shown)
        {
            if (_controller == null) return;
            shown = OnUi(() =>
            {
                if (_settingsForm != null) { _settingsForm.Activate(); return; }
                using (_settingsForm = new SettingsForm(_controller.Settings, _adapter))
                    _settingsForm.ShowDialog(MainWindow());
                _settingsForm = null;
            });
        }

        partial void ShowClientManagement(ref bool shown)
        {
            RestServer? server = _controller?.Server;
            if (server == null) return;
            shown = OnUi(() => _clientDialog = ClientManagementDialog.ShowOwnedWindow(_clientDialog,
                () => new ClientManagementDialog(server.Clients, _controller!.Settings, _storagePath!, null, _adapter, server.Party, server.Journal),
                _api.MB_GetWindowHandle()));
        }

        partial void CloseWindows()
        {
            Control? window = MainWindow();
            Action close = () => { _settingsForm?.Close(); _clientDialog?.Close(); CloseWorkbench(); };
            if (window != null && window.IsHandleCreated) window.BeginInvoke(close);
        }

        partial void CloseWorkbench();
    }
}
