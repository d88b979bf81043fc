/*
 * Builds the Shell pairing group: a status line, the pairing code with a countdown, and Pair,
 * Cancel and Unpair buttons. One refresh action reads the hub's pairing window through
 * PairingSource and the stored secret for this hub's id, asks SacPairingViewModel for a status,
 * and sets every label and button from it. Each button acts and then refreshes, and a one-second
 * timer repeats the refresh while a code is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    // Shell pairing on the Network page: "Pair a Shell" arms the running hub's pairing window and
    // shows the code the Shell's "Pair with hub…" takes; the lines come from SacPairingViewModel.
    public partial class SettingsForm : Form
    {
        // Set by the plugin: the running hub's pairing window; null while the hub is not running.
        internal static Func<SacPairing?>? PairingSource;

        private GroupBox BuildPairingGroup()
        {
            var group = new GroupBox { Text = "Shell pairing", Padding = new Padding(10, 4, 10, 6) };
            var stack = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var text = new Label { AutoSize = true, MaximumSize = new Size(S(620), 0) };
            var code = new Label { AutoSize = true, Font = new Font(FontFamily.GenericMonospace, 16F, FontStyle.Bold), Margin = new Padding(0, 2, S(12), 0) };
            var countdown = new Label { AutoSize = true, Margin = new Padding(0, S(8), S(12), 0) };
            var arm = new Button { Text = "Pair a Shell", AutoSize = true };
            var cancel = new Button { Text = "Cancel", AutoSize = true };
            var unpair = new Button { Text = "Unpair", AutoSize = true };
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(new Control[] { code, countdown, arm, cancel, unpair });
            stack.Controls.AddRange(new Control[] { text, row });
            group.Controls.Add(stack);
            // The timer ticks once a second, but only while a code is visible, so the countdown
            // moves without polling when idle.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            Action refresh = () =>
            {
                SacPairing? pairing = PairingSource?.Invoke();
                string hubId = _settings.HubId ?? "";
                DateTimeOffset now = DateTimeOffset.UtcNow;
                PairState? state = pairing?.State(now);
                // Paired needs both a non-empty hub id and a stored secret for it; only then is
                // the peer read.
                bool paired = hubId.Length > 0 && SacSecret.HasSecret(hubId);
                SacPairingStatus status = SacPairingViewModel.Status(paired ? SacSecret.ReadPeer(hubId) : null, paired, state, now,
                    state?.ClosedDetail, pairing != null);
                // When there is no pairing window, the status text gets a note that pairing needs
                // the hub running.
                text.Text = pairing == null ? status.Text + " Pairing opens while ZalreRio's hub runs." : status.Text;
                code.Text = status.CodeDisplay;
                code.Visible = status.CodeVisible;
                countdown.Text = status.CountdownText;
                arm.Enabled = status.CanArm;
                cancel.Enabled = status.CanCancel;
                unpair.Enabled = status.CanUnpair;
                // Hiding the code stops the timer. Arming a new code starts it again through the
                // refresh that follows.
                timer.Enabled = status.CodeVisible;
            };
            arm.Click += (s, e) => { PairingSource?.Invoke()?.Arm(DateTimeOffset.UtcNow); refresh(); };
            cancel.Click += (s, e) => { PairingSource?.Invoke()?.Cancel(); refresh(); };
            unpair.Click += (s, e) => { SacSecret.Unpair(_settings.HubId); refresh(); };
            timer.Tick += (s, e) => refresh();
            // No control owns the timer, so it is disposed along with the group.
            group.Disposed += (s, e) => timer.Dispose();
            // The first refresh sets the starting texts and button states before the group is
            // shown.
            refresh();
            return group;
        }
    }
}
