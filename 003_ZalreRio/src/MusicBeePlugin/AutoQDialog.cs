using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    /// <summary>
    /// AutoQ Workbench — shape MusicBee's upcoming tracks by hand: the main list mirrors or builds
    /// the queue, Generate and Connect add tracks, and Apply replaces MusicBee's upcoming queue.
    /// Floats as a window or docks as a MusicBee tab.
    /// </summary>
    public partial class AutoQDialog : Form
    {
        private readonly HubController _controller;
        private readonly IMusicBeeApi _mbApi;
        private Panel _openingCover;                     // blank cover while the dialog restores for the launch-time open
        private bool _embedded;                          // hosted as a MusicBee panel (docked "tab") vs a floating window
        private Label _resizeGrip;                       // bottom-right resize handle (floating mode only)
        public Func<bool> CanDock;                       // whether "dock as a MusicBee tab" is available (MB providers OK)
        private Button _btnDockToggle;                   // ⇲ in the top-right corner: dock or undock
        private bool _manualColumns;                     // true once the user drags a column edge — stop auto-fitting
        private ToolTip _tips;
        private Button _btnFilterSave;
        private Button _btnFillNow;
        private Button _btnGenerate;
        private Button _btnConnect;
        private Button _btnApply;
        private Button _btnSaveStation;
        private Label _lblViewHeader;
        private Button _btnModeMirror, _btnModeBuilder;
        private Label _lblModeHeader;               // bold mode header beside the mode buttons
        private Label _lblDriver;                   // what's feeding MusicBee's queue — Off / TrueShuffle / AutoQ
        private ListView _listView;
        private Label _lblEmptyGuide;                    // shows on the empty list — reminder of the flows
        private CollapsibleSection _secQueueSetup;
        private TableLayoutPanel _setupBody;
        private Control _rowStationMood;
        private TableLayoutPanel _builderSearchPanel;
        private SplitContainer _builderSplit;
        private BorderlessTabControl _tabs;
        private TabPage _tabQueue, _tabMood, _tabPrograms, _tabChannels, _tabSendTo;
        private MoodChannelPlot _plot;
        private CamelotWheel _wheel;
        private Label _lblMixEdgesOff;                          // neutral mode: drops are transitioned, not beatmatched
        private Color _controlBorder;                           // the theme's blended border — fallback 1px outline for flat controls
        private ContextMenuStrip _mnuStations;    // per-row mood-program chooser
        private Timer _radioTimer;    // polls the online-radio detector while the dialog is open
        private Timer _queueMirrorTimer;    // passive queue-mirror refresh while the dialog is open
        private static readonly Color EdgesOffAmber = Color.FromArgb(232, 170, 56);   // matches the plot's "clash" amber

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>Whether the main grid mirrors MusicBee's upcoming queue.</summary>
        private bool QueueViewWanted => _view == ViewMode.Queue;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Close button on the floating window = dock back into the player when possible, otherwise hide;
            // the window only really closes when MusicBee shuts down or the menu item toggles it off.
            if (!_embedded && e.CloseReason == CloseReason.UserClosing)
            {
                // Geometry is saved before the window docks or hides, so the next float returns to
                // where the user left it.
                SaveBounds();
                // Cancelling keeps this instance alive, so its controls, timers and state survive;
                // a hidden window keeps running its timers, which only skip work while it is not
                // Visible.
                e.Cancel = true;
                // A null CanDock counts as "cannot dock", so the close button then just hides the
                // window.
                if (CanDock?.Invoke() == true) RelocateRequested?.Invoke(true);
                else Hide();
                return;
            }
            if (!_embedded) SaveBounds();   // geometry from the last clean state
            base.OnFormClosing(e);
        }

        /// <summary>Re-parent wiring: remembers floating geometry, swaps the chrome (title bar +
        /// resize grip float; borderless when docked), and refreshes the dock toggle.</summary>
        public void ApplyLocation(bool embedded)
        {
            // Even when nothing moves, the dock toggle's glyph and tooltip are refreshed.
            if (_embedded == embedded) { UpdateDockToggle(); return; }
            if (!_embedded)                       // leaving the floating window: remember where it was
            {
                // SaveBounds needs a real window handle, and a failure here must not block the
                // re-parent, so errors are swallowed.
                try { if (IsHandleCreated) SaveBounds(); } catch { }
            }
            // The flag flips only after the save above, because the save must happen while the
            // window is still floating.
            _embedded = embedded;
            if (_resizeGrip != null) { _resizeGrip.Visible = !embedded; if (!embedded) _resizeGrip.BringToFront(); }
            if (embedded)
            {
                FormBorderStyle = FormBorderStyle.None;
                SizeGripStyle = SizeGripStyle.Hide;
                MinimumSize = Size.Empty;       // docked: the host panel sizes us; no floating minimum
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                SizeGripStyle = SizeGripStyle.Show;
                // Matches the floor set in InitializeComponents; keep the two in step.
                MinimumSize = new Size(680, 460);
                // Bounds are restored after the border style and minimum size change. A style
                // change can resize the window, so doing it earlier would undo the restore. With
                // no saved bounds, the window centres over MusicBee instead.
                try { if (!TryRestoreBounds()) CenterOverMusicBee(); } catch { }
            }
            UpdateDockToggle();
            // The opening cover stays on top through the chrome swap, so a half-restored layout is
            // never shown.
            _openingCover?.BringToFront();
        }

        private void UpdateDockToggle()
        {
            if (_btnDockToggle == null) return;
            _btnDockToggle.Text = _embedded ? "⇲" : "⇱";
            _tips?.SetToolTip(_btnDockToggle, _embedded ? "Float the Workbench as a window"
                                                        : "Dock the Workbench as a MusicBee tab");
        }

        /// <summary>Floating window: center over MusicBee's window (or the primary screen),
        /// kept on its monitor.</summary>
        private void CenterOverMusicBee()
        {
            try
            {
                // The pattern test also fails when _mbApi is null, the handle is zero or
                // GetWindowRect fails. Each of these falls back to the primary screen's working
                // area.
                var area = _mbApi?.MB_GetWindowHandle() is IntPtr mb && mb != IntPtr.Zero
                           && GetWindowRect(mb, out var r)
                         ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)
                         : Screen.PrimaryScreen.WorkingArea;
                // Centring example: an area 1920 wide from x=0 with Width 1000 gives left = (1920
                // − 1000) / 2 = 460.
                int left = area.Left + (area.Width - Width) / 2, top = area.Top + (area.Height - Height) / 2;
                // The monitor chosen is the one holding most of MusicBee's window, so the dialog
                // opens on the same screen.
                var wa = Screen.FromRectangle(area).WorkingArea;                // keep on the monitor
                // Clamp example: with wa 0–1920 and Width 1000, a left of 1400 becomes min(1400,
                // 920) = 920. If the window is wider than the monitor, Max wins and the left edge
                // sits at wa.Left.
                left = Math.Max(wa.Left, Math.Min(left, wa.Right - Width));
                top = Math.Max(wa.Top, Math.Min(top, wa.Bottom - Height));
                Location = new Point(left, top);
            }
            catch { }
        }

        private void InitializeComponents()
        {
            Text = "AutoQ Workbench";
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            SizeGripStyle = SizeGripStyle.Show;
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(7F, 15F);   // Segoe UI 9 at 96 DPI
            Font = new Font("Segoe UI", 9f);

            // Fit the monitor's working area.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Size example: a 1920×1040 working area gives min(1520, 1860) × min(1120, 960) =
            // 1520×960. A 1280×720 area gives 1220×640. Very small screens still get at least
            // 760×560, which is above the 680×460 floor set next.
            ClientSize = new Size(Math.Min(1520, Math.Max(760, wa.Width - 60)), Math.Min(1120, Math.Max(560, wa.Height - 80)));
            MinimumSize = new Size(680, 460);
            // _embedded may already be set when this runs, so docked construction starts
            // borderless without a floating minimum.
            if (_embedded)
            {
                // Docked as a MusicBee tab: MusicBee provides the host panel and resizes us.
                FormBorderStyle = FormBorderStyle.None;
                SizeGripStyle = SizeGripStyle.Hide;
                MinimumSize = Size.Empty;
            }

            // Main tab strip: QUEUE is the first tab (all the daily controls); the mapping tabs follow.
            _tabs = new BorderlessTabControl { Dock = DockStyle.Fill };
            _tabQueue = new TabPage("Queue") { Padding = new Padding(12, 12, 12, 6), UseVisualStyleBackColor = true };
            _tabMood = new TabPage("Tuning") { Padding = new Padding(12), UseVisualStyleBackColor = true };
            _tabPrograms = new TabPage("Programs") { Padding = new Padding(12), UseVisualStyleBackColor = true };
            _tabChannels = new TabPage("Features") { Padding = new Padding(12), UseVisualStyleBackColor = true };
            _tabSendTo = new TabPage("Send To") { Padding = new Padding(12), UseVisualStyleBackColor = true };
            // Pages are added in display order, not creation order, so Tuning ends up as the last
            // tab.
            _tabs.TabPages.Add(_tabQueue);
            _tabs.TabPages.Add(_tabPrograms);
            _tabs.TabPages.Add(_tabChannels);
            _tabs.TabPages.Add(_tabSendTo);
            _tabs.TabPages.Add(_tabMood);
            Controls.Add(_tabs);
            _tips = new ToolTip();

            // Dock toggle (floating ⇱ ↔ docked ⇲) at the tab strip's right end, added to the form
            // rather than a tab page so it stays put across tabs.
            _btnDockToggle = new Button { Size = new Size(S(26), S(22)), FlatStyle = FlatStyle.Flat, TabStop = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnDockToggle.FlatAppearance.BorderSize = 0;
            // The position is taken from the current client width, and the right anchor keeps the
            // button there as the form resizes.
            _btnDockToggle.Location = new Point(ClientSize.Width - _btnDockToggle.Width - S(4), S(1));
            _btnDockToggle.Click += (s, e) => RelocateRequested?.Invoke(!_embedded);
            Controls.Add(_btnDockToggle);
            // The tab control fills the form, so the button must be brought to the front or the
            // tab strip would hide it.
            _btnDockToggle.BringToFront();
            UpdateDockToggle();

            // ── Queue tab body: mode row / view header / list / setup + actions ──
            var staticQueueBody = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            staticQueueBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            staticQueueBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // mode row
            staticQueueBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // view header
            staticQueueBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));// the main list fills the rest
            staticQueueBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            staticQueueBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // setup + action rows
            _tabQueue.Controls.Add(staticQueueBody);

            var row0 = NewFlowRow();
            // Mirror first, Builder second.
            _btnModeMirror = new Button { Text = "Mirror", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, TabStop = false, Margin = new Padding(0, 0, 0, 0) };
            // The −1 left margin overlaps the two flat buttons' borders, so they share one edge
            // and read as a segmented toggle.
            _btnModeBuilder = new Button { Text = "Builder", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, TabStop = false, Margin = new Padding(-1, 0, 0, 0) };
            _btnModeMirror.Click += (s, e) => SetWorkbenchMode(false);
            _btnModeBuilder.Click += (s, e) => SetWorkbenchMode(true);
            // Bold mode header beside the mode buttons.
            _lblModeHeader = new Label { AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Margin = new Padding(12, 4, 0, 0), Text = "Next Up Queue" };
            // Always present; names what is filling the queue.
            _lblDriver = new Label { AutoSize = true, Margin = new Padding(16, 8, 0, 0), ForeColor = Color.FromArgb(120, 120, 120), Text = "Driving: —" };
            _tips.SetToolTip(_lblDriver, "What is filling the queue right now — Off, TrueShuffle, or AutoQ (with its pick mode / station / journey). AutoQ's filters only apply when AutoQ is the driver.");
            row0.Controls.Add(_btnModeMirror);
            row0.Controls.Add(_btnModeBuilder);
            row0.Controls.Add(_lblModeHeader);
            row0.Controls.Add(_lblDriver);
            staticQueueBody.Controls.Add(row0, 0, 0);
            _tips.SetToolTip(_btnModeMirror, "Mirror MusicBee's upcoming queue — AutoQ auto-fills as you listen");
            _tips.SetToolTip(_btnModeBuilder, "Build the queue by hand — auto-fill is off; the list stays exactly as you leave it");

            // View header — names the list's source.
            _lblViewHeader = new Label { AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) };
            staticQueueBody.Controls.Add(_lblViewHeader, 0, 1);

            // ListView
            _listView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0) };
            _listView.ShowItemToolTips = true;
            _listView.Columns.Add("#", S(40));
            _listView.Columns.Add("Title", S(230));
            _listView.Columns.Add("Artist", S(170));
            _listView.Columns.Add("Album", S(180));
            _listView.Columns.Add("Genre", S(100));
            _listView.Columns.Add("Mood", S(100));
            _listView.Columns.Add("Time", S(60));
            _listView.Columns.Add("Mix", S(150));
            _listView.Columns.Add("", S(28));           // ✕ remove column — its cell is the whole gesture

            // Auto-fit on resize until a column edge is dragged; the right-click "Auto-size columns" resumes it.
            _listView.Resize += (s, e) => RestartColumnSizeDebounce();
            _listView.ColumnWidthChanged += ListView_ColumnWidthChanged;
            _listView.ColumnClick += (s, e) => SortMainList(e.Column);
            _listView.AllowDrop = true;
            // The drag carries the selected-item collection itself, and DragDrop reads it back
            // from there.
            _listView.ItemDrag += (s, e) => _listView.DoDragDrop(_listView.SelectedItems, DragDropEffects.Move);
            _listView.DragEnter += (s, e) => e.Effect = DragDropEffects.Move;
            _listView.DragOver += (s, e) => e.Effect = DragDropEffects.Move;
            _listView.DragDrop += ListView_DragDrop;
            var rowMenu = new ContextMenuStrip();
            var miRemoveSelected = new ToolStripMenuItem("Remove selected");
            miRemoveSelected.Click += (s, e) => RemoveSelectedRows();
            rowMenu.Items.Add(miRemoveSelected);
            rowMenu.Items.Add(new ToolStripSeparator());
            rowMenu.Items.Add("Auto-size columns", null, (s, e) => { _manualColumns = false; SizeQueueColumns(); });
            _listView.ContextMenuStrip = rowMenu;
            // Right-click on an unselected row selects it first; the menu item shows the selection count.
            rowMenu.Opening += (s, e) =>
            {
                var pt = _listView.PointToClient(Control.MousePosition);
                // The menu is cancelled when the pointer is outside the list, for example when it
                // is opened from the keyboard.
                if (!_listView.ClientRectangle.Contains(pt)) { e.Cancel = true; return; }
                var hit = _listView.HitTest(pt).Item;
                // The hit row is selected first so "Remove selected" acts on the row under the
                // pointer, not on an earlier selection.
                if (hit != null && !hit.Selected) { _listView.SelectedItems.Clear(); hit.Selected = true; }
                int n = _listView.SelectedIndices.Count;
                miRemoveSelected.Enabled = n > 0;
                miRemoveSelected.Text = n > 1 ? $"Remove selected ({n})" : "Remove selected";
            };
            _tips.SetToolTip(_listView, "Ctrl-click or Shift-click selects several rows · Ctrl+A selects all · Del or right-click removes them");
            _listView.MouseClick += ListView_MouseClick;        // the ✕ remove cell
            _listView.MouseDoubleClick += ListView_MouseDoubleClick;

            _builderSplit = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
                Panel2Collapsed = true, SplitterWidth = S(6),
            };
            _builderSplit.Panel1.Controls.Add(_listView);
            staticQueueBody.Controls.Add(_builderSplit, 0, 2);

            // Empty-state guide — a reminder of the two flows while the queue is empty.
            _lblEmptyGuide = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Visible = false,
                Text = "Queue tracks in MusicBee — they appear here as your seeds.\n\n" +
                       "Generate builds a set that sounds like your list.\n" +
                       "Connect (2–3 tracks in the list) builds a journey between them.\n\n" +
                       "✕ (or Del) removes a row, Clear empties the list — Apply queues it next.\n" +
                       "Ctrl-click or Shift-click selects several rows, Ctrl+A selects all; Del or right-click removes them.\n" +
                       "Edits here never touch what's playing; Apply is the only write.\n" +
                       "ON-AIR keeps the queue topped up as you listen.",
            };
            _listView.Controls.Add(_lblEmptyGuide);     // child of the list, filling it — never a dialog row of its own

            // Setup and action rows at the tab's foot
            var transportRows = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 4, 0, 0),
            };
            transportRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Both foot rows size to their content; the main list's percent row above absorbs the
            // rest of the height.
            for (int i = 0; i < 2; i++) transportRows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            staticQueueBody.Controls.Add(transportRows, 0, 4);

            _builderSearchPanel = BuildBuilderSearchPanel();
            // Auto-size is turned off after building, so the panel does not size itself inside the
            // split panel.
            _builderSearchPanel.AutoSize = false;
            _builderSplit.Panel2.Controls.Add(_builderSearchPanel);

            // One setup block: station mood, flow/size, filters and shape rows.
            _setupBody = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 4, Margin = new Padding(0),
            };
            _setupBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 4; i++) _setupBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _rowStationMood = BuildStationMoodRow();
            _setupBody.Controls.Add(_rowStationMood, 0, 0);
            _setupBody.Controls.Add(BuildFlowSizeRow(), 0, 1);               // Size + Flow labeled rows
            _setupBody.Controls.Add(BuildFilterRow(), 0, 2);                  // Player Filters row
            _setupBody.Controls.Add(BuildShapeRow(), 0, 3);                   // Station shape

            // One fold: all setup rows share one collapsed/expanded state.
            _secQueueSetup = new CollapsibleSection("Filters", _setupBody, ReadSectionCollapsed("queueSetup", false));
            // The new state is persisted before it is applied, so the stored value follows every
            // toggle.
            _secQueueSetup.CollapsedChanged += (s, e) => { SaveSectionCollapsed("queueSetup", _secQueueSetup.Collapsed); ApplySetupCollapsed(_secQueueSetup.Collapsed); };
            transportRows.Controls.Add(_secQueueSetup, 0, 0);              // filters card above the action row

            transportRows.Controls.Add(BuildActionRow(), 0, 1);

            // The handler above runs only on changes, so the restored state is applied once here
            // at startup.
            ApplySetupCollapsed(_secQueueSetup.Collapsed);
            // These buttons exist only after BuildActionRow, so their tooltips must be set after
            // it.
            _tips.SetToolTip(_btnGenerate, "More like these");
            _tips.SetToolTip(_btnConnect, "Journey from here to there");
            _tips.SetToolTip(_btnApply, "Replace the queued-next tracks with this list");
            _tips.SetToolTip(_btnFillNow, "Refresh the vibe list and queue tracks now (works off-air)");
            _mnuStations = new ContextMenuStrip();

            BuildMoodTab();
            BuildChannelsTab();
            BuildProgramsTab();
            BuildSendToTab();
            // Theming walks the control tree as it stands now, so it runs after every tab is
            // built. Controls added later would keep default colours.
            ApplyTheme();
            UpdateModeToggle(false);     // seeds the view header (no fill — we don't write MB's queue until Apply)
            // The timers start with the dialog and keep ticking while it is hidden. Each tick
            // checks Visible and IsDisposed before doing any work.
            _radioTimer = new Timer { Interval = 5000 };
            _radioTimer.Tick += (s, e) =>
            {
                RefreshRadioState();
                // Refresh the Features tab while it is showing.
                if (_tabs.SelectedTab == _tabChannels && Visible && !IsDisposed) RefreshChannelsTab();
            };
            _radioTimer.Start();
            _queueMirrorTimer = new Timer { Interval = 3000 };
            // The mirror refreshes only while the queue view is selected and the dialog is
            // visible. Builder edits are never overwritten by the poll.
            _queueMirrorTimer.Tick += (s, e) => { if (QueueViewWanted && Visible && !IsDisposed) RefreshQueueMirror(); };
            _queueMirrorTimer.Start();
        }

        /// <summary>A MusicBee skin colour (opaque), or the fallback when the skin can't be read.</summary>
        private Color SkinColor(SkinElement element, ElementComponent component, Color fallback)
        {
            try
            {
                int argb = _mbApi.Setting_GetSkinElementColour(element, ElementState.ElementStateDefault, component);
                // Alpha is forced to 255, so a skin value carrying any alpha still paints as a
                // solid colour.
                return Color.FromArgb(255, Color.FromArgb(argb));
            }
            catch { return fallback; }
        }

        private void ApplyTheme()
        {
            var bg = SkinColor(SkinElement.SkinInputPanel, ElementComponent.ComponentBackground, Color.FromArgb(32, 32, 32));
            var fg = ThemeColors.EnsureContrast(SkinColor(SkinElement.SkinInputPanelLabel, ElementComponent.ComponentForeground, Color.FromArgb(230, 230, 230)), bg);
            var surface = SkinColor(SkinElement.SkinInputControl, ElementComponent.ComponentBackground, Color.FromArgb(43, 43, 43));
            // Dark skins: pull a much brighter input surface back toward the panel.
            if (ThemeColors.Luma(bg) < 0.5 && ThemeColors.Luma(surface) > ThemeColors.Luma(bg) + 0.22)
                surface = ThemeColors.Blend(bg, surface, 0.55);
            var muted = ThemeColors.MutedText(fg, bg);
            var border = ThemeColors.Blend(bg, fg, 0.25);
            _controlBorder = border;
            var btnBg = SkinColor(SkinElement.SkinButton, ElementComponent.ComponentBackground, ThemeColors.Blend(bg, fg, 0.12));
            var btnFg = ThemeColors.EnsureContrast(SkinColor(SkinElement.SkinButton, ElementComponent.ComponentForeground, fg), btnBg);
            // Accent: the skin's input border when it is colourful and clear of the plot's marker hues; else a blue.
            var skinBorder = SkinColor(SkinElement.SkinInputControl, ElementComponent.ComponentBorder, Color.Empty);
            // The skin border is used as the accent only if its chroma is at least 26 and its hue
            // sits 30° or more away from both plot markers. That stops the accent from being
            // confused with the reticle or the star. Otherwise the blue is used, and either colour
            // is then made visible against bg.
            var accent = ThemeColors.EnsureVisible(
                ThemeColors.Chroma(skinBorder) >= 26
                && ThemeColors.HueGap(skinBorder, MoodChannelPlot.AutoQReticle) >= 30d
                && ThemeColors.HueGap(skinBorder, MoodChannelPlot.SmfmStar) >= 30d
                    ? skinBorder : Color.FromArgb(90, 170, 240), bg, 0.28);

            BackColor = bg;
            ForeColor = fg;
            _tabs.HeaderBackColor = bg;
            _tabQueue.UseVisualStyleBackColor = false;
            _tabMood.UseVisualStyleBackColor = false;
            _tabChannels.UseVisualStyleBackColor = false;
            _tabPrograms.UseVisualStyleBackColor = false;
            _tabSendTo.UseVisualStyleBackColor = false;
            _tabQueue.BackColor = bg;
            _tabMood.BackColor = bg;
            _tabChannels.BackColor = bg;
            _tabPrograms.BackColor = bg;
            _tabSendTo.BackColor = bg;
            ThemeControlTree(this, bg, fg, surface, border, btnBg, btnFg);

            if (_btnFilterSave != null)
            {
                // The old bitmap is disposed before being replaced, so re-theming does not pile up
                // GDI images.
                _btnFilterSave.Image?.Dispose();
                _btnFilterSave.Image = WorkbenchIcons.Save(S(16), btnFg);
            }
            if (_btnSaveStation != null)
            {
                _btnSaveStation.Image?.Dispose();
                _btnSaveStation.Image = WorkbenchIcons.SaveStation(S(16), btnFg);
            }
            _lblEmptyGuide.BackColor = surface;
            _lblEmptyGuide.ForeColor = muted;
            // The label may not exist yet; when it does, its amber is lifted until it shows
            // against bg.
            if (_lblMixEdgesOff != null)
                _lblMixEdgesOff.ForeColor = ThemeColors.EnsureVisible(EdgesOffAmber, bg, 0.3);

            var theme = new WorkbenchTheme { Bg = bg, Fg = fg, Muted = muted, Border = border, Surface = surface, Accent = accent };
            _plot?.ApplyTheme(theme);
            _wheel?.ApplyTheme(theme);

            bool light = ThemeColors.Luma(bg) > 0.5;
            // On light backgrounds, tab text is softened toward bg: the selected tab by 25% and
            // the others by 50%. Both are then checked for contrast against the colour they sit
            // on.
            var tabSelFg = ThemeColors.EnsureContrast(light ? ThemeColors.Blend(fg, bg, 0.25) : fg, surface);
            var tabUnselFg = ThemeColors.EnsureContrast(light ? ThemeColors.Blend(fg, bg, 0.5) : muted, bg);
            // Owner-draw must be on for the DrawItem handler below to paint the headers.
            _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            _tabs.DrawItem += (s, e) => DrawTabHeader(e, bg, surface, tabSelFg, tabUnselFg);
        }

        private static FlowLayoutPanel NewFlowRow()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2),
            };
        }

        private static Label NewInlineLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 7, 6, 0) };
        }

        private static Button NewAutoButton(string text)
        {
            return new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 2, 8, 2),
            };
        }

        private Button NewIconButton(Bitmap img, string tip)
        {
            // Square side = font height plus 6 scaled pixels, so icon buttons track the UI font
            // and DPI.
            int side = Font.Height + S(6);
            var btn = new Button
            {
                Image = img, ImageAlign = ContentAlignment.MiddleCenter, AutoSize = false,
                Size = new Size(side, side), Margin = new Padding(0, 2, 8, 2), FlatStyle = FlatStyle.Flat,
            };
            if (tip != null) _tips.SetToolTip(btn, tip);
            return btn;
        }

        /// <summary>
        /// Any missing link in the chain yields null, so every Live* property can be null and
        /// callers must allow for it.
        /// </summary>
        private AutoQSettings LiveAutoQ => _controller?.Settings?.AutoQ;
        private EstimationSettings LiveEstimation => LiveAutoQ?.Estimation;
        private ScoringWeights LiveScoringWeights => LiveAutoQ?.ScoringWeights;
        private ReactionScores LiveReactionScores => LiveAutoQ?.ReactionScores;
        private InfluenceScores LiveInfluenceScores => LiveAutoQ?.InfluenceScores;

        /// <summary>Wraps a group in a collapsible section whose state is remembered under the key.</summary>
        private Control Foldable(string key, string title, Control group)
        {
            // The GroupBox caption is cleared so the title is not drawn twice.
            if (group is GroupBox box) box.Text = "";   // the section bar carries the title
            group.Dock = DockStyle.Top;
            // Foldable groups start collapsed unless a saved state says otherwise.
            var sec = new CollapsibleSection(title, group, ReadSectionCollapsed(key, true)) { Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 0) };
            sec.CollapsedChanged += (s, e) => SaveSectionCollapsed(key, sec.Collapsed);
            return sec;
        }
    }
}
