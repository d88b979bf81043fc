/*
 * Builds the rows of a tuning group inside AutoQDialog. Each Add method makes an input, places it
 * in a two-column table with a tooltip, and records the control with its getter and setter in one
 * of the dialog's three binding lists. The dialog can then fill and save every knob without
 * knowing which group holds it. Rows appear in the order the Add methods are called.
 */
using System;
using System.Windows.Forms;

namespace MusicBeePlugin
{
    public partial class AutoQDialog
    {
        /// <summary>
        /// A group box of tuning knobs, one labelled row each: spin boxes, switches and choices bound to
        /// a setting by get/set. Each knob joins the dialog's bindings, which PopulateBehavior loads and
        /// SaveBehavior writes back.
        /// </summary>
        private sealed class KnobGroup
        {
            private readonly AutoQDialog _owner;
            private readonly TableLayoutPanel _rows;

            public KnobGroup(AutoQDialog owner, string title)
            {
                _owner = owner;
                // The table has two columns: Row puts the label in the first and the input in the
                // second, so cells fill left to right in pairs.
                _rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2 };
                Group = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 4, 8, 6) };
                Group.Controls.Add(_rows);
            }

            public GroupBox Group { get; }

            public NumericUpDown Add(string label, string tip, double min, double max, double step, int decimals, Func<double> get, Action<double> set)
            {
                // Bounds arrive as double and are cast to decimal. With min 0, max 1, step 0.05
                // and decimals 2, the box steps 0.00, 0.05, 0.10 and so on.
                var num = new NumericUpDown
                {
                    Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)step, DecimalPlaces = decimals,
                    Width = _owner.S(90), Margin = new Padding(0, 2, 0, 2),
                };
                Row(label, tip, num);
                _owner._tuningBindings.Add((num, get, set));
                return num;
            }

            public CheckBox AddCheck(string label, string tip, Func<bool> get, Action<bool> set)
            {
                var chk = new CheckBox { Text = label, AutoSize = true, Margin = new Padding(0, 4, 0, 2) };
                _owner._tips.SetToolTip(chk, tip);
                _rows.Controls.Add(chk);
                // A check box carries its own text, so it spans both columns instead of taking a
                // label cell. This keeps the next row's label in the first column.
                _rows.SetColumnSpan(chk, 2);
                _owner._tuningCheckBindings.Add((chk, get, set));
                return chk;
            }

            /// <summary>A drop-down of labels; values (lower case) are what the setting holds.</summary>
            public ComboBox AddChoice(string label, string tip, string[] labels, string[] values, Func<string> get, Action<string> set)
            {
                var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = _owner.S(120), Margin = new Padding(0, 2, 0, 2) };
                cmb.Items.AddRange(labels);
                Row(label, tip, cmb);
                // values pairs with labels by position, so both arrays need the same length and
                // order.
                _owner._tuningChoiceBindings.Add((cmb, values, get, set));
                return cmb;
            }

            private void Row(string label, string tip, Control input)
            {
                var lbl = new Label { Text = label, AutoSize = true, Margin = new Padding(0, 5, 12, 0) };
                _owner._tips.SetToolTip(lbl, tip);
                _owner._tips.SetToolTip(input, tip);
                _rows.Controls.Add(lbl);
                // Label and input are added back to back, so each call fills exactly one table
                // row.
                _rows.Controls.Add(input);
            }
        }
    }
}
