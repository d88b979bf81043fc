/*
 * Stacks a bold, clickable header label above a body control in a one-column table. Clicking the
 * header flips Collapsed, which hides or shows the body, swaps the header's arrow prefix and
 * raises CollapsedChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin
{
    /// <summary>A titled bar over a body control; clicking the bar folds the body away or shows it again.</summary>
    public sealed class CollapsibleSection : TableLayoutPanel
    {
        private readonly string _title;
        private readonly Label _header;
        private readonly Control _body;
        private bool _collapsed;

        public event EventHandler CollapsedChanged;

        public CollapsibleSection(string title, Control body, bool collapsed)
        {
            _title = title;
            _body = body;
            ColumnCount = 1;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _header = new Label { AutoSize = true, Cursor = Cursors.Hand, Margin = new Padding(0, 2, 0, 4) };
            _header.Font = new Font(_header.Font, FontStyle.Bold);
            // The click toggles the property rather than the field, so a click raises
            // CollapsedChanged.
            _header.Click += (s, e) => Collapsed = !Collapsed;
            Controls.Add(_header, 0, 0);
            Controls.Add(body, 0, 1);
            // The constructor sets the field directly, so the starting state is drawn without
            // raising CollapsedChanged.
            _collapsed = collapsed;
            Show(collapsed);
        }

        public bool Collapsed
        {
            get => _collapsed;
            set
            {
                // Setting the same value returns early, so listeners only hear about real changes.
                if (_collapsed == value) return;
                _collapsed = value;
                Show(value);
                CollapsedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Show(bool collapsed)
        {
            _body.Visible = !collapsed;
            _header.Text = (collapsed ? "▸ " : "▾ ") + _title;
        }
    }
}
