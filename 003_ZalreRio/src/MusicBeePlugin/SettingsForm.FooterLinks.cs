/*
 * Part of the settings form that handles several UI jobs. It builds an administrator batch script
 * from the REST port number and an SMTC port derived from it, then saves the script through a save
 * dialog. It edits the footer-links checked list: removing an entry, moving the selection up or
 * down, resetting to defaults, and enabling or disabling the list. It also defines an owner-drawn
 * tab control painted from a palette set at runtime. Small item classes hold an id or URL
 * alongside the text that their ToString override shows in list boxes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    /// <summary>
    /// Settings form for ZalreRio configuration
    /// </summary>
    public partial class SettingsForm : Form
    {
        private void OnGenerateScript(object sender, EventArgs e)
        {
            int restPort = (int)_restPortNumeric.Value;
            // The SMTC port is resolved from the REST port. The script then reserves and opens
            // both ports.
            int smtcPort = PRIVIVIK.HttpReservations.ResolveSmtcPort(restPort, null);
            var script = "@echo off\r\n";
            script += ":: ZalreRio Firewall Configuration\r\n";
            script += ":: Run this script as Administrator\r\n\r\n";
            script += $"echo Configuring ZalreRio (REST {restPort}, Shell SMTC {smtcPort})...\r\n\r\n";

            script += ":: URL reservations (allow a non-admin process to bind).\r\n";
            script += ":: sddl D:(A;;GX;;;WD) = grant listen to Everyone, by SID — 'user=Everyone'\r\n";
            script += ":: only works on English Windows (the account NAME is localized).\r\n";
            // Reservations are added for the REST wildcard, the SMTC wildcard and the overlay
            // bridge prefix, so a non-elevated process can bind all three.
            script += $"netsh http add urlacl url=http://+:{restPort}/ sddl=D:(A;;GX;;;WD)\r\n";
            script += $"netsh http add urlacl url=http://+:{smtcPort}/ sddl=D:(A;;GX;;;WD)\r\n";
            script += ":: The overlay bridge binds an EXPLICIT loopback prefix — http.sys treats it\r\n";
            script += ":: as a separate binding, so the wildcard above does not cover it.\r\n";
            script += $"netsh http add urlacl url={PRIVIVIK.HttpReservations.OverlayBridgeUrl(smtcPort)} sddl=D:(A;;GX;;;WD)\r\n\r\n";

            script += ":: Firewall rule (TCP for REST + Shell SMTC HTTP listener)\r\n";
            // Deleting by name before adding lets the script be run again without stacking
            // duplicate rules, and 2>nul hides the error when no rule exists yet.
            script += "netsh advfirewall firewall delete rule name=\"ZalreRio\" 2>nul\r\n";
            // A single inbound rule covers both TCP ports, given as a comma-separated list.
            script += $"netsh advfirewall firewall add rule name=\"ZalreRio\" dir=in action=allow protocol=TCP localport={restPort},{smtcPort}\r\n\r\n";

            script += ":: Discovery (UDP)\r\n";
            script += "netsh advfirewall firewall delete rule name=\"ZalreRio-Discovery\" 2>nul\r\n";
            // These are the well-known SSDP, WS-Discovery and mDNS ports.
            script += "netsh advfirewall firewall add rule name=\"ZalreRio-Discovery\" dir=in action=allow protocol=UDP localport=1900,3702,5353\r\n\r\n";

            script += "echo.\r\n";
            script += $"echo Done. ZalreRio can now accept connections on ports {restPort} (REST) and {smtcPort} (Shell SMTC).\r\n";

            // The RDP lines go into the script only while the remote-app option is checked. They
            // switch on existing rules by name rather than creating new ones.
            if (_remoteAppEnabledCheckBox.Checked)
            {
                script += "\r\n";
                script += "echo.\r\n";
                script += "echo Enabling RDP firewall rules...\r\n";
                script += "netsh advfirewall firewall set rule name=\"Remote Desktop - User Mode (TCP-In)\" new enable=yes\r\n";
                script += "netsh advfirewall firewall set rule name=\"Remote Desktop - User Mode (UDP-In)\" new enable=yes\r\n";
                script += "echo RDP firewall rules enabled.\r\n";
            }

            // The using block disposes the dialog whether or not the user saves.
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Batch files (*.cmd)|*.cmd|All files (*.*)|*.*";
                // The suggested name carries the REST port, for example 8080 gives
                // firebug-zalrerio-8080.cmd.
                dialog.FileName = $"firebug-zalrerio-{restPort}.cmd";
                dialog.Title = "Save Firewall Configuration Script";

                // Cancelling the dialog writes nothing and shows no message.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // WriteAllText replaces any existing file at the chosen path.
                    File.WriteAllText(dialog.FileName, script);
                    MessageBox.Show(
                        $"Script saved to:\n{dialog.FileName}\n\nRight-click the file and 'Run as administrator' to configure firewall.",
                        "Script Generated",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
        }

		/// <summary>
		/// The logger is static, so every instance of the form shares the same "Settings" logger.
		/// </summary>
		private static readonly ZalreRio.Core.Logger _logger = HubLogger.GetLogger("Settings");

		private void OnHideFooterLinksChanged(object? sender, EventArgs e)
		{
			// The checkbox is inverted: checking "hide" disables the footer-link controls, and
			// unchecking enables them.
			SetFooterLinksEnabled(!_hideFooterLinksCheckBox.Checked);
		}

		private void OnMoveFooterLinkUp(object? sender, EventArgs e)
		{
			// Minus one moves the selected entry toward the top of the list.
			MoveFooterLinkItem(-1);
		}

		private void OnMoveFooterLinkDown(object? sender, EventArgs e)
		{
			// Plus one moves the selected entry toward the bottom of the list.
			MoveFooterLinkItem(1);
		}

		private void OnRemoveFooterLink(object? sender, EventArgs e)
		{
			var index = _footerLinksListBox.SelectedIndex;
			// When nothing is selected, SelectedIndex is -1 and the handler does nothing.
			if (index < 0) return;

			_footerLinksListBox.Items.RemoveAt(index);
			// The selection stays at the same position, or moves to the new last entry. With 3
			// items, removing index 2 leaves 2 items and selects Math.Min(2, 1) = 1. An emptied
			// list is left with no selection.
			if (_footerLinksListBox.Items.Count > 0)
				_footerLinksListBox.SelectedIndex = Math.Min(index, _footerLinksListBox.Items.Count - 1);
		}
        /// <summary>
        /// Owner-drawn tab header painted in the skin palette. The selected tab
        /// gets a 2px accent bar inset from both ends.
        /// </summary>
        private sealed class SettingsTabControl : TabControl
        {
            /// <summary>
            /// These colours stay Color.Empty until SetPalette is called.
            /// </summary>
            private Color _background;
            private Color _foreground;
            private Color _surface;
            private Color _accent;

            public SettingsTabControl()
            {
                DoubleBuffered = true;
                // OwnerDrawFixed makes WinForms call OnDrawItem for each tab header, and Padding
                // widens each header.
                DrawMode = TabDrawMode.OwnerDrawFixed;
                Padding = new Point(12, 5);
            }

            public void SetPalette(Color background, Color foreground, Color surface, Color accent)
            {
                _background = background;
                _foreground = foreground;
                _surface = surface;
                _accent = accent;
                // Invalidate forces a repaint so the new colours appear straight away.
                Invalidate();
            }

            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                // Calls with an index outside the current tab range are ignored.
                if (e.Index < 0 || e.Index >= TabCount)
                {
                    return;
                }

                var selected = e.Index == SelectedIndex;
                // The selected tab is filled with the surface colour and the others with the
                // background colour.
                var fill = selected ? _surface : _background;
                using (var brush = new SolidBrush(fill))
                {
                    e.Graphics.FillRectangle(brush, e.Bounds);
                }

                var label = TabPages[e.Index].Text;
                TextRenderer.DrawText(
                    e.Graphics, label, Font, e.Bounds,
                    ThemeColors.EnsureContrast(_foreground, fill),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                if (selected)
                {
                    using (var pen = new Pen(_accent, 2f))
                    {
                        // The accent line is drawn 2px above the header's bottom edge, inset 2px
                        // from each side.
                        e.Graphics.DrawLine(pen,
                            e.Bounds.Left + 2, e.Bounds.Bottom - 2,
                            e.Bounds.Right - 2, e.Bounds.Bottom - 2);
                    }
                    // A focus rectangle, shrunk 3px on every side, is drawn only while the control
                    // has keyboard focus.
                    if (Focused)
                    {
                        ControlPaint.DrawFocusRectangle(e.Graphics,
                            Rectangle.Inflate(e.Bounds, -3, -3), _foreground, fill);
                    }
                }
            }

            protected override void WndProc(ref Message m)
            {
                // Suppress WM_ERASEBKGND (0x0014).
                if (m.Msg == 0x0014)
                {
                    // Returning 1 reports the background as already erased, so Windows skips its
                    // default erase. The leftover area is painted after WM_PAINT instead.
                    m.Result = (IntPtr)1;
                    return;
                }

                // The base control paints first, and the code below then paints over what it left
                // behind.
                base.WndProc(ref m);

                // After WM_PAINT (0x000F), fill the area outside the page and the
                // tab headers with the background colour.
                if (m.Msg != 0x000F || TabCount == 0)
                {
                    return;
                }

                using (var g = Graphics.FromHwnd(Handle))
                using (var region = new Region(ClientRectangle))
                using (var backing = new SolidBrush(_background))
                {
                    // The region starts as the whole client area. Removing the page area and every
                    // header rectangle leaves only the strip the base control painted in its own
                    // colours.
                    region.Exclude(DisplayRectangle);
                    for (var i = 0; i < TabCount; i++)
                    {
                        region.Exclude(GetTabRect(i));
                    }
                    g.FillRegion(backing, region);
                }
            }
        }

        /// <summary>
        /// Pairs an id with a display name. ToString supplies the list text, so a list box shows
        /// the name while the id stays with the item.
        /// </summary>
        private class DashLayoutItem
        {
            public string Id { get; }
            public string DisplayName { get; }

            public DashLayoutItem(string id, string displayName)
            {
                Id = id;
                DisplayName = displayName;
            }

            public override string ToString() => DisplayName;
        }

        private class CharmItem
        {
            public string Id { get; }
            public string DisplayName { get; }

            public CharmItem(string id, string displayName)
            {
                Id = id;
                DisplayName = displayName;
            }

            public override string ToString() => DisplayName;
        }

		/// <summary>
		/// A footer link entry: the list shows Label through ToString, and Url travels with the
		/// item.
		/// </summary>
		private class FooterLinkItem
		{
			public string Label { get; }
			public string Url { get; }

			public FooterLinkItem(string label, string url)
			{
				Label = label;
				Url = url;
			}

			public override string ToString() => Label;
		}

		private void OnResetFooterLinks(object? sender, EventArgs e)
		{
			// The list is cleared first so defaults replace the entries rather than being
			// appended. Each default is added with its Enabled flag as its checked state.
			_footerLinksListBox.Items.Clear();
			foreach (var link in HubSettings.GetDefaultFooterLinks())
				_footerLinksListBox.Items.Add(new FooterLinkItem(link.Label, link.Url), link.Enabled);
		}
    }
}
