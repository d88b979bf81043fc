/*
 * Builds the Programs tab, where a user puts together an ordered list of stations, each with a
 * dwell, and saves, renames, deletes or plays it. It also builds the Station/Mood and Flow/Size
 * rows that feed the AutoQ engine. Program and station lists are read from stores on disk into two
 * caches. Each combo keeps a placeholder at index 0, so combo index i maps to cache index i-1.
 * Each list row carries its ProgramEntry in Tag, and Save rebuilds the program from those tags in
 * row order. Play reads the saved program on a pool thread and reports back through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.Core.Stations;

namespace MusicBeePlugin
{
    /// <summary>Programs tab: authoring surface for named, ordered lists of stations with per-entry dwell.</summary>
    public partial class AutoQDialog
    {
        /// <summary>
        /// Lays out four rows: the picker with program actions, the entry list, the entry editor
        /// with Save, and a status line. It wires every handler at the end, after all the controls
        /// it touches exist.
        /// </summary>
        private void BuildProgramsTab()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the entry list row is percent-sized, so it takes all the height left over by
            // the three auto-sized rows.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabPrograms.Controls.Add(grid);

            // Row 0 — program picker and program-level actions
            var row1 = NewFlowRow();
            row1.Controls.Add(NewInlineLabel("Program"));
            _cmbProgram = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 440,
                Margin = new Padding(0, 3, 6, 3)
            };
            row1.Controls.Add(_cmbProgram);
            _btnProgramNew = NewAutoButton("New…");
            _btnProgramRename = NewAutoButton("Rename…");
            _btnProgramDelete = NewAutoButton("Delete");
            _btnProgramPlay = NewAutoButton("▶ Play");
            row1.Controls.AddRange(new Control[]
            {
                _btnProgramNew, _btnProgramRename, _btnProgramDelete, _btnProgramPlay
            });
            grid.Controls.Add(row1, 0, 0);

            // Row 1 — entry list (3 columns)
            _lvProgramEntries = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 6, 0, 6)
            };
            _lvProgramEntries.Columns.Add("#", 40);
            _lvProgramEntries.Columns.Add("Station", 300);
            _lvProgramEntries.Columns.Add("Play for", 150);
            grid.Controls.Add(_lvProgramEntries, 0, 1);

            // Row 2 — editor strip (entry controls left, save right)
            var editor = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1
            };
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.Controls.Add(editor, 0, 2);

            var row3 = NewFlowRow();
            row3.Controls.Add(NewInlineLabel("Station"));
            _cmbEntryStation = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 440,
                Margin = new Padding(0, 3, 12, 3)
            };
            row3.Controls.Add(_cmbEntryStation);
            var dwellLabel = NewInlineLabel("Play for");
            row3.Controls.Add(dwellLabel);
            _txtEntryDwell = new TextBox { Width = 60, Margin = new Padding(0, 3, 6, 3) };
            // Control characters such as Backspace still pass, so editing works. The filter does
            // not fix where the m goes: "2m0" can be typed, and TryParseDwell then rejects it when
            // Add is clicked.
            _txtEntryDwell.KeyPress += (s2, e) =>
            {
                // Digits plus the m suffix only — the field accepts 20 or 45m
                e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)
                    && e.KeyChar != 'm' && e.KeyChar != 'M';
            };
            var dwellTip = "20 = advance after 20 tracks · 45m = after 45 minutes of music · empty = hold (play until stopped)";
            _tips.SetToolTip(dwellLabel, dwellTip);
            _tips.SetToolTip(_txtEntryDwell, dwellTip);
            row3.Controls.Add(_txtEntryDwell);
            _btnEntryAdd = NewAutoButton("+ Add");
            _btnEntryRemove = NewAutoButton("– Remove");
            _btnEntryUp = NewAutoButton("↑ Up");
            _btnEntryDown = NewAutoButton("↓ Down");
            row3.Controls.AddRange(new Control[]
            {
                _btnEntryAdd, _btnEntryRemove, _btnEntryUp, _btnEntryDown
            });
            editor.Controls.Add(row3, 0, 0);
            _btnProgramSave = NewAutoButton("Save");
            editor.Controls.Add(_btnProgramSave, 1, 0);

            // Row 3 — orphan-entry warning line, wrapped
            _lblProgramStatus = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            grid.Controls.Add(_lblProgramStatus, 0, 3);

            // Both combos are rebuilt from disk each time the tab is shown, so programs and
            // stations saved since the last visit appear without reopening the dialog.
            _tabs.SelectedIndexChanged += (s, e) =>
            {
                if (ReferenceEquals(_tabs.SelectedTab, _tabPrograms))
                {
                    ReloadProgramCombo();
                    ReloadEntryStationCombo();
                }
            };
            // Switching programs clears the list and refills it from the cache, so unsaved row
            // edits are dropped.
            _cmbProgram.SelectedIndexChanged += (s, e) => LoadProgramEntries();
            _btnProgramNew.Click += (s, e) => OnNewProgramClick();
            _btnProgramRename.Click += (s, e) => OnRenameProgramClick();
            _btnProgramDelete.Click += (s, e) => OnDeleteProgramClick();
            _btnProgramPlay.Click += (s, e) => OnPlayProgramClick();
            _btnEntryAdd.Click += (s, e) => OnAddEntryClick();
            _btnEntryRemove.Click += (s, e) => OnRemoveEntryClick();
            _btnEntryUp.Click += (s, e) => OnMoveEntryClick(-1);
            _btnEntryDown.Click += (s, e) => OnMoveEntryClick(1);
            _btnProgramSave.Click += (s, e) => OnSaveProgramClick();
        }

        /// <summary>
        /// Each call builds a new store over the shared data folder, and nothing holds a store
        /// between operations.
        /// </summary>
        private ProgramStore OpenProgramStore()
        {
            return new ProgramStore(StationDataFolder());
        }

        /// <summary>
        /// Same pattern as OpenProgramStore: a new StationStore over the same folder on every call.
        /// </summary>
        private StationStore OpenStationStore()
        {
            return new StationStore(StationDataFolder());
        }

        /// <summary>Refresh the program combo from the store; tolerates a corrupt file.</summary>
        private void ReloadProgramCombo()
        {
            // The old selection's id has to be read before the cache is replaced, because
            // SelectedProgramId indexes into whichever cache is current.
            var keepId = SelectedProgramId();
            try
            {
                _programsCache = new List<Program>(OpenProgramStore().List());
            }
            catch (Exception)
            {
                // Any read failure leaves an empty cache, so the combo shows only the placeholder
                // instead of raising the error.
                _programsCache = new List<Program>();
            }
            _cmbProgram.Items.Clear();
            // The placeholder fills index 0, which shifts every program by one; the i + 1 below
            // and the - 1 in SelectedProgramId depend on this.
            _cmbProgram.Items.Add("(pick a program)");
            foreach (var p in _programsCache)
                _cmbProgram.Items.Add(p.Name);
            var sel = 0;
            if (keepId != null)
            {
                for (var i = 0; i < _programsCache.Count; i++)
                {
                    if (_programsCache[i].Id == keepId)
                    {
                        sel = i + 1;
                        break;
                    }
                }
            }
            // If the kept id is gone, for example after a delete, selection falls back to the
            // placeholder. SelectedIndexChanged fires only when the index really changes, which is
            // why callers also call LoadProgramEntries themselves.
            _cmbProgram.SelectedIndex = sel;
        }

        private string SelectedProgramId()
        {
            // Index 0 (the placeholder) or -1 (nothing selected) gives a negative i and returns
            // null. The upper bound check guards against the combo and cache being out of step.
            var i = _cmbProgram.SelectedIndex - 1;
            return i >= 0 && i < _programsCache.Count ? _programsCache[i].Id : null;
        }

        private void ReloadEntryStationCombo()
        {
            // Keeps the chosen station across a reload the same way ReloadProgramCombo keeps the
            // chosen program, with the same placeholder offset.
            var keepId = SelectedEntryStationId();
            try
            {
                _entryStationsCache = new List<Station>(OpenStationStore().List());
            }
            catch (Exception)
            {
                // A station store that cannot be read leaves the cache empty. Existing rows then
                // show as "(missing station)", and Add reports "Pick a station first".
                _entryStationsCache = new List<Station>();
            }
            _cmbEntryStation.Items.Clear();
            _cmbEntryStation.Items.Add("(pick a station)");
            foreach (var s in _entryStationsCache)
                _cmbEntryStation.Items.Add(s.Name);
            var sel = 0;
            if (keepId != null)
            {
                for (var i = 0; i < _entryStationsCache.Count; i++)
                {
                    if (_entryStationsCache[i].Id == keepId)
                    {
                        sel = i + 1;
                        break;
                    }
                }
            }
            _cmbEntryStation.SelectedIndex = sel;
        }

        private string SelectedEntryStationId()
        {
            var i = _cmbEntryStation.SelectedIndex - 1;
            return i >= 0 && i < _entryStationsCache.Count ? _entryStationsCache[i].Id : null;
        }

        /// <summary>
        /// "20" = tracks, "45m" = minutes, "" = hold: blank (hold) or a positive number, optional
        /// "m" suffix for minutes. Mirrors the budget-field grammar. False on a bad number.
        /// </summary>
        private static bool TryParseDwell(string text, out int? tracks, out int? minutes)
        {
            tracks = null;
            minutes = null;
            // Null is treated as empty, which means hold.
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
                return true;   // hold
            // The suffix check ignores case. Examples: "45m" and "45M" give minutes = 45, and "20"
            // gives tracks = 20. A lone "m" leaves "", which fails TryParse and returns false. So
            // do "0" and "-5", through the num <= 0 check.
            var isMinutes = t.EndsWith("m", StringComparison.OrdinalIgnoreCase);
            if (isMinutes)
                t = t.Substring(0, t.Length - 1);
            int num;
            if (!int.TryParse(t, out num) || num <= 0)
                return false;
            if (isMinutes)
                minutes = num;
            else
                tracks = num;
            return true;
        }

        /// <summary>
        /// Tracks wins if both values are set. Examples: 20 tracks shows "20 tracks", 45 minutes
        /// shows "45m", and neither shows "hold".
        /// </summary>
        private static string FormatDwell(ProgramEntry e)
        {
            if (e.DwellTracks.HasValue)
                return e.DwellTracks + " tracks";
            if (e.DwellMinutes.HasValue)
                return e.DwellMinutes + "m";
            return "hold";
        }

        /// <summary>Station name by id from the cache; a placeholder for ids not in it.</summary>
        private string StationNameFor(string stationId)
        {
            // This is a linear scan of the station cache, so names are only as current as the last
            // ReloadEntryStationCombo. An entry whose station has been deleted shows the
            // placeholder but keeps its id.
            foreach (var s in _entryStationsCache)
            {
                if (s.Id == stationId)
                    return s.Name;
            }
            return "(missing station)";
        }

        private void AddEntryRow(ProgramEntry entry)
        {
            var item = new ListViewItem("");   // "#" column is renumbered after every mutation
            item.SubItems.Add(StationNameFor(entry.StationId));
            item.SubItems.Add(FormatDwell(entry));
            // The entry object rides in Tag. Save and UpdateUnreachableWarning read it back, so
            // row order is program order.
            item.Tag = entry;
            _lvProgramEntries.Items.Add(item);
        }

        private void RenumberEntryRows()
        {
            // Numbers are 1-based and come only from row position, so this has to run after every
            // add, remove or move.
            for (var i = 0; i < _lvProgramEntries.Items.Count; i++)
                _lvProgramEntries.Items[i].Text = (i + 1).ToString();
        }

        /// <summary>
        /// Entries come from the cached program, not from the store, so the list matches whatever
        /// the last ReloadProgramCombo read.
        /// </summary>
        private void LoadProgramEntries()
        {
            _lvProgramEntries.Items.Clear();
            var id = SelectedProgramId();
            if (id != null)
            {
                var prog = _programsCache.Find(p => p.Id == id);
                if (prog != null)
                {
                    foreach (var e in prog.Entries)
                        AddEntryRow(e);
                }
            }
            RenumberEntryRows();
            UpdateUnreachableWarning();
        }

        /// <summary>
        /// Scans every row except the last for an entry with neither tracks nor minutes. For [hold,
        /// 20] the first row matches and the warning shows. For [20, hold] the loop checks only row
        /// 0, so nothing shows. With zero or one row the loop never runs.
        /// </summary>
        private void UpdateUnreachableWarning()
        {
            var n = _lvProgramEntries.Items.Count;
            for (var i = 0; i < n - 1; i++)   // a hold on the last row is fine — nothing follows it
            {
                var e = (ProgramEntry)_lvProgramEntries.Items[i].Tag;
                if (!e.DwellTracks.HasValue && !e.DwellMinutes.HasValue)
                {
                    _lblProgramStatus.Text = "⚠ rows after a hold row never play";
                    return;
                }
            }
            // Clearing here also wipes any earlier status message, such as "Pick a station first",
            // once the list is fine again.
            _lblProgramStatus.Text = "";
        }

        /// <summary>
        /// An id that isn't cached leaves the current selection unchanged.
        /// </summary>
        private void SelectProgramById(string id)
        {
            for (var i = 0; i < _programsCache.Count; i++)
            {
                if (_programsCache[i].Id == id)
                {
                    _cmbProgram.SelectedIndex = i + 1;
                    return;
                }
            }
        }

        /// <summary>
        /// Checks the station and then the dwell before changing anything. The new row lives only
        /// in the list until Save writes it.
        /// </summary>
        private void OnAddEntryClick()
        {
            var sid = SelectedEntryStationId();
            if (sid == null)
            {
                _lblProgramStatus.Text = "Pick a station first";
                return;
            }
            int? tracks, minutes;
            if (!TryParseDwell(_txtEntryDwell.Text, out tracks, out minutes))
            {
                _lblProgramStatus.Text = "Play for must be a number, e.g. 20 or 45m";
                return;
            }
            // A fresh ProgramEntry is built for each Add, so two rows for the same station are
            // separate objects.
            AddEntryRow(new ProgramEntry { StationId = sid, DwellTracks = tracks, DwellMinutes = minutes });
            RenumberEntryRows();
            UpdateUnreachableWarning();
        }

        /// <summary>
        /// Removal touches only the list; the stored program is unchanged until Save.
        /// </summary>
        private void OnRemoveEntryClick()
        {
            if (_lvProgramEntries.SelectedIndices.Count == 0)
                return;
            _lvProgramEntries.Items.RemoveAt(_lvProgramEntries.SelectedIndices[0]);   // single-select ListView
            RenumberEntryRows();
            UpdateUnreachableWarning();
        }

        /// <summary>Reorder by remove-and-insert (ListViewItems cannot be re-parented).</summary>
        private void OnMoveEntryClick(int delta)
        {
            if (_lvProgramEntries.SelectedIndices.Count == 0)
                return;
            var from = _lvProgramEntries.SelectedIndices[0];
            var to = from + delta;
            if (to < 0 || to >= _lvProgramEntries.Items.Count)
                return;
            var item = _lvProgramEntries.Items[from];
            _lvProgramEntries.Items.RemoveAt(from);
            _lvProgramEntries.Items.Insert(to, item);
            // Removing the item dropped its selection, so it is selected again; otherwise a second
            // Up or Down press would do nothing.
            item.Selected = true;
            item.EnsureVisible();
            RenumberEntryRows();
            UpdateUnreachableWarning();
        }

        private void OnNewProgramClick()
        {
            // Selecting the placeholder turns the next Save into a Create. LoadProgramEntries is
            // called directly because the index may already be 0, in which case no change event
            // fires to clear the list.
            _cmbProgram.SelectedIndex = 0;
            LoadProgramEntries();
            _txtEntryDwell.Clear();
            _lblProgramStatus.Text = "New program — add entries, then Save";
        }

        /// <summary>
        /// Renames the selected program after a prompt. It passes only a name, with null in the
        /// entries slot that Save fills, then reloads, which drops any unsaved row edits.
        /// </summary>
        private void OnRenameProgramClick()
        {
            var id = SelectedProgramId();
            if (id == null)
            {
                _lblProgramStatus.Text = "Pick a program first";
                return;
            }
            var p = _programsCache.Find(x => x.Id == id);
            using (var d = new TextPromptDialog("Rename program", p?.Name ?? ""))
            {
                // The prompt is owned by the top-level form when there is one, and by this control
                // otherwise. Cancel or an empty name leaves everything as it was.
                if (d.ShowDialog(FindForm() ?? (IWin32Window)this) != DialogResult.OK || d.Value.Length == 0)
                    return;
                try
                {
                    OpenProgramStore().Update(id, d.Value, null);
                    ReloadProgramCombo();
                    SelectProgramById(id);
                    LoadProgramEntries();
                    _lblProgramStatus.Text = "Renamed to: " + d.Value;
                }
                catch (Exception ex)
                {
                    _lblProgramStatus.Text = "Rename failed: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// After the confirm, the store delete runs. ReloadProgramCombo can no longer find the
        /// deleted id, so it selects the placeholder, and LoadProgramEntries empties the list.
        /// </summary>
        private void OnDeleteProgramClick()
        {
            var id = SelectedProgramId();
            if (id == null)
            {
                _lblProgramStatus.Text = "Pick a program first";
                return;
            }
            var p = _programsCache.Find(x => x.Id == id);
            // The name is read from the cache before the delete, so it is still there for the
            // final status text.
            var msg = "Delete program '" + (p != null ? p.Name : "") + "'? This cannot be undone.";
            if (MessageBox.Show(this, msg, "Delete program", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            try
            {
                OpenProgramStore().Delete(id);
                ReloadProgramCombo();
                LoadProgramEntries();
                _lblProgramStatus.Text = "Deleted: " + (p != null ? p.Name : "");
            }
            catch (Exception ex)
            {
                _lblProgramStatus.Text = "Delete failed: " + ex.Message;
            }
        }

        /// <summary>
        /// A program must have at least one row. The entry list is collected before any prompt, in
        /// row order from the Tag objects.
        /// </summary>
        private void OnSaveProgramClick()
        {
            if (_lvProgramEntries.Items.Count == 0)
            {
                _lblProgramStatus.Text = "Add at least one entry before saving";
                return;
            }
            var entries = new List<ProgramEntry>(_lvProgramEntries.Items.Count);
            foreach (ListViewItem item in _lvProgramEntries.Items)
                entries.Add((ProgramEntry)item.Tag);
            var id = SelectedProgramId();
            // With no program selected, Save asks for a name and creates a new program. With one
            // selected, it replaces that program's entries and keeps its name.
            if (id == null)
            {
                using (var d = new TextPromptDialog("Save program", ""))
                {
                    if (d.ShowDialog(FindForm() ?? (IWin32Window)this) != DialogResult.OK || d.Value.Length == 0)
                        return;
                    try
                    {
                        var np = OpenProgramStore().Create(d.Value, entries);
                        ReloadProgramCombo();
                        // The new id returned by Create is selected so that later saves update
                        // this program instead of creating another.
                        SelectProgramById(np.Id);
                        LoadProgramEntries();
                        _lblProgramStatus.Text = "Saved program: " + d.Value;
                    }
                    catch (Exception ex)
                    {
                        _lblProgramStatus.Text = "Save failed: " + ex.Message;
                    }
                }
            }
            else
            {
                try
                {
                    OpenProgramStore().Update(id, null, entries);
                    ReloadProgramCombo();
                    SelectProgramById(id);
                    LoadProgramEntries();
                    _lblProgramStatus.Text = "Program saved";
                }
                catch (Exception ex)
                {
                    _lblProgramStatus.Text = "Save failed: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// The selected id is captured on the UI thread and the button is disabled, so a second
        /// click can't start another run while this one works.
        /// </summary>
        private void OnPlayProgramClick()
        {
            var id = SelectedProgramId();
            if (id == null)
            {
                _lblProgramStatus.Text = "Pick a program first";
                return;
            }
            var engine = _controller != null ? _controller.AutoQEngine : null;
            if (engine == null)
            {
                _lblProgramStatus.Text = "AutoQ engine unavailable";
                return;
            }
            _btnProgramPlay.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string status;
                try
                {
                    // The program is read fresh from the store, so unsaved list edits are not what
                    // plays. A program that is no longer found becomes -1, and so does a negative
                    // engine result; both give the "no playable entries" message.
                    var p = OpenProgramStore().Get(id);
                    var n = p != null ? engine.PlayProgram(p) : -1;
                    status = n < 0
                        ? "Program has no playable entries (stations deleted?)"
                        : "Program started — " + n + " tracks queued";
                }
                catch (Exception ex)
                {
                    status = "Play failed: " + ex.Message;
                }
                // Worker threads can't touch the controls, so re-enabling the button, the status
                // text and the view refresh all go through RunOnUi. The catch above makes sure the
                // button is always re-enabled.
                RunOnUi(() =>
                {
                    _btnProgramPlay.Enabled = true;
                    _lblProgramStatus.Text = status;
                    RefreshRadioState();
                    if (_view == ViewMode.Queue)
                        ShowQueueView();
                });
            });
        }

        /// <summary>
        /// Station | [📡▾] | Mood row: the Station combo is replaced by the preset menu
        /// button.
        /// </summary>
        private Control BuildStationMoodRow()
        {
            var row1 = NewFlowRow();
            row1.Controls.Add(NewInlineLabel("Station"));
            _btnStationMenu = NewAutoButton("📡▾");
            row1.Controls.Add(_btnStationMenu);
            row1.Controls.Add(NewInlineLabel("Mood"));
            _cmbMood = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 160,
                Margin = new Padding(0, 3, 6, 3)
            };
            row1.Controls.Add(_cmbMood);
            return row1;
        }

        /// <summary>
        /// Flow | [DropDownList] on the left; Size | [text] and Stop after | [text] rows on the
        /// right, both labels on one shared label column for alignment.
        /// </summary>
        private Control BuildFlowSizeRow()
        {
            // The middle column is the only percent column. It soaks up spare width, which keeps
            // the Flow group on the left and the Size/Stop-after block on the right.
            var row = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 2)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Flow group — column 0, content-width
            var flowGroup = NewFlowRow();
            flowGroup.Margin = new Padding(0);
            flowGroup.Controls.Add(NewInlineLabel("Flow"));
            _cmbFlow = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150,
                Margin = new Padding(0, 3, 12, 3)
            };
            _cmbFlow.SelectedIndexChanged += (s2, e2) =>
            {
                // Changes made while combos or shape values are filled in by code are ignored, so
                // only a user's pick reaches the engine.
                if (_loadingCombos || _loadingShape)
                    return;
                // The engine gets the displayed flow text, and with no controller or engine the
                // call is skipped.
                _controller?.AutoQEngine?.SetRunFlow(_cmbFlow.Text);
                SetStatus("Flow: " + _cmbFlow.Text);
            };
            flowGroup.Controls.Add(_cmbFlow);
            row.Controls.Add(flowGroup, 0, 0);
            // Labeled numeric inputs: Size row + Stop-after row sharing one label column
            var shape = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0)
            };
            shape.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            shape.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            shape.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shape.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var sizeLabel = NewInlineLabel("Size");
            sizeLabel.Anchor = AnchorStyles.Right;
            sizeLabel.Margin = new Padding(0, 0, 6, 0);
            shape.Controls.Add(sizeLabel, 0, 0);
            _txtSize = new TextBox { Width = 60, Margin = new Padding(0, 3, 6, 3) };
            // Like the dwell field, the Size box allows digits and m in any position. Its text is
            // checked wherever it is read, not here.
            _txtSize.KeyPress += (s2, e) =>
            {
                // Digits plus the m suffix only — the box accepts 25 or 45m
                e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)
                    && e.KeyChar != 'm' && e.KeyChar != 'M';
            };
            _tips.SetToolTip(_txtSize, "25 = track count · 45m = minutes of music · empty = auto");
            shape.Controls.Add(_txtSize, 1, 0);
            var durLabel = NewInlineLabel("Stop after");
            durLabel.Anchor = AnchorStyles.Right;
            durLabel.Margin = new Padding(0, 0, 6, 0);
            shape.Controls.Add(durLabel, 0, 1);
            _txtDuration = new TextBox { Width = 60, Margin = new Padding(0, 3, 6, 3) };
            // Stop after allows only digits, with no m suffix, because its value is always
            // minutes.
            _txtDuration.KeyPress += (s2, e) => { e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar); };
            _txtDuration.KeyDown += (s2, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.Handled = true;
                // SuppressKeyPress keeps Enter from reaching the box as a key press. Enter and
                // focus loss both commit, and CommitDurationBox ignores the repeat when nothing
                // has changed.
                e.SuppressKeyPress = true;
                CommitDurationBox();
            };
            _txtDuration.Leave += (s2, e) => CommitDurationBox();
            _tips.SetToolTip(_txtDuration, "minutes of music, then the radio stops · empty = unlimited");
            shape.Controls.Add(_txtDuration, 1, 1);
            row.Controls.Add(shape, 2, 0);
            return row;
        }

        /// <summary>
        /// Empty text gives null with invalid false, which means unlimited. Text the parser rejects
        /// gives null with invalid true, so the caller can tell a cleared box from a bad value.
        /// </summary>
        private int? DurationMinutesOrNull(out bool invalid)
        {
            invalid = false;
            var s = (_txtDuration?.Text ?? "").Trim();
            if (s.Length == 0) return null;
            int? v;
            if (StationMenuBuilder.TryParseDurationMinutes(s, out v)) return v;
            invalid = true;   // out of range - leave the engine budget alone
            return null;
        }

        /// <summary>
        /// Budget box onto AutoQEngine.RunBudgetMinutes. Commits on Enter or focus loss.
        /// </summary>
        private void CommitDurationBox()
        {
            if (_loadingShape)
                return;
            var raw = (_txtDuration?.Text ?? "").Trim();
            if (raw == _durationCommitted)
                return;                           // unchanged - leave/Enter fires often
            var engine = _controller?.AutoQEngine;
            if (engine == null)
                return;
            int? minutes;
            bool invalid;
            minutes = DurationMinutesOrNull(out invalid);
            // Bad text is recorded as committed too. For example, typing a rejected value and
            // pressing Enter shows the error once, and the Leave that follows finds the same text
            // and does nothing.
            _durationCommitted = raw;   // commit attempted: don't re-poke the engine on the next trigger
            if (invalid)
            {
                SetStatus("Stop after must be 1-1440 minutes - unchanged");
                return;
            }
            // null clears the budget. For example, "90" sets 90 minutes, and emptying the box
            // later sets null, which means unlimited.
            engine.SetRunBudgetMinutes(minutes);
            SetStatus(minutes.HasValue
                ? "Stop after " + minutes.Value + " minutes of music played"
                : "Stop after cleared - unlimited");
        }
    }
}
