/*
 * A fixed-size modal dialog with one text box and OK and Cancel buttons; each button's
 * DialogResult closes it, and the caller reads Value afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin
{
    /// <summary>A small modal prompt for one line of text (a tuning or program name); OK returns it in Value, trimmed.</summary>
    public sealed class TextPromptDialog : Form
    {
        private readonly TextBox _box;

        public TextPromptDialog(string title, string initial)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(360, 76);
            // A null initial value shows an empty box. The anchors stretch the box with the
            // dialog's width.
            _box = new TextBox { Text = initial ?? "", Location = new Point(12, 12), Width = 336, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 42), Width = 75 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 42), Width = 75 };
            Controls.AddRange(new Control[] { _box, ok, cancel });
            // Enter presses OK and Esc presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Trimmed on every read, so leading and trailing spaces never reach the caller.
        /// </summary>
        public string Value => _box.Text.Trim();
    }
}
