/*
 * Shows a modal form that collects a key label and an access level, which the caller reads through
 * Label and Capability after the dialog closes with OK. The OK button checks that the trimmed
 * label is non-empty before it sets DialogResult. Cancel and Escape close the form without that
 * check. Sizes and gaps scale from the measured width of "M", so the layout follows the font
 * rather than fixed pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    /// <summary>Create API key: label + Read / Read-write / Execute.</summary>
    internal sealed class ApiKeyNewDialog : Form
    {
        /// <summary>
        /// Trimmed, so a label made only of spaces reads as empty and fails the OK check.
        /// </summary>
        public string Label => _label.Text.Trim();
        /// <summary>
        /// The radio pair picks Read or ReadWrite, and Execute is ORed in only when its box is
        /// checked, otherwise None is ORed; for example Read-write plus Execute yields ReadWrite |
        /// Execute.
        /// </summary>
        public ApiKeyCapability Capability => (_readWrite.Checked ? ApiKeyCapability.ReadWrite : ApiKeyCapability.Read)
                                              | (_execute.Checked ? ApiKeyCapability.Execute : ApiKeyCapability.None);

        private readonly TextBox _label;
        private readonly RadioButton _read, _readWrite;
        private readonly CheckBox _execute;

        public ApiKeyNewDialog()
        {
            Text = "New API key";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // em is the pixel width of "M" in the dialog font; with a 10 px em the outer margin is
            // 15 px and the label box is 300 px wide.
            int em = TextRenderer.MeasureText("M", Font).Width;
            int margin = em * 3 / 2;

            var layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(margin),
            };
            Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "Label (what will use this key):", AutoSize = true, Margin = new Padding(0, 0, 0, em / 3) });
            _label = new TextBox { Width = em * 30, Margin = new Padding(0, 0, 0, em) };
            layout.Controls.Add(_label);

            layout.Controls.Add(new Label { Text = "Access:", AutoSize = true, Margin = new Padding(0, 0, 0, em / 3) });
            _read = new RadioButton { Text = "Read - inspect application state", AutoSize = true, Checked = true, Margin = new Padding(0) };
            _readWrite = new RadioButton { Text = "Read-write - can queue, play, rate and change settings the API allows", AutoSize = true, Margin = new Padding(0, em / 4, 0, em) };
            layout.Controls.Add(_read);
            layout.Controls.Add(_readWrite);

            _execute = new CheckBox
            {
                Text = "Execute - allow ARiA host automation",
                AutoSize = true,
                Checked = false,
                Margin = new Padding(0, 0, 0, em / 3),
            };
            layout.Controls.Add(_execute);
            layout.Controls.Add(new Label
            {
                Text = "Includes keyboard, mouse, library scan and preset execution.\nThis permission can affect other desktop applications.",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, em),
            });

            // Right-to-left flow puts the first button added, Cancel, at the far right, with Make
            // key to its left.
            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(em * 4, 0) };
            // Unlike Cancel, this button has no DialogResult, so a click does not close the form
            // until the handler below has validated the label.
            var ok = new Button { Text = "Make key", AutoSize = true, MinimumSize = new Size(em * 5, 0) };
            ok.Click += (s, e) =>
            {
                if (Label.Length == 0)
                {
                    MessageBox.Show(this, "Give the key a label - the log names it by this.", "Label required",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _label.Focus();
                    return;
                }
                // Setting DialogResult on a modal form closes it; the early return above keeps it
                // open and puts focus back in the label box.
                DialogResult = DialogResult.OK;
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons);
            // Enter goes through the same Click handler, so it is validated too.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
