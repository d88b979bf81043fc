/*
 * Edits mood channels in a grid, one row per channel, with the genre-free flag kept in each row's
 * Tag. LoadRows fills rows from the readSaved callback and raises _loading so that programmatic
 * fills don't count as edits. After a user change, Edited parses the grid with Current and passes
 * the result to onEdited, and selection changes send the row index to onSelected. Save passes the
 * parsed channels to the save callback, shows the text it returns and reloads from readSaved.
 * Colours come from the MusicBee skin when the API answers, with dark fallbacks otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;
using MusicBeePlugin;

namespace ZalreRio.Plugin
{
    /// <summary>
    /// User-owned mood channels editor. Supports add/move/delete/sort/restore, and coordinates with the map
    /// through callbacks so selection follows the map both ways and every edit repaints behind the dialog.
    /// </summary>
    internal sealed class MoodChannelEditorForm : Form
    {
        /// <summary>
        /// Returns the persisted channels; it is read at construction, after Save and on Reload.
        /// </summary>
        private readonly Func<IReadOnlyList<MoodChannel>> _readSaved;
        /// <summary>
        /// Persists the channels and returns a status text for the label under the grid; a null
        /// result shows as empty.
        /// </summary>
        private readonly Func<IReadOnlyList<MoodChannel>, string> _save;
        private readonly Action<IReadOnlyList<MoodChannel>> _onEdited;
        private readonly Action<int> _onSelected;
        private readonly DataGridView _grid;
        private readonly Label _status;
        /// <summary>
        /// True while LoadRows rebuilds the grid, so the cell-value, selection and genre-free
        /// handlers ignore the events that the rebuild raises.
        /// </summary>
        private bool _loading;
        private readonly ToolTip _tips = new ToolTip();

        public MoodChannelEditorForm(Func<IReadOnlyList<MoodChannel>> readSaved,
                                     Func<IReadOnlyList<MoodChannel>, string> save,
                                     Action<IReadOnlyList<MoodChannel>> onEdited,
                                     Action<int> onSelected,
                                     IMusicBeeApi mbApi)
        {
            // Only readSaved and save are required; missing onEdited and onSelected become no-op
            // lambdas, so later calls need no null checks.
            _readSaved = readSaved ?? throw new ArgumentNullException("readSaved");
            _save = save ?? throw new ArgumentNullException("save");
            _onEdited = onEdited ?? (_ => { });
            _onSelected = onSelected ?? (_ => { });
            Text = "Mood channels";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(750, 440);
            MinimumSize = new Size(520, 300);
            ShowInTaskbar = false;

            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(25), ColumnCount = 1, RowCount = 3,
            };
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                MultiSelect = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnEnter, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emoji", Name = "emoji", FillWeight = 14f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", Name = "name", FillWeight = 34f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Arousal", Name = "arousal", FillWeight = 18f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valence", Name = "valence", FillWeight = 18f });
            var rowMenu = new ContextMenuStrip();
            var miGenreFree = new ToolStripMenuItem("Genre-free (skip the genre variety quota)") { CheckOnClick = true };
            rowMenu.Items.Add(miGenreFree);
            rowMenu.Opening += (s, e) =>
            {
                var row = _grid.CurrentRow;
                if (row == null) { e.Cancel = true; return; }
                // Anything other than a boxed true in Tag, including null, counts as genre-free
                // off.
                miGenreFree.Checked = row.Tag is bool b && b;
            };
            miGenreFree.CheckedChanged += (s, e) =>
            {
                var row = _grid.CurrentRow;
                if (row == null || _loading) return;
                // Writes the toggled flag back into the row's Tag so that Current picks it up,
                // then reports the change as an edit.
                row.Tag = miGenreFree.Checked;
                Edited();
            };
            _grid.ContextMenuStrip = rowMenu;
            _tips.SetToolTip(_grid, "Right-click a channel for Genre-free (radio runs on that channel skip the genre variety quota). Save channels persists it.");
            _grid.CellValueChanged += (s, e) => { if (!_loading) Edited(); };
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Commits the edit as soon as the cell turns dirty, so CellValueChanged, and with
                // it the map repaint, follows typing instead of waiting for the cell to lose
                // focus.
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.SelectionChanged += (s, e) => { if (!_loading) Selected(); };
            host.Controls.Add(_grid, 0, 0);

            // Local factory that gives each toolbar button the same auto-size and a 6 px right
            // gap.
            Button Btn(string text) => new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            var bar = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0),
            };
            var add = Btn("+ Add"); var up = Btn("↑"); var down = Btn("↓"); var del = Btn("Delete");
            up.AccessibleName = "Move up"; down.AccessibleName = "Move down";
            var sort = Btn("Sort by Energy"); var reset = Btn("Reset Defaults");
            var saveButton = Btn("Save channels"); var reload = Btn("Reload");
            bar.Controls.AddRange(new Control[] { add, up, down, del, sort, reset, saveButton, reload });
            host.Controls.Add(bar, 0, 1);
            _tips.SetToolTip(add, "Add a channel at the middle of the map");
            _tips.SetToolTip(up, "Move the selected channel up - order is the menu order");
            _tips.SetToolTip(down, "Move the selected channel down");
            _tips.SetToolTip(del, "Remove the selected channel");
            _tips.SetToolTip(sort, "Order calmest to most intense");
            _tips.SetToolTip(reset, "Restore the shipped channel set");
            _tips.SetToolTip(saveButton, "Apply and persist the channel map");
            _tips.SetToolTip(reload, "Re-read channels from settings (discards unsaved edits here)");
            add.Click += (s, e) => AddRow();
            up.Click += (s, e) => MoveRow(-1);
            down.Click += (s, e) => MoveRow(1);
            del.Click += (s, e) => DeleteRow();
            sort.Click += (s, e) =>
            {
                var ordered = Current().ToList();
                // Sorts ascending by Arousal alone; List.Sort is not stable, so channels with
                // equal arousal may trade places.
                ordered.Sort((a, b) => a.Arousal.CompareTo(b.Arousal));
                // The grid is rebuilt from the parsed list, so rows come back as Current parsed
                // them, with their numbers rewritten to two decimals.
                LoadRows(ordered);
                Edited();
            };
            reset.Click += (s, e) =>
            {
                // Only OK goes on; Cancel, or closing the box, leaves the grid as it is.
                if (MessageBox.Show(this, "Restore the shipped channel set?\n\nYour current channels (and any tuning of their positions) are replaced.",
                        "Reset channels", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                LoadRows(MoodChannel.DefaultChannels);
                Edited();
            };
            saveButton.Click += (s, e) =>
            {
                var channels = Current();
                // An empty parse result is never passed to save; the status line asks for named
                // rows instead.
                if (channels.Count == 0) { _status.Text = "Nothing to save - every row needs a name"; return; }
                _status.Text = _save(channels) ?? "";
                // Reloading after the save shows what readSaved now returns rather than the grid's
                // own text, and Edited then repaints the map from it.
                LoadRows(_readSaved());
                Edited();
            };
            reload.Click += (s, e) => { LoadRows(_readSaved()); Edited(); _status.Text = "Reloaded"; };
            _status = new Label { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            host.Controls.Add(_status, 0, 2);
            Controls.Add(host);
            try { ApplySkinTheme(mbApi); } catch { /* the dialog keeps its default colours */ }
            // Runs last, after _status exists, because LoadRows writes load errors into it.
            LoadRows(_readSaved());
        }

        /// <summary>The rows as the grid sees them right now (saved or not), parsed into channels.</summary>
        public IReadOnlyList<MoodChannel> Current()
        {
            // MoodChannelRows.Parse receives the raw cell text; Convert.ToString turns a null cell
            // value into an empty string.
            var rows = new List<MoodChannelRows.Row>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                rows.Add(new MoodChannelRows.Row
                {
                    Emoji = Convert.ToString(row.Cells["emoji"].Value),
                    Name = Convert.ToString(row.Cells["name"].Value),
                    Arousal = Convert.ToString(row.Cells["arousal"].Value),
                    Valence = Convert.ToString(row.Cells["valence"].Value),
                    GenreFree = row.Tag is bool b && b,
                });
            }
            return MoodChannelRows.Parse(rows);
        }

        /// <summary>Select one channel row (the map calls this when you click its ring).</summary>
        public void SelectChannel(int index)
        {
            // Out-of-range indexes, including -1, are ignored and leave the current selection
            // alone.
            if (index < 0 || index >= _grid.Rows.Count) return;
            _grid.ClearSelection();
            _grid.Rows[index].Selected = true;
            // Moving CurrentCell makes the row current as well as selected, and Selected reads the
            // index from CurrentRow.
            _grid.CurrentCell = _grid.Rows[index].Cells["name"];
            Selected();
        }

        private void LoadRows(IEnumerable<MoodChannel> source)
        {
            _loading = true;
            try
            {
                _grid.Rows.Clear();
                // A null source loads the default channels instead.
                foreach (var channel in source ?? MoodChannel.DefaultChannels)
                {
                    int row = _grid.Rows.Add(channel.Emoji, channel.Name,
                        channel.Arousal.ToString("0.00"), channel.Valence.ToString("0.00"));
                    _grid.Rows[row].Tag = channel.GenreQuotaExempt;
                }
            }
            catch (Exception ex)
            {
                // A failed load keeps any rows added before the exception and reports the message
                // in the status line.
                _status.Text = "Load failed: " + ex.Message;
            }
            finally
            {
                // Reset in finally so that a throwing load cannot leave edit and selection
                // reporting switched off.
                _loading = false;
            }
        }

        private void Edited()
        {
            // Each edit passes a freshly parsed list, so the listener sees exactly what Current
            // returns at that moment.
            try { _onEdited(Current()); } catch { /* the map repaint is cosmetic */ }
        }

        private void Selected()
        {
            // Sends -1 when the grid has no current row, for example after the last row is
            // deleted.
            try { _onSelected(_grid.CurrentRow?.Index ?? -1); } catch { }
        }

        private void AddRow()
        {
            // A new channel goes at the middle of the map.
            int row = _grid.Rows.Add("🎵", "New channel", "0.50", "0.50");
            _grid.Rows[row].Tag = false;
            SelectChannel(_grid.Rows.Count - 1);
            Edited();
        }

        private void DeleteRow()
        {
            var row = _grid.CurrentRow;
            if (row == null || row.IsNewRow) return;
            _grid.Rows.Remove(row);
            Edited();
        }

        private void MoveRow(int delta)
        {
            var row = _grid.CurrentRow;
            if (row == null || row.IsNewRow) return;
            // Moving row 2 up gives target 1; moving the last row down gives a target equal to
            // Rows.Count, so nothing happens.
            int target = row.Index + delta;
            if (target < 0 || target >= _grid.Rows.Count) return;
            // Cell values and Tag are copied before removal, because Insert builds a new row from
            // the values. Moving row 1 down: once it is removed, the old row 2 sits at index 1, so
            // inserting at 2 puts the moved row after it.
            var cells = new object[row.Cells.Count];
            for (int i = 0; i < row.Cells.Count; i++) cells[i] = row.Cells[i].Value;
            var tag = row.Tag;
            _grid.Rows.Remove(row);
            _grid.Rows.Insert(target, cells);
            _grid.Rows[target].Tag = tag;
            // Reselects the row at its new position, because removing it moved the selection.
            SelectChannel(target);
            Edited();
        }

        /// <summary>Skin the dialog from the active theme, plus explicit grid colours - DataGridView
        /// ignores the inherited back colours.</summary>
        private void ApplySkinTheme(IMusicBeeApi mbApi)
        {
            Color Skin(SkinElement el, ElementComponent comp, Color fallback)
            {
                try
                {
                    // A null API falls back colour by colour instead of throwing.
                    if (mbApi == null) return fallback;
                    // The inner FromArgb reads the int as ARGB, and the outer one forces alpha to
                    // 255, so a skin value with a zero alpha byte still paints opaque.
                    return Color.FromArgb(255, Color.FromArgb(mbApi.Setting_GetSkinElementColour(el, ElementState.ElementStateDefault, comp)));
                }
                catch { return fallback; }
            }
            var bg = Skin(SkinElement.SkinInputPanel, ElementComponent.ComponentBackground, Color.FromArgb(32, 32, 32));
            var fg = ThemeColors.EnsureContrast(Skin(SkinElement.SkinInputPanelLabel, ElementComponent.ComponentForeground, Color.FromArgb(230, 230, 230)), bg);
            var surface = Skin(SkinElement.SkinInputControl, ElementComponent.ComponentBackground, Color.FromArgb(43, 43, 43));
            // When the panel is dark and the input surface is more than 0.22 luma brighter, the
            // surface is replaced by a ThemeColors.Blend of bg and surface at 0.55.
            if (ThemeColors.Luma(bg) < 0.5 && ThemeColors.Luma(surface) > ThemeColors.Luma(bg) + 0.22)
                surface = ThemeColors.Blend(bg, surface, 0.55);
            var border = ThemeColors.Blend(bg, fg, 0.25);
            // Button background falls back to a blend of bg and fg at 0.12, and the button
            // foreground is then checked for contrast against whichever background results.
            var btnBg = Skin(SkinElement.SkinButton, ElementComponent.ComponentBackground, ThemeColors.Blend(bg, fg, 0.12));
            var btnFg = ThemeColors.EnsureContrast(Skin(SkinElement.SkinButton, ElementComponent.ComponentForeground, fg), btnBg);
            BackColor = bg;
            ForeColor = fg;
            ThemeControls(Controls, bg, fg, surface, border, btnBg, btnFg);
        }

        private static void ThemeControls(Control.ControlCollection controls, Color bg, Color fg, Color surface, Color border, Color btnBg, Color btnFg)
        {
            foreach (Control ctrl in controls)
            {
                if (ctrl is DataGridView g)
                {
                    g.BackgroundColor = bg;
                    g.GridColor = border;
                    g.BorderStyle = BorderStyle.FixedSingle;
                    // Needed for the header cell colours below to take effect, because with visual
                    // styles on the headers draw in the system look.
                    g.EnableHeadersVisualStyles = false;
                    g.ColumnHeadersDefaultCellStyle.BackColor = btnBg;
                    g.ColumnHeadersDefaultCellStyle.ForeColor = btnFg;
                    g.ColumnHeadersDefaultCellStyle.Padding = new Padding(2, 3, 2, 3);
                    g.ColumnHeadersDefaultCellStyle.SelectionBackColor = btnBg;
                    g.ColumnHeadersDefaultCellStyle.SelectionForeColor = btnFg;
                    g.DefaultCellStyle.BackColor = surface;
                    g.DefaultCellStyle.ForeColor = fg;
                    g.DefaultCellStyle.SelectionBackColor = ThemeColors.Blend(surface, fg, 0.25);
                    g.DefaultCellStyle.SelectionForeColor = fg;
                }
                else if (ctrl is Button b)
                {
                    // Flat style with UseVisualStyleBackColor off lets BackColor show instead of
                    // the system button look.
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = btnBg;
                    b.ForeColor = btnFg;
                    b.UseVisualStyleBackColor = false;
                    b.FlatAppearance.BorderColor = border;
                }
                else
                {
                    // Other controls only get bg, and they take the form's ForeColor as an ambient
                    // property.
                    ctrl.BackColor = bg;
                }
                // Recursion reaches controls nested in the layout panels, such as the grid, the
                // buttons and the status label inside host and bar.
                if (ctrl.HasChildren) ThemeControls(ctrl.Controls, bg, fg, surface, border, btnBg, btnFg);
            }
        }
    }
}
