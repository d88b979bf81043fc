/*
 * Builds and drives the AutoQ Workbench window. The constructor computes the DPI scale, builds the
 * controls, wires the handlers, restores the floating geometry and loads the knobs, combos, driver
 * label and the queue view. The Queue tab's list stores each track's URL in the row's Tag, and
 * SetRows rebuilds every row from those URLs using the engine's mood data and MusicBee's tags.
 * Keys, clicks, drag-and-drop, sorting, search and Generate/Connect edit the list; Apply splices
 * it into MusicBee's queue. The _loadingCombos and _loadingShape flags keep change handlers from
 * writing back into the engine while controls are filled from code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.Core.Edges;
using ZalreRio.Core.SavedSearch;
using ZalreRio.Core.Stations;
using ZalreRio.Plugin;
using ZalreRio.REST;
using Grammar = ZalreRio.Core.SearchDsl.QualifierVocabulary;

namespace MusicBeePlugin
{
    /// <summary>
    /// The Workbench's main part: the constructor, the fields the partial files use, the Queue tab's
    /// list, filter, shape and action rows (Start/Stop runs AutoQ), the Tuning tab's mood map and
    /// knobs, the Features and Send To tabs, and the floating window's remembered geometry.
    /// </summary>
    public partial class AutoQDialog
    {
        // Kept for the MusicBee session: the floating bounds and each section's fold.
        private static Rectangle? _floatingBounds;
        /// <summary>
        /// Keyed by section name such as "behavior", with true meaning folded. Being static, it
        /// survives closing and reopening the dialog within one MusicBee session.
        /// </summary>
        private static readonly Dictionary<string, bool> _sectionStates = new Dictionary<string, bool>();

        /// <summary>
        /// Screen DPI divided by 96. At 144 DPI it is 1.5, so S(240) returns 360.
        /// </summary>
        private readonly float _scale;
        /// <summary>
        /// Each entry pairs a tuning control with the getter and setter of the value it shows. The
        /// choice form also keeps a values array next to the combo.
        /// </summary>
        private readonly List<(NumericUpDown num, Func<double> get, Action<double> set)> _tuningBindings = new List<(NumericUpDown, Func<double>, Action<double>)>();
        private readonly List<(CheckBox chk, Func<bool> get, Action<bool> set)> _tuningCheckBindings = new List<(CheckBox, Func<bool>, Action<bool>)>();
        private readonly List<(ComboBox cmb, string[] values, Func<string> get, Action<string> set)> _tuningChoiceBindings = new List<(ComboBox, string[], Func<string>, Action<string>)>();
        /// <summary>
        /// RestartColumnSizeDebounce restarts this timer, so a burst of resizes sizes the columns
        /// only once, 150 ms after the last one.
        /// </summary>
        private readonly Timer _columnDebounce = new Timer { Interval = 150 };
        private List<Program> _programsCache = new List<Program>();
        private List<Station> _entryStationsCache = new List<Station>();
        /// <summary>
        /// The URL list last taken from MusicBee's queue. Null makes the next RefreshQueueMirror
        /// rebuild the rows even when the queue is unchanged.
        /// </summary>
        private List<string> _lastMirror;
        /// <summary>
        /// Queue mirrors MusicBee's upcoming queue, Preview holds a generated result, and Builder
        /// holds the user's own list. The value picks the header text and decides whether actions
        /// jump back to the queue view.
        /// </summary>
        private ViewMode _view = ViewMode.Queue;
        /// <summary>
        /// _sizingColumns tells the width-changed handler that a width was set by code rather than
        /// by a user drag.
        /// </summary>
        private bool _loadingCombos, _loadingShape, _sizingColumns, _sortDescending;
        /// <summary>
        /// -1 means no sort yet, so the first click on any sortable column sorts ascending.
        /// </summary>
        private int _sortColumn = -1;
        /// <summary>
        /// _featureUrl is the track the Features tab shows; null means the playing track.
        /// _durationCommitted holds the duration text as LoadCombos last loaded it.
        /// </summary>
        private string _durationCommitted = "", _featureUrl;
        private MoodMapData _mapData;
        private MoodChannelEditorForm _channelEditor;
        private ComboBox _cmbProgram, _cmbEntryStation, _cmbFlow, _cmbMood;
        private ListView _lvProgramEntries, _lvSearch;
        private TextBox _txtEntryDwell, _txtSize, _txtDuration, _txtFilter, _txtSearch;
        private Button _btnProgramNew, _btnProgramRename, _btnProgramDelete, _btnProgramPlay, _btnProgramSave,
            _btnEntryAdd, _btnEntryRemove, _btnEntryUp, _btnEntryDown, _btnStationMenu, _btnStartStop;
        private Label _lblProgramStatus, _lblStatus, _lblMoodStatus, _lblSendToStatus, _lblMapNote, _lblFeatures;
        private CheckBox _chkAnchorMode, _chkHarmonicTextureAuto, _chkDynamicsAuto;
        private NumericUpDown _numHarmonicTexture, _numDynamics;
        private TrackBar _trkTightness;
        private ContextMenuStrip _mnuTunings;

        /// <summary>Raised by the dock toggle and the floating Close: true asks the host to dock the Workbench, false to float it.</summary>
        public event Action<bool> RelocateRequested;

        /// <summary>
        /// Order matters here. _scale must be set before any control is built, because S()
        /// multiplies by it. The handlers are wired after InitializeComponents because they
        /// reference the controls it creates.
        /// </summary>
        public AutoQDialog(HubController controller, IMusicBeeApi mbApi)
        {
            // Only the controller is required. A null mbApi is tolerated: FileTag and the duration
            // cell use ?. and fall back to empty text.
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _mbApi = mbApi;
            // Mono's WinForms has no Control.DeviceDpi: the screen's Graphics DPI gives the scale.
            using (Graphics g = CreateGraphics()) _scale = g.DpiX / 96f;
            // The tick stops the timer first, so each burst of resizes produces exactly one
            // SizeQueueColumns call.
            _columnDebounce.Tick += (s, e) => { _columnDebounce.Stop(); SizeQueueColumns(); };
            InitializeComponents();
            // Delete removes the selected rows, and Ctrl+A selects every row.
            _listView.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete) RemoveSelectedRows();
                else if (e.Control && e.KeyCode == Keys.A) foreach (ListViewItem item in _listView.Items) item.Selected = true;
            };
            // Index 0 is the "(none)" entry LoadCombos adds first, so choosing it passes null and
            // clears the target mood. The _loadingCombos guard skips changes made while the combo
            // is filled from code.
            _cmbMood.SelectedIndexChanged += (s, e) =>
            {
                if (_loadingCombos) return;
                Engine.SetMood(_cmbMood.SelectedIndex > 0 ? _cmbMood.Text : null);
                SetStatus("Mood: " + _cmbMood.Text);
                RefreshRadioState();
            };
            _btnStationMenu.Click += (s, e) =>
            {
                IReadOnlyList<Station> stations;
                // The station list is read on every click. A store failure shows an empty menu
                // instead of throwing from the click handler.
                try { stations = OpenStationStore().List(); } catch (Exception) { stations = new List<Station>(); }
                StationMenuBuilder.Fill(_mnuStations, stations, PlayStation, SaveStationAs);
                _mnuStations.Show(_btnStationMenu, new Point(0, _btnStationMenu.Height));
            };
            // The mood map and the Features text are refreshed only when their tab is brought
            // forward, not on every engine change.
            _tabs.SelectedIndexChanged += (s, e) =>
            {
                if (_tabs.SelectedTab == _tabMood) RefreshMap();
                else if (_tabs.SelectedTab == _tabChannels) RefreshChannelsTab();
            };
            // The three timers are disposed together with the form.
            Disposed += (s, e) =>
            {
                _radioTimer.Dispose();
                _queueMirrorTimer.Dispose();
                _columnDebounce.Dispose();
            };
            // Centres over MusicBee when there is no remembered geometry or it no longer falls on
            // any screen.
            if (!TryRestoreBounds()) CenterOverMusicBee();
            PopulateBehavior();
            LoadCombos();
            RefreshRadioState();
            ShowQueueView();
        }

        /// <summary>
        /// Read through the controller on every use; no engine reference is cached in the dialog.
        /// </summary>
        private AutoQEngine Engine => _controller.AutoQEngine;

        /// <summary>
        /// Rounds the scaled pixel value. For example, S(200) at a 1.25 scale gives 250.
        /// </summary>
        private int S(int value) => (int)Math.Round(value * _scale);

        /// <summary>
        /// Does nothing once the form is disposed. From a worker thread it queues the action with
        /// BeginInvoke and does not wait; on the UI thread it runs the action at once.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        private void SetStatus(string text) => _lblStatus.Text = text;

        /// <summary>
        /// The Tuning and Send To tabs show one shared status message.
        /// </summary>
        private void SetMoodStatusText(string text) => _lblMoodStatus.Text = _lblSendToStatus.Text = text;

        private string StationDataFolder() => Engine.DataFolder;

        private void SaveBounds()
        {
            // Only a normal window's bounds are remembered, so minimized or maximized geometry is
            // never restored.
            if (WindowState == FormWindowState.Normal) _floatingBounds = Bounds;
        }

        private bool TryRestoreBounds()
        {
            // Fails when nothing is remembered or when the rectangle touches no screen's working
            // area, for example after a monitor is removed.
            if (!(_floatingBounds is Rectangle r) || !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) return false;
            Bounds = r;
            return true;
        }

        /// <summary>
        /// The fallback applies only to a section whose fold was never saved this session.
        /// </summary>
        private static bool ReadSectionCollapsed(string key, bool fallback) => _sectionStates.TryGetValue(key, out bool v) ? v : fallback;

        private static void SaveSectionCollapsed(string key, bool collapsed) => _sectionStates[key] = collapsed;

        private void ApplySetupCollapsed(bool collapsed)
        {
            _setupBody.Visible = !collapsed;
            // PerformLayout reflows the Queue tab so the space of the hidden setup body is
            // reclaimed at once.
            _tabQueue.PerformLayout();
        }

        // Buttons and input fields take the skin's colours; everything else inherits the form's.
        private void ThemeControlTree(Control root, Color bg, Color fg, Color surface, Color border, Color btnBg, Color btnFg)
        {
            // Recurses into every child control, including containers that keep the form's colours
            // themselves, so nested buttons and inputs are themed too.
            foreach (Control c in root.Controls)
            {
                if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = border;
                    b.BackColor = btnBg;
                    b.ForeColor = btnFg;
                }
                else if (c is TextBoxBase || c is ComboBox || c is ListView || c is NumericUpDown)
                {
                    c.BackColor = surface;
                    c.ForeColor = fg;
                }
                ThemeControlTree(c, bg, fg, surface, border, btnBg, btnFg);
            }
        }

        private void DrawTabHeader(DrawItemEventArgs e, Color bg, Color surface, Color selFg, Color unselFg)
        {
            // Owner-drawn tab header: the selected tab is filled with the surface colour and the
            // others with the background colour.
            bool selected = e.Index == _tabs.SelectedIndex;
            using (var brush = new SolidBrush(selected ? surface : bg)) e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, _tabs.TabPages[e.Index].Text, Font, e.Bounds, selected ? selFg : unselFg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // ── Queue tab: modes and the main list ──

        private void SetWorkbenchMode(bool builder)
        {
            // Leaving builder mode resets the view to Queue and reloads the mirror, which replaces
            // the rows. Entering builder mode keeps the current rows.
            _view = builder ? ViewMode.Builder : ViewMode.Queue;
            UpdateModeToggle(builder);
            if (!builder) ShowQueueView();
        }

        private void UpdateModeToggle(bool builder)
        {
            // The active mode's button gets the thicker border, and the split's second panel is
            // shown only in builder mode.
            _btnModeMirror.FlatAppearance.BorderSize = builder ? 1 : 3;
            _btnModeBuilder.FlatAppearance.BorderSize = builder ? 3 : 1;
            _lblModeHeader.Text = builder ? "Queue Builder" : "Next Up Queue";
            _builderSplit.Panel2Collapsed = !builder;
            UpdateViewHeader();
        }

        private void UpdateViewHeader()
        {
            _lblViewHeader.Text = _view == ViewMode.Queue ? "MusicBee's upcoming queue"
                : _view == ViewMode.Preview ? "Preview: Apply queues it next" : "Your list: Apply queues it next";
        }

        private void ShowQueueView()
        {
            _view = ViewMode.Queue;
            UpdateViewHeader();
            // Clearing the remembered mirror forces a rebuild, which drops any edits made to the
            // list.
            _lastMirror = null;
            RefreshQueueMirror();
        }

        // The list follows MusicBee's queue when the queue changes; edits made since stay until then.
        private void RefreshQueueMirror()
        {
            // Takes at most 200 upcoming URLs. An identical sequence returns early without
            // touching the rows, so user edits survive until MusicBee's queue really changes.
            var urls = Engine.GetQueueAheadUrls(200);
            if (_lastMirror != null && urls.SequenceEqual(_lastMirror)) return;
            _lastMirror = urls;
            SetRows(urls);
        }

        private List<string> ListUrls() => _listView.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();

        private void SetRows(IEnumerable<string> urls)
        {
            // Channels are fetched once per rebuild, not once per row.
            var channels = Engine.GetMoodChannels();
            _listView.BeginUpdate();
            _listView.Items.Clear();
            foreach (var url in urls)
            {
                var va = Engine.ScannedVaOrNull(url);
                var mood = Engine.GetTrackMoodData(url);
                // The mix cell is the Camelot code followed by the BPM rounded to a whole number
                // when it is positive. For example, "8A" with 127.6 gives "8A · 128 bpm".
                string mix = mood == null ? "" : (mood["camelot"] as string ?? "") + (mood["bpm"] is double bpm && bpm > 0 ? " · " + bpm.ToString("0") + " bpm" : "");
                var item = new ListViewItem("") { Tag = url };
                item.SubItems.Add(FileTag(url, MetaDataType.TrackTitle));
                item.SubItems.Add(FileTag(url, MetaDataType.Artist));
                item.SubItems.Add(FileTag(url, MetaDataType.Album));
                item.SubItems.Add(FileTag(url, MetaDataType.Genre));
                // The nearest channel is found by squared distance in valence and arousal. For a
                // track at (0.6, 0.2), a channel at (0.5, 0.5) scores 0.10 and one at (0.8, 0.1)
                // scores 0.05, so the second is named.
                item.SubItems.Add(va.HasValue && channels.Count > 0
                    ? channels.OrderBy(c => Math.Pow(c.Valence - va.Value.Valence, 2) + Math.Pow(c.Arousal - va.Value.Arousal, 2)).First().Name : "");
                item.SubItems.Add(_mbApi?.Library_GetFileProperty(url, FilePropertyType.Duration) ?? "");
                item.SubItems.Add(mix);
                // The last column is the remove cell that ListView_MouseClick hit-tests by x
                // position. Column 0 stays empty until RenumberRows fills it.
                item.SubItems.Add("✕");
                _listView.Items.Add(item);
            }
            RenumberRows();
            _listView.EndUpdate();
            // Automatic sizing stops once the user has dragged a column width.
            if (!_manualColumns) SizeQueueColumns();
        }

        private string FileTag(string url, MetaDataType field) => _mbApi?.Library_GetFileTag(url, field) ?? "";

        private void RenumberRows()
        {
            for (int i = 0; i < _listView.Items.Count; i++) _listView.Items[i].Text = (i + 1).ToString();
            // The empty-list guide shows only when there are no rows.
            _lblEmptyGuide.Visible = _listView.Items.Count == 0;
        }

        private void RemoveSelectedRows()
        {
            // Removes from the highest index down so earlier removals do not shift the rows still
            // to go. For example, with rows 1 and 3 selected, row 3 is removed before row 1.
            foreach (int i in _listView.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList()) _listView.Items.RemoveAt(i);
            RenumberRows();
        }

        private void ListView_MouseClick(object sender, MouseEventArgs e)
        {
            var hit = _listView.HitTest(e.Location);
            if (e.Button != MouseButtons.Left || hit.Item == null) return;
            // removeLeft is the summed width of every column before the last. A left click at or
            // right of that x inside a row removes that row.
            int removeLeft = _listView.Columns.Cast<ColumnHeader>().Take(_listView.Columns.Count - 1).Sum(c => c.Width);
            if (e.X < removeLeft) return;
            _listView.Items.Remove(hit.Item);
            RenumberRows();
        }

        // A double-clicked row shows its features on the Features tab.
        private void ListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var item = _listView.HitTest(e.Location).Item;
            if (item == null) return;
            _featureUrl = (string)item.Tag;
            _tabs.SelectedTab = _tabChannels;
            RefreshChannelsTab();
        }

        private void ListView_DragDrop(object sender, DragEventArgs e)
        {
            var pt = _listView.PointToClient(new Point(e.X, e.Y));
            var target = _listView.GetItemAt(pt.X, pt.Y);
            var moving = _listView.SelectedItems.Cast<ListViewItem>().OrderBy(i => i.Index).ToList();
            // Dropping the selection onto one of its own rows does nothing.
            if (moving.Count == 0 || moving.Contains(target)) return;
            foreach (var item in moving) _listView.Items.Remove(item);
            // The target's index is read after the moved rows are removed, and the rows go in
            // before the target; with no target they are appended. For example, moving A and B
            // onto D in A B C D leaves C D, D is at 1, and the result is C A B D.
            int at = target == null ? _listView.Items.Count : target.Index;
            foreach (var item in moving) _listView.Items.Insert(at++, item);
            RenumberRows();
        }

        private void ListView_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            // Only user drags set _manualColumns; widths set by SizeQueueColumns are filtered out
            // by _sizingColumns.
            if (!_sizingColumns) _manualColumns = true;
        }

        private void RestartColumnSizeDebounce()
        {
            if (_manualColumns) return;
            _columnDebounce.Stop();
            _columnDebounce.Start();
        }

        // Title, Artist and Album share what the fixed columns leave (4 : 3 : 3).
        private void SizeQueueColumns()
        {
            var cols = _listView.Columns;
            // The fixed columns are the number, genre, mood, duration, mix and remove columns.
            // Title, artist and album share what is left.
            int fixedWidth = cols[0].Width + cols[4].Width + cols[5].Width + cols[6].Width + cols[7].Width + cols[8].Width;
            // The shared width never drops below S(240), even in a narrow window. For example,
            // 1000 free pixels split into 400, 300 and 300, and integer division turns 999 into
            // 399, 299 and 299.
            int free = Math.Max(S(240), _listView.ClientSize.Width - fixedWidth - S(4));
            _sizingColumns = true;
            try
            {
                cols[1].Width = free * 4 / 10;
                cols[2].Width = free * 3 / 10;
                cols[3].Width = free * 3 / 10;
            }
            finally { _sizingColumns = false; }
        }

        private void SortMainList(int column)
        {
            // The number and remove columns are not sortable.
            if (column == 0 || column == _listView.Columns.Count - 1) return;
            // Clicking the same column again flips the direction; a different column starts
            // ascending.
            _sortDescending = column == _sortColumn && !_sortDescending;
            _sortColumn = column;
            // Sorts by cell text, case-insensitive in the current culture, so numeric-looking
            // cells such as durations compare as strings. Rows are renumbered afterwards.
            var rows = _listView.Items.Cast<ListViewItem>().OrderBy(i => i.SubItems[column].Text, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (_sortDescending) rows.Reverse();
            _listView.BeginUpdate();
            _listView.Items.Clear();
            _listView.Items.AddRange(rows.ToArray());
            RenumberRows();
            _listView.EndUpdate();
        }

        // ── Queue tab: builder search, filter, shape and action rows ──

        private TableLayoutPanel BuildBuilderSearchPanel()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var row = NewFlowRow();
            row.Controls.Add(NewInlineLabel("Search"));
            _txtSearch = new TextBox { Width = S(360), Margin = new Padding(0, 3, 6, 3) };
            DslAutocomplete.Attach(_txtSearch, Grammar.All, _mbApi);
            var find = NewAutoButton("Find");
            var compose = NewAutoButton("…");
            var add = NewAutoButton("Add selected");
            find.Click += (s, e) => RunBuilderSearch();
            // The composer writes its result back into the search box and runs the search straight
            // away.
            compose.Click += (s, e) => new FilterComposerForm(_txtSearch.Text, Grammar.All, _mbApi, t => { _txtSearch.Text = t; RunBuilderSearch(); }).Show(this);
            add.Click += (s, e) => AddSearchSelection();
            // SuppressKeyPress keeps the Enter key from being processed further by the text box.
            _txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunBuilderSearch(); } };
            row.Controls.AddRange(new Control[] { _txtSearch, find, compose, add });
            panel.Controls.Add(row, 0, 0);
            _lvSearch = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.FixedSingle };
            _lvSearch.Columns.Add("Title", S(260));
            _lvSearch.Columns.Add("Artist", S(200));
            _lvSearch.Columns.Add("Album", S(200));
            _lvSearch.MouseDoubleClick += (s, e) => AddSearchSelection();
            panel.Controls.Add(_lvSearch, 0, 1);
            _tips.SetToolTip(_txtSearch, "Search the library (search language, e.g. artist:\"Miles Davis\" genre:jazz); double-click a result to add it");
            return panel;
        }

        private void RunBuilderSearch()
        {
            try
            {
                // Evaluates the box text as an unsaved search, capped at 200 matches. If Evaluate
                // throws, the status shows the message and the previous results stay in place.
                var result = new SavedSearchEvaluator(new MbLibrarySource(_mbApi), _controller.Settings.Search)
                    .Evaluate(new SavedSearch { Query = _txtSearch.Text }, 200);
                _lvSearch.BeginUpdate();
                _lvSearch.Items.Clear();
                foreach (var url in result.MatchedUrls)
                    _lvSearch.Items.Add(new ListViewItem(new[] { FileTag(url, MetaDataType.TrackTitle), FileTag(url, MetaDataType.Artist), FileTag(url, MetaDataType.Album) }) { Tag = url });
                _lvSearch.EndUpdate();
                SetStatus(result.MatchedUrls.Count + " found");
            }
            catch (Exception ex) { SetStatus("Search: " + ex.Message); }
        }

        private void AddSearchSelection()
        {
            var urls = ListUrls();
            // Selected results are appended after the current rows and the whole list is rebuilt
            // through SetRows. A URL already in the list is added again.
            urls.AddRange(_lvSearch.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag));
            SetRows(urls);
        }

        private Control BuildFilterRow()
        {
            var row = NewFlowRow();
            row.Controls.Add(NewInlineLabel("Player Filters"));
            // Starts from the live settings' filter, or empty when there are no live settings.
            _txtFilter = new TextBox { Width = S(380), Margin = new Padding(0, 3, 6, 3), Text = LiveAutoQ?.Filter ?? "" };
            DslAutocomplete.Attach(_txtFilter, Grammar.All, _mbApi);
            var compose = NewAutoButton("…");
            compose.Click += (s, e) => new FilterComposerForm(_txtFilter.Text, Grammar.All, _mbApi, t => _txtFilter.Text = t).Show(this);
            _btnFilterSave = NewIconButton(null, "Save the filter");
            _btnFilterSave.Click += (s, e) => SaveFilter();
            row.Controls.AddRange(new Control[] { _txtFilter, compose, _btnFilterSave });
            _tips.SetToolTip(_txtFilter, "Which tracks AutoQ may pick, in the search language; empty = the whole library");
            _tips.SetToolTip(compose, "Open the Filter Composer");
            return row;
        }

        private void SaveFilter()
        {
            // The filter text must parse before anything is stored. On failure the settings stay
            // unchanged and the status shows the parse error.
            if (!CandidateFilter.TryParse(_txtFilter.Text, out _, out string error))
            {
                SetStatus("Filter not saved: " + error);
                return;
            }
            // The trimmed text is stored and then persisted; an empty result reports "Filter
            // cleared".
            LiveAutoQ.Filter = _txtFilter.Text.Trim();
            _controller.SaveSettings();
            SetStatus(LiveAutoQ.Filter.Length == 0 ? "Filter cleared" : "Filter saved");
        }

        private Control BuildShapeRow()
        {
            var row = NewFlowRow();
            row.Controls.Add(NewInlineLabel("Tightness"));
            _trkTightness = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = S(200), AutoSize = false, Height = S(30) };
            _trkTightness.ValueChanged += (s, e) =>
            {
                if (_loadingShape) return;
                // Maps the 0 to 100 slider onto 0.0 to 1.0, so 35 becomes 0.35. LoadCombos
                // reverses this with Math.Round(tightness * 100).
                Engine.SetRunTightness(_trkTightness.Value / 100.0);
                SetStatus("Tightness: " + _trkTightness.Value + "%");
            };
            _tips.SetToolTip(_trkTightness, "How close the run stays to its centre: loose roams, tight hugs the seeds or mood");
            _btnSaveStation = NewIconButton(null, "Save the current run as a station");
            _btnSaveStation.Click += (s, e) => SaveStationAs();
            row.Controls.AddRange(new Control[] { _trkTightness, _btnSaveStation });
            return row;
        }

        private Control BuildActionRow()
        {
            var row = NewFlowRow();
            _btnStartStop = NewAutoButton("▶ Start");
            _btnFillNow = NewAutoButton("Fill now");
            _btnGenerate = NewAutoButton("Generate");
            _btnConnect = NewAutoButton("Connect");
            _btnApply = NewAutoButton("Apply");
            var clear = NewAutoButton("Clear");
            _lblStatus = new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
            _btnStartStop.Click += (s, e) => ToggleRun();
            // Refreshes the vibe list before filling, then always returns to the queue view so the
            // new tracks are visible.
            _btnFillNow.Click += (s, e) => Act(() => { Engine.RefreshVibeList(); return Engine.FillNow(0) + " tracks queued"; }, true);
            _btnGenerate.Click += (s, e) => Generate(false);
            _btnConnect.Click += (s, e) => Generate(true);
            _btnApply.Click += (s, e) => Act(() =>
            {
                // Sends the list's URLs into MusicBee's queue ahead. An outcome with an error code
                // shows its message instead of the count.
                var outcome = Engine.SpliceQueueAhead(ListUrls(), true);
                return outcome.ErrorCode != null ? outcome.ErrorMessage : "Applied: " + outcome.Queued + " tracks queued next";
            }, _view != ViewMode.Builder);
            clear.Click += (s, e) => { _listView.Items.Clear(); RenumberRows(); };
            _tips.SetToolTip(_btnStartStop, "ON-AIR: AutoQ keeps the queue topped up as you listen");
            row.Controls.AddRange(new Control[] { _btnStartStop, _btnFillNow, _btnGenerate, _btnConnect, _btnApply, clear, _lblStatus });
            return row;
        }

        /// <summary>
        /// The status shows the job's returned text or the exception message. The driver label is
        /// refreshed in both cases before the view may switch to the queue.
        /// </summary>
        private void Act(Func<string> job, bool showQueue)
        {
            try { SetStatus(job()); }
            catch (Exception ex) { SetStatus(ex.Message); }
            RefreshRadioState();
            if (showQueue) ShowQueueView();
        }

        private void ToggleRun()
        {
            Act(() =>
            {
                // A run counts as going when the mode is not Off or the radio is active; either
                // one makes the button stop it.
                if (Engine.Mode != AutoQMode.Off || Engine.IsRadioActive)
                {
                    Engine.StopRadio();
                    return "AutoQ stopped";
                }
                return "AutoQ started: " + Engine.StartRadio(RadioStartMode.Continue) + " tracks queued";
            }, _view == ViewMode.Queue);
        }

        // Generate: more like the list's last 1-3 tracks, added below them. Connect: a journey through the list's 2-3 tracks.
        private void Generate(bool connect)
        {
            var urls = ListUrls();
            // Accepts a track count or a duration, for example 25 or 45m. With no count the
            // default is 25 tracks.
            if (!TryParseDwell(_txtSize.Text, out int? tracks, out int? minutes))
            {
                SetStatus("Size must be a number, e.g. 25 or 45m");
                return;
            }
            // Connect asks QueueConnect whether the list's size suits a journey. Generate only
            // needs at least one track.
            string shape = connect ? QueueConnect.ShapeError(urls.Count) : urls.Count == 0 ? "Add tracks to the list first" : null;
            if (shape != null)
            {
                SetStatus(shape);
                return;
            }
            // Generate seeds from the last three rows at most; with 5 rows it skips 2. It also
            // passes the whole list. Connect uses every row.
            var made = connect
                ? Engine.GenerateJourney(urls, Engine.Radio.Flow, tracks ?? 25, minutes)
                : Engine.GenerateFromSeeds(urls.Skip(Math.Max(0, urls.Count - 3)).ToList(), Engine.Radio.Flow, tracks ?? 25, minutes, urls);
            if (made.Count == 0)
            {
                SetStatus("No tracks: the list's tracks have no mood data");
                return;
            }
            // A queue mirror becomes a Preview. In builder mode the view stays Builder.
            if (_view == ViewMode.Queue) _view = ViewMode.Preview;
            UpdateViewHeader();
            // Connect replaces the rows with the journey, while Generate appends the new tracks
            // after the existing rows.
            SetRows(connect ? made.Select(t => t.Url) : urls.Concat(made.Select(t => t.Url)));
            SetStatus((connect ? "Journey: " : "Generated: ") + made.Count + " tracks");
        }

        /// <summary>The driver label, the Start/Stop button and the combos follow the engine (polled).</summary>
        private void RefreshRadioState()
        {
            var engine = Engine;
            bool on = engine.Mode != AutoQMode.Off || engine.IsRadioActive;
            _btnStartStop.Text = on ? "■ Stop" : "▶ Start";
            // The label reads "Driving: AutoQ (" then the radio source or the mode, the flow name
            // and the target mood if any. When no run is going it shows TrueShuffle or Off
            // depending on the shuffle setting.
            _lblDriver.Text = "Driving: " + (on
                ? "AutoQ (" + (engine.IsRadioActive ? engine.Radio.Source.ToString() : engine.Mode.ToString()) + " · " + engine.Radio.Flow.Name
                  + (engine.TargetMood != null ? " · " + engine.TargetMood.Name : "") + ")"
                : _controller.Settings.Shuffle?.Enabled == true ? "TrueShuffle" : "Off");
        }

        private void LoadCombos()
        {
            var engine = Engine;
            // Both flags stay set while the controls are filled, so their change handlers do not
            // push the same values back into the engine.
            _loadingCombos = _loadingShape = true;
            try
            {
                _cmbFlow.Items.Clear();
                _cmbFlow.Items.AddRange(engine.GetFlowNames().ToArray<object>());
                _cmbFlow.SelectedItem = engine.Radio.Flow.Name;
                _cmbMood.Items.Clear();
                _cmbMood.Items.Add("(none)");
                foreach (var c in engine.GetMoodChannels()) _cmbMood.Items.Add(c.Name);
                // When the target mood's name is no longer among the channels, IndexOf returns -1
                // and Math.Max selects "(none)".
                int mood = engine.TargetMood == null ? 0 : _cmbMood.Items.IndexOf(engine.TargetMood.Name);
                _cmbMood.SelectedIndex = Math.Max(0, mood);
                _trkTightness.Value = (int)Math.Round(engine.Radio.Tightness * 100);
                // The duration box shows whole minutes, or stays empty when the run has no budget.
                _txtDuration.Text = _durationCommitted = engine.RunBudgetMinutes?.ToString("0") ?? "";
            }
            finally { _loadingCombos = _loadingShape = false; }
        }

        private void PlayStation(Station station)
        {
            Act(() => "Station " + station.Name + ": " + Engine.PlayStation(station) + " tracks queued", _view == ViewMode.Queue);
            // Reloads the combos and tightness so they show the engine's state after the station
            // starts.
            LoadCombos();
        }

        private void SaveStationAs()
        {
            using (var dlg = new TextPromptDialog("Save station", ""))
            {
                // Cancel or an empty name saves nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
                // Uses the running run's seeds when there are any, otherwise the first three rows
                // of the list.
                var seeds = Engine.Radio.SeedUrls.Count > 0 ? Engine.Radio.SeedUrls.ToList() : ListUrls().Take(3).ToList();
                try
                {
                    // A store that returns null is reported as "Station not saved"; an exception
                    // is reported with its message.
                    var station = OpenStationStore().Create(dlg.Value, Engine.RecipeFromRun(seeds));
                    SetStatus(station == null ? "Station not saved" : "Saved station: " + station.Name);
                }
                catch (Exception ex) { SetStatus("Station save failed: " + ex.Message); }
            }
        }

        // ── Tuning tab: the mood map and the knobs ──

        private void BuildMoodTab()
        {
            // Map on the left half, knobs on the right half.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _tabMood.Controls.Add(root);

            var map = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            map.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            map.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            map.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var mapBar = NewFlowRow();
            _chkAnchorMode = new CheckBox { Text = "Anchor mode", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
            _tips.SetToolTip(_chkAnchorMode, "On: a click on the map aims the running AutoQ at that mood point. Off: a click picks the nearest channel");
            var edit = NewAutoButton("Edit channels…");
            edit.Click += (s, e) => OpenChannelEditor();
            mapBar.Controls.AddRange(new Control[] { _chkAnchorMode, edit });
            _plot = new MoodChannelPlot { Dock = DockStyle.Fill, MinimumSize = new Size(S(200), S(200)) };
            _plot.PointClicked += OnMapClicked;
            _lblMapNote = new Label { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            map.Controls.Add(mapBar, 0, 0);
            map.Controls.Add(_plot, 0, 1);
            map.Controls.Add(_lblMapNote, 0, 2);
            root.Controls.Add(map, 0, 0);

            var knobs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            knobs.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            knobs.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var bar = NewFlowRow();
            var save = NewAutoButton("Save");
            var reset = NewAutoButton("Reset…");
            var tunings = NewAutoButton("Tunings ▾");
            _mnuTunings = new ContextMenuStrip();
            save.Click += (s, e) => SaveBehavior();
            reset.Click += (s, e) => ResetTuningToDefaults();
            tunings.Click += (s, e) => ShowTuningsMenu(tunings);
            _lblMoodStatus = new Label { AutoSize = true, Margin = new Padding(4, 8, 0, 0) };
            bar.Controls.AddRange(new Control[] { save, reset, tunings, _lblMoodStatus });
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var sections = new[]
            {
                Foldable("behavior", "Behavior Tuning", BuildBehaviorGroup()),
                Foldable("harmonic", "Harmonic && Dynamics", BuildHarmonicDynamicsGroup()),
                Foldable("scoring", "Scoring Weights", BuildScoringGroup()),
                Foldable("reactions", "Reaction && Influence Scores", BuildReactionScoreGroup()),
                Foldable("normalization", "Normalization Ranges", BuildNormalizationGroup()),
            };
            for (int i = sections.Length - 1; i >= 0; i--) scroll.Controls.Add(sections[i]);   // docked top: last added is uppermost
            knobs.Controls.Add(bar, 0, 0);
            knobs.Controls.Add(scroll, 0, 1);
            root.Controls.Add(knobs, 1, 0);
        }

        private void RefreshMap()
        {
            // If the map cannot be fetched, the data is cleared and the note explains why, and the
            // plot is left as it was.
            try { _mapData = Engine.GetMoodMap(); }
            catch (Exception ex)
            {
                _mapData = null;
                SetMapNote("Mood map unavailable: " + ex.Message);
                return;
            }
            UpdatePlot(Engine.GetMoodChannels());
            // In anchor mode the note keeps showing the anchor text rather than the coverage line.
            if (!_chkAnchorMode.Checked) SetMapNote(MapNoteWithEdges(_mapData));
        }

        private void UpdatePlot(IReadOnlyList<MoodChannel> channels)
        {
            var engine = Engine;
            // The reticle is the running radio's centre, otherwise the target mood's point,
            // otherwise none.
            var reticle = engine.IsRadioActive ? engine.Radio.Center
                : engine.TargetMood != null ? (engine.TargetMood.Valence, engine.TargetMood.Arousal) : ((double, double)?)null;
            var playing = engine.NowPlayingUrl();
            // The playing track is plotted only when something is playing and the engine has a
            // scanned valence and arousal for it.
            _plot.SetData(_mapData, channels, reticle, string.IsNullOrEmpty(playing) ? null : engine.ScannedVaOrNull(playing));
        }

        private void SetMapNote(string text) => _lblMapNote.Text = text;

        private string MapNoteWithEdges(MoodMapData map) =>
            map.Count + " of " + map.LibraryCount + " tracks on the map · " + EdgeCoverageNote.For(Engine.EdgeCoverage(), LiveAutoQ?.DisableEdgeTransitions == true);

        private void OnMapClicked(double valence, double arousal)
        {
            var engine = Engine;
            if (_chkAnchorMode.Checked)
            {
                // In anchor mode only an active radio is steered; otherwise the note asks the user
                // to start AutoQ.
                if (engine.IsRadioActive) engine.Radio.AimAt((valence, arousal));
                SetMapNote("Anchor: valence " + valence.ToString("0.00") + ", arousal " + arousal.ToString("0.00")
                    + (engine.IsRadioActive ? "" : " (start AutoQ to steer it)"));
                UpdatePlot(engine.GetMoodChannels());
                return;
            }
            var channels = engine.GetMoodChannels();
            if (channels.Count == 0) return;
            // Outside anchor mode the click selects the nearest channel by squared valence/arousal
            // distance. An open channel editor is moved to the same channel.
            int nearest = Enumerable.Range(0, channels.Count)
                .OrderBy(i => Math.Pow(channels[i].Valence - valence, 2) + Math.Pow(channels[i].Arousal - arousal, 2)).First();
            _plot.SelectedChannel = nearest;
            if (_channelEditor != null && !_channelEditor.IsDisposed) _channelEditor.SelectChannel(nearest);
        }

        private void OpenChannelEditor()
        {
            // Only one editor is kept; a second request brings the open one to the front.
            if (_channelEditor != null && !_channelEditor.IsDisposed)
            {
                _channelEditor.Activate();
                return;
            }
            var engine = Engine;
            _channelEditor = new MoodChannelEditorForm(
                () => engine.GetMoodChannels(),
                channels =>
                {
                    // An empty channel list is stored as null rather than as an empty list. The
                    // settings are then saved, the engine is told, and the combos and map are
                    // reloaded.
                    LiveAutoQ.MoodChannels = channels.Count > 0 ? channels.ToList() : null;
                    _controller.SaveSettings();
                    engine.OnChannelsChanged();
                    LoadCombos();
                    RefreshMap();
                    // The returned text reports how many channels were saved.
                    return "Saved " + channels.Count + " channels";
                },
                UpdatePlot,
                i => _plot.SelectedChannel = i,
                _mbApi);
            _channelEditor.Show(this);
        }

        private void LoadTuning(string name)
        {
            try
            {
                // Fails the same way when there are no live settings or no tuning of that name.
                if (LiveAutoQ == null || !OpenTuningStore().ApplyTo(name, LiveAutoQ))
                {
                    SetMoodStatusText("Tuning '" + name + "' not found");
                    return;
                }
                // The settings are saved before the loaded tuning is applied to the active run,
                // and the knobs are then repopulated to show it.
                _controller.SaveSettings();
                Engine.ApplyTuningToActiveRun();
                PopulateBehavior();
                SetMoodStatusText("Tuning '" + name + "' loaded");
            }
            catch (Exception ex) { SetMoodStatusText("Tuning load failed: " + ex.Message); }
        }

        private void DeleteTuning(string name)
        {
            // Only the stored tuning is removed after confirmation; the live values stay
            // untouched.
            if (MessageBox.Show(this, "Delete the saved tuning '" + name + "'? Your live knobs stay as they are.", "Delete tuning",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            try { SetMoodStatusText(OpenTuningStore().Delete(name) ? "Tuning '" + name + "' deleted" : "Tuning '" + name + "' not deleted"); }
            catch (Exception ex) { SetMoodStatusText("Tuning delete failed: " + ex.Message); }
        }

        // ── Features tab: the shown track's features, its key on the Camelot wheel, the library's coverage ──

        private void BuildChannelsTab()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var playing = NewAutoButton("Show the playing track");
            // Clearing _featureUrl makes the tab follow the playing track again.
            playing.Click += (s, e) => { _featureUrl = null; RefreshChannelsTab(); };
            root.Controls.Add(playing, 0, 0);
            _wheel = new CamelotWheel { Dock = DockStyle.Fill, MinimumSize = new Size(S(200), S(200)) };
            _lblFeatures = new Label { Dock = DockStyle.Fill, Padding = new Padding(S(8)) };
            root.Controls.Add(_wheel, 0, 1);
            root.Controls.Add(_lblFeatures, 1, 1);
            _tabChannels.Controls.Add(root);
        }

        private void RefreshChannelsTab()
        {
            var engine = Engine;
            // A row picked by double-click wins over the playing track.
            string url = _featureUrl ?? engine.NowPlayingUrl();
            var data = string.IsNullOrEmpty(url) ? null : engine.GetTrackMoodData(url);
            var lines = new List<string>();
            if (string.IsNullOrEmpty(url)) lines.Add("Nothing is playing. Double-click a row on the Queue tab to see its features.");
            else
            {
                var (title, artist) = engine.GetTrackDisplay(url);
                lines.Add(title + " · " + artist);
                if (data == null) lines.Add("No mood data for this track.");
                else lines.AddRange(data.Select(kv => kv.Key + ": " + kv.Value));
            }
            // The cache stats' third value is not shown here.
            var (total, full, _) = engine.GetCacheStats();
            lines.Add("");
            lines.Add("Mood data: " + total + " tracks, " + full + " with measured features");
            // P0 prints each coverage fraction as a whole percentage, so 0.823 shows as about 82 %
            // in the current culture.
            lines.Add("Library coverage: chroma " + engine.Hpcp12Coverage.ToString("P0") + " · dynamic complexity "
                + engine.DynamicComplexityCoverage.ToString("P0") + " · loudness " + engine.AverageLoudnessCoverage.ToString("P0"));
            lines.Add(EdgeCoverageNote.For(engine.EdgeCoverage(), LiveAutoQ?.DisableEdgeTransitions == true));
            _lblFeatures.Text = string.Join(Environment.NewLine, lines);
            // The wheel takes the "camelot" entry as its code, or null when the track has no mood
            // data.
            _wheel.Code = data?["camelot"] as string;
        }

        // ── Send To tab: how tracks sent to AutoQ (POST /autoq/send) steer it ──

        private void BuildSendToTab()
        {
            var builder = new KnobGroup(this, "Send To");
            var s = LiveAutoQ;
            // Without live settings the tab shows only the Save bar.
            if (s != null)
            {
                builder.AddChoice("Mode", "Refresh blends the sent tracks into the run's seeds; Reuse keeps the seeds; Restart replaces them.",
                    new[] { "Refresh", "Reuse", "Restart" }, new[] { "refresh", "reuse", "restart" }, () => s.SendMode, v => s.SendMode = v);
                builder.Add("Refresh weight", "How much a Refresh send moves the run's seeds (0-1).", 0, 1, 0.05, 2, () => s.SendRefreshWeight, v => s.SendRefreshWeight = v);
                builder.AddChoice("When idle", "A send while AutoQ is off starts a run, or only collects the tracks in the tray.",
                    new[] { "Start a run", "Collect in the tray" }, new[] { "start", "tray" }, () => s.SendIdleStart, v => s.SendIdleStart = v);
                builder.AddChoice("Placement", "Where sent tracks are queued.", new[] { "Next", "At the end" }, new[] { "next", "end" },
                    () => s.SendQueuePlacement, v => s.SendQueuePlacement = v);
                builder.AddChoice("Refill", "Keep AutoQ's queued fills, or replace them around the sent tracks.", new[] { "Keep", "Replace" }, new[] { "keep", "replace" },
                    () => s.SendRefill, v => s.SendRefill = v);
                builder.AddChoice("Mood magnet", "Keep the target mood, or clear it when tracks are sent.", new[] { "Keep", "Clear" }, new[] { "keep", "clear" },
                    () => s.SendMagnetPolicy, v => s.SendMagnetPolicy = v);
                builder.AddChoice("Waypoint overflow", "Sent waypoints past the cap are queued, or dropped.", new[] { "Queue", "Drop" }, new[] { "queue", "drop" },
                    () => s.SendWaypointOverflow, v => s.SendWaypointOverflow = v);
                // The caps are edited as whole numbers and cast to int; 0 means the default, as
                // the tooltips say.
                builder.Add("Max seeds", "Most seed tracks a run keeps from sends (0 = default).", 0, 50, 1, 0, () => s.SendMaxSeeds, v => s.SendMaxSeeds = (int)v);
                builder.Add("Queue cap", "Most tracks one send queues (0 = default).", 0, 200, 1, 0, () => s.SendQueueCap, v => s.SendQueueCap = (int)v);
                builder.Add("Waypoint cap", "Most waypoints one journey takes (0 = default).", 0, 10, 1, 0, () => s.SendWaypointCap, v => s.SendWaypointCap = (int)v);
            }
            var save = NewAutoButton("Save");
            save.Click += (o, e) => SaveBehavior();
            _lblSendToStatus = new Label { AutoSize = true, Margin = new Padding(4, 8, 0, 0) };
            var bar = NewFlowRow();
            // The group and the bar are both docked top, so the add order decides which one sits
            // uppermost.
            bar.Dock = DockStyle.Top;
            bar.Controls.AddRange(new Control[] { save, _lblSendToStatus });
            builder.Group.Dock = DockStyle.Top;
            _tabSendTo.Controls.Add(builder.Group);
            _tabSendTo.Controls.Add(bar);   // docked top: the last added is uppermost
        }
    }
}
