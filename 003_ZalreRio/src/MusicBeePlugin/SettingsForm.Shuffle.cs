/*
 * Builds the "TrueShuffle - Playback Rules" group box for the settings form and fills each control
 * from the current shuffle settings. Controls are stacked in a one-column TableLayoutPanel, and
 * each editable control is kept in a form field instead of a local. The "Enable TrueShuffle rules"
 * checkbox acts as a master switch: its CheckedChanged handler enables or disables every other
 * shuffle control together. Tooltips are attached through the shared _toolTip once all controls
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    public partial class SettingsForm : Form
    {
        private GroupBox BuildShuffleGroup()
        {
            // AutoSize with GrowAndShrink plus DockStyle.Top lets the group take its height from
            // its contents while stretching to the full width of its container.
            var group = new GroupBox
            {
                Text = "TrueShuffle - Playback Rules",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(10, 3, 10, 6)
            };

            // A single column makes every control added below take its own row, in the order of
            // the Add calls.
            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
               ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            // If the settings carry no shuffle section, a fresh ShuffleSettings supplies the
            // initial values. That instance is only read here and is not assigned back to
            // _settings.
            var shuffle = _settings.Shuffle ?? new ShuffleSettings();

            var logo = new Label
            {
                Text = "Tracks play once before repeating. Applies to all playback — AutoQ, shuffle, and manual skips.",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5f),
                Margin = new Padding(0, 0, 0, 4)
            };
            // The gray hint text in logo goes first, above all options.
            stack.Controls.Add(logo);

            _shuffleEnabledCheckBox = new CheckBox
            {
                Text = "Enable TrueShuffle rules",
                Checked = shuffle.Enabled,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            stack.Controls.Add(_shuffleEnabledCheckBox);

            // The sub-options get a left margin of 12, which indents them under the master
            // checkbox so they read as dependent on it.
            _shuffleTreatSkippedCheckBox = new CheckBox
            {
                Text = "Treat skipped tracks as played",
                Checked = shuffle.TreatSkippedAsPlayed,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shuffleTreatSkippedCheckBox);

            _shuffleSkipPlayedCheckBox = new CheckBox
            {
                Text = "Skip already-played tracks (strict mode)",
                Checked = shuffle.SkipAlreadyPlayed,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shuffleSkipPlayedCheckBox);

            _shuffleAutoResetCheckBox = new CheckBox
            {
                Text = "Auto-reset after complete cycle",
                Checked = shuffle.AutoReset,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shuffleAutoResetCheckBox);
            _shuffleIgnoreQueuedCheckBox = new CheckBox
            {
                Text = "Ignore queued tracks when skipping",
                Checked = shuffle.IgnoreQueuedTracks,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shuffleIgnoreQueuedCheckBox);

            // Selection options
            var sep = new Label
            {
                Text = "Selection Options",
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                Margin = new Padding(0, 4, 0, 2)
            };
            stack.Controls.Add(sep);

            _shufflePlayUnheardCheckBox = new CheckBox
            {
                Text = "Play unheard (0 plays) first",
                Checked = shuffle.PlayUnheardFirst,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shufflePlayUnheardCheckBox);

            _shuffleIncludeNewCheckBox = new CheckBox
            {
                Text = "Include new files in shuffle automatically",
                Checked = shuffle.IncludeNewFiles,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            stack.Controls.Add(_shuffleIncludeNewCheckBox);

            // Play order dropdown
            var orderRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 4, 0, 0)
            };

            var orderLabel = new Label
            {
                Text = "Play order:",
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0)
            };
            orderRow.Controls.Add(orderLabel);

            // DropDownList stops the user from typing free text, so SelectedIndex always matches
            // one of the fixed entries.
            _shufflePlayOrderCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = S(252)
            };
            // An entry's position in this list is the integer stored as PlayOrder. Reordering or
            // inserting entries would change what saved values mean.
            _shufflePlayOrderCombo.Items.AddRange(new object[]
            {
                "Random",
                "By Album",
                "By Track",
                "Date Added (Oldest)",
                "Date Added (Newest)"
            });
            // Clamps the stored value into the valid index range 0 to Items.Count - 1 so that
            // assigning SelectedIndex cannot throw. For example, a PlayOrder of 7 gives Min(7, 4)
            // = 4, which selects "Date Added (Newest)", and -1 gives Max(0, -1) = 0, which selects
            // "Random".
            _shufflePlayOrderCombo.SelectedIndex = Math.Max(0, Math.Min(shuffle.PlayOrder,
                _shufflePlayOrderCombo.Items.Count - 1));
            orderRow.Controls.Add(_shufflePlayOrderCombo);

            stack.Controls.Add(orderRow);

            // The handler reads the checkbox's current state on each change and applies it to all
            // seven dependent controls, so none of them can stay editable while the master switch
            // is off. A new shuffle control must be added here to follow the switch.
            _shuffleEnabledCheckBox.CheckedChanged += (s, e) =>
            {
                bool on = _shuffleEnabledCheckBox.Checked;
                _shufflePlayOrderCombo.Enabled = on;
                _shufflePlayUnheardCheckBox.Enabled = on;
                _shuffleIncludeNewCheckBox.Enabled = on;
                _shuffleTreatSkippedCheckBox.Enabled = on;
                _shuffleAutoResetCheckBox.Enabled = on;
                _shuffleSkipPlayedCheckBox.Enabled = on;
                _shuffleIgnoreQueuedCheckBox.Enabled = on;
            };

            // The tooltips are set after every control has been assigned, since SetToolTip needs
            // the control instance.
            _toolTip.SetToolTip(_shuffleEnabledCheckBox, "Master switch for TrueShuffle playback rules");
            _toolTip.SetToolTip(_shuffleTreatSkippedCheckBox, "Mark skipped tracks as played so they won't repeat");
            _toolTip.SetToolTip(_shuffleSkipPlayedCheckBox, "Force skip if a played track somehow gets queued");
            _toolTip.SetToolTip(_shuffleAutoResetCheckBox, "Clear played history when all tracks have played");
            _toolTip.SetToolTip(_shuffleIgnoreQueuedCheckBox, "When skipping, pull from source instead of existing queue");
            _toolTip.SetToolTip(_shufflePlayUnheardCheckBox, "Prioritize tracks with 0 play count");
            _toolTip.SetToolTip(_shuffleIncludeNewCheckBox, "Add newly imported files to shuffle pool automatically");

            // Only the layout panel goes into the group. All other controls are children of stack
            // or of orderRow.
            group.Controls.Add(stack);
            return group;
        }
    }
}
