/*
 * Builds a fixed-size dialog that shows a key in a read-only box and offers a button that copies
 * it to the clipboard. Enter, Escape or Done each close the dialog with OK. All spacing and widths
 * come from the measured width of "M" in the dialog font, so the layout scales with the font.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin
{
    /// <summary>Shows a newly issued API key so it can be copied.</summary>
    internal sealed class ApiKeyRevealDialog : Form
    {
        public ApiKeyRevealDialog(string label, string key)
        {
            Text = "Your new API key";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // If u measured 10 pixels, then margin is 15, the key box and the note are 360 wide,
            // and both buttons are at least 40 wide.
            int u = TextRenderer.MeasureText("M", Font).Width;
            int margin = u * 3 / 2;

            var table = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(margin),
            };
            Controls.Add(table);

            table.Controls.Add(new Label
            {
                Text = "Key for \"" + label + "\":",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, u / 3),
            });

            var keyBox = new TextBox
            {
                Text = key,
                ReadOnly = true,
                Width = u * 36,
                Font = new Font("Consolas", 10f),
                Margin = new Padding(0, 0, 0, u / 2),
            };
            table.Controls.Add(keyBox);

            var copy = new Button
            {
                Text = "Copy",
                AutoSize = true,
                MinimumSize = new Size(u * 4, 0),
                Margin = new Padding(0, 0, 0, u),
            };
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            // The catch keeps the dialog open and tells the user to copy by hand from the
            // selectable box.
            copy.Click += delegate
            {
                try { Clipboard.SetText(key); copy.Text = "Copied"; }
                catch { copy.Text = "Copy failed - select and copy"; }
            };
            table.Controls.Add(copy);

            // MaximumSize caps only the width, so this note wraps to the width of the key box and
            // grows downward.
            table.Controls.Add(new Label
            {
                Text = "Copy it now - it will not be shown again. Send it as the X-Api-Key header "
                     + "(or Authorization: Bearer). If it is lost, revoke it and make a new one.",
                AutoSize = true,
                MaximumSize = new Size(u * 36, 0),
                ForeColor = Color.Gray,
                Margin = new Padding(0, 0, 0, u),
            });

            var done = new Button
            {
                Text = "Done",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(u * 4, 0),
                Anchor = AnchorStyles.Right,
            };
            table.Controls.Add(done);
            AcceptButton = done;
            // Done is both the accept and cancel button, so every way of closing returns
            // DialogResult.OK.
            CancelButton = done;

            // Runs once the window is displayed, so the key is already selected and ready for
            // Ctrl+C.
            Shown += delegate
            {
                keyBox.SelectAll();
                keyBox.Focus();
            };
        }
    }
}
