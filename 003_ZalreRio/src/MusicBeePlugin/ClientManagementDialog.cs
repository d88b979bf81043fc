/*
 * Shows a nonmodal console of the hub's clients, built from a snapshot of the client activity
 * registry merged with addresses that exist only in saved settings, and refreshed once a second by
 * a UI timer. Each tick builds an address-keyed set of entries, updates the clients grid and the
 * top-traffic grid in place, then refreshes the selected client's details, operations, reported
 * playback and network interface counters. Row buttons and the name dialog send every settings
 * edit through one method that saves, notifies the host and refreshes. Refresh flags keep
 * programmatic grid changes from counting as user selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;
using ActionEntry = ZalreRio.Core.ActionEntry;
using SkinElement = ZalreRio.Core.SkinElement;

namespace MusicBeePlugin
{
    /// <summary>
    /// Window over a client activity registry and the hub settings. Every grid refresh, settings
    /// change and export goes through the registry snapshot methods or the settings mutation helper
    /// used below. The selected client is kept by address, not by row index, so it survives
    /// re-sorting.
    /// </summary>
    public sealed class ClientManagementDialog : Form
    {
        /// <summary>
        /// Shared logger for every instance; the static export helpers use it as well.
        /// </summary>
        static readonly Logger Log = HubLogger.GetLogger("ClientManagement");
        readonly ClientActivityRegistry _clients;
        readonly ActionJournal _journal;
        readonly HubSettings _settings;
        readonly string _storagePath;
        readonly Action _accessChanged;
        readonly IMusicBeeApi _mbApi;
        readonly PartyModeState _partyState;
        /// <summary>
        /// Chooses the status label color in ApplyStatusColor: red after a failed refresh, tool
        /// launch or settings change, green otherwise.
        /// </summary>
        bool _statusError;
        /// <summary>
        /// Windows Forms timer, so its Tick handler runs on the UI thread and can touch controls
        /// directly. It is started at the end of the constructor and stopped in Dispose.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 1000 };
        readonly ClientNameDiscovery _names = new ClientNameDiscovery();
        /// <summary>
        /// Current process handle, read for CPU time, working set and private memory.
        /// Process.Refresh must run before each sample, or the values stay those of the last
        /// refresh.
        /// </summary>
        readonly Process _process = Process.GetCurrentProcess();
        /// <summary>
        /// Monotonic clock whose elapsed seconds give the wall-time denominator for the CPU
        /// percentage.
        /// </summary>
        readonly Stopwatch _sampleClock = Stopwatch.StartNew();
        /// <summary>
        /// Process CPU time at the previous sample; the next sample's CPU use is the difference
        /// from this value.
        /// </summary>
        TimeSpan _lastCpu;
        /// <summary>
        /// Elapsed seconds of _sampleClock at the previous CPU sample. It starts at zero, so the
        /// first percentage covers the time since the form was constructed.
        /// </summary>
        double _lastSample;
        readonly DataGridView _grid = new DataGridView { Name = "clientsGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly Label _summary = new Label { Dock = DockStyle.Fill, AutoSize = true };
        readonly Label _clientSummary = new Label { Name = "clientSummary", Dock = DockStyle.Fill, AutoSize = true };
        SplitContainer _clientSplit;
        readonly TextBox _detail = new TextBox { Name = "clientDetail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly DataGridView _activity = new DataGridView { Name = "activityGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly ComboBox _activityView = new ComboBox { Name = "activityView", DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        readonly Button _endTransfer = new Button { Name = "endTransfer", Text = "End transfer", AutoSize = true, Enabled = false };
        readonly Button _endCurrent = new Button { Name = "endCurrentTransfers", Text = "End current transfers", AutoSize = true, Enabled = false };
        readonly Button _copyActivity = new Button { Name = "copyActivity", Text = "Copy diagnostics", AutoSize = true };
        readonly Button _copyAllActivity = new Button { Name = "copyAllActivity", Text = "Copy all clients", AutoSize = true };
        /// <summary>
        /// Text copied into both JSON exports so a reader of the copied diagnostics sees how far
        /// the evidence goes.
        /// </summary>
        const string EvidenceNote = "Observed requests and controller reports; device HTTP success does not prove physical action or audible playback.";
        readonly Label _coverage = new Label { Name = "activityCoverage", AutoSize = true, Dock = DockStyle.Fill };
        readonly TextBox _activityDetail = new TextBox { Name = "activityDetail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly TextBox _playbackDetail = new TextBox { Name = "reportedPlayback", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Id of the operation chosen in the activity grid; 0 means none is chosen, and
        /// RefreshActivity then picks the first row.
        /// </summary>
        long _selectedOperation;
        /// <summary>
        /// Set while RefreshActivity rewrites the activity grid, so its CurrentCellChanged handler
        /// does not overwrite _selectedOperation with a cell the code moved to.
        /// </summary>
        bool _refreshingActivity;
        const string Separator = " · ";
        /// <summary>
        /// Fraction of each column's design width kept as its minimum width. For example a design
        /// width of 135 at text scale 1 gives a minimum of ceil(101.25) = 102 pixels, while 135 is
        /// still used as the fill weight.
        /// </summary>
        const float MinimumWidthShareOfWeight = 0.75f;
        readonly Label _status = new Label { Name = "saveStatus", Dock = DockStyle.Fill, AutoSize = true };
        readonly DataGridView _top = new DataGridView { Name = "topClientsGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly Label _topTitle = new Label { AutoSize = true, Dock = DockStyle.Fill };
        readonly ComboBox _interfaces = new ComboBox { Name = "networkInterface", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Label _interfaceInfo = new Label { Name = "interfaceCounters", AutoSize = true, Dock = DockStyle.Fill };
        readonly InterfaceRateTracker _interfaceRates = new InterfaceRateTracker();
        /// <summary>
        /// Adapters from the last scan, in the same order as the interface combo box items.
        /// </summary>
        System.Net.NetworkInformation.NetworkInterface[] _adapters = Array.Empty<System.Net.NetworkInformation.NetworkInterface>();
        /// <summary>
        /// Earliest UTC time for the next adapter scan. It starts at DateTime.MinValue, so the
        /// first RefreshInterfaces call always scans.
        /// </summary>
        DateTime _nextAdapterScan;
        /// <summary>
        /// Last interface error message that was logged. A repeat of the same message updates the
        /// label without logging again.
        /// </summary>
        string _adapterError;
        /// <summary>
        /// Most recent registry snapshot. Top-client ranking, totals and the detail text all read
        /// it, so RefreshClients must assign it before those run.
        /// </summary>
        ClientActivitySnapshot _snapshot;
        /// <summary>
        /// Address of the selected client. It is kept separately from the grid so a refresh can put
        /// the selection back after rows are removed or reordered.
        /// </summary>
        string _selectedAddress;
        /// <summary>
        /// True while RefreshClients or the adapter list rebuild changes grids or the combo box, so
        /// the selection-change handlers ignore those changes.
        /// </summary>
        bool _refreshing;

        /// <summary>
        /// Only clients and settings are required. The music player API, party state and action
        /// journal may be null; skin colors then fall back to defaults, party mode counts as
        /// inactive and the last-action column stays empty.
        /// </summary>
        public ClientManagementDialog(ClientActivityRegistry clients, HubSettings settings, string storagePath, Action accessChanged, IMusicBeeApi mbApi = null, PartyModeState partyState = null, ActionJournal journal = null)
        {
            _clients = clients ?? throw new ArgumentNullException(nameof(clients));
            _journal = journal;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _storagePath = storagePath;
            _accessChanged = accessChanged;
            _mbApi = mbApi;
            _partyState = partyState;
            // Layout is suspended while the control tree is built and resumed with a full layout
            // pass just before the timer starts.
            SuspendLayout();
            Text = "Client Management";
            Font = new System.Drawing.Font("Segoe UI", 9f);
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(1120, 880);
            MinimumSize = new System.Drawing.Size(850, 700);
            Padding = new Padding(25);
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterParent;

            // Three rows: the tabs take all remaining height, then the status label and a fixed
            // note each size to their text.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var tabs = new TabControl { Name = "clientWorkspace", Dock = DockStyle.Fill };
            var clientTab = new TabPage("Clients") { AutoScroll = true };
            var diagnosticTab = new TabPage("Hub diagnostics") { AutoScroll = true };
            tabs.TabPages.AddRange(new[] { clientTab, diagnosticTab });
            // Horizontal splitter hierarchy: Clients; client summary and grid;
            // Activity, reported playback, and details.
            _clientSplit = new SplitContainer {
                Name = "clientActivitySplit",
                Dock = DockStyle.Top,
                Orientation = Orientation.Horizontal,
                Size = new System.Drawing.Size(1000, 700),
                SplitterDistance = 220,
                Panel1MinSize = 90,
                Panel2MinSize = 180
            };
            // Client summary label sits above the clients grid, and the grid takes the rest of the
            // splitter's upper panel.
            var clientPane = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            clientPane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            clientPane.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            clientPane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            clientPane.Controls.Add(_clientSummary, 0, 0);
            clientPane.Controls.Add(_grid, 0, 1);
            _clientSplit.Panel1.Controls.Add(clientPane);
            _clientSplit.Panel2.Controls.Add(BuildActivityPanel());
            clientTab.Controls.Add(_clientSplit);
            // Diagnostics tab stacks the summary, the top-clients title, the top-clients grid that
            // takes the spare height, and the interface panel.
            var diagnosticLayout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 4 };
            diagnosticLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            diagnosticLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            diagnosticLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            diagnosticLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            diagnosticLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            diagnosticLayout.Controls.Add(_summary, 0, 0);
            diagnosticLayout.Controls.Add(_topTitle, 0, 1);
            diagnosticLayout.Controls.Add(_top, 0, 2);
            diagnosticLayout.Controls.Add(BuildInterfacePanel(), 0, 3);
            diagnosticTab.Controls.Add(diagnosticLayout);
            // The tab contents are docked to the top with a minimum height, so they are stretched
            // to the tab height whenever the tab resizes and scroll only when the tab is smaller
            // than that minimum.
            clientTab.ClientSizeChanged += (s, e) => FitScrollableContent(_clientSplit);
            diagnosticTab.ClientSizeChanged += (s, e) => FitScrollableContent(diagnosticLayout);
            layout.Controls.Add(tabs, 0, 0);
            layout.Controls.Add(_status, 0, 1);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, AutoSize = true, Text = "Clients are observed IPs; shared IPs share activity. Local host is exempt from IP restrictions." }, 0, 2);
            // Label wrap widths depend on their parents' client widths, so they are recomputed
            // when the form resizes.
            SizeChanged += (s, e) => WrapConsoleLabels();
            foreach (Control control in layout.Controls) control.Margin = new Padding(0, 0, 0, 6);
            // Adds a data column whose Name is the short key used by lookups such as "Access" and
            // "Client"; only MAC, Cast and State get a longer header text.
            void AddColumn(DataGridView grid, string name) => grid.Columns.Add(name, name == "MAC" ? "MAC address" : name == "Cast" ? "Cast playback" : name == "State" ? "Activity" : name);
            // Order matters: these eleven data columns are indices 0 to 10, matching the cell
            // arrays written in RefreshClients and the width array in UpdateColumnSizes.
            // ConfigureGrid adds the button columns after them.
            foreach (var name in new[] { "Client", "Nickname", "Address", "MAC", "State", "Cast", "HTTP/s", "WS", "Traffic/s", "Access", "Last action" }) AddColumn(_grid, name);
            AddColumn(_top, "Rank"); AddColumn(_top, "Client");
            foreach (var name in new[] { "Received", "Sent", "Total" }) AddColumn(_top, name);
            ConfigureGrid(_grid);
            ConfigureGrid(_top);
            // Programmatic cell moves during a refresh are skipped here; RefreshClients calls
            // UpdateSelection itself when it finishes.
            _grid.CurrentCellChanged += (sender, e) => { if (!_refreshing) UpdateSelection(); };
            // Choosing a row in the top-clients grid moves the clients grid to the same address,
            // and that grid's handler then updates the details.
            _top.CurrentCellChanged += (sender, e) => { if (!_refreshing && _top.CurrentRow?.Tag is Entry x) SelectAddress(x.Address); };
            // Baseline for the first CPU sample, so the first percentage measures only time since
            // construction.
            _lastCpu = _process.TotalProcessorTime;
            // Each tick does a full refresh. A failure is logged and shown in red, and the timer
            // keeps running, so the next tick tries again.
            _timer.Tick += (s, e) =>
            {
                try { RefreshClients(); }
                catch (Exception error)
                {
                    Log.Error(error, "Client console refresh failed");
                    _statusError = true; ApplyStatusColor();
                    _status.Text = "Client activity refresh failed; retrying. " + error.Message;
                }
            };
            // First refresh runs before the form is shown, so both grids and labels have content
            // when the window first appears.
            RefreshClients();
            ApplyTheme();
            // Re-reads the skin colors every time the window is activated, so skin changes made
            // while it was open are applied.
            Activated += (s, e) => ApplyTheme();
            // The DpiChanged handler is attached only when no Mono runtime type is found.
            // BeginInvoke defers column resizing until the DPI change has been processed and the
            // scale dimensions updated.
            if (Type.GetType("Mono.Runtime") == null) HookDpiChanged(); void HookDpiChanged() => DpiChanged += (s, e) => BeginInvoke((Action)UpdateColumnSizes);
            ResumeLayout(true);
            _timer.Start();
        }

        /// <summary>
        /// Returns the window to keep as the current instance: a new one when current is null or
        /// disposed, otherwise the same one made visible. Callers must store the result, because
        /// that is the only way the next call reuses the open window.
        /// </summary>
        internal static ClientManagementDialog ShowOwnedWindow(ClientManagementDialog current, Func<ClientManagementDialog> create, IntPtr ownerHandle)
        {
            if (current == null || current.IsDisposed)
            {
                current = create();
                current.ShowInTaskbar = false;
                try
                {
                    // Owner choice: a managed Form when the handle maps to one, a native handle
                    // wrapper when only a handle is known, or no owner with a warning when the
                    // handle is zero.
                    if (System.Windows.Forms.Control.FromHandle(ownerHandle) is Form owner) current.Show(owner);
                    else if (ownerHandle != IntPtr.Zero) current.Show(new WindowOwner(ownerHandle));
                    else { Log.Warn("MusicBee window handle unavailable for Client Management"); current.Show(); }
                    Log.Info("Client Management opened (nonmodal; owner handle present: {HasOwner})", ownerHandle != IntPtr.Zero);
                }
                catch { current.Dispose(); throw; }
            }
            else if (!current.Visible) current.Show();
            // Restores a minimized window before raising it; otherwise Activate would leave it
            // minimized.
            if (current.WindowState == FormWindowState.Minimized) current.WindowState = FormWindowState.Normal;
            current.BringToFront();
            current.Activate();
            return current;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Working area of the screen that holds the window, used to keep the window inside the
            // visible desktop.
            var area = Screen.FromHandle(Handle).WorkingArea;
            // Minimum size is clamped first so the size clamp on the next line is not raised again
            // by it. On a 1280x650 working area the 850x700 minimum becomes 850x650.
            MinimumSize = new System.Drawing.Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Size = new System.Drawing.Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            // Keeps the window inside the working area: X is limited to between the left edge and
            // right edge minus width, and Y in the same way. A window wider than the area ends up
            // at its left edge.
            Location = new System.Drawing.Point(Math.Max(area.Left, Math.Min(Location.X, area.Right - Width)), Math.Max(area.Top, Math.Min(Location.Y, area.Bottom - Height)));
            UpdateColumnSizes();
            WrapConsoleLabels();
            Log.Info("Client management opened at {Width}x{Height}, DPI {Dpi}", Width, Height, (int)CreateGraphics().DpiX);
            // Name discovery starts only once the form has loaded, after the constructor's first
            // refresh has already passed it the known addresses.
            _names.Start();
        }

        /// <summary>
        /// Scales every column and row minimum from the current font width relative to the design
        /// width of 7. At 150 percent scaling the width is 10.5, so the scale is 1.5 and a 200
        /// pixel design width becomes a 300 pixel minimum.
        /// </summary>
        void UpdateColumnSizes()
        {
            int[] widths = { 135, 125, 135, 92, 55, 110, 38, 85, 128, 100, 200 };
            var rankWidths = new[] { 30, 200, 100, 100, 100 };
            SizeColumns(_grid, widths); SizeColumns(_top, rankWidths);
            // Same scale factor as in SizeColumns, used for the activity grid and the minimum
            // heights of the two scrollable panels.
            float textScale = CurrentAutoScaleDimensions.Width / 7f;
            int[] activityWidths = { 210, 180, 70, 120, 90 };
            for (int i = 0; i < activityWidths.Length; i++) _activity.Columns[i].MinimumWidth = (int)Math.Ceiling(activityWidths[i] * textScale);
            _activity.RowTemplate.MinimumHeight = (int)Math.Ceiling(27 * textScale);
            // Existing rows keep the minimum height they were created with, so each one is updated
            // along with the template.
            foreach (DataGridViewRow r in _activity.Rows) r.MinimumHeight = _activity.RowTemplate.MinimumHeight;
            _clientSplit.MinimumSize = new System.Drawing.Size(0, (int)Math.Ceiling(440 * textScale));
            // The top grid's parent is the diagnostics layout panel, the one fitted to its tab by
            // the ClientSizeChanged handler.
            _top.Parent.MinimumSize = new System.Drawing.Size(0, (int)Math.Ceiling(380 * textScale));
            FitScrollableContent(_clientSplit);
            FitScrollableContent(_top.Parent);
        }

        /// <summary>
        /// Stretches content to its parent's client height but never below its own minimum height.
        /// The parent tab's AutoScroll then shows a scrollbar only when the tab is shorter than
        /// that minimum.
        /// </summary>
        static void FitScrollableContent(Control content)
        {
            if (content.Parent != null)
                content.Height = Math.Max(content.MinimumSize.Height, content.Parent.ClientSize.Height);
        }

        /// <summary>Keep text blocks inside the scrollable tab client width.</summary>
        void WrapConsoleLabels()
        {
            // A maximum width with height 0 lets auto-sized labels wrap to any number of lines.
            // Width is the parent's client width minus 12, but never below 120 pixels.
            foreach (var label in new[] { _summary, _clientSummary, _coverage, _interfaceInfo, _status, _topTitle })
                if (label.Parent != null) label.MaximumSize = new System.Drawing.Size(
                    Math.Max(120, label.Parent.ClientSize.Width - 12), 0);
        }
        /// <summary>
        /// Assumes the grid has at least widths.Length data columns followed by the three button
        /// columns added in ConfigureGrid. Data columns get a scaled minimum plus a fill weight;
        /// button columns get a fixed scaled width.
        /// </summary>
        void SizeColumns(DataGridView grid, int[] widths)
        {
            float textScale = CurrentAutoScaleDimensions.Width / 7f;
            for (int i = 0; i < widths.Length; i++) {
                grid.Columns[i].MinimumWidth = (int)Math.Ceiling(widths[i] * MinimumWidthShareOfWeight * textScale);
                grid.Columns[i].FillWeight = widths[i];
            }
            foreach (var name in new[] { "NameAction", "AccessAction", "BanAction" })
            {
                var c = grid.Columns[name];
                // Square-ish buttons that can grow with DPI.
                c.MinimumWidth = c.Width = (int)Math.Ceiling(34 * textScale);
            }
            grid.RowTemplate.MinimumHeight = (int)Math.Ceiling(27 * textScale);
            foreach (DataGridViewRow row in grid.Rows) row.MinimumHeight = grid.RowTemplate.MinimumHeight;
        }

        /// <summary>
        /// Must run after the data columns are added: the sort-mode loop covers only the columns
        /// present, and the button columns added here set their own non-sortable mode.
        /// </summary>
        void ConfigureGrid(DataGridView grid)
        {
            grid.AccessibleName = grid == _grid ? "ZalreRio clients" : "Top 10 ZalreRio clients by session traffic";
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            foreach (var name in new[] { "NameAction", "AccessAction", "BanAction" })
            {
                grid.Columns.Add(new DataGridViewButtonColumn
                {
                    Name = name, HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 34,
                    FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            // One handler per grid sends button clicks to ActivateRowAction with the grid that was
            // clicked, so both grids share the same actions.
            grid.CellContentClick += (sender, e) => ActivateRowAction(grid, e.RowIndex, e.ColumnIndex);
            grid.CellPainting += PaintAction;
                        grid.CellFormatting += (sender, e) =>
            {
                // Only the Access column is recolored, and only for rows whose Tag is an Entry.
                // Green means allowed or local host, red means banned, and anything else is amber.
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Access" &&
                    grid.Rows[e.RowIndex].Tag is Entry entry)
                {
                    string state = Access(entry);
                    var color = state == "Allowed" || state == "Local host" ? System.Drawing.Color.ForestGreen :
                        state == "Banned" ? System.Drawing.Color.Firebrick : System.Drawing.Color.DarkGoldenrod;
                    // Contrast is checked separately against the normal and the selected
                    // background, since a selected row uses a different background color.
                    e.CellStyle.ForeColor = ThemeColors.EnsureContrast(color, e.CellStyle.BackColor);
                    e.CellStyle.SelectionForeColor = ThemeColors.EnsureContrast(color, e.CellStyle.SelectionBackColor);
                }
            };
        }

        /// <summary>
        /// Draws the button column cells as small vector glyphs instead of button text. Header
        /// cells and data columns get default painting.
        /// </summary>
        void PaintAction(object sender, DataGridViewCellPaintingEventArgs e)
        {
            var grid = (DataGridView)sender;
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !(grid.Columns[e.ColumnIndex] is DataGridViewButtonColumn)) return;
            // Paints background, border and button frame but leaves out the content foreground,
            // which hides the cell's text value used as the glyph key.
            e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
            if (e.Value is string kind && !string.IsNullOrEmpty(kind))
            {
                var state = e.Graphics.Save();
                try
                {
                    const float Glyph = 20f;
                    // Each glyph is designed on a 20 by 20 grid and scaled to 58 percent of the
                    // cell's shorter side. A 51 by 27 cell gives a size of about 15.7 and a scale
                    // of about 0.78, centred in the cell.
                    float size = Math.Min(e.CellBounds.Width, e.CellBounds.Height) * .58f;
                    e.Graphics.TranslateTransform(e.CellBounds.X + (e.CellBounds.Width - size) / 2f,
                        e.CellBounds.Y + (e.CellBounds.Height - size) / 2f);
                    e.Graphics.ScaleTransform(size / Glyph, size / Glyph);
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Stroke color follows selection, so a glyph stays visible on a selected row.
                    using (var pen = new System.Drawing.Pen(((e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor), 1.7f))
                    {
                        // Glyph by cell value: Name draws a five-sided outline with a small
                        // circle, Allow a check stroke, Unblock an open arc with an arrowhead, and
                        // any other value, in practice Ban, a head-and-shoulders figure crossed by
                        // an X.
                        if (kind == "Name")
                        {
                            e.Graphics.DrawPolygon(pen, new[] { new System.Drawing.Point(2, 2), new System.Drawing.Point(10, 2), new System.Drawing.Point(18, 10), new System.Drawing.Point(10, 18), new System.Drawing.Point(2, 10) });
                            e.Graphics.DrawEllipse(pen, 5, 5, 2, 2);
                        }
                        else if (kind == "Allow")
                            e.Graphics.DrawLines(pen, new[] { new System.Drawing.Point(3, 10), new System.Drawing.Point(8, 15), new System.Drawing.Point(17, 4) });
                        else if (kind == "Unblock")
                        {
                            e.Graphics.DrawArc(pen, 3, 3, 14, 14, 40, 290);
                            e.Graphics.DrawLines(pen, new[] { new System.Drawing.Point(12, 2), new System.Drawing.Point(17, 3), new System.Drawing.Point(16, 8) });
                        }
                        else
                        {
                            e.Graphics.DrawEllipse(pen, 3, 2, 6, 6);
                            e.Graphics.DrawArc(pen, 0, 10, 13, 10, 180, 180);
                            e.Graphics.DrawLine(pen, 13, 10, 19, 17);
                            e.Graphics.DrawLine(pen, 19, 10, 13, 17);
                        }
                    }
                }
                finally { e.Graphics.Restore(state); }
            }
            // Marked handled even for an empty value, so a cell without an action shows only its
            // background and border.
            e.Handled = true;
        }

        /// <summary>
        /// Chooses each row's action glyphs from the client's access state; an empty value means no
        /// action is offered for that client.
        /// </summary>
        void SetActions(DataGridViewRow row, Entry entry)
        {
            var access = Access(entry);
            // Naming needs a parseable IP address, because saved names are keyed by canonical
            // address.
            row.Cells["NameAction"].Value = entry.HasAddress ? "Name" : "";
            row.Cells["NameAction"].ToolTipText = entry.HasAddress ? "Set or change the saved name" : "Peer address unavailable";
            // Allow is offered only to a remote addressed client whose state is not already
            // allowed, local host or banned; a banned client must be unblocked first.
            row.Cells["AccessAction"].Value = entry.HasAddress && !entry.IsLocal && access != "Allowed" && access != "Local host" && access != "Banned" ? "Allow" : "";
            row.Cells["AccessAction"].ToolTipText = entry.IsLocal ? "Local host is exempt from IP restrictions" : "Allow this client under the current network rules";
            // Local clients and rows without an address get no ban button. A banned client gets
            // Unblock; everyone else gets Ban.
            row.Cells["BanAction"].Value = !entry.HasAddress || entry.IsLocal ? "" : access == "Banned" ? "Unblock" : "Ban";
            row.Cells["BanAction"].ToolTipText = entry.IsLocal ? "Local host cannot be banned" : access == "Banned"
                ? "Remove this client's explicit ban — " + BanDetail(entry) : "Ban this client";
        }

        /// <summary>
        /// Moves the clients grid's current cell to the row for this address and scrolls it to the
        /// top. Scrolling is skipped before the grid's handle exists. An unknown address changes
        /// nothing.
        /// </summary>
        void SelectAddress(string address)
        {
            var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as Entry)?.Address == address);
            if (row == null) return;
            _grid.CurrentCell = row.Cells[0];
            if (row.Index >= 0 && _grid.IsHandleCreated) _grid.FirstDisplayedScrollingRowIndex = row.Index;
        }

        /// <summary>
        /// Runs a row button for either grid. Header clicks, out-of-range rows and rows without a
        /// parseable address are ignored. The row is selected first so the refresh triggered by the
        /// change keeps this client selected.
        /// </summary>
        internal void ActivateRowAction(DataGridView grid, int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || columnIndex < 0 || rowIndex >= grid.Rows.Count) return;
            var row = grid.Rows[rowIndex];
            if (!(row.Tag is Entry entry) || !entry.HasAddress) return;
            SelectAddress(entry.Address);
            switch (grid.Columns[columnIndex].Name)
            {
                case "NameAction": using (var dlg = CreateNameDialog(entry.Address)) dlg.ShowDialog(this); break;
                case "AccessAction":
                    // The cell value is checked as well as the column, so clicking an empty Allow
                    // cell does nothing.
                    if (!entry.IsLocal && Equals(row.Cells[columnIndex].Value, "Allow")) Change("Allow", entry.Address, (settings, address) => {
                        // Removing the address from the banned list compares canonical forms, so
                        // any spelling of the same IP is removed.
                        settings.BannedPeers = (settings.BannedPeers ?? Array.Empty<string>()).Where(p => Canonical(p) != address).ToArray();
                        // The address is also added to the explicit allow list, once, when
                        // filtering is specific, the access profile is a shared LAN, or party
                        // admission is managed join.
                        if (settings.FilteringMode == FilteringMode.Specific || settings.AccessProfile == NetworkAccessProfile.SharedLan || settings.PartyAdmission == PartyAdmissionMode.ManagedJoin)
                        {
                            settings.FilterAllowedIps ??= new System.Collections.Generic.List<string>();
                            if (!settings.FilterAllowedIps.Any(p => Canonical(p) == address)) settings.FilterAllowedIps.Add(address);
                        }
                    });
                    break;
                case "BanAction":
                    if (!entry.IsLocal) {
                    // Unblock removes the address from the banned list and its recorded ban rule,
                    // and touches no allow list.
                    if (Equals(row.Cells[columnIndex].Value, "Unblock")) Change("Unblock", entry.Address, (settings, address) =>
                    {
                        settings.BannedPeers = (settings.BannedPeers ?? Array.Empty<string>()).Where(p => Canonical(p) != address).ToArray();
                        settings.ClientBans = ClientBanRules.Remove(settings, address);
                    });
                    else Change("Ban", entry.Address, (settings, address) =>
                    {
                        // Filtering out the address before appending it leaves exactly one
                        // canonical copy at the end of the banned list, even if it was listed
                        // before.
                        settings.BannedPeers = (settings.BannedPeers ?? Array.Empty<string>()).Where(p => Canonical(p) != address).Concat(new[] { address }).ToArray();
                        // Records the ban with the console-admin source and the current UTC time,
                        // then syncs the ban rules at the same moment.
                        settings.ClientBans = ClientBanRules.Record(settings, address, "", ClientBanSource.ConsoleAdmin, DateTime.UtcNow, null);
                        ClientBanRules.Sync(settings, DateTime.UtcNow);
                    }); }
                    break;
            }
        }

        /// <summary>
        /// Builds the name editor for one client; the caller owns and disposes the returned form.
        /// The address must belong to a row in the clients grid, and the text box starts with the
        /// name the grid shows.
        /// </summary>
        internal Form CreateNameDialog(string address)
        {
            var entry = _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as Entry).First(e => e.Address == address);
            var dialog = new Form {
                Text = "Client name", Font = Font,
                AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f), AutoScaleMode = AutoScaleMode.Font,
                ClientSize = new System.Drawing.Size(750, 210), Padding = new Padding(25),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false
            };
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 4 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Names are capped at 120 characters.
            var name = new TextBox { Name = "clientName", MaxLength = 120, Text = ClientName(entry), Dock = DockStyle.Top, AccessibleName = "Saved client name" };
            for (int i = 0; i < 4; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var detail = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Top,
                Text = address + "    MAC: " + (_names.GetMacAddress(address) ?? "Not available") };
            // Right-to-left flow puts Cancel at the far right, with Save to its left.
            var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var save = new Button { Name = "saveName", Text = "Save", AutoSize = true };
            buttonRow.Controls.Add(cancel); buttonRow.Controls.Add(save);
            panel.Controls.Add(detail); panel.Controls.Add(new Label { AutoSize = true, Text = "Name (leave empty to use the discovered name)" });
            panel.Controls.Add(name); panel.Controls.Add(buttonRow); dialog.Controls.Add(panel);
            dialog.AcceptButton = save; dialog.CancelButton = cancel;
            save.Click += (sender, e) =>
                {
                    // Save removes every saved key with the same canonical address, so older
                    // spellings of the IP do not linger. It then stores the trimmed text, or
                    // leaves the name cleared when the box is blank, which brings back the
                    // discovered name.
                    if (!Change("Name", address, (settings, key) =>
                    {
                        settings.ClientNames ??= new Dictionary<string, string>();
                        foreach (var oldKey in settings.ClientNames.Keys.Where(k => Canonical(k) == key).ToArray()) settings.ClientNames.Remove(oldKey);
                        if (!string.IsNullOrWhiteSpace(name.Text)) settings.ClientNames[key] = name.Text.Trim();
                    })) MessageBox.Show(dialog, _status.Text, "Name not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else dialog.DialogResult = DialogResult.OK;
                };
            // Themes only this dialog's controls, since it is not part of the main window's
            // control tree.
            ApplyTheme(dialog);
            dialog.Shown += (sender, e) => { name.Focus(); name.SelectAll(); };
            return dialog;
        }

        /// <summary>
        /// Display form of the access state, prefixing a check mark for allowed or local clients,
        /// and a cross plus the ban details, when there are any, for banned ones.
        /// </summary>
        string AccessLabel(Entry entry)
        {
            var access = Access(entry);
            if (access == "Allowed" || access == "Local host") return "✓ " + access;
            if (access == "Banned") { var detail = BanDetail(entry); return "× Banned" + (detail.Length > 0 ? " — " + detail : ""); }
            return access;
        }

        /// <summary>
        /// Updates the top-traffic grid in place from _snapshot. Every TopTraffic address must
        /// already be a key in entries, which RefreshClients makes sure of before calling this.
        /// </summary>
        void RefreshTopClients(Dictionary<string, Entry> entries)
        {
            _topTitle.Text = string.Format("Top 10 — ZalreRio traffic this session (since {0:g})", _snapshot.SessionStartedUtc.ToLocalTime()) +
                (_snapshot.TrafficTrackingLimited ? " — tracking limit reached; totals include other clients" : "") +
                "\r\nReceived by / sent from ZalreRio; payload bytes only. Select a client for details.";
            // Never replace rows while a mouse button is held down.
            if (MouseButtons != MouseButtons.None) return;
            // Selection is remembered by address, because rank order can change between refreshes.
            var selected = (_top.CurrentRow?.Tag as Entry)?.Address;
            while (_top.Rows.Count > _snapshot.TopTraffic.Length) _top.Rows.RemoveAt(_top.Rows.Count - 1);
            for (int i = 0; i < _snapshot.TopTraffic.Length; i++)
            {
                if (i >= _top.Rows.Count) _top.Rows.Add();
                var traffic = _snapshot.TopTraffic[i];
                var entry = entries[traffic.Address];
                var row = _top.Rows[i];
                row.Tag = entry;
                // Cells are written in column order, and only when the value differs, so unchanged
                // cells are not repainted.
                var cells = new object[] { i + 1, ClientName(entry), FormatBytes(traffic.BytesIn), FormatBytes(traffic.BytesOut), FormatBytes((double)traffic.TotalBytes) };
                for (int c = 0; c < cells.Length; c++) if (!Equals(row.Cells[c].Value, cells[c])) row.Cells[c].Value = cells[c];
                row.Cells["Client"].ToolTipText = entry.Address + " — " + Access(entry);
                SetActions(row, entry);
            }
            // After re-ranking, the current cell follows the previously selected address to its
            // new row. Column 1 is the Client column.
            var rerank = _top.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as Entry)?.Address == selected);
            if (rerank != null && _top.CurrentRow != rerank) _top.CurrentCell = rerank.Cells[1];
        }

        /// <summary>
        /// Interface picker, counter label and shortcut buttons for two Windows tools.
        /// </summary>
        Control BuildInterfacePanel()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 3 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(new Label { Text = "Network interface", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            panel.Controls.Add(_interfaces, 1, 0);
            panel.Controls.Add(_interfaceInfo, 0, 1); panel.SetColumnSpan(_interfaceInfo, 2);
            var tools = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var firewall = new Button { Name = "openFirewall", Text = "Windows Firewall…", AutoSize = true };
            var monitor = new Button { Name = "openResourceMonitor", Text = "Resource Monitor…", AutoSize = true };
            firewall.Click += (sender, e) => OpenWindowsTool("control.exe", "firewall.cpl");
            monitor.Click += (sender, e) => OpenWindowsTool("resmon.exe", "");
            tools.Controls.Add(firewall); tools.Controls.Add(monitor);
            panel.Controls.Add(tools, 0, 2); panel.SetColumnSpan(tools, 2);
            // User changes of the selected interface refresh counters at once; changes made while
            // the list is rebuilt are ignored by the _refreshing check.
            _interfaces.SelectedIndexChanged += (sender, e) => { if (!_refreshing) { Log.Debug("Selected network interface {Interface}", (_interfaces.SelectedItem as AdapterChoice)?.Id); RefreshInterfaces(); } };
            return panel;
        }

        /// <summary>
        /// Runs on every refresh tick. The adapter list is rescanned at most every 15 seconds,
        /// while the selected adapter's counters are sampled each time.
        /// </summary>
        void RefreshInterfaces()
        {
            try
            {
                var now = DateTime.UtcNow;
                if (now >= _nextAdapterScan)
                {
                    _nextAdapterScan = now.AddSeconds(15);
                    var selected = (_interfaces.SelectedItem as AdapterChoice)?.Id;
                    _adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                        .OrderByDescending(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                    // Drops rate state for adapters that are gone, so the tracker holds entries
                    // only for current adapters.
                    _interfaceRates.Retain(_adapters.Select(n => n.Id));
                    // The previous flag value is restored afterwards rather than cleared, because
                    // this method also runs inside a refresh.
                    bool wasRefreshing = _refreshing; _refreshing = true;
                    try {
                        _interfaces.Items.Clear();
                        foreach (var adapter in _adapters) _interfaces.Items.Add(new AdapterChoice {
                            Id = adapter.Id, Name = adapter.Name + " — " + adapter.Description + " (" + adapter.OperationalStatus + ")" });
                        // Keeps the earlier choice by adapter Id, or falls back to the first
                        // adapter; with no adapters nothing is selected.
                        var match = _interfaces.Items.Cast<AdapterChoice>().FirstOrDefault(a => a.Id == selected) ??
                            _interfaces.Items.Cast<AdapterChoice>().FirstOrDefault();
                        _interfaces.SelectedItem = match;
                    } finally { _refreshing = wasRefreshing; }
                }
                var id = (_interfaces.SelectedItem as AdapterChoice)?.Id;
                var adapter2 = _adapters.FirstOrDefault(n => n.Id == id);
                if (adapter2 == null) { _interfaceInfo.Text = "No network interfaces available."; return; }
                // The tracker turns cumulative OS byte counters into per-second rates from the
                // previous sample of the same adapter.
                var stats = adapter2.GetIPStatistics(); var sample = _interfaceRates.Sample(id, stats.BytesReceived, stats.BytesSent, now);
                var mac = adapter2.GetPhysicalAddress()?.ToString();
                // A 12-character address is split into colon-separated pairs, so 001A2B3C4D5E is
                // shown as 00:1A:2B:3C:4D:5E; any other length is shown as it is.
                if (mac?.Length == 12) mac = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                _interfaceInfo.Text = "All applications on this interface: " + FormatBytes(sample.ReceivedPerSecond) + "/s received / " + FormatBytes(sample.SentPerSecond) + "/s sent" +
                    "\r\nOS counters (since interface reset): " + FormatBytes(sample.Received) + " received / " + FormatBytes(sample.Sent) + " sent. MAC: " +
                    (!string.IsNullOrEmpty(mac) ? mac : "Not available");
                _adapterError = null;
            }
            catch (Exception error) { _interfaceInfo.Text = "Interface counters unavailable: " + error.Message;
                // Logged only when the message changes, so a lasting failure is not logged every
                // second.
                if (_adapterError != error.Message) Log.Debug("Interface counters unavailable: {Message}", error.Message);
                _adapterError = error.Message; }
        }
        /// <summary>
        /// Starts a program from the Windows system directory through the shell. The returned
        /// process handle is disposed at once, and any failure is logged and shown in red in the
        /// status line.
        /// </summary>
        void OpenWindowsTool(string file, string arguments)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, file), arguments) { UseShellExecute = true }))
                {
                }
                Log.Info("Opened Windows tool {Tool}", file);
            }
            catch (Exception error) { Log.Error(error, "Could not open Windows tool {Tool}", file);
                _statusError = true; ApplyStatusColor(); _status.Text = "Could not open " + file + ": " + error.Message; }
        }
        sealed class AdapterChoice { public string Id; public string Name; public override string ToString() => Name; }
        /// <summary>
        /// One row of the clients grid, keyed by address. Usage, Traffic and Cast are each set only
        /// when the snapshot has that kind of data for the address.
        /// </summary>
        sealed class Entry
        {
            public string Address; public ClientUsageRow Usage; public ClientTrafficRow Traffic; public CastClientSnapshot Cast;
            /// <summary>
            /// False for keys that do not parse as an IP address; such rows get no actions and show
            /// a placeholder access state.
            /// </summary>
            public bool HasAddress => System.Net.IPAddress.TryParse(Address, out _);
            public bool IsLocal
            {
                get
                {
                    // Local when either measurement says so, or when the address is a loopback
                    // address.
                    if (Usage?.IsLocal == true || Traffic?.IsLocal == true) return true;
                    return System.Net.IPAddress.TryParse(Address, out var ip) && System.Net.IPAddress.IsLoopback(ip);
                }
            }
        }

        /// <summary>
        /// Lets a raw native window handle act as the owner passed to Form.Show.
        /// </summary>
        sealed class WindowOwner : IWin32Window { public IntPtr Handle { get; } internal WindowOwner(IntPtr handle) => Handle = handle; }

        /// <summary>
        /// Reads a skin color from the player API with alpha forced to 255. Without an API, or when
        /// the call throws, the fallback is used and the failure is logged.
        /// </summary>
        System.Drawing.Color SkinColor(SkinElement element, ElementComponent component, System.Drawing.Color fallback)
        {
            if (_mbApi == null) return fallback;
            try { return System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(_mbApi.Setting_GetSkinElementColour(element, ElementState.ElementStateDefault, component))); }
            catch (Exception error) { Log.Error(error, "Could not read Client Management skin color; using fallback"); return fallback; }
        }

        /// <summary>
        /// Derives one palette from skin colors and applies it to root, which defaults to this
        /// form, and to every control under it. Child dialogs pass themselves as root.
        /// </summary>
        void ApplyTheme(Control root = null)
        {
            var bg = SkinColor(SkinElement.SkinInputPanel, ElementComponent.ComponentBackground, System.Drawing.Color.FromArgb(32, 32, 32));
            var fg = ThemeColors.EnsureContrast(SkinColor(SkinElement.SkinInputPanelLabel, ElementComponent.ComponentForeground, System.Drawing.Color.FromArgb(230, 230, 230)), bg);
            var surface = SkinColor(SkinElement.SkinInputControl, ElementComponent.ComponentBackground, System.Drawing.Color.FromArgb(43, 43, 43));
            // On a dark background, an input surface more than 0.22 lighter in luma is blended 55
            // percent of the way toward the surface color, so it stays close to the background.
            if (ThemeColors.Luma(bg) < .5 && ThemeColors.Luma(surface) > ThemeColors.Luma(bg) + .22)
                surface = ThemeColors.Blend(bg, surface, .55);
            var border = ThemeColors.Blend(bg, fg, .25);
            var btnBg = SkinColor(SkinElement.SkinButton, ElementComponent.ComponentBackground, ThemeColors.Blend(bg, fg, .12));
            var btnFg = ThemeColors.EnsureContrast(SkinColor(SkinElement.SkinButton, ElementComponent.ComponentForeground, fg), btnBg);
            void Walk(Control control)
            {
                control.BackColor = bg; control.ForeColor = fg;
                if (control is DataGridView grid)
                {
                    grid.BackgroundColor = bg; grid.GridColor = border; grid.EnableHeadersVisualStyles = false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = btnBg; grid.ColumnHeadersDefaultCellStyle.ForeColor = btnFg; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = btnBg; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = btnFg;
                    grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(2, 3, 2, 3);
                    grid.DefaultCellStyle.BackColor = surface; grid.DefaultCellStyle.ForeColor = ThemeColors.EnsureContrast(fg, surface);
                    grid.AlternatingRowsDefaultCellStyle.BackColor = ThemeColors.Blend(surface, fg, .035);
                    var selection = ThemeColors.Blend(surface, fg, .25);
                    grid.DefaultCellStyle.SelectionBackColor = selection; grid.DefaultCellStyle.SelectionForeColor = ThemeColors.EnsureContrast(fg, selection);
                    // Grids return early, so their own child controls keep the grid styling
                    // instead of being walked.
                    return;
                }
                else if (control is ComboBox combo)
                {
                    combo.BackColor = surface; combo.ForeColor = ThemeColors.EnsureContrast(fg, surface);
                    combo.FlatStyle = FlatStyle.Flat;
                }
                else if (control is TextBox text) { text.BackColor = surface; text.ForeColor = ThemeColors.EnsureContrast(fg, surface); text.BorderStyle = BorderStyle.FixedSingle; }
                else if (control is Button button) { button.UseVisualStyleBackColor = false; button.BackColor = btnBg; button.ForeColor = btnFg;
                    button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = border;
                    button.FlatAppearance.MouseOverBackColor = ThemeColors.Blend(btnBg, fg, .15); }
                foreach (Control child in control.Controls) Walk(child);
            }
            // The status color is applied last, because it is checked against the form's
            // background color set above.
            Walk(root ?? this); ApplyStatusColor();
        }
        void ApplyStatusColor() => _status.ForeColor = ThemeColors.EnsureContrast(_statusError ? System.Drawing.Color.Firebrick : System.Drawing.Color.DarkGreen, BackColor);
        /// <summary>
        /// Parses the text and returns the canonical form from the access rules; anything that is
        /// not an IP address gives null, so it never matches a real address.
        /// </summary>
        static string Canonical(string value) => System.Net.IPAddress.TryParse(value, out var ip) ? ClientAccessRules.Canonical(ip) : null;
        /// <summary>
        /// Finds a saved name whose key is canonically equal to the address; no match gives an
        /// empty string.
        /// </summary>
        string SavedName(string address) => _settings.ClientNames?.FirstOrDefault(pair => Canonical(pair.Key) == address).Value ?? "";
        static string ObservedName(Entry entry) => string.IsNullOrWhiteSpace(entry.Usage?.Name) ? entry.Traffic?.Name : entry.Usage.Name;
        /// <summary>
        /// Name precedence: saved name, cast receiver name, network-discovered name, observed
        /// client name, and finally the address itself.
        /// </summary>
        string ClientName(Entry entry) => !string.IsNullOrWhiteSpace(SavedName(entry.Address)) ? SavedName(entry.Address) :
            (!string.IsNullOrWhiteSpace(entry.Cast?.Name) ? entry.Cast.Name : _names.Get(entry.Address)?.Name ?? (string.IsNullOrWhiteSpace(ObservedName(entry)) ? entry.Address : ObservedName(entry)));
        /// <summary>
        /// Empty when the client has no cast data. Stale cast data reads as unknown. Player states
        /// outside the five listed ones also map to Unknown.
        /// </summary>
        static string CastPlayback(Entry entry)
        {
            if (entry.Cast == null) return "";
            if (!entry.Cast.IsFresh) return "Unknown (stale)";
            switch (entry.Cast.PlayerState)
            {
                case "PLAYING": return "Playing";
                case "PAUSED": return "Paused";
                case "BUFFERING": return "Buffering";
                case "IDLE": return "Idle";
                case "CONNECTING": return "Connecting";
                default: return "Unknown";
            }
        }
        /// <summary>
        /// Access state text from the shared access rules, taking loopback status and whether party
        /// mode is active into account.
        /// </summary>
        string Access(Entry entry) => entry.HasAddress
            ? ClientAccessRules.Describe(_settings, System.Net.IPAddress.Parse(entry.Address), entry.IsLocal, _partyState?.IsActive == true)
            : "Peer address unavailable";
        /// <summary>
        /// Ban details for the canonical address, described against the current time. Non-IP rows
        /// give an empty string.
        /// </summary>
        string BanDetail(Entry entry)
        {
            var key = entry.HasAddress ? Canonical(entry.Address) : null;
            return key == null ? "" : ClientBanRules.Describe(ClientBanRules.Find(_settings, key), DateTime.UtcNow);
        }
        /// <summary>
        /// Newest UI-originated action among the last 200 journal entries for this address, shown
        /// with its age. Without a journal or a match it gives an empty string.
        /// </summary>
        string LastAction(Entry entry)
        {
            if (_journal == null || string.IsNullOrEmpty(entry.Address)) return "";
            foreach (var action in _journal.Recent(200, entry.Address))
                if (action.Origin == ActionOrigin.Ui) return action.Description + Separator + Age(action.RecordedUtc);
            return "";
        }

        static string Age(DateTime whenUtc)
        {
            // Future timestamps are clamped to zero. Ages are truncated, so 59 seconds reads just
            // now, 90 minutes reads 1 hr ago and 50 hours reads 2 d ago.
            var span = DateTime.UtcNow - whenUtc; if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalHours < 1) return (int)span.TotalMinutes + " min ago";
            if (span.TotalDays < 1) return (int)span.TotalHours + " hr ago";
            return (int)span.TotalDays + " d ago";
        }

        Entry Selected => _grid.CurrentRow?.Tag as Entry;
        /// <summary>
        /// Binary units with one decimal above 1024 bytes: 1536 gives 1.5 KiB and 3221225472 gives
        /// 3.0 GiB, while 900 gives 900 B.
        /// </summary>
        static string FormatBytes(double bytes) => bytes >= 1_073_741_824 ? string.Format("{0:0.0} GiB", bytes / 1_073_741_824) :
            bytes >= 1_048_576 ? string.Format("{0:0.0} MiB", bytes / 1_048_576) : bytes >= 1024 ? string.Format("{0:0.0} KiB", bytes / 1024) : string.Format("{0:0} B", bytes);
        /// <summary>
        /// One-decimal percentage of the total, so 25 of 200 shows as 12.5 percent. A zero or
        /// negative total gives 0.0% instead of dividing.
        /// </summary>
        static string Share(double value, double total) => total > 0 ? string.Format("{0:P1}", value / total) : "0.0%";

        /// <summary>
        /// Full refresh, called by the timer, the constructor and every settings change. Entries
        /// start from the registry snapshot. Saved names, banned and allowed addresses are added in
        /// canonical form, skipping anything unparseable, and top-traffic rows and the cast
        /// receiver attach to existing entries or add new ones.
        /// </summary>
        internal void RefreshClients()
        {
            _snapshot = _clients.Snapshot();
            var entries = _snapshot.Clients.ToDictionary(r => r.Address, r => new Entry { Address = r.Address, Usage = r });
            foreach (var saved in (_settings.ClientNames?.Keys ?? Enumerable.Empty<string>()).Concat(_settings.BannedPeers ?? Array.Empty<string>()).Concat(_settings.FilterAllowedIps ?? new System.Collections.Generic.List<string>()))
            {
                var key = Canonical(saved);
                if (key != null && !entries.ContainsKey(key)) entries.Add(key, new Entry { Address = key });
            }
            foreach (var row in _snapshot.TopTraffic)
            {
                if (!entries.TryGetValue(row.Address, out var entry)) entries.Add(row.Address, entry = new Entry { Address = row.Address });
                entry.Traffic = row;
            }
            if (_snapshot.Cast != null)
            {
                if (!entries.TryGetValue(_snapshot.Cast.Address, out var entry)) entries.Add(_snapshot.Cast.Address, entry = new Entry { Address = _snapshot.Cast.Address });
                entry.Cast = _snapshot.Cast;
            }
            // Copied before the grid is changed, because removing rows can move the current cell;
            // UpdateSelection rewrites _selectedAddress at the end.
            var selected = _selectedAddress;
            // Every address, including saved-only ones, is handed to name discovery.
            _names.Observe(entries.Keys);
            // The first visible row and the horizontal offset are captured by address and pixels,
            // so the view can be put back after rows move.
            var firstVisible = _grid.FirstDisplayedScrollingRowIndex >= 0 && _grid.FirstDisplayedScrollingRowIndex < _grid.Rows.Count ? (_grid.Rows[_grid.FirstDisplayedScrollingRowIndex].Tag as Entry)?.Address : null;
            var horizontal = _grid.HorizontalScrollingOffset;
            _refreshing = true;
            try
            {
                // Rows whose address is no longer in entries are removed. The array copy lets rows
                // be removed while iterating.
                foreach (var row in _grid.Rows.Cast<DataGridViewRow>().ToArray())
                    if (!entries.ContainsKey(((Entry)row.Tag).Address)) _grid.Rows.Remove(row);
                var existing = _grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => ((Entry)r.Tag).Address);
                // Clients with the most open WebSockets come first; ties are ordered by address,
                // so order is stable between ticks.
                foreach (var entry in entries.Values.OrderByDescending(e => e.Usage?.WebSockets ?? 0).ThenBy(e => e.Address, StringComparer.Ordinal))
                {
                    if (!existing.TryGetValue(entry.Address, out var row)) row = _grid.Rows[_grid.Rows.Add()];
                    row.Tag = entry;
                    var usage = entry.Usage;
                    var name = ClientName(entry);
                    // Without live usage, the state says whether only earlier traffic, only cast
                    // data or only saved settings remain. With usage: Connected when any socket is
                    // open, Working when any HTTP request is active or queued or a socket is
                    // pending, otherwise Inactive.
                    var state = usage == null ? (entry.Traffic != null ? "Earlier activity" : (entry.Cast != null ? "No requests" : "Saved / offline")) :
                        usage.WebSockets > 0 ? "Connected" : usage.ActiveHttp + usage.QueuedHttp + usage.PendingWebSockets > 0 ? "Working" : "Inactive";
                    var cells = new object[] { name, _partyState?.NicknameFor(entry.Address) ?? "", entry.Address, _names.GetMacAddress(entry.Address) ?? "—", state, CastPlayback(entry),
                        string.Format("{0:0.0}", usage?.RequestsPerSecond ?? 0d), usage?.WebSockets ?? 0, FormatBytes((usage?.BytesInPerSecond ?? 0d) + (usage?.BytesOutPerSecond ?? 0d)), AccessLabel(entry), LastAction(entry) };
                    // Cell indices match the eleven data columns in order; only changed values are
                    // written, so unchanged cells are not repainted every second.
                    for (int i = 0; i < cells.Length; i++) if (!Equals(row.Cells[i].Value, cells[i])) row.Cells[i].Value = cells[i];
                    SetActions(row, entry);
                }
                // The previous selection is restored by address, falling back to the first row, so
                // a client that disappeared moves the selection to the top row.
                var match = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((Entry)r.Tag).Address == selected) ?? _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault();
                if (match != null && _grid.CurrentRow != match) _grid.CurrentCell = match.Cells[0];
                var visible = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((Entry)r.Tag).Address == firstVisible);
                if (visible != null) _grid.FirstDisplayedScrollingRowIndex = visible.Index;
                _grid.HorizontalScrollingOffset = horizontal;
                RefreshTopClients(entries);
            }
            finally { _refreshing = false; }
            var total = _snapshot.Total;
            _clientSummary.Text = string.Format("{0} clients  |  {1} requests running  |  {2} connected sockets — select a client below", entries.Count, total.ActiveHttp, total.WebSockets);
            _process.Refresh();
            var seconds = _sampleClock.Elapsed.TotalSeconds;
            var cpu = _process.TotalProcessorTime;
            var cpuDelta = seconds - _lastSample;
            // CPU percent is CPU seconds used divided by wall seconds and by processor count. For
            // example 0.5 CPU seconds over 1 second on 4 processors gives 12.5 percent; a zero
            // interval gives 0.
            var cpuPercent = cpuDelta > 0 ? Math.Max(0, (cpu - _lastCpu).TotalSeconds / cpuDelta / Environment.ProcessorCount * 100) : 0;
            _lastCpu = cpu; _lastSample = seconds;
            _summary.Text = string.Format(
                "{0} listed peers  |  {1}/{2} connected sockets  |  {3} HTTP running / {4} queued\r\n" +
                "HTTP {5:0.0}/s  |  WS messages {6:0.0} in / {7:0.0} out per second  |  rates over {8:0.#}s\r\n" +
                "Host process CPU {9:0.0}%  |  working set {10}  |  private {11}  |  {12} unlisted activities\r\n" +
                "Payload total {13} in / {14} out; rate {15}/s in / {16}/s out",
                entries.Count, total.WebSockets, Math.Max(1, _settings.Performance?.WsMaxClients ?? 100), total.ActiveHttp, total.QueuedHttp, total.RequestsPerSecond, total.MessagesInPerSecond, total.MessagesOutPerSecond, _snapshot.WindowSeconds,
                cpuPercent, FormatBytes(_process.WorkingSet64), FormatBytes(_process.PrivateMemorySize64), _snapshot.UnlistedActivities,
                FormatBytes(total.BytesIn), FormatBytes(total.BytesOut), FormatBytes(total.BytesInPerSecond), FormatBytes(total.BytesOutPerSecond));
            // Runs outside the refresh flag, so the selected client's details, activity and
            // interface counters are updated every tick.
            UpdateSelection(); RefreshInterfaces();
        }

        /// <summary>
        /// Rebuilds the details for the current row. A change of client resets the chosen operation
        /// to 0, so the new client's first operation is selected.
        /// </summary>
        void UpdateSelection()
        {
            var row = Selected;
            if (_selectedAddress != row?.Address) _selectedOperation = 0;
            _selectedAddress = row?.Address;
            RefreshActivity();
            if (row == null) { _detail.Text = "No clients observed or saved yet."; return; }
            var access = Access(row);
            var networkName = _names.Get(row.Address);
            // Source label follows the same precedence as ClientName, so it names where the shown
            // name came from.
            var discovered = !string.IsNullOrWhiteSpace(SavedName(row.Address)) ? "Saved name" : (!string.IsNullOrWhiteSpace(row.Cast?.Name) ? "Cast receiver" : networkName?.Name != null ? networkName.Source : !string.IsNullOrWhiteSpace(ObservedName(row)) ? "Observed client identifier" : "Peer IP address");
            // Range filtering also shows the base IP and the highest allowed last octet.
            var text = string.Format("{0}  |  {1}\r\nFilter: {2}", row.Address, access, _settings.FilteringMode) +
                       (_settings.FilteringMode == FilteringMode.Range ? string.Format(" ({0}…{1})", _settings.FilterBaseIp, _settings.FilterLastOctetMax) : "") +
                       ". Unblock removes only the explicit ban.\r\n";
            text += "MAC: " + (_names.GetMacAddress(row.Address) ?? "Not available") + "\r\n";
            text += "Name: " + ClientName(row) + " (" + discovered + ")\r\n";
            if (row.Cast != null)
                text += "Cast receiver: " + (row.Cast.Name ?? row.Cast.Address) + "; " + CastPlayback(row) + "\r\n" +
                    string.Format("Trusted controller report received: {0:G}\r\n", row.Cast.ReceivedUtc.ToLocalTime());
            if (discovered == "Saved name" && networkName?.Name != null) text += "Network name: " + networkName.Name + " (" + networkName.Source + ")\r\n";
            if (!string.IsNullOrWhiteSpace(ObservedName(row))) text += "Observed as: " + ObservedName(row) + "\r\n";
            var usage = row.Usage;
            // Saved or expired clients have no live usage, so the details end with either earlier
            // payload totals or a note that nothing was measured.
            if (usage == null)
            {
                _detail.Text = text + (row.Traffic != null
                    ? "Earlier session payload: " + FormatBytes(row.Traffic.BytesIn) + " received / " + FormatBytes(row.Traffic.BytesOut) + " sent. Live activity expired."
                    : "Saved peer; no retained activity measurements.") + " An IP address can be reassigned by DHCP.";
                return;
            }
            var total = _snapshot.Total;
            // Each share compares this client with the snapshot totals. The Share helper turns a
            // zero total into 0.0% instead of dividing by zero.
            _detail.Text = text + string.Format("Seen {0:g} — {1:g}\r\n", usage.FirstSeenUtc.ToLocalTime(), usage.LastSeenUtc.ToLocalTime()) +
                string.Format("HTTP: {0:N0} requests, {1:N0} errors, {2:N0} rejected; average {3:0.0} ms\r\n", usage.Requests, usage.Errors, usage.Rejected, usage.AverageRequestMs) +
                string.Format("Completed HTTP elapsed: {0:0.0} s ({1}); includes waiting, may overlap (not CPU).\r\n", usage.RequestElapsedMs / 1000d, Share(usage.RequestElapsedMs, total.RequestElapsedMs)) +
                string.Format("Work: {0} running ({1}), {2} queued ({3}); WS {4} connected ({5}), {6} pending\r\n", usage.ActiveHttp, Share(usage.ActiveHttp, total.ActiveHttp), usage.QueuedHttp, Share(usage.QueuedHttp, total.QueuedHttp), usage.WebSockets, Share(usage.WebSockets, total.WebSockets), usage.PendingWebSockets) +
                string.Format("Messages/s: {0:0.0} in / {1:0.0} out; HTTP/s {2:0.0} ({3})\r\n", usage.MessagesInPerSecond, usage.MessagesOutPerSecond, usage.RequestsPerSecond, Share(usage.RequestsPerSecond, total.RequestsPerSecond)) +
                "Payload (headers/TCP excluded): " + FormatBytes(usage.BytesIn) + " in / " + FormatBytes(usage.BytesOut) + " out; " + FormatBytes(usage.BytesInPerSecond) + "/s in / " + FormatBytes(usage.BytesOutPerSecond) + "/s out\r\n" +
                "Payload share " + Share(usage.BytesInPerSecond + usage.BytesOutPerSecond, total.BytesInPerSecond + total.BytesOutPerSecond) + "; retained HTTP bodies " + FormatBytes(usage.RetainedBodyBytes) + " (" + Share(usage.RetainedBodyBytes, total.RetainedBodyBytes) + ")";
        }

        /// <summary>
        /// Builds the lower panel: activity, reported playback and client details tabs, plus the
        /// buttons that end transfers or copy diagnostics.
        /// </summary>
        Control BuildActivityPanel()
        {
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var activityTab = new TabPage("Activity");
            var detailsTab = new TabPage("Client details");
            var playbackTab = new TabPage("Reported playback");
            // Operational evidence first: selected activity, then reported playback, then diagnostics.
            tabs.TabPages.Add(activityTab); tabs.TabPages.Add(playbackTab); tabs.TabPages.Add(detailsTab);
            playbackTab.Controls.Add(_playbackDetail);
            detailsTab.Controls.Add(_detail);
            var activityLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            activityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            activityLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The operations grid gets 55 percent of the spare height and the operation detail
            // text the other 45.
            activityLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            activityLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            activityLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            // Index 0 lists current operations and index 1 lists recent ones; RefreshActivity
            // reads the index.
            _activityView.Items.AddRange(new object[] { "Now", "Recent" }); _activityView.SelectedIndex = 0;
            controls.Controls.AddRange(new Control[] { _activityView, _endTransfer, _endCurrent, _copyActivity, _copyAllActivity });
            activityLayout.Controls.Add(controls, 0, 0);
            activityLayout.Controls.Add(_activity, 0, 1);
            activityLayout.Controls.Add(_coverage, 0, 2);
            activityLayout.Controls.Add(_activityDetail, 0, 3);
            activityTab.Controls.Add(activityLayout);
            foreach (var column in new[] { "Operation / file", "State", "Elapsed", "Sent / expected", "Last activity" })
                _activity.Columns.Add(column, column);
            foreach (DataGridViewColumn column in _activity.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            _activity.Columns[0].FillWeight = 200;
            _activity.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _activity.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _activity.AccessibleName = "Selected client operations and file transfers";
            // Only user moves change the chosen operation id; moves made by RefreshActivity are
            // ignored.
            _activity.CurrentCellChanged += (s, e) => { if (!_refreshingActivity) { _selectedOperation = (_activity.CurrentRow?.Tag as ClientOperationRow)?.Id ?? 0; PaintActivityDetail(); } };
            _activityView.SelectedIndexChanged += (s, e) => RefreshActivity();
            _endTransfer.Click += (s, e) =>
            {
                // Ends the chosen operation by id. With nothing chosen the id is 0, and the result
                // falls through to the prompt to select an active transfer.
                var result = _clients.EndTransfer(_selectedOperation);
                _status.Text = result == ClientEndResult.Requested ? "End requested. Buffered playback may continue; new requests are still allowed." :
                    result == ClientEndResult.AlreadyFinished || result == ClientEndResult.NotFound ? "That transfer already finished or is no longer retained." :
                    result == ClientEndResult.AlreadyEnding ? "That transfer is already ending." : "Select an active file transfer.";
                RefreshActivity();
            };
            // Asks the registry to end every current transfer for the selected address and reports
            // how many it accepted.
            _endCurrent.Click += (s, e) => { int n = _clients.EndCurrentTransfers(_selectedAddress); _status.Text = "End requested for " + n + " current transfer(s). Buffered playback and new requests may continue."; RefreshActivity(); };
                        _copyActivity.Click += (s, e) => {
                try
                {
                    var operations = _clients.OperationSnapshot(_selectedAddress);
                    // Copies the selected client's operations together with the details and
                    // coverage text currently shown. Failures such as a busy clipboard are logged
                    // as warnings and shown in the status line.
                    System.Windows.Forms.Clipboard.SetText(ActivityExport(_selectedAddress, operations, _detail.Text, _coverage.Text));
                }
                catch (Exception ex)
                {
                    Log.Warn("Copy client diagnostics failed: {Reason}", ex.Message);
                    _status.Text = "Could not copy diagnostics; try again.";
                }
            };
            _copyAllActivity.Click += (s, e) => {
                try
                {
                    var registry = _clients.Snapshot();
                    // Exports a fresh snapshot of all clients, with each client's operations read
                    // through the same registry method.
                    System.Windows.Forms.Clipboard.SetText(RegistryExport(registry, _clients.OperationSnapshot));
                    _status.Text = "Copied diagnostics for " + registry.Clients.Length + " client(s).";
                }
                catch (Exception ex)
                {
                    Log.Warn("Copy all client diagnostics failed: {Reason}", ex.Message);
                    _status.Text = "Could not copy diagnostics; try again.";
                }
            };
            return tabs;
        }

        /// <summary>
        /// Builds the all-clients JSON. One client whose operations cannot be read gets null
        /// operations instead of stopping the export, and a null registry exports an empty client
        /// list.
        /// </summary>
        internal static string RegistryExport(ClientActivitySnapshot registry, Func<string, ClientOperationSnapshot> operationsFor)
        {
            var clients = (registry?.Clients ?? Array.Empty<ClientUsageRow>()).Select(c => new { c.Address, c.Name, c.IsLocal,
                Operations = OperationsOrNull(operationsFor, c.Address) }).ToArray();
            return Serialize(new { schemaVersion = 1, generatedUtc = DateTime.UtcNow, hubBuild = HubBuild, evidenceNote = EvidenceNote, registry, clients });
        }

        /// <summary>
        /// Null for a missing callback or address. Exceptions are logged and turned into null, so
        /// one bad client does not abort the export.
        /// </summary>
        static ClientOperationSnapshot OperationsOrNull(Func<string, ClientOperationSnapshot> operationsFor, string address)
        {
            if (operationsFor == null || string.IsNullOrEmpty(address)) return null;
            try { return operationsFor(address); }
            catch (Exception error) { Log.Warn("Client diagnostics: {Address} activity unreadable: {Reason}", address, error.Message); return null; }
        }

        internal static string ActivityExport(string address, ClientOperationSnapshot snapshot, string clientDetails = null, string coverage = null)
        {
            // Text is the same selected-client detail/coverage/evidence the console shows.
            return Serialize(new { schemaVersion = 1, generatedUtc = DateTime.UtcNow, address, clientDetails, coverage, hubBuild = HubBuild, evidenceNote = EvidenceNote, snapshot });
        }
        /// <summary>
        /// Product version of the assembly that holds the settings type, read from its file on
        /// disk.
        /// </summary>
        static string HubBuild => System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(HubSettings).Assembly.Location).ProductVersion;
        static string Serialize(object payload)
        {
            // Indented JSON with enums written as their names instead of numbers.
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            return System.Text.Json.JsonSerializer.Serialize(payload, options);
        }

        /// <summary>
        /// Updates the operations grid for the selected client from a fresh registry read, keyed by
        /// operation id, in the same remove, reuse and add pattern as the clients grid. No selected
        /// address gives an empty grid.
        /// </summary>
        void RefreshActivity()
        {
            var data = _selectedAddress == null ? null : _clients.OperationSnapshot(_selectedAddress);
            var rows = data == null ? Array.Empty<ClientOperationRow>() : _activityView.SelectedIndex == 1 ? data.Recent : data.Active;
            _refreshingActivity = true;
            try
            {
                var visible = new HashSet<long>(rows.Select(r => r.Id));
                foreach (var row in _activity.Rows.Cast<DataGridViewRow>().ToArray())
                    if (!visible.Contains(((ClientOperationRow)row.Tag).Id)) _activity.Rows.Remove(row);
                var existing = _activity.Rows.Cast<DataGridViewRow>().ToDictionary(r => ((ClientOperationRow)r.Tag).Id);
                foreach (var item in rows)
                {
                    if (!existing.TryGetValue(item.Id, out var row)) row = _activity.Rows[_activity.Rows.Add()];
                    row.Tag = item; var stream = item.Stream;
                    // Finished operations measure up to their finish time; running ones measure up
                    // to now. Negative spans become 0.
                    double elapsed = Math.Max(0, ((item.FinishedUtc ?? DateTime.UtcNow) - item.StartedUtc).TotalSeconds);
                    // Device proxy calls show target, method and action; file transfers show
                    // title, then original file; anything else shows method and operation plus a
                    // count when several requests were grouped.
                    var cells = new object[] { item.Proxy == null ? (stream != null ? stream.Title ?? stream.OriginalFile : item.Method + " " + item.Operation + (item.Occurrences > 1 ? string.Format(" ({0} requests)", item.Occurrences) : "")) : "Device: " + (item.Proxy.TargetOrigin ?? "not identified") + " — " + item.Proxy.Method + " " + item.Proxy.Action,
                        ActivityState(item), string.Format("{0:0.0}s", elapsed), FormatBytes(item.BytesOut) + (stream?.ExpectedBytes is long expected ? " / " + FormatBytes(expected) : ""), item.LastActivityUtc.ToLocalTime().ToString("T") };
                    for (int i = 0; i < cells.Length; i++) if (!Equals(row.Cells[i].Value, cells[i])) row.Cells[i].Value = cells[i];
                }
                // Keeps the chosen operation when it is still listed. With nothing chosen it takes
                // the first row; a chosen operation that has gone leaves no row selected rather
                // than jumping to another one.
                var selected = _activity.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((ClientOperationRow)r.Tag).Id == _selectedOperation) ?? (_selectedOperation == 0 ? _activity.Rows.Cast<DataGridViewRow>().FirstOrDefault() : null);
                _activity.CurrentCell = selected?.Cells[0];
                if (selected != null) _selectedOperation = ((ClientOperationRow)selected.Tag).Id;
            }
            finally { _refreshingActivity = false; }
            // End current transfers is enabled only when at least one active operation can be
            // ended.
            _endCurrent.Enabled = data?.Active.Any(r => r.CanEnd) == true;
            _coverage.Text = data == null ? "Select a client to inspect its activity." :
                string.Format("{0} active / {1} recent. History: up to 50 records per client, 15 minutes.", data.Active.Length, data.Recent.Length);
            if (data != null && (data.OmittedActive > 0 || data.OmittedRecent > 0 || data.OmittedCorrelations > 0))
                _coverage.Text += string.Format(" Omitted: {0} active / {1} recent; {2} correlations globally.", data.OmittedActive, data.OmittedRecent, data.OmittedCorrelations);
            // Controller reports are ordered newest first, so the coverage line below uses the
            // latest one.
            var reports = data?.ControllerReports.OrderByDescending(r => r.ReportedUtc).ToArray() ?? Array.Empty<PlaybackControllerReport>();
            // Playback text is keyed to the selected address, so reading position is kept while
            // the same client stays selected.
            UpdateDetailText(_playbackDetail, reports.Length == 0
                ? "Playback not reported by this client. Observed transfers do not prove audible playback."
                : string.Join("\r\n\r\n", reports.Select(ReportDetail)), _selectedAddress);
            if (reports.Length != 0)
            {
                var newest = reports[0];
                _coverage.Text += string.Format("\r\nReported {0}: {1} ({2}); {3:0}s ago. See Reported playback.",
                    newest.Playing ? "playing" : "paused", newest.OriginalFile ?? "no track yet", newest.Sink ?? "sink not reported",
                    Math.Max(0, (DateTime.UtcNow - newest.ReportedUtc).TotalSeconds));
            }
            PaintActivityDetail();
        }
        /// <summary>
        /// Precedence: proxy outcome or stage, then the finished result, then orphaned or ambiguous
        /// ownership, then ending, and only then stream-specific wording for preparing and
        /// transferring.
        /// </summary>
        static string ActivityState(ClientOperationRow row)
        {
            if (row.Proxy != null) return row.Proxy.Outcome ?? row.Proxy.Stage;
            if (row.Stage == ClientOperationStage.Finished) return row.Outcome + (row.Stream?.Converted == true ? " (converted)" : "");
            if (row.OwnershipState?.StartsWith("Orphaned", StringComparison.Ordinal) == true) return row.Stage + "; " + row.OwnershipState;
            if (row.AssociationState == PlaybackAssociationState.Ambiguous) return row.Stage + "; " + row.OwnershipState;
            if (row.Stage == ClientOperationStage.Ending) return "Ending; waiting for work to finish";
            if (row.Stream != null && row.Stage == ClientOperationStage.Preparing)
            {
                if (!row.Stream.Converted) return "Preparing file";
                return "Preparing transcode (cache / producer)";
            }
            if (row.Stream != null && row.Stage == ClientOperationStage.Transferring)
            {
                if (!row.Stream.Converted) return "Transferring original audio";
                return "Transferring converted audio";
            }
            return row.Stage.ToString();
        }
        /// <summary>
        /// Fills the operation detail for the current activity row. End transfer is enabled only
        /// when that row can end and is also the chosen operation.
        /// </summary>
        void PaintActivityDetail()
        {
            var row = _activity.CurrentRow?.Tag as ClientOperationRow;
            _endTransfer.Enabled = row?.CanEnd == true && row.Id == _selectedOperation;
            _copyActivity.Enabled = _selectedAddress != null;
            if (row == null) { UpdateDetailText(_activityDetail, "No selected operation. Finished transfers can be inspected in Recent.", null); return; }
            var stream = row.Stream;
            // The text box is keyed to the operation id, so reading position survives refreshes of
            // the same operation and resets for a different one.
            UpdateDetailText(_activityDetail, string.Format("Operation {0}: {1} {2}\r\n{3} (observed): {4}\r\nState: {5}; HTTP to client: {6}\r\n",
                row.Id, row.Method, row.Operation, row.Proxy == null ? "Fetching client" : "Calling client", row.Address, ActivityState(row), row.HttpStatus?.ToString() ?? "pending") +
                (row.Proxy == null ? "" : ProxyDetail(row.Proxy)) +
                (row.Occurrences > 1 ? string.Format("Grouped successful reads: {0}; bytes are cumulative, times/result describe the latest request.\r\n", row.Occurrences) : "") +
                (stream == null ? "Connection: " + (row.ConnectionId ?? "n/a") + "; subscriptions: " + string.Join(", ", row.Subscriptions) + "\r\n" :
                    string.Format("Track: {0}\r\nOriginal file: {1}\r\nRepresentation: {2}; {3}\r\nRange: {4}-{5}; file bytes: {6}; expected bytes: {7}\r\nObservation: {8}; requested sink (hint): {9}\r\n",
                        stream.Title, stream.OriginalFile, stream.Converted ? "Converted" : "Original", stream.ContentType ?? "not selected yet", stream.RangeStart, stream.RangeEnd, stream.FileBytes, stream.ExpectedBytes,
                        stream.PlaybackObservationId ?? "not reported", stream.RequestedSink ?? "not reported") +
                    "Ownership: " + row.OwnershipState + "\r\n" +
                    (row.ControllerReport != null ? "Controller (reported association): " + ReportDetail(row.ControllerReport) + "\r\n"
                        : row.HistoricalController != null ? "Historical association (conflicting evidence; no current controller asserted): " + ReportDetail(row.HistoricalController)
                            + string.Format("; conflicts: {0}\r\n", row.ConflictingReports)
                        : "Controller not identified\r\n")) +
                string.Format("Successful payload bytes: {0} sent / {1} received\r\nStarted: {2:O}; last activity: {3:O}\r\n{4}\r\n",
                    row.BytesOut, row.BytesIn, row.StartedUtc, row.LastActivityUtc, row.Reason) +
                (row.Proxy == null ? "Transfer progress is not song position. Buffered or cached playback may continue without requests. Ending a transfer does not stop a speaker or block later requests." :
                    "Device HTTP success does not prove that the physical action happened. Query arguments, request bodies and unrecognized paths are omitted from diagnostics."), row.Id);
        }
        /// <summary>
        /// Formats one device proxy call, adding a next-step hint for the known result codes and
        /// none for others.
        /// </summary>
        static string ProxyDetail(ClientProxyInfo proxy)
        {
            // One “what to do next” sentence per common code keeps a failure actionable.
            string hint = proxy.OutcomeCode == "timeout" || proxy.OutcomeCode == "connection_failed" ? "Check the device is powered on and its configured address is correct."
                : proxy.OutcomeCode == "busy" ? "Wait briefly and retry; the proxy is handling other device calls."
                : proxy.OutcomeCode == "device_error" ? "The device answered with an error. Copy diagnostics for support."
                : proxy.OutcomeCode == "target_refused" || proxy.OutcomeCode == "access_refused" ? "The request was refused locally. Ask the console administrator to check the configured access policy."
                : "";
            return "Device request: " + (proxy.Method ?? "not parsed") + " " + (proxy.TargetOrigin ?? "not identified") + " " + proxy.Action +
                "\r\nDevice connection attempted: " + (proxy.ConnectionAttempted ? "yes" : "no") + "; device HTTP: " + (proxy.UpstreamStatus?.ToString() ?? "no status observed") + "\r\n" +
                string.Format("Device payload: {0} sent / {1} received; proxy elapsed at last update: {2:0}ms\r\n", proxy.BytesSent, proxy.BytesReceived, proxy.ElapsedMs) +
                "Result code: " + (proxy.OutcomeCode ?? "in progress") + "\r\n" +
                (hint.Length == 0 ? "" : hint + "\r\n");
        }
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Replaces text without losing the reader's place when identity is unchanged. Identical
        /// text is skipped, and a new identity leaves the caret at the start.
        /// </summary>
        static void UpdateDetailText(TextBox box, string text, object identity)
        {
            // Repainting every second reset the caret/scroll while the operator was
            // trying to read or select an expanded client diagnostics block.
            bool sameContext = Equals(box.Tag, identity);
            if (sameContext && box.Text == text) return;
            // Value read from the box before the text is swapped, and only for the same context
            // with a created handle; otherwise 0.
            int top = sameContext && box.IsHandleCreated ? (int)SendMessage(box.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero) : 0;
            int start = box.SelectionStart, length = box.SelectionLength;
            box.Text = text; box.Tag = identity;
            if (!sameContext) return;
            // Selection is clamped to the new length. A start of 500 with new text of 300
            // characters becomes an empty selection at 300.
            start = Math.Min(start, box.TextLength); box.Select(start, Math.Min(length, box.TextLength - start));
            if (box.IsHandleCreated)
            {
                int afterTop = (int)SendMessage(box.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero);
                // Sends the difference between the value read before and the one read after the
                // swap, so the view moves back by exactly that amount.
                SendMessage(box.Handle, 0x00B6, IntPtr.Zero, (IntPtr)(top - afterTop));
            }
        }
        /// <summary>
        /// Formats one controller report and marks it stale once it is more than 15 seconds old.
        /// </summary>
        static string ReportDetail(PlaybackControllerReport report)
        {
            var ageSeconds = Math.Max(0, (DateTime.UtcNow - report.ReportedUtc).TotalSeconds);
            return string.Format("{0} / {1}; {2} (reported {3:0}s ago{4})\r\n", report.Address, report.Page, report.Playing ? "playing" : "paused", ageSeconds, ageSeconds > 15 ? ", stale" : "") +
                string.Format("Track: {0}; file position: {1:0.0}s; output: {2}\r\n", report.OriginalFile ?? "not reported", report.PositionMs / 1000.0, report.Sink ?? "not reported") +
                "Readiness: " + (report.Readiness ?? "not reported") + "; LAN candidate (controller-reported): " + (report.ReportedLanBase ?? "not reported") + "\r\n" +
                (report.FetchingAddresses.Length == 0 ? "No fetch observed in retained evidence." : "Fetching clients observed: " + string.Join(", ", report.FetchingAddresses));
        }
        /// <summary>
        /// Applies a settings edit for one client and reports whether it was both saved and
        /// followed by a successful access refresh. Non-name actions on local or unaddressed
        /// clients are refused with no side effects.
        /// </summary>
        bool Change(string action, string target, Action<HubSettings, string> mutate)
        {
            var entry = _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as Entry)
                .FirstOrDefault(e => e.Address == target);
            // Naming is allowed for a valid address even when the clients grid has no row for it;
            // the address is canonicalized first.
            if (action == "Name" && entry == null && Canonical(target) != null) entry = new Entry { Address = Canonical(target) };
            if (entry?.HasAddress != true || (action != "Name" && entry.IsLocal)) return false;
            bool saved = false; string error = null;
            try
            {
                // The mutation always receives the entry's address, never the raw target string.
                saved = _settings.Mutate(_storagePath, settings => mutate(settings, entry.Address));
            }
            catch (Exception exception) { error = exception.Message; Log.Error(exception, "Client management {Action} failed for {Address}", action, entry.Address); }
            finally
            {
                // The access-changed callback runs in finally, so the host is told even when the
                // mutation threw. An exception from it becomes the status error.
                try { _accessChanged?.Invoke(); }
                catch (Exception exception) { error = "Could not refresh connected-client access: " + exception.Message; Log.Error(exception, "Client access refresh failed"); }
            }
            Log.Info("Client management {Action} for {Address}; saved={Saved}", action, entry.Address, saved);
            _statusError = !saved || error != null; ApplyStatusColor();
            // An exception message wins. Otherwise the status reports success, or that the change
            // was applied in memory but not written to storage.
            _status.Text = error ?? (saved ? action + " saved. Effective access is shown above."
                : action + " applied in memory, but settings could not be saved. Retry to persist.");
            // Refreshes at once so the grid shows the new access state without waiting for the
            // next tick.
            RefreshClients();
            return saved && error == null;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before the controls are disposed, so no tick runs against
            // disposed controls. Name discovery and the process handle are released here.
            if (disposing)
            {
                _timer.Stop(); _timer.Dispose(); _names.Dispose(); _process.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
