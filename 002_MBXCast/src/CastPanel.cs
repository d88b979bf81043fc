/*
 * Shows the cast state and cast controls in one of two layouts. In the compact layout there is a
 * header with a cast button, a one-line status message and a slider-glyph button that opens a
 * context menu. In the settings layout the sharing, queue-order, automatic-connection and wake
 * options are stacked above a three-line result message. A one-second timer and visibility changes
 * call RefreshState, which reads a BridgeState from the client and repaints every control. User
 * edits go through RunAsync, which marks the panel busy and tags each request with the state
 * generation it was read under. In the compact layout, UpdatePrompt also opens or closes a
 * SpeakerPrompt for speaker outages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MBXCast
{
    public sealed class CastPanel : UserControl
    {
        /// <summary>
        /// Shown in the compact message when the view model gives no speaker name and nothing with
        /// higher precedence applies.
        /// </summary>
        private const string UnnamedSpeaker = "a speaker";
        private readonly BridgeClient _client;
        /// <summary>
        /// Used until the first ApplyTheme call; _themeApplied stays false until then, so that
        /// first call is applied even if it matches this value.
        /// </summary>
        private CastTheme _theme = CastTheme.Read(null, SystemInformation.HighContrast, null);
        private bool _themeApplied;
        private readonly Timer _timer;
        private readonly Button _connectionSettings = new Button { Name = "connectionSettings", Text = "ZalreRio connection settings", AutoSize = true };
        private readonly Button _primary = new Button { Name = "castPrimary", AccessibleName = "Cast" };
        private readonly Label _message = new Label { Name = "castMessage", AutoSize = true };
        private readonly ToolTip _toolTip = new ToolTip { ShowAlways = true };
        private ContextMenuStrip _settingsMenu;
        private ToolStripMenuItem _menuSharing;
        private ToolStripMenuItem _menuOrder;
        private ToolStripMenuItem _menuAutomatic;
        private ToolStripMenuItem _menuPreferred;
        private ToolStripMenuItem _menuPrevious;
        private readonly CastSharingSwitch _automatic = new CastSharingSwitch { Name = "automaticConnection", AutoSize = true, Text = "Automatic connection" };
        private readonly CastSharingSwitch _wake = new CastSharingSwitch { Name = "wakeOnStart", AutoSize = true, Text = "Wake device when starting a Cast", AccessibleName = "Wake device when starting a Cast" };
        private readonly CastSharingSwitch _keepAwake = new CastSharingSwitch { Name = "keepAwake", AutoSize = true, Text = "Keep awake while connected", AccessibleName = "Keep awake while connected" };
        private readonly Label _preferredLabel = new Label { Name = "preferredSpeakerLabel", Text = "Preferred speaker:", AutoSize = true };
        private readonly ComboBox _preferredSpeaker = new ComboBox { Name = "preferredSpeaker", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, AccessibleName = "Preferred speaker" };
        private readonly Button _refreshSpeakers = new Button { Name = "refreshSpeakers", Text = "Refresh speakers", AutoSize = true, FlatStyle = FlatStyle.Flat };
        /// <summary>
        /// Snapshot of the preferred id and every choice's id and name. The speaker list and menu
        /// are rebuilt only when this changes, not on every timer tick.
        /// </summary>
        private string _preferredListStamp;
        /// <summary>
        /// Generation in which the last background speaker scan ran, so that scans that are not
        /// forced run at most once per generation.
        /// </summary>
        private string _preferredScannedGeneration;
        /// <summary>
        /// Set while a speaker scan is in flight; it blocks overlapping scans and disables the
        /// Refresh speakers button.
        /// </summary>
        private bool _preferredScanning;
        private readonly CastSharingSwitch _others = new CastSharingSwitch { Name = "othersMayAddTracks", AutoSize = true, Text = "Let others add tracks" };
        private readonly Label _orderLabel = new Label { Name = "remoteOrderLabel", AutoSize = true, Text = "Where other people's tracks go:", Margin = new Padding(3, 6, 3, 0) };
        private readonly ComboBox _order = new ComboBox { Name = "remoteOrder", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, AccessibleName = "Where other people's tracks go" };
        private readonly Button _infoHeader = new Button { Name = "infoToggle", AccessibleName = "More", AutoSize = true, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, 2, 0, 2) };
        private readonly TableLayoutPanel _infoBody = new TableLayoutPanel
        {
            Name = "infoBody", ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0)
        };
        private TableLayoutPanel _layout;
        /// <summary>
        /// The compact layout starts with its option drawer folded; the settings layout ignores
        /// this flag.
        /// </summary>
        private bool _infoCollapsed = true;
        /// <summary>
        /// True for the settings-page layout and false for the compact header layout. It is fixed
        /// at construction and chooses the rows, margins and glyph button that are built.
        /// </summary>
        private readonly bool _settings;
        private BridgeState _state;
        private CastPanelView _view;
        /// <summary>
        /// While true, the control event handlers skip sending, so that writing bridge values into
        /// the controls is not echoed back as user changes.
        /// </summary>
        private bool _rendering;
        /// <summary>
        /// Set by RunAsync for the length of one request. Most actions return early while it is
        /// set, and RefreshState clears it when the generation or session changes.
        /// </summary>
        private bool _busy;
        private bool _refreshing;
        /// <summary>
        /// True while the view model reports Casting; it switches the cast button to accent
        /// colours.
        /// </summary>
        private bool _lit;
        /// <summary>
        /// Last glyph repaint key (0 to 3) built in Render; -1 forces the next Render to invalidate
        /// the button.
        /// </summary>
        private int _painted = -1;
        private string _tipped;
        /// <summary>
        /// Monotonic token for requests. RunAsync compares its own captured value against it, so a
        /// request that finishes after a state change, a newer request or disposal does not clear
        /// _busy or write _error.
        /// </summary>
        private long _operation;
        /// <summary>
        /// Latest failure text. Render shows it ahead of everything except the connection-play
        /// message, and RunAsync clears it at the start of each request.
        /// </summary>
        private string _error;
        private readonly Func<string> _notice;
        private readonly Func<string> _connectionPlayMessage;
        private readonly ISpeakerOutage _outage;
        private SpeakerPrompt _prompt;

        public event EventHandler SettingsRequested;
        internal event EventHandler ThemeRequested;

        /// <summary>
        /// Returns early when the panel is disposed, the theme is null, or the same theme is
        /// already applied. Otherwise it recolours the panel, its direct children and the settings
        /// menu. It then resets _painted so the next Render also invalidates the cast glyph.
        /// </summary>
        internal void ApplyTheme(CastTheme theme)
        {
            if (IsDisposed || theme == null || (_themeApplied && theme.SameAs(_theme))) return;
            _theme = theme;
            _themeApplied = true;
            BackColor = theme.Background;
            ForeColor = theme.Foreground;
            foreach (Control control in Controls)
                theme.Apply(control);
            if (_settingsMenu != null) theme.ApplyMenu(_settingsMenu);
            ApplyPrimaryColors();
            _painted = -1;
            Invalidate(true);
        }

        /// <summary>
        /// Does not recolour anything itself; it raises ThemeRequested so the handler can supply a
        /// theme through ApplyTheme.
        /// </summary>
        protected override void OnSystemColorsChanged(EventArgs e)
        {
            base.OnSystemColorsChanged(e);
            ThemeRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// When lit, the cast button gets the accent fill and accent text colour. Otherwise it is
        /// transparent and uses the ordinary foreground, which PaintCastGlyph then reads through
        /// GlyphColor.
        /// </summary>
        private void ApplyPrimaryColors()
        {
            _primary.BackColor = _lit ? _theme.Accent : Color.Transparent;
            _primary.ForeColor = _lit ? _theme.AccentText : _theme.Foreground;
        }

        /// <summary>
        /// Settings layout: the layout's preferred height plus vertical padding. Compact layout:
        /// the taller of the button or message, including margins, plus padding. For example, a
        /// 24-pixel button with a 6-pixel vertical margin against a 15-pixel message with no
        /// vertical margin gives 30, and the 8+2 padding makes 40.
        /// </summary>
        internal int ContentHeight => _settings
            ? (_layout?.PreferredSize.Height ?? 0) + Padding.Vertical
            : Math.Max(_primary.Height + _primary.Margin.Vertical,
                       _message.PreferredHeight + _message.Margin.Vertical) + Padding.Vertical;

        internal SpeakerPrompt Prompt => _prompt;
        internal int PromptsShown { get; private set; }

        /// <summary>
        /// Only client is required. The optional delegates and the outage source are each wrapped
        /// in try/catch wherever they are called, so a throwing callback just leaves its text or
        /// action out.
        /// </summary>
        public CastPanel(
            BridgeClient client,
            Func<string> notice = null,
            bool settings = false,
            ISpeakerOutage outage = null,
            Func<string> connectionPlayMessage = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _notice = notice;
            _connectionPlayMessage = connectionPlayMessage;
            _outage = outage;
            _settings = settings;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            // The compact layout keeps only 2 pixels of bottom padding, which ContentHeight
            // includes.
            Padding = _settings ? new Padding(8) : new Padding(8, 8, 8, 2);
            // Applies the flat, borderless, transparent look to the cast button. Its background
            // then comes only from ApplyPrimaryColors.
            foreach (var button in new[] { _primary })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.BackColor = Color.Transparent;
                button.UseVisualStyleBackColor = false;
            }
            _primary.Size = new Size(24, 24);
            _primary.Paint += PaintCastGlyph;
            _message.AccessibleName = _settings ? "Cast command result" : "Cast speaker and status";
            // Three header columns: the cast button, the message stretched across the remaining
            // width, and the settings glyph button.
            var header = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (_settings)
            {
                _message.AutoSize = false;
                _message.AutoEllipsis = true;
                _message.Dock = DockStyle.Top;
                // Leaves room for three lines of text at the message's font, with at least 54
                // DPI-scaled pixels; OnLayout recomputes the same value.
                _message.Height = Math.Max(S(54), (_message.Font.Height * 3));
            }
            else
            {
                _message.AutoSize = false;
                _message.AutoEllipsis = true;
                // The compact message is clipped to a single line with an ellipsis; OnLayout keeps
                // its height at PreferredHeight and caps its size.
                _message.Height = _message.PreferredHeight;
                _message.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                _message.Margin = new Padding(6, 0, 0, 0);
            }
            _primary.Anchor = AnchorStyles.Left;
            header.Controls.Add(_primary, 0, 0);
            if (!_settings) header.Controls.Add(_message, 1, 0);
            Button settingsButton = null;
            if (!_settings)
            {
                settingsButton = new Button
                {
                    Name = "castSettings",
                    Text = string.Empty,
                    AccessibleName = "MBXCast settings",
                    Size = _primary.Size,
                    Anchor = AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Transparent,
                    UseVisualStyleBackColor = false
                };
                settingsButton.FlatAppearance.BorderSize = 0;
                settingsButton.Paint += PaintSettingsGlyph;
                // The glyph is drawn in DPI-scaled units, so it has to be repainted when the DPI
                // changes.
                Dpi.OnChanged(settingsButton, (s, e) => settingsButton.Invalidate());
                _toolTip.SetToolTip(settingsButton, "MBXCast settings");
                header.Controls.Add(settingsButton, 2, 0);
            }
            _infoHeader.FlatAppearance.BorderSize = 0;
            _infoHeader.Click += (s, e) => { _infoCollapsed = !_infoCollapsed; ApplyInfo(); };
            _infoBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _order.Items.AddRange(new object[] { "FIFO - first request first", "LIFO - newest request first", "Always append to the end" });
            _connectionSettings.Text = "⚙ ZalreRio connection settings";
            _refreshSpeakers.FlatAppearance.BorderSize = 0;
            // The wake and keep-awake switches are placed only in the settings layout. In the
            // compact layout they never get a parent, so Dispose releases them itself.
            var rows = _settings
                ? new Control[] { _automatic, _wake, _keepAwake, _preferredLabel, _preferredSpeaker, _refreshSpeakers, _others, _orderLabel, _order, _connectionSettings }
                : new Control[] { _automatic, _preferredLabel, _preferredSpeaker, _refreshSpeakers, _others, _orderLabel, _order, _connectionSettings };
            foreach (var row in rows)
            {
                _infoBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _infoBody.Controls.Add(row);
            }
            // A disabled control does not get mouse events, so its own tooltip never appears. This
            // handler finds the disabled row under the pointer and copies that row's tooltip onto
            // the body, which explains why the row is unavailable.
            _infoBody.MouseMove += (s, e) =>
            {
                Control hit = null;
                foreach (var row in rows)
                {
                    if (!row.Enabled && row.Bounds.Contains(e.Location))
                    {
                        hit = row;
                        break;
                    }
                }
                var text = hit == null ? null : _toolTip.GetToolTip(hit);
                if (_toolTip.GetToolTip(_infoBody) != text) _toolTip.SetToolTip(_infoBody, text);
            };
            _infoBody.MouseLeave += (s, e) => _toolTip.SetToolTip(_infoBody, null);

            var details = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0)
            };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            details.Controls.Add(_infoHeader);
            details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            details.Controls.Add(_infoBody);
            ApplyInfo();
            _layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top
            };
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Settings layout stacks the options above the result message; the compact layout
            // holds only the header.
            foreach (var control in _settings ? new Control[] { details, _message } : new Control[] { header })
            {
                _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _layout.Controls.Add(control);
            }
            Controls.Add(_layout);
            // Every handler below is gated on _rendering, so only real user edits start a request.
            _others.CheckedChanged += async (s, e) => { if (!_rendering) await SendConfigurationAsync(); };
            _order.SelectedIndexChanged += async (s, e) => { if (!_rendering) await SendConfigurationAsync(); };
            _primary.Click += async (s, e) => await RunCastVerbAsync();
            // allowDisabled lets the connection settings open even when casting is switched off,
            // as long as the bridge is available.
            _connectionSettings.Click += async (s, e) => await RunAsync(generation => _client.OpenConnectionSettingsAsync(generation), true);
            _automatic.CheckedChanged += async (s, e) => { if (!_rendering) await SavePreferredAsync(_automatic.Checked, _preferredSpeaker.SelectedItem as PreferredReceiver); };
            _wake.CheckedChanged += async (s, e) => { if (!_rendering) await SaveWakeAsync(wake: _wake.Checked); };
            _keepAwake.CheckedChanged += async (s, e) => { if (!_rendering) await SaveWakeAsync(keepAwake: _keepAwake.Checked); };
            // Keeps the current on/off value and saves only the newly chosen speaker.
            _preferredSpeaker.SelectionChangeCommitted += async (s, e) => { if (!_rendering) await SavePreferredAsync(_state.PreferredEnabled, _preferredSpeaker.SelectedItem as PreferredReceiver); };
            _refreshSpeakers.Click += async (s, e) => await RefreshSpeakersAsync(true);
            if (!_settings) CreateSettingsMenu(settingsButton);
            _timer = new Timer { Interval = 1000 };
            // Each second while visible: re-read state, confirm a pending configuration change,
            // and, in the settings layout, scan speakers once per generation. While hidden it
            // still runs UpdatePrompt, so an outage prompt can open or close.
            _timer.Tick += async (s, e) =>
            {
                if (Visible)
                {
                    RefreshState();
                    await RefreshPendingAsync();
                    if (_settings) await RefreshSpeakersAsync(false);
                }
                else UpdatePrompt();
            };
            VisibleChanged += (s, e) =>
            {
                if (Visible)
                {
                    ThemeRequested?.Invoke(this, EventArgs.Empty);
                    RefreshState();
                }
            };
            RefreshState();
            _timer.Start();
            ResumeLayout(true);
        }

        /// <summary>
        /// Builds the compact context menu. Its items mirror the drawer controls and change them
        /// through those controls, so the same guards and requests apply. The menu is attached to
        /// the panel and to every child control that exists when this runs.
        /// </summary>
        private void CreateSettingsMenu(Button settingsButton)
        {
            _settingsMenu = new ContextMenuStrip { ShowItemToolTips = true };
            _menuSharing = new ToolStripMenuItem("Let others add tracks") { Name = "castMenuSharing" };
            // Toggling the switch raises its CheckedChanged handler, which sends the
            // configuration; a disabled switch ignores the click.
            _menuSharing.Click += (s, e) =>
            {
                if (_others.Enabled) _others.Checked = !_others.Checked;
            };
            _menuOrder = new ToolStripMenuItem("Queue order") { Name = "castMenuOrder" };
            _menuOrder.DropDown.ShowItemToolTips = true;
            // One submenu item per combo entry. The captured copy index keeps each lambda bound to
            // its own position rather than the loop variable.
            for (var policy = 0; policy < _order.Items.Count; policy++)
            {
                var index = policy;
                var item = new ToolStripMenuItem(_order.Items[policy].ToString());
                item.Click += (s, e) => { if (_order.Enabled) _order.SelectedIndex = index; };
                _menuOrder.DropDownItems.Add(item);
            }
            var about = new ToolStripMenuItem("About MBXCast...") { Name = "castMenuAbout" };
            about.Click += (s, e) => SettingsRequested?.Invoke(this, EventArgs.Empty);
            _menuAutomatic = new ToolStripMenuItem("Automatic connection") { Name = "castMenuAutomatic" };
            _menuAutomatic.Click += async (s, e) =>
            {
                // With no saved preferred speaker there is nothing to enable, so the host is asked
                // to show settings instead.
                if (string.IsNullOrWhiteSpace(_state?.PreferredReceiverId))
                {
                    SettingsRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }
                await SavePreferredAsync(!_state.PreferredEnabled,
                    new PreferredReceiver { id = _state.PreferredReceiverId, name = _state.PreferredReceiverName });
            };
            _menuPreferred = new ToolStripMenuItem("Preferred speaker") { Name = "castMenuPreferred" };
            _menuPrevious = new ToolStripMenuItem("Previous Output - none") { Name = "castMenuPreviousOutput", Enabled = false };
            _menuPrevious.Click += (s, e) =>
            {
                // The Tag holds the output name recorded by RefreshPreviousOutputItem; nothing
                // happens if it is empty or there is no outage source.
                var output = _menuPrevious.Tag as string;
                if (string.IsNullOrEmpty(output) || _outage == null) return;
                bool switched;
                try { switched = _outage.ChangeOutput(output); }
                catch { switched = false; }
                // A thrown exception counts as a failed switch; the notice is shown at the panel's
                // top-left for 2.5 seconds.
                if (!switched) _toolTip.Show("MusicBee did not switch to " + output + ".", this, 0, 0, 2500);
                RefreshState();
            };
            _settingsMenu.Items.AddRange(new ToolStripItem[]
            {
                _menuAutomatic,
                _menuPreferred,
                _menuPrevious,
                new ToolStripSeparator(),
                _menuSharing,
                _menuOrder,
                new ToolStripSeparator(),
                about
            });
            // Refreshes state, the previous-output entry and, once per generation, the speaker
            // list each time the menu opens, so its items reflect the current bridge state.
            _settingsMenu.Opening += async (s, e) =>
            {
                ThemeRequested?.Invoke(this, EventArgs.Empty);
                RefreshState();
                RefreshPreviousOutputItem();
                await RefreshSpeakersAsync(false);
            };
            settingsButton.Click += (s, e) => _settingsMenu.Show(settingsButton, new Point(0, settingsButton.Height));
            // Declared first and assigned afterwards so the lambda can call itself for nested
            // children.
            Action<Control> bind = null;
            bind = control =>
            {
                control.ContextMenuStrip = _settingsMenu;
                foreach (Control child in control.Controls) bind(child);
            };
            bind(this);
        }

        private Task RunCastVerbAsync()
        {
            // Ignored while a request is running. Otherwise it notifies the outage source
            // (exceptions ignored) and starts from MusicBee, passing the current sharing switch.
            // Without allowDisabled, RunAsync also needs casting to be enabled.
            if (_busy) return Task.CompletedTask;
            try { _outage?.CastPressed(); } catch { }
            return RunAsync(generation => _client.StartFromMusicBeeAsync(generation, _others.Checked));
        }

        /// <summary>
        /// Try again from the prompt: with automatic connection on, asks the
        /// speaker to reconnect and shows the outcome in the prompt; otherwise
        /// opens Cast Control to choose a speaker.
        /// </summary>
        private async Task TryAgainFromPromptAsync()
        {
            // A failed read leaves state null, which takes the path that opens Cast Control.
            BridgeState state = null;
            try { state = _client.Read(); } catch { }
            // Captured before any await, so every message below goes to the prompt that started
            // this attempt, even if _prompt is replaced meanwhile.
            var prompt = _prompt;
            if (state?.PreferredCapable != true || !state.PreferredEnabled)
            {
                if (_busy)
                {
                    prompt?.Say("Cast Control is busy; try again in a moment.");
                    return;
                }
                prompt?.Say("Opening Cast Control to choose a speaker.");
                await RunCastVerbAsync();
                return;
            }
            string speaker = null;
            try { speaker = _outage?.Outage?.Speaker; } catch { }
            prompt?.Say("Trying " + (speaker ?? "the speaker") + " again.");
            TryAgainOutcome outcome;
            try
            {
                outcome = _outage == null
                    ? TryAgainOutcome.Refused
                    : await _outage.TryAgainAsync();
            }
            catch
            {
                outcome = TryAgainOutcome.Refused;
            }
            BridgeState after = null;
            // Only these two outcomes need fresh bridge details: the live receiver's name, or the
            // bridge's explanation for the occupied speaker.
            if (outcome == TryAgainOutcome.Occupied
                || outcome == TryAgainOutcome.OtherCastLive)
            {
                try { after = _client.Read(); } catch { }
            }
            switch (outcome)
            {
                case TryAgainOutcome.SpeakerBack:
                    prompt?.Say((speaker ?? "The speaker") + " is back.");
                    break;
                case TryAgainOutcome.OtherCastLive:
                    prompt?.Say(string.IsNullOrWhiteSpace(after?.ReceiverName)
                        ? "A cast is live."
                        : "A cast to " + after.ReceiverName + " is live.");
                    break;
                case TryAgainOutcome.Occupied:
                    // Shows the bridge's message when there is one; with no message the prompt
                    // simply closes.
                    if (!string.IsNullOrWhiteSpace(after?.PreferredMessage))
                        prompt?.Say(after.PreferredMessage);
                    else if (prompt != null && !prompt.IsDisposed) prompt.Close();
                    break;
                case TryAgainOutcome.NoOutage:
                case TryAgainOutcome.OutputChanged:
                    if (prompt != null && !prompt.IsDisposed) prompt.Close();
                    break;
                // The request went out. The prompt keeps its "Trying ... again." text until
                // UpdatePrompt closes it or a later outcome replaces it.
                case TryAgainOutcome.Sent:
                    break;
                // Refused, including a missing outage source or an exception from TryAgainAsync,
                // ends here.
                default:
                    prompt?.Say("Could not ask the speaker to reconnect; try again in a moment.");
                    break;
            }
        }

        /// <summary>
        /// Does nothing while busy or when the bridge lacks preferred-speaker support. Enabling
        /// with no receiver sets _error and redraws instead of sending. A missing id or name falls
        /// back to the stored one, then to an empty string. allowDisabled lets this save even when
        /// casting is switched off.
        /// </summary>
        private Task SavePreferredAsync(bool enabled, PreferredReceiver receiver)
        {
            if (_busy || _state?.PreferredCapable != true) return Task.CompletedTask;
            if (receiver == null && enabled)
            {
                _error = "Choose a preferred speaker first.";
                RefreshState();
                return Task.CompletedTask;
            }
            var id = receiver?.id ?? _state.PreferredReceiverId ?? "";
            var name = receiver?.name ?? _state.PreferredReceiverName ?? "";
            return RunAsync(generation => _client.PreferredAsync(generation, "configure", enabled, id, name), true);
        }

        /// <summary>
        /// Resends the stored on/off value, id and name with just one wake flag set; the other flag
        /// stays null. It runs only when wake is supported.
        /// </summary>
        private Task SaveWakeAsync(bool? wake = null, bool? keepAwake = null)
        {
            if (_busy || _state?.PreferredCapable != true || !_state.PreferredWakeCapable)
                return Task.CompletedTask;
            var enabled = _state.PreferredEnabled;
            var id = _state.PreferredReceiverId ?? "";
            var name = _state.PreferredReceiverName ?? "";
            return RunAsync(generation =>
                _client.PreferredAsync(generation, "configure", enabled, id, name, wake: wake, keepAwake: keepAwake), true);
        }

        /// <summary>
        /// A forced scan (the user's button or menu item) runs whenever no other scan or request is
        /// running. A scan that is not forced runs only if none has been made for the current
        /// generation. Failures still record the generation, so the timer does not retry every
        /// second, and they show an error only for forced scans.
        /// </summary>
        private async Task RefreshSpeakersAsync(bool force)
        {
            if (_busy || _preferredScanning || _state?.PreferredAvailable != true
                || (!force && _preferredScannedGeneration == _state.Generation)) return;
            var generation = _state.Generation;
            _preferredScanning = true;
            try
            {
                await _client.PreferredAsync(generation, "receivers", false, "", "");
                _preferredScannedGeneration = generation;
            }
            catch (Exception ex)
            {
                _preferredScannedGeneration = generation;
                if (force) _error = ex.Message;
            }
            finally
            {
                _preferredScanning = false;
                // The finally block redraws so the Refresh speakers button re-enables and the
                // results appear.
                if (!IsDisposed) RefreshState();
            }
        }

        /// <summary>
        /// Rebuilds the speaker choices only when their content changes, then writes the bridge's
        /// preferred values into the switches, combo and menu without sending, and recomputes
        /// availability and help text.
        /// </summary>
        private void RenderPreferred()
        {
            // Drops null or blank-id entries and keeps the first receiver for each id, with ids
            // compared ignoring case.
            var choices = (_state.PreferredReceivers ?? Array.Empty<PreferredReceiver>())
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.id))
                .GroupBy(r => r.id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            // If the saved preferred speaker is absent from the scan results, it is put first so
            // it can still be shown as selected.
            if (!string.IsNullOrWhiteSpace(_state.PreferredReceiverId) &&
                !choices.Any(r => string.Equals(r.id, _state.PreferredReceiverId, StringComparison.OrdinalIgnoreCase)))
                choices.Insert(0, new PreferredReceiver
                {
                    id = _state.PreferredReceiverId,
                    name = _state.PreferredReceiverName
                });
            // For example, preferred "a" with choices a/Kitchen and b/Den gives
            // "a\na\tKitchen\nb\tDen". Renaming, adding or reordering any speaker changes the
            // stamp.
            var stamp = _state.PreferredReceiverId + "\n" + string.Join("\n", choices.Select(r => r.id + "\t" + r.name));
            if (_preferredListStamp != stamp)
            {
                _preferredListStamp = stamp;
                WriteWithoutSending(() =>
                {
                    _preferredSpeaker.Items.Clear();
                    _preferredSpeaker.Items.AddRange(choices.Cast<object>().ToArray());
                    _preferredSpeaker.SelectedItem = choices.FirstOrDefault(r =>
                        string.Equals(r.id, _state.PreferredReceiverId, StringComparison.OrdinalIgnoreCase));
                });
                if (_menuPreferred != null)
                {
                    // Old menu items are disposed before clearing, because Clear only removes them
                    // from the collection.
                    foreach (ToolStripItem old in _menuPreferred.DropDownItems.Cast<ToolStripItem>().ToArray()) old.Dispose();
                    _menuPreferred.DropDownItems.Clear();
                    foreach (var receiver in choices)
                    {
                        var item = new ToolStripMenuItem(receiver.ToString())
                        {
                            Checked = string.Equals(receiver.id, _state.PreferredReceiverId, StringComparison.OrdinalIgnoreCase)
                        };
                        item.Click += async (s, e) => await SavePreferredAsync(_state.PreferredEnabled, receiver);
                        _menuPreferred.DropDownItems.Add(item);
                    }
                    var refresh = new ToolStripMenuItem("Refresh speakers");
                    refresh.Click += async (s, e) => await RefreshSpeakersAsync(true);
                    _menuPreferred.DropDownItems.Add(refresh);
                    _theme.ApplyMenu(_menuPreferred.DropDown);
                }
            }
            // Runs on every render, even when the list is unchanged, so the selection and switches
            // follow the bridge.
            WriteWithoutSending(() =>
            {
                _automatic.Checked = _state.PreferredEnabled;
                _wake.Checked = _state.PreferredWake;
                _keepAwake.Checked = _state.PreferredKeepAwake;
                _preferredSpeaker.SelectedItem = _preferredSpeaker.Items.Cast<PreferredReceiver>().FirstOrDefault(r =>
                    string.Equals(r.id, _state.PreferredReceiverId, StringComparison.OrdinalIgnoreCase));
            });
            var ready = _state.Available && _state.PreferredCapable && !_busy;
            // Automatic connection can always be switched off. It can be switched on only when
            // casting is enabled, the engine is available and a preferred speaker is saved.
            _automatic.Enabled = ready && (_state.PreferredEnabled || (_state.Enabled && _state.PreferredAvailable &&
                                    !string.IsNullOrWhiteSpace(_state.PreferredReceiverId)));
            _preferredSpeaker.Enabled = ready;
            _preferredLabel.Enabled = ready;
            _refreshSpeakers.Enabled = ready && _state.PreferredAvailable && !_preferredScanning;
            string automaticHelp;
            if (!_state.Available) automaticHelp = "Enable ZalreRio in this MusicBee instance to change automatic connection.";
            else if (!_state.PreferredCapable) automaticHelp = "Automatic connection requires compatible ZalreRio and MBXCast versions.";
            else if (_busy) automaticHelp = "Wait for the current action to finish.";
            else automaticHelp = !_state.PreferredAvailable ? (_state.PreferredFailure ?? "Waiting for the Cast engine connection.")
                                 : _state.PreferredEnabled ? "Connect to this speaker when you press Play. Stop casting pauses automatic connection."
                                 : "Choose a preferred speaker, then turn on automatic connection. Playback starts only when you press Play.";
            _toolTip.SetToolTip(_automatic, automaticHelp);
            // Wake controls explain the first blocking reason, or show no tooltip when usable. The
            // comparisons below treat null and empty as equal, so an unchanged tooltip is not
            // reset each tick.
            var wakeHelp = !ready ? automaticHelp
                : !_state.PreferredWakeCapable ? "Update ZalreRio and MBXCast together to use device wake."
                : _state.PreferredWakeBlocked ? "Turned off in ZalreRio settings (Device Wake)"
                : !_state.PreferredEnabled ? "Turn on Automatic connection to use device wake."
                : null;
            _wake.Enabled = _keepAwake.Enabled = ready && _state.PreferredWakeCapable
                && !_state.PreferredWakeBlocked && _state.PreferredEnabled;
            if ((_toolTip.GetToolTip(_wake) ?? "") != (wakeHelp ?? "")) _toolTip.SetToolTip(_wake, wakeHelp);
            if ((_toolTip.GetToolTip(_keepAwake) ?? "") != (wakeHelp ?? "")) _toolTip.SetToolTip(_keepAwake, wakeHelp);
            _toolTip.SetToolTip(_preferredSpeaker,
                "An explicit preference change is saved. Selecting a speaker in Cast Control is temporary until restart.");
            _toolTip.SetToolTip(_preferredLabel, _toolTip.GetToolTip(_preferredSpeaker));
            _toolTip.SetToolTip(_refreshSpeakers, !_state.PreferredAvailable
                ? (_state.PreferredFailure ?? "Waiting for the Cast engine connection.") : "Refresh the available Cast speakers.");
            if (_menuAutomatic != null)
            {
                // Unlike the switch, this entry does not need a saved speaker, because its click
                // handler sends the user to settings when none is saved.
                _menuAutomatic.Enabled = ready && (_state.PreferredEnabled ||
                    (_state.Enabled && _state.PreferredAvailable));
                _menuAutomatic.Checked = _state.PreferredEnabled;
                _menuAutomatic.ToolTipText = automaticHelp;
                _menuPreferred.Enabled = ready;
                _menuPreferred.ToolTipText = _toolTip.GetToolTip(_preferredSpeaker);
            }
        }

        /// <summary>
        /// Caps the message size so it follows the panel width. In the compact layout the width
        /// also excludes the cast button and the margins, and the height is one line of "Ag" text.
        /// In the settings layout a maximum height of 0 leaves the height unbounded, and the
        /// explicit height is reapplied.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (_layout == null) return;
            // For example, at 96 DPI a 300-pixel client with 16 pixels of horizontal padding gives
            // 300 - 16 - 12 = 272.
            var width = Math.Max(1, ClientSize.Width - Padding.Horizontal - S(12));
            var maximum = new Size(_settings ? width : Math.Max(1, width - _primary.Width - _primary.Margin.Horizontal - _message.Margin.Horizontal),
                                 _settings ? 0 : TextRenderer.MeasureText("Ag", _message.Font).Height);
            if (_message.MaximumSize != maximum) _message.MaximumSize = maximum;
            if (_settings)
            {
                var messageHeight = Math.Max(S(54), _message.Font.Height * 3);
                if (_message.Height != messageHeight) _message.Height = messageHeight;
            }
            else if (_message.Height != _message.PreferredHeight) _message.Height = _message.PreferredHeight;
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            PerformLayout();
            _primary.Invalidate();
        }

        /// <summary>
        /// Scales a 96-DPI pixel value to the panel's DPI with rounding; for example, S(16) is 24
        /// when Dpi.Of returns 144.
        /// </summary>
        private int S(int value) => (int)Math.Round(value * Dpi.Of(this) / 96F);

        /// <summary>
        /// Draws three horizontal slider tracks in a centred 16-unit square, at rows 3, 8 and 13.
        /// Each track has a 2-by-5 thumb at offsets 4, 10 and 6, drawn from two units above the
        /// track. When disabled, it uses GrayText in high contrast and a muted foreground
        /// otherwise.
        /// </summary>
        private void PaintSettingsGlyph(object sender, PaintEventArgs e)
        {
            var button = (Button)sender;
            var x = (button.ClientSize.Width - S(16)) / 2;
            var y = (button.ClientSize.Height - S(16)) / 2;
            var color = button.Enabled ? button.ForeColor
                : SystemInformation.HighContrast ? SystemColors.GrayText
                  : CastTheme.MutedText(button.ForeColor, button.Parent?.BackColor ?? SystemColors.Control);
            using (var pen = new Pen(color, Math.Max(1, S(1))))
            using (var brush = new SolidBrush(color))
            {
                void Slider(int row, int thumb)
                {
                    e.Graphics.DrawLine(pen, x, y + S(row), x + S(16), y + S(row));
                    e.Graphics.FillRectangle(brush, x + S(thumb), y + S(row - 2), S(2), S(5));
                }
                Slider(3, 4);
                Slider(8, 10);
                Slider(13, 6);
            }
        }

        /// <summary>
        /// The settings layout always shows the option body without its header. The compact layout
        /// shows a ▸/▾ "More" toggle and hides the body while collapsed.
        /// </summary>
        private void ApplyInfo()
        {
            if (_settings)
            {
                _infoHeader.Visible = false;
                _infoBody.Visible = true;
                return;
            }
            _infoHeader.Text = (_infoCollapsed ? '▸' : '▾') + " More";
            _infoHeader.AccessibleDescription = _infoCollapsed ? "Collapsed" : "Expanded";
            _infoBody.Visible = !_infoCollapsed;
        }

        /// <summary>
        /// Muted only when the button is disabled and not lit; otherwise the colour set by
        /// ApplyPrimaryColors.
        /// </summary>
        private Color GlyphColor => !_primary.Enabled && !_lit ? _theme.Muted : _primary.ForeColor;

        /// <summary>
        /// Centres an 18-by-14 frame with a gap at its lower left. Two quarter arcs of radius 9 and
        /// 5 and a 2-unit dot are drawn around the frame's bottom-left corner. The arcs start at
        /// 270 degrees and sweep 90, from above that corner to its right.
        /// </summary>
        private void PaintCastGlyph(object sender, PaintEventArgs e)
        {
            var x = (_primary.Width - S(18)) / 2;
            var y = (_primary.Height - S(14)) / 2;
            using (var pen = new Pen(GlyphColor, Math.Max(1, S(1))))
            {
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(x, y + S(4)), new Point(x, y), new Point(x + S(18), y),
                    new Point(x + S(18), y + S(14)), new Point(x + S(10), y + S(14))
                });
                e.Graphics.DrawArc(pen, x - S(9), y + S(5), S(18), S(18), 270, 90);
                e.Graphics.DrawArc(pen, x - S(5), y + S(9), S(10), S(10), 270, 90);
                using (var brush = new SolidBrush(pen.Color))
                    e.Graphics.FillRectangle(brush, x, y + S(12), S(2), S(2));
            }
        }

        /// <summary>
        /// Saves and restores the previous flag rather than resetting it to false, so it can be
        /// nested inside RefreshState's own _rendering block.
        /// </summary>
        private void WriteWithoutSending(Action write)
        {
            var saved = _rendering;
            _rendering = true;
            try { write(); } finally { _rendering = saved; }
        }

        /// <summary>
        /// Skipped while busy or while a previous change is still unconfirmed. Combo index 1 maps
        /// to "lifo", 2 to "always-tail", and 0 or no selection (-1) to "fifo".
        /// </summary>
        private Task SendConfigurationAsync()
        {
            if (_busy || (_state?.Pending ?? false)) return Task.CompletedTask;
            var mode = _others.Checked ? "shared" : "dedicated";
            var policy = _order.SelectedIndex == 1 ? "lifo" : _order.SelectedIndex == 2 ? "always-tail" : "fifo";
            return RunAsync(generation => _client.ChangeAsync(generation, mode, policy));
        }

        /// <summary>
        /// Runs only while the bridge reports a pending change, and only one check at a time. A
        /// failure is reported only if the generation has not moved on meanwhile.
        /// </summary>
        private async Task RefreshPendingAsync()
        {
            if (_refreshing || _busy || _state?.Available != true || !_state.Pending) return;
            var generation = _state.Generation;
            _refreshing = true;
            try { await _client.RefreshAsync(generation); }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && _state?.Generation == generation)
                    _error = "The configuration could not be checked: " + ex.Message;
            }
            finally
            {
                _refreshing = false;
                if (!IsDisposed && !Disposing) RefreshState();
            }
        }

        /// <summary>
        /// Reads the last recorded output from the outage source; blank or failing reads count as
        /// none. The entry is disabled while MusicBee owns an active cast, and the name is kept in
        /// Tag for the click handler.
        /// </summary>
        internal void RefreshPreviousOutputItem()
        {
            if (_menuPrevious == null || _menuPrevious.IsDisposed) return;
            string output = null;
            try { output = _outage?.PreviousOutput(); }
            catch { output = null; }
            if (string.IsNullOrWhiteSpace(output)) output = null;
            var owned = (_state?.Active ?? false) && _state.MusicBeeOwned;
            _menuPrevious.Tag = output;
            _menuPrevious.Text = "Previous Output - " + (output ?? "none");
            _menuPrevious.Enabled = output != null && !owned;
            _menuPrevious.ToolTipText = output == null
                ? "No earlier output is recorded yet."
                : owned ? "Stop casting first: MusicBee plays to the speaker while it casts."
                        : "Put MusicBee back on " + output + ".";
        }

        internal (string Text, bool Enabled, string ToolTip) PreviousOutputEntry =>
            (_menuPrevious?.Text, _menuPrevious?.Enabled ?? false, _menuPrevious?.ToolTipText);

        internal void ClickPreviousOutput() => _menuPrevious?.PerformClick();

        /// <summary>
        /// A generation or session change makes any running request stale. Bumping _operation means
        /// its completion is ignored, and _busy is cleared so the controls unlock.
        /// </summary>
        public void RefreshState()
        {
            if (IsDisposed || Disposing) return;
            var state = _client.Read();
            if (_state?.Generation != state.Generation || _state?.SessionId != state.SessionId)
            {
                _operation++;
                _busy = false;
            }
            _state = state;
            // Control writes inside UpdateActions must not fire the sending handlers.
            _rendering = true;
            try { UpdateActions(); } finally { _rendering = false; }
            UpdatePrompt();
        }

        /// <summary>
        /// Shows the speaker-outage prompt once per outage episode, and closes
        /// it when the outage ends or a new episode begins.
        /// </summary>
        private void UpdatePrompt()
        {
            if (_settings || _outage == null || IsDisposed || Disposing) return;
            // Only the compact panel shows prompts. Exceptions from the outage source or the
            // bridge read count as no outage and no state.
            SpeakerOutage outage = null;
            try { outage = _outage.Outage; }
            catch { }
            BridgeState state = null;
            // The speaker is occupied, automatic connection is on but no
            // connection was requested, or the failure concerns the connection
            // itself: no prompt.
            if (outage != null)
            {
                try { state = _client.Read(); }
                catch { }
            }
            if (state?.PreferredCapable == true && (
                state.PreferredState == "occupied"
                || state.PreferredEnabled
                   && state.PreferredConnectRequested == false
                || state.PreferredFailureAffectsConnection))
                outage = null;
            // Closes the current prompt if it was closed elsewhere, the outage has ended or been
            // suppressed, or a different episode has started.
            if (_prompt != null && (_prompt.IsDisposed || outage == null
                || outage.Episode != _prompt.Episode))
            {
                if (!_prompt.IsDisposed) _prompt.Close();
                _prompt = null;
            }
            // A prompt needs a created handle; this also returns when one is already open.
            if (outage == null || _prompt != null || !IsHandleCreated) return;
            // While ZalreRio is connecting to the preferred speaker, wait for the outcome.
            if (state?.PreferredCapable == true && state.PreferredEnabled
                && state.PreferredState == "connecting") return;
            bool show;
            // The outage source decides whether this episode still needs its prompt, so a repeated
            // call for the same episode shows nothing.
            try { show = _outage.MarkPrompted(outage.Episode); }
            catch { show = false; }
            if (!show) return;
            _prompt = new SpeakerPrompt(_outage, outage, _theme, TryAgainFromPromptAsync);
            var form = FindForm();
            // Owned by the host form when it is visible, so it stays with that window; otherwise
            // it is shown without an owner.
            if (form != null && form.Visible) _prompt.Show(form);
            else _prompt.Show();
            PromptsShown++;
        }

        /// <summary>
        /// The connection-settings button needs the bridge available, the feature offered and no
        /// running request.
        /// </summary>
        private void UpdateActions()
        {
            _connectionSettings.Enabled = _state?.Available == true && _state.ConnectionSettingsAvailable && !_busy;
            Render();
        }

        /// <summary>
        /// Turns the current state into the view model from CastPanelModel, then applies its text,
        /// colours, visibility, enabled states and help to the controls and menu.
        /// </summary>
        private void Render()
        {
            if (_state == null) return;
            RenderPreferred();
            SpeakerOutage outage = null;
            try { outage = _outage?.Outage; } catch { }
            _view = CastPanelModel.For(_state, _busy, outage?.Speaker);
            _lit = _view.Mode == CastPanelMode.Casting;
            var speaker = string.IsNullOrWhiteSpace(_view.PrimaryText) ? UnnamedSpeaker : _view.PrimaryText;
            string notice = null;
            try { notice = _notice?.Invoke(); } catch { }
            string connectionMessage = null;
            try { connectionMessage = _connectionPlayMessage?.Invoke(); } catch { }
            var holdMessage = _state.PreferredReleasePending ? _state.PreferredMessage : null;
            // Precedence: connection-play text, then the last error, the view message, a
            // pending-release hold message and the host notice. If none is set, the compact layout
            // shows the speaker name and the settings layout shows an empty message.
            var message = connectionMessage
                ?? _error
                ?? _view.Message
                ?? holdMessage
                ?? notice
                ?? (_settings ? "" : speaker);
            if (_message.Text != message) _message.Text = message;
            // In the compact layout, a message other than the speaker name gets the speaker on its
            // own line above it in the tooltip.
            var tooltip = _settings || message == speaker ? message : speaker + Environment.NewLine + message;
            if (!string.IsNullOrWhiteSpace(_state.PreferredFailure))
                tooltip += Environment.NewLine + _state.PreferredFailure
                    + Environment.NewLine + "Open About for logs.";
            if (_toolTip.GetToolTip(_message) != tooltip) _toolTip.SetToolTip(_message, tooltip);
            _message.Visible = true;
            _primary.Enabled = !_view.Busy && _view.ShowCast;
            var hover = _view.PrimaryHover;
            _primary.AccessibleName = hover;
            if (_tipped != hover)
            {
                _tipped = hover;
                _toolTip.SetToolTip(_primary, hover);
            }
            ApplyPrimaryColors();
            // Combines lit (2) and enabled (1) into 0 to 3. For example, lit and enabled gives 3,
            // so the glyph is repainted only when its colour could change.
            var stamp = (_lit ? 2 : 0) | (_primary.Enabled ? 1 : 0);
            if (_painted != stamp)
            {
                _painted = stamp;
                _primary.Invalidate();
            }
            _infoHeader.Visible = !_settings && _view.ShowDrawer;
            _infoBody.Visible = _settings || (_view.ShowDrawer && !_infoCollapsed);
            _others.Visible = _settings || _view.ShowQueueChoices;
            // Sharing and order follow the bridge only while no request is running, so a choice
            // the user just made is not reverted mid-request.
            if (!_view.Busy) WriteWithoutSending(() =>
            {
                _others.Checked = _view.OthersMayAddTracks;
                if (_order.SelectedIndex != _view.RemoteOrder) _order.SelectedIndex = _view.RemoteOrder;
            });
            Action<Control, string> help = (control, text) =>
            {
                if (_toolTip.GetToolTip(control) != text) _toolTip.SetToolTip(control, text);
            };
            // The order choice is visible in the settings layout always, and in the compact layout
            // only when sharing is offered and on.
            _order.Visible = _orderLabel.Visible = _settings || (_view.ShowQueueChoices && _others.Checked);
            _others.Enabled = _view.ShowQueueChoices && !_view.Busy && !_state.Pending;
            _order.Enabled = _orderLabel.Enabled = _others.Enabled && _others.Checked;
            // The first reason that applies is used as the tooltip of every disabled queue
            // control; null means they are usable.
            var disabled = !_state.Available ? "Enable ZalreRio in this MusicBee instance to change Cast settings."
                : !_state.Enabled ? "Casting is switched off in ZalreRio settings."
                : _view.Busy ? "Wait for the current action to finish."
                : _state.Pending ? "Waiting for the Cast controller to confirm the previous change."
                : !_view.ShowQueueChoices ? "MusicBee does not own this cast's queue." : null;
            help(_others, disabled ?? "Allow other listeners to add tracks to the cast queue.");
            var orderHelp = disabled
                ?? (!_others.Checked ? "Turn on Let others add tracks to choose where their tracks go."
                    : "Choose where tracks added by other listeners enter the queue.");
            help(_order, orderHelp);
            help(_orderLabel, orderHelp);
            help(_connectionSettings, !_state.Available
                ? "Enable ZalreRio in this MusicBee instance to open its connection settings."
                : !_state.ConnectionSettingsAvailable ? "This ZalreRio version does not provide connection settings here."
                : _view.Busy ? "Wait for the current action to finish."
                : "Open ZalreRio connection settings.");
            if (_settingsMenu != null)
            {
                _menuSharing.Enabled = _others.Enabled;
                _menuSharing.ShortcutKeyDisplayString = _others.Checked ? "On" : "Off";
                _menuSharing.ToolTipText = _toolTip.GetToolTip(_others);
                _menuOrder.Enabled = _order.Enabled;
                _menuOrder.ToolTipText = orderHelp;
                for (var i = 0; i < _menuOrder.DropDownItems.Count; i++)
                {
                    var item = (ToolStripMenuItem)_menuOrder.DropDownItems[i];
                    item.Checked = i == _order.SelectedIndex;
                    item.Enabled = _order.Enabled;
                    item.ToolTipText = orderHelp;
                }
            }
        }

        /// <summary>
        /// Returns early while busy, when the bridge is unavailable, or when casting is off without
        /// allowDisabled. It then captures the generation, takes a new operation token, marks busy
        /// and redraws before awaiting. Only the request that still holds the latest token may
        /// write an error, clear busy and refresh.
        /// </summary>
        private async Task RunAsync(Func<string, Task> action, bool allowDisabled = false)
        {
            if (_busy || _state?.Available != true || (!allowDisabled && !_state.Enabled)) return;
            var generation = _state.Generation;
            var operation = ++_operation;
            _busy = true;
            _error = null;
            UpdateActions();
            try
            {
                await action(generation);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && operation == _operation)
                    _error = "The action was not confirmed: " + ex.Message;
            }
            finally
            {
                if (!IsDisposed && !Disposing && operation == _operation)
                {
                    _busy = false;
                    RefreshState();
                }
            }
        }

        /// <summary>
        /// Bumping the token first makes any in-flight RunAsync skip its UI updates. The open
        /// prompt and the tooltip are released here. So are the wake switches, which in the compact
        /// layout were never added to a parent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _operation++;
                _timer?.Dispose();
                _settingsMenu?.Dispose();
                _toolTip.Dispose();
                if (_prompt != null && !_prompt.IsDisposed) _prompt.Dispose();
                if (_wake.Parent == null) _wake.Dispose();
                if (_keepAwake.Parent == null) _keepAwake.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
