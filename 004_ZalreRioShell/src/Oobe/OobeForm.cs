/*
 * Runs the first-run setup window: a single live instance, chosen by Present, walks the user from
 * a where-to-use choice through an elevated port approval to a Connect card showing the LAN
 * address and a QR code. On Shown it queues two pool-thread checks, one on the URL reservation and
 * whether the hub answers, and one on who holds the configured port, and results come back to the
 * UI thread through BeginInvoke. Network results carry a generation token that any newer check,
 * setup operation or disposal advances, so stale answers are dropped. User actions that change
 * mode or port state must first win the SetupOperationGate. A port conflict replaces the main
 * cards with a card whose SWITCH runs a fixed sequence off the UI thread: rewrite both configs,
 * reserve the new ports through an elevated helper, verify, then restart the host.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Firebug;
using PRIVIVIK;

namespace ZalreRio.Shell.Oobe;

internal sealed partial class OobeForm : Form
{
    private static readonly Logger _log = ShellLog.GetLogger("OobeForm");

    /// <summary>
    /// Card width in pixels at 96 DPI. Card1 uses it as the minimum width, and labels inside a card
    /// wrap at CW - 36: 640 - 36 = 604, which leaves room for the card's 18-pixel left and right
    /// padding.
    /// </summary>
    private const int CW = 640;

    /// <summary>
    /// Palette for the dark theme: Bg matches the form and scroll host, Card the card panels,
    /// CardBtn the secondary buttons, and Good marks success text.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(28, 34, 46);
    private static readonly Color Card = Color.FromArgb(40, 48, 64);
    private static readonly Color CardBtn = Color.FromArgb(56, 66, 86);
    private static readonly Color Accent = Color.FromArgb(0, 120, 212);
    private static readonly Color AccentHover = Color.FromArgb(0, 102, 184);
    private static readonly Color TextDim = Color.FromArgb(150, 166, 186);
    private static readonly Color TextSoft = Color.FromArgb(214, 226, 240);
    private static readonly Color LinkBlue = Color.FromArgb(102, 178, 255);
    private static readonly Color Good = Color.FromArgb(120, 210, 140);

    /// <summary>
    /// Bound handed to the helper runner for both the elevated add and the remove. When Classify
    /// reports StillWaiting, HelperStillWaiting is shown instead of a failure message.
    /// </summary>
    private static readonly TimeSpan HelperDeadline = TimeSpan.FromMinutes(5);
    private const string HelperStillWaiting = "Still waiting for the setup helper. It will finish in the background; check Network Status.";

    /// <summary>
    /// Win32 values: ASFW_ANY lets any process take the foreground, and the DWM attribute ids and
    /// DWMWCP_ROUND are passed to DwmSetWindowAttribute in OnHandleCreated.
    /// </summary>
    private const int ASFW_ANY = -1;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;

    /// <summary>
    /// The configured REST port; it never changes for this window's life, while _lanPort may move
    /// to whichever known port the hub actually answers on.
    /// </summary>
    private readonly int _restPort;
    /// <summary>
    /// Invoked from FormClosed unless _suppressDismissPersist is set, so a Start over that restarts
    /// the host does not record the setup as dismissed.
    /// </summary>
    private readonly Action _persistDismissed;
    private string _lan;       // advertised LAN address.
    private int _lanPort;      // port within _lan; diverges from _restPort on switch/forward.
    private int _qrGeneration; // guards LoadQr against out-of-order decodes on repaint.

    private readonly Button _enable;
    private readonly Label _enableState;
    private readonly FlowLayoutPanel _links;

    // Step 1 where-to-use choice.
    private readonly FlowLayoutPanel _choice;
    private readonly RadioButton _radioLocal;
    private readonly RadioButton _radioPrivate;
    private readonly RadioButton _radioShared;
    private readonly Button _continue;
    private readonly Button _remove;
    private readonly Label _choiceState;
    /// <summary>
    /// Replaced in the constructor by the mode read from the plugin config; that value only decides
    /// which radio starts checked.
    /// </summary>
    private SetupMode _currentMode = SetupMode.LocalOnly;
    /// <summary>
    /// False while the constructor builds the radios. Checking the initial radio fires
    /// CheckedChanged, and OnChoiceChanged would otherwise touch _step1 and _step2 before they
    /// exist.
    /// </summary>
    private bool _choiceReady;

    // Probe generation: every queued network check captures a token, and a
    // result publishes only if its token is still current. An elevated helper
    // runs up to five minutes, so an unguarded late result could reassert an
    // answer about a port/mode the user has already abandoned. Everything here
    // runs on the UI thread, so a plain field is race-free.
    private long _probeGeneration;
    // Enable is only permitted while a check says the network is not reserved;
    // an in-flight check holds it off so late results cannot open the button.
    // One setup operation at a time. Probe/status work has its own generation
    // sequence, so ordinary checks do not disable the choice UI. Every user
    // action that changes persisted mode/port state must acquire the gate first.
    private readonly SetupOperationGate _operations = new();
    /// <summary>
    /// Changed only through SetEnableAllowed. PaintChoiceControls enables the button only when this
    /// is true and no operation holds the gate.
    /// </summary>
    private bool _enableAllowedByNetworkState = true;

    // Test seams: defaults drive the real helper round-trip / http.sys query.
    private readonly Func<ProcessStartInfo, TimeSpan, Task<HelperResult>> _runHelper;
    /// <summary>
    /// Reports whether an http.sys URL reservation exists for a port. It is called from pool
    /// threads in EvaluateNetworkAsync and on the UI thread in OnChoiceChanged, and an exception
    /// there is read as no reservation.
    /// </summary>
    private readonly Func<int, bool> _hasUrlAcl;

    /// <summary>
    /// Holds the card titled Step 2 (Enable network access); _step2 holds the card titled Step 3
    /// (Connect).
    /// </summary>
    private readonly FlowLayoutPanel _step1;
    private readonly FlowLayoutPanel _step2;
    private readonly Label _step2Header;
    private readonly Label _step2Lock;
    private readonly Label _step2Body;
    private readonly PictureBox _qr;
    private readonly Label _qrCaption;
    private readonly LinkLabel _urlLink;
    private readonly LinkLabel _troubleLink;
    private readonly Label _troubleTips;
    private readonly LinkLabel _startOverLink;
    private readonly Label _startOverState;
    /// <summary>
    /// Set by the first Start over click; only a second click while armed runs the reset.
    /// </summary>
    private bool _startOverArmed;
    /// <summary>
    /// Set just before a Start over that restarts the host closes the window, so the FormClosed
    /// handler skips _persistDismissed.
    /// </summary>
    private bool _suppressDismissPersist;

    // Port-conflict card (shown instead of the main content when another
    // program owns the configured REST port).
    private readonly FlowLayoutPanel _conflictCard;
    private readonly Label _conflictText;
    private readonly Label _conflictGuide;
    private readonly Button _switchBtn;
    private readonly Button _exitBtn;
    private readonly Label _conflictState;

    // One setup window at a time — a second caller focuses the live window.
    public static Action? QuiesceOverlays;
    /// <summary>
    /// Set on Shown and cleared on FormClosed. It is volatile, so a read on any thread sees the
    /// latest value.
    /// </summary>
    public static volatile bool SetupIsOpen;
    /// <summary>
    /// The live setup window, or null. A form's FormClosed handler clears it only while that form
    /// is still the registered one, so an older window closing never unregisters a newer one.
    /// </summary>
    private static OobeForm? _open;

    /// <summary>
    /// Called by OpenSettingsDialog before it asks the plugin to open its dialog.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>
    /// Reuses an open, undisposed window by showing and activating it. If that throws, the empty
    /// catch falls through and a fresh window replaces it in _open. Show is modeless, so this
    /// returns at once.
    /// </summary>
    public static void Present(int restPort, Action persistDismissed)
    {
        var existing = _open;
        if (existing != null && !existing.IsDisposed)
        {
            try { existing.Show(); existing.Activate(); existing.BringToFront(); return; } catch { }
        }
        var form = new OobeForm(restPort, persistDismissed);
        _open = form;
        form.FormClosed += (_, _) => { if (ReferenceEquals(_open, form)) _open = null; };
        form.Show();
    }

    /// <summary>
    /// runHelper and hasUrlAcl are the test seams; passing null selects the real elevated helper
    /// and the http.sys query. Controls are built top to bottom into one auto-sized single-column
    /// table, which sits in a scrolling host above a pinned Done bar.
    /// </summary>
    public OobeForm(int restPort, Action persistDismissed,
                    Func<ProcessStartInfo, TimeSpan, Task<HelperResult>>? runHelper = null,
                    Func<int, bool>? hasUrlAcl = null)
    {
        _runHelper = runHelper ?? ((psi, deadline) => ElevatedHelper.RunAsync(psi, deadline, null));
        _hasUrlAcl = hasUrlAcl ?? (port => new FirebugManager().HasUrlAcl(port));
        _restPort = restPort;
        _persistDismissed = persistDismissed;
        _lanPort = restPort;
        // The first advertised address uses the configured port; UseLanPort may repoint it later.
        _lan = LanUrl.For(Environment.MachineName, _lanPort);
        // Anchor DPI scaling to 96 DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ZalreRio — Set up";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = true; MinimizeBox = false;
        BackColor = Bg; ForeColor = TextSoft;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(780, 840);
        MinimumSize = new Size(660, 620);

        var page = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(0, 0), BackColor = Bg,
            Padding = new Padding(30, 26, 30, 8),
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // --- Header: logo + title/subtitle
        var header = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 16),
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var logo = new PictureBox
        {
            Size = new Size(52, 52), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 14, 0),
        };
        logo.Image = LoadLogo();
        // A missing or unreadable logo resource yields null, and the picture box is hidden rather
        // than left as an empty 52-pixel gap.
        if (logo.Image == null) logo.Visible = false;

        var titles = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            BackColor = Color.Transparent,
        };
        titles.Controls.Add(Text2("Set up ZalreRio", 17f, FontStyle.Bold, Color.White, CW - 74));
        titles.Controls.Add(Text2("Choose where you'll use ZalreRio. A network answer adds a one-time Windows approval and a Connect step.",
            10f, FontStyle.Regular, TextDim, CW - 74));
        header.Controls.Add(logo, 0, 0);
        header.Controls.Add(titles, 1, 0);
        page.Controls.Add(header);

        // --- Open links card
        _links = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 18),
        };
        var openLink = MkLink("▸  Open on this PC");
        // Open and Configure go through Launch, which targets _lanPort on localhost. Settings
        // sends a signed request instead.
        openLink.LinkClicked += (s, e) => Launch(HubPage.Home, "dashboard");
        var settingsLink = MkLink("⚙  Settings");
        settingsLink.Margin = new Padding(24, 0, 0, 0);
        settingsLink.LinkClicked += (s, e) => OpenSettingsDialog();
        var configureLink = MkLink("🔧  Configure");
        configureLink.Margin = new Padding(24, 0, 0, 0);
        configureLink.LinkClicked += (s, e) => Launch(HubPage.Configure, "configuration");

        _links.Controls.Add(openLink);
        _links.Controls.Add(settingsLink);
        _links.Controls.Add(configureLink);
        page.Controls.Add(_links);

        // --- Port-conflict card (hidden until DetectConflict finds a third party)
        _conflictCard = Card1();
        _conflictCard.Visible = false;
        _conflictCard.Controls.Add(Text2("Port conflict", 12.5f, FontStyle.Bold, TextSoft, CW - 36));
        _conflictText = Text2("", 10.5f, FontStyle.Regular, TextSoft, CW - 36);
        _conflictCard.Controls.Add(_conflictText);
        _conflictGuide = Text2("", 10f, FontStyle.Regular, TextDim, CW - 36);
        _conflictGuide.Margin = new Padding(0, 8, 0, 2);
        _conflictCard.Controls.Add(_conflictGuide);
        var conflictBtns = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
            BackColor = Color.Transparent, Margin = new Padding(0, 12, 0, 2),
        };
        // Disabled by ShowConflict when no free port pair exists, and in the case where the hub
        // itself holds the port.
        _switchBtn = new Button
        {
            Text = "SWITCH", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(22, 11, 22, 11), Margin = new Padding(0, 0, 12, 0),
        };
        _switchBtn.FlatAppearance.BorderSize = 0;
        _switchBtn.FlatAppearance.MouseOverBackColor = AccentHover;
        _switchBtn.Click += OnSwitchClick;
        _exitBtn = new Button
        {
            Text = "EXIT", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = CardBtn, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(22, 11, 22, 11),
        };
        _exitBtn.FlatAppearance.BorderColor = Color.FromArgb(96, 120, 150);
        _exitBtn.FlatAppearance.BorderSize = 1;
        // EXIT only closes the window and leaves freeing the port to the user. Closing still runs
        // the FormClosed handlers, so the dismissal is persisted.
        _exitBtn.Click += (s, e) => Close();
        conflictBtns.Controls.Add(_switchBtn);
        conflictBtns.Controls.Add(_exitBtn);
        _conflictCard.Controls.Add(conflictBtns);
        _conflictState = Text2("", 10f, FontStyle.Italic, TextDim, CW - 36);
        _conflictState.Visible = false;
        _conflictCard.Controls.Add(_conflictState);
        page.Controls.Add(_conflictCard);

        // --- Step 1: where will you use ZalreRio?
        (bool modePresent, int? modeValue) = PluginConfigWriter.ReadMode(Program.ResolvePluginConfigPath());
        _currentMode = SetupModes.From(modePresent, modeValue);

        _choice = Card1();
        _choice.Controls.Add(Text2("Step 1    Where will you use ZalreRio?", 12.5f, FontStyle.Bold, TextSoft, CW - 36));
        _radioLocal = Radio("This computer only", "No network setup, no admin prompt. ZalreRio answers at http://localhost:" + restPort + "/.");
        _radioPrivate = Radio("My private network", "Phone, tablet and other PCs you own. One-time Windows approval to open the port.");
        _radioShared = Radio("A shared network", "Other people's devices. Only clients you allow get in; remote administration is off.");
        (_currentMode == SetupMode.SharedNetwork ? _radioShared : _currentMode == SetupMode.PrivateNetwork ? _radioPrivate : _radioLocal).Checked = true;
        // Continue is enabled and disabled together with the radios by PaintChoiceControls.
        _continue = new Button
        {
            Text = "Continue", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(22, 11, 22, 11), Margin = new Padding(0, 12, 0, 2),
        };
        _continue.FlatAppearance.BorderSize = 0;
        _continue.FlatAppearance.MouseOverBackColor = AccentHover;
        _continue.Click += OnContinueClick;
        _choice.Controls.Add(_continue);
        _choiceState = Text2("", 10f, FontStyle.Italic, TextDim, CW - 36);
        _choiceState.Visible = false;
        _choice.Controls.Add(_choiceState);
        // Starts hidden. OnChoiceChanged shows it only in LocalOnly mode while a URL reservation
        // exists for the configured port.
        var removeBtn = new Button
        {
            Text = "Remove network setup (admin)…", AutoSize = true,
            FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = TextSoft,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Margin = new Padding(0, 8, 0, 2), Visible = false,
        };
        _remove = removeBtn;
        _remove.Click += OnRemoveClick;
        _choice.Controls.Add(_remove);
        page.Controls.Add(_choice);

        // --- Step 2: allow network access (hidden in Local mode)
        _step1 = Card1();
        _step1.Margin = new Padding(0, 14, 0, 0);
        _step1.Visible = false; // shown/hidden by OnChoiceChanged
        _step1.Controls.Add(Text2("Step 2    Enable network access", 12.5f, FontStyle.Bold, TextSoft, CW - 36));
        _step1.Controls.Add(Text2("One-time Windows approval to open the port.",
            10f, FontStyle.Regular, TextDim, CW - 36));

        _enable = new Button
        {
            Text = "Enable network access", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(22, 11, 22, 11), Margin = new Padding(0, 12, 0, 2),
        };
        _enable.FlatAppearance.BorderSize = 0;
        _enable.FlatAppearance.MouseOverBackColor = AccentHover;
        _enable.Click += OnEnableClick;
        _step1.Controls.Add(_enable);

        _enableState = Text2("", 10f, FontStyle.Italic, TextDim, CW - 36);
        _enableState.Visible = false;
        _step1.Controls.Add(_enableState);
        page.Controls.Add(_step1);

        // --- Step 3: connect (locked until Step 2 succeeds)
        _step2 = Card1();
        _step2.Margin = new Padding(0, 14, 0, 0);

        _step2Header = Text2("Step 3    Connect your phone", 12.5f, FontStyle.Bold, TextSoft, CW - 36);
        _step2.Controls.Add(_step2Header);

        _step2Lock = Text2("🔒  Do Step 2 first.", 10f, FontStyle.Italic, TextDim, CW - 36);
        _step2.Controls.Add(_step2Lock);

        _step2Body = Text2("Open this address on your phone or another PC:", 10f,
            FontStyle.Regular, TextDim, CW - 36);
        _step2.Controls.Add(_step2Body);

        var urlRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
            BackColor = Color.Transparent, Margin = new Padding(0, 10, 0, 4),
        };
        // Shows _lan; UseLanPort rewrites this text whenever the advertised port moves.
        _urlLink = new LinkLabel
        {
            Text = _lan, AutoSize = true,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            LinkColor = LinkBlue, ActiveLinkColor = Color.White,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 5, 12, 0),
        };
        // The click target comes from LanUrl.ClickTarget for the current _lanPort, falling back to
        // the displayed address when that returns null.
        _urlLink.LinkClicked += (s, e) => LaunchUrl(LanUrl.ClickTarget(_lanPort) ?? _lan, "the address");

        var copyBtn = new Button
        {
            Text = "Copy", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat, BackColor = CardBtn, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(14, 5, 14, 5),
        };
        copyBtn.FlatAppearance.BorderColor = Color.FromArgb(96, 120, 150);
        copyBtn.FlatAppearance.BorderSize = 1;
        // Copies whatever _lan holds at click time, so a repointed address is what gets copied. A
        // clipboard failure is swallowed and leaves the caption unchanged; after a success the
        // caption stays Copied for the rest of the window's life.
        copyBtn.Click += (s, e) =>
        {
            try { Clipboard.SetText(_lan); copyBtn.Text = "Copied ✓"; } catch { }
        };

        urlRow.Controls.Add(_urlLink);
        urlRow.Controls.Add(copyBtn);
        _step2.Controls.Add(urlRow);

        // Hidden until LoadQr receives an image from the hub.
        _qr = new PictureBox
        {
            Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White, Margin = new Padding(0, 12, 0, 4), Visible = false,
        };
        _step2.Controls.Add(_qr);

        _qrCaption = Text2("", 9.75f, FontStyle.Regular, TextDim, CW - 36);
        _qrCaption.Visible = false;
        _step2.Controls.Add(_qrCaption);
        page.Controls.Add(_step2);

        _step2.Enabled = false; // locked until network access is on
        _choiceReady = true;    // from here, choice changes route through OnChoiceChanged
        OnChoiceChanged();       // paint the mode-appropriate step 1 / step 2 / reset state

        // --- Problem links (collapsed tips)
        _troubleLink = MkLink("Phone won't connect?");
        _troubleLink.Font = new Font("Segoe UI", 9.5f);
        _troubleLink.LinkColor = TextDim;
        _troubleLink.Margin = new Padding(0, 16, 0, 0);
        // The last tip embeds the address, so UseLanPort regenerates this text whenever the
        // address changes.
        _troubleTips = Text2(TroubleTips(_lan), 9.5f, FontStyle.Regular, TextDim, CW);
        _troubleTips.Margin = new Padding(0, 6, 0, 0);
        _troubleTips.Visible = false;
        _troubleLink.LinkClicked += (s, e) => _troubleTips.Visible = !_troubleTips.Visible;
        page.Controls.Add(_troubleLink);
        page.Controls.Add(_troubleTips);

        _startOverLink = MkLink("Start over");
        _startOverLink.Font = new Font("Segoe UI", 9.5f);
        _startOverLink.LinkColor = TextDim;
        _startOverLink.Margin = new Padding(0, 10, 0, 0);
        // Two-click confirm; see OnStartOverClick.
        _startOverLink.LinkClicked += (s, e) => OnStartOverClick();
        _startOverState = Text2("", 9.5f, FontStyle.Italic, TextDim, CW);
        _startOverState.Margin = new Padding(0, 4, 0, 0);
        _startOverState.Visible = false;
        page.Controls.Add(_startOverLink);
        page.Controls.Add(_startOverState);

        // --- Wrap in a scroll host + pinned bottom bar
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
        host.Controls.Add(page);

        var bottom = new Panel
        {
            Dock = DockStyle.Bottom, AutoSize = true, BackColor = Bg,
            Padding = new Padding(30, 10, 30, 16),
        };
        var doneRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            AutoSize = true, BackColor = Color.Transparent,
        };
        var done = new Button
        {
            Text = "Done", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Padding = new Padding(28, 9, 28, 9),
        };
        done.FlatAppearance.BorderColor = Color.FromArgb(96, 120, 150);
        done.FlatAppearance.BorderSize = 1;
        done.Click += (s, e) => Close();
        doneRow.Controls.Add(done);
        bottom.Controls.Add(doneRow);

        // Escape maps to Done, which closes the window the same way as the title-bar close.
        CancelButton = done;
        Controls.Add(host);
        Controls.Add(bottom);

        // Persisting the dismissal is best effort; a throwing callback cannot block the close.
        FormClosed += (s, e) =>
        {
            if (!_suppressDismissPersist)
            {
                try { _persistDismissed?.Invoke(); } catch { }
            }
        };

        FormClosed += (s, e) => SetupIsOpen = false;
        // Checks start only once the window is shown, so the handle exists by the time they call
        // BeginInvoke. Both run on pool threads, and the window stays responsive meanwhile.
        Shown += (s, e) =>
        {
            SetupIsOpen = true;
            try { QuiesceOverlays?.Invoke(); } catch { }
            // With attempts 1 the check makes a single hub probe with no wait, which is enough for
            // the opening status.
            EvaluateNetworkAsync(attempts: 1, afterEnable: false);
            DetectConflictAsync();
        };
    }

    // Off-thread: http.sys query + up to `attempts`×2 s hub probes. UI update marshalled back.
    private void EvaluateNetworkAsync(int attempts, bool afterEnable)
    {
        // The token is captured on the UI thread before queueing. ApplyNetworkResult drops the
        // result if anything has advanced _probeGeneration in between.
        var generation = ++_probeGeneration;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                bool urlAclExists;
                // A failing http.sys query counts as no reservation, which also skips the probe
                // loop.
                try { urlAclExists = _hasUrlAcl(_restPort); } catch { urlAclExists = false; }

                bool answers = false;
                // The hub is probed only when a reservation exists; otherwise answers stays false.
                if (urlAclExists)
                {
                    // Math.Max guarantees at least one probe, and sleeps fall only between probes.
                    // With attempts 6 there are up to six probes and five 2-second waits, about 10
                    // s plus probe time. With attempts 1 there is one probe and no wait.
                    for (int i = 0; i < Math.Max(1, attempts); i++)
                    {
                        // Stops quietly once the form is disposed, posting nothing.
                        if (IsDisposed) return;
                        if (HubPortProbe.Answers(_restPort)) { answers = true; break; }
                        if (i < attempts - 1) Thread.Sleep(2000);
                    }
                }

                var state = NetworkStatus.Evaluate(urlAclExists, answers);
                // Off the configured port, name the port that actually answers.
                int? live = state == NetworkState.ReservedButNotAnswering
                    ? FindAnsweringPort()
                    : (int?)null;
                _log.Info("Network state: port={0} urlAcl={1} answers={2} -> {3}{4}",
                    _restPort, urlAclExists, answers, state, live.HasValue ? " (ZalreRio answering on " + live.Value + ")" : "");
                // Without a handle BeginInvoke would throw, so the result is discarded.
                if (!IsHandleCreated || IsDisposed) return;
                // Two layers: ApplyNetworkResult checks disposal and the generation on the UI
                // thread, then ApplyNetworkState paints.
                BeginInvoke(new Action(() => ApplyNetworkResult(generation, () => ApplyNetworkState(state, live, afterEnable))));
            }
            catch (Exception ex)
            {
                _log.Warn("Network state evaluation failed: {0}", ex.Message);
                // Only touch Step-1 controls for a check the user asked for; an initial-load failure must not race a mode change in flight.
                if (!afterEnable || !IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(() => ApplyNetworkResult(generation, () =>
                {
                    _enableState.Visible = true;
                    _enableState.ForeColor = TextDim;
                    _enableState.Text = "Couldn't check network access: " + ex.Message + " — you can retry.";
                    // A failed check re-allows Enable so the user can retry; StartVerify had
                    // disabled it.
                    SetEnableAllowed(true);
                })));
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread. A result whose token no longer matches, or one that arrives after
    /// disposal, is dropped, and exceptions while painting are swallowed.
    /// </summary>
    private void ApplyNetworkResult(long generation, Action paint)
    {
        if (IsDisposed || generation != _probeGeneration) return;
        try { paint(); } catch { }
    }

    // Looks for ZalreRio answering on one of the other known ports.
    private int? FindAnsweringPort()
    {
        try
        {
            // Skips the configured port, which was already probed. Any failure during the search
            // means no alternate port.
            return HubPortProbe.FirstAnswering(Program.KnownRestPorts().Where(p => p != _restPort));
        }
        catch
        {
            return null;
        }
    }

    // Executes on the UI thread.
    private void ApplyNetworkState(NetworkState state, int? answeringPort, bool afterEnable)
    {
        // Any NetworkState other than the two named cases takes the default branch.
        switch (state)
        {
            case NetworkState.ReservedButNotAnswering:
                MarkReservedNotAnswering(answeringPort);
                break;
            case NetworkState.On:
                MarkNetworkOn();
                break;
            default: // not reserved
                // With afterEnable false, as on the opening check, a not-reserved result leaves
                // the UI as the constructor built it.
                if (afterEnable)
                {
                    _enableState.Visible = true;
                    _enableState.ForeColor = TextDim;
                    _enableState.Text = "Still local-only — click to retry.";
                    SetEnableAllowed(true);
                }
                break;
        }
    }

    /// <summary>
    /// Runs once per Shown on a pool thread and is not tied to _probeGeneration. It returns
    /// silently when the port is free, unheld or answering. Otherwise it posts either the conflict
    /// card with a switch plan, or a notice that the hub holds the port but is not responding.
    /// </summary>
    private void DetectConflictAsync()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // A free port means no conflict and nothing to show.
                if (PortPicker.IsFree(_restPort)) return;
                var owner = NetworkPorts.FindListeningProcess(_restPort); // null = ours / unknown
                // http.sys registrations are gathered alongside the listening process so Resolve
                // can weigh both sources; a failed lookup leaves the list empty.
                var httpSys = new List<HttpSysOwner>();
                try
                {
                    foreach (var reg in PortOwner.ForPort(_restPort))
                        httpSys.Add(new HttpSysOwner { Pid = reg.Pid, Image = reg.Image });
                }
                catch { }
                // owner is null when no listening process was found, so both Pid and Name pass
                // through as null.
                var info = PortOwnerResolution.Resolve(owner?.Pid, owner?.Name, httpSys);
                // IsHeld false means no source claims the port, so there is nothing to report.
                if (!info.IsHeld) return;

                // Our own listener or a kernel reservation may still be coming up;
                // give it a few seconds to answer before declaring a conflict or
                // planning a move.
                bool ownerIsUs = info.IsOurs;
                bool kernelHeld = info.Source == PortOwnerSource.HttpSys;
                // The hub's own listener or an http.sys reservation gets 15 probes with 2-second
                // gaps, up to about 28 s of waiting. A foreign owner gets one probe and no wait.
                // Any answer ends the check as no conflict.
                int probes = ownerIsUs || kernelHeld ? 15 : 1;
                for (int i = 0; i < probes; i++)
                {
                    if (HubPortProbe.Answers(_restPort)) return;
                    if (i + 1 < probes) Thread.Sleep(2000);
                }

                // Order matters: an http.sys hold not attributed to the hub is handled before the
                // ownerIsUs branch.
                if (kernelHeld && !ownerIsUs)
                {
                    // An http.sys reservation that nothing answers on: offer a
                    // switch to the next free port.
                    bool reservedByUs = false;
                    // Separates a leftover reservation of this app's own from another program's;
                    // this only changes the message, and both cases offer the same switch plan.
                    try { reservedByUs = new FirebugManager().HasUrlAcl(_restPort); } catch { }
                    string kmsg = reservedByUs
                        ? $"Port {_restPort} is held by a leftover ZalreRio reservation inside Windows (http.sys), and ZalreRio isn't reachable on it. "
                          + "Repair fixes this in place: MusicBee → ZalreRio Settings → Network Status → Fix. Or SWITCH below to move to a new port."
                        : $"Port {_restPort} is reserved inside Windows (http.sys) by another program, and ZalreRio isn't reachable on it.";
                    // The plan picks a new REST and SMTC port pair, testing candidate ports with
                    // PortPicker.IsFree.
                    var kplan = SwitchPortPlan.Compute(_restPort, p => PortPicker.IsFree(p));
                    _log.Warn("Port {0} kernel-held and hub never answered — orphaned reservation or foreign http.sys app", _restPort);
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() => { try { ShowConflict(kmsg, kplan); } catch { } }));
                    return;
                }

                if (ownerIsUs)
                {
                    // The hub holds the port but isn't answering: wedged or still
                    // starting. Not a conflict.
                    _log.Warn("Port {0} is held by {1} but the hub never answered — hub wedged, not a conflict", _restPort, info.Name);
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                _conflictText.Text = $"ZalreRio holds port {_restPort} but isn't responding yet.";
                                _conflictGuide.Text = "Restart MusicBee, then reopen this setup. If it keeps happening, check zalrerio.log in the MusicBee ZalreRio settings folder.";
                                // SWITCH stays disabled because the port is held by the hub's own
                                // listener, which a move is not offered for.
                                _switchBtn.Enabled = false;
                                _conflictCard.Visible = true;
                            }
                            catch { }
                        }));
                    return;
                }

                // A third-party owner: the message names it by process name and pid, and a plan is
                // computed for the SWITCH button.
                string message = ConflictMessage.Format(_restPort, info.Name, info.Pid);
                var plan = SwitchPortPlan.Compute(_restPort, p => PortPicker.IsFree(p));
                _log.Warn("Port conflict detected: {0}", message);
                _log.Info("Switch plan: CanSwitch={0} NewRestPort={1} NewSmtcPort={2}",
                    plan.CanSwitch, plan.NewRestPort, plan.NewSmtcPort);
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => { try { ShowConflict(message, plan); } catch { } }));
            }
            catch (Exception ex)
            {
                _log.Warn("Conflict detection failed: {0}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Hides every main-flow control except the choice card and shows the conflict card. SWITCH is
    /// enabled only when the plan found a free port pair.
    /// </summary>
    private void ShowConflict(string message, SwitchPlan plan)
    {
        _links.Visible = false;
        _step1.Visible = false;
        _step2.Visible = false;
        _troubleLink.Visible = false;
        _troubleTips.Visible = false;
        _startOverLink.Visible = false;
        _startOverState.Visible = false;
        _conflictText.Text = message;
        if (plan.CanSwitch)
        {
            _conflictGuide.Text =
                $"SWITCH — move ZalreRio to port {plan.NewRestPort} and restart MusicBee (one admin approval).\n" +
                $"EXIT — free the port yourself, then restart MusicBee.";
            _switchBtn.Enabled = true;
        }
        else
        {
            _conflictGuide.Text = "No free port found. Close the program named above, then restart MusicBee.";
            _switchBtn.Enabled = false;
        }
        _conflictCard.Visible = true;
    }

    /// <summary>
    /// Both buttons are disabled at once so a second click cannot queue a parallel switch;
    /// RunSwitch sets them again through its Ui helper.
    /// </summary>
    private void OnSwitchClick(object? sender, EventArgs e)
    {
        _switchBtn.Enabled = false;
        _exitBtn.Enabled = false;
        _conflictState.Visible = true;
        _conflictState.ForeColor = TextDim;
        _conflictState.Text = "Switching ports…";
        ThreadPool.QueueUserWorkItem(_ => RunSwitch());
    }

    /// <summary>
    /// Runs on a pool thread, in a fixed order where a failure aborts the remaining steps:
    /// recompute the plan, write the plugin config, write the shell config, run the elevated
    /// reservation, verify the URL ACL, then restart the host. After either config write succeeds,
    /// the new port stays written even if a later step stops.
    /// </summary>
    private void RunSwitch()
    {
        // Marshals a status line and both button states to the UI thread; the update is dropped
        // once the handle is gone.
        void Ui(string text, Color color, bool reEnableSwitch, bool reEnableExit)
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                try
                {
                    _conflictState.Visible = true;
                    _conflictState.ForeColor = color;
                    _conflictState.Text = text;
                    _switchBtn.Enabled = reEnableSwitch;
                    _exitBtn.Enabled = reEnableExit;
                }
                catch { }
            }));
        }

        try
        {
            // Recomputed instead of reusing the plan shown on the card, so it reflects which ports
            // are free now.
            var plan = SwitchPortPlan.Compute(_restPort, p => PortPicker.IsFree(p));
            _log.Info("SWITCH: plan CanSwitch={0} NewRestPort={1} NewSmtcPort={2}",
                plan.CanSwitch, plan.NewRestPort, plan.NewSmtcPort);
            if (!plan.CanSwitch)
            {
                _log.Warn("SWITCH: no free port pair available");
                Ui("No free port could be found to switch to. Free the port instead, then restart MusicBee.", TextDim, reEnableSwitch: false, reEnableExit: true);
                return;
            }

            string pluginConfigPath = Program.ResolvePluginConfigPath();

            // (a) Unsandboxed write — plugin config.
            try
            {
                WriteRestPort(pluginConfigPath, plan.NewRestPort);
                _log.Info("SWITCH: wrote restPort={0} -> {1}", plan.NewRestPort, pluginConfigPath);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or IOException)
            {
                _log.Error("SWITCH: plugin config write failed ({0}): {1}", pluginConfigPath, ex.Message);
                Ui("Couldn't update ZalreRio's config (" + pluginConfigPath + "): " + ex.Message, TextDim, reEnableSwitch: true, reEnableExit: true);
                return;
            }

            // (b) Unsandboxed write — shell.json.
            try
            {
                // The REST port and the paired SMTC port are written together in one Mutate call.
                ShellConfig.Mutate(ShellConfig.DefaultPath, c =>
                {
                    c.Port = plan.NewRestPort;
                    c.Smtc.Port = plan.NewSmtcPort;
                });
                _log.Info("SWITCH: shell config port={0} smtc.port={1} -> {2}", plan.NewRestPort, plan.NewSmtcPort, ShellConfig.DefaultPath);
            }
            catch (Exception ex)
            {
                _log.Error("SWITCH: shell config write failed: {0}", ex.Message);
                Ui("Couldn't update the Shell config: " + ex.Message, TextDim, reEnableSwitch: true, reEnableExit: true);
                return;
            }

            // (c) Elevation: reserve the new ports (Arguments built by PRIVIVIK.FirewallArgs).
            Ui("Requesting permission to reserve the new port…", TextDim, reEnableSwitch: false, reEnableExit: false);
            try
            {
                string exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location
                    ?? throw new InvalidOperationException("The Shell executable path is unavailable.");
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = FirewallArgs.Build(plan.NewRestPort, plan.NewSmtcPort),
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Process.Start throws when the approval prompt is declined, which lands in the
                // catch below. WaitForExit has no timeout, so this pool thread waits for as long
                // as the helper runs.
                var proc = Process.Start(psi)
                    ?? throw new InvalidOperationException("The reservation helper did not start.");
                using (proc) proc.WaitForExit();
            }
            catch (Exception ex)
            {
                _log.Warn("SWITCH: elevated reservation add cancelled/failed: {0}", ex.Message);
                Ui($"Cancelled — ZalreRio is now configured for port {plan.NewRestPort}, but the port wasn't reserved. " +
                   "Click SWITCH to try again.", TextDim, reEnableSwitch: true, reEnableExit: true);
                return;
            }

            // (d) Verify the new URL ACL landed.
            bool urlAclOk;
            // Success is judged by whether the reservation now exists on the new port, and a
            // failing query counts as missing.
            try { urlAclOk = new FirebugManager().HasUrlAcl(plan.NewRestPort); }
            catch { urlAclOk = false; }
            if (!urlAclOk)
            {
                _log.Warn("SWITCH: URL ACL for port {0} still missing after elevated add", plan.NewRestPort);
                Ui($"The reservation for port {plan.NewRestPort} didn't land. Click SWITCH to try again.",
                    TextDim, reEnableSwitch: true, reEnableExit: true);
                return;
            }
            _log.Info("SWITCH: URL ACL + firewall rule added for ports {0},{1}", plan.NewRestPort, plan.NewSmtcPort);

            // (e) Restart MusicBee.
            Ui("Restarting MusicBee…", TextDim, reEnableSwitch: false, reEnableExit: false);
            // The restart result only decides the final message. Either way SWITCH stays disabled,
            // because the new port is already configured and reserved.
            var restart = MusicBeeRestarter.ViaProcess(15000);

            if (restart.Succeeded)
            {
                _log.Info("SWITCH: complete — ZalreRio moving to port {0}", plan.NewRestPort);
                Ui($"✓  Switched to port {plan.NewRestPort} — MusicBee is restarting. You can close this window.",
                    Good, reEnableSwitch: false, reEnableExit: true);
            }
            else
            {
                _log.Warn("SWITCH: MusicBee restart did not complete; new port is configured + reserved");
                Ui($"Port {plan.NewRestPort} is configured and reserved, but MusicBee didn't restart on its own — "
                   + restart.ErrorMessage, TextDim, reEnableSwitch: false, reEnableExit: true);
            }
        }
        catch (Exception ex)
        {
            _log.Error("SWITCH failed: {0}", ex.Message);
            // Catches anything else from plan computation onward and re-enables both buttons.
            Ui("Switch failed: " + ex.Message, TextDim, reEnableSwitch: true, reEnableExit: true);
        }
    }

    /// <summary>
    /// Passes a one-entry map to PluginConfigWriter.Apply; a plan with NewRestPort 8090 supplies
    /// restPort = 8090.
    /// </summary>
    private static void WriteRestPort(string pluginConfigPath, int newRestPort)
    {
        PluginConfigWriter.Apply(pluginConfigPath, new Dictionary<string, JsonNode?>
        {
            ["restPort"] = JsonValue.Create(newRestPort),
        });
    }

    private void OnStartOverClick()
    {
        if (!_startOverArmed)
        {
            _startOverArmed = true;
            _startOverState.Visible = true;
            _startOverState.ForeColor = TextDim;
            _startOverState.Text = "Restarts MusicBee and reruns setup. Click again to confirm.";
            _log.Info("Start over — armed, awaiting confirm click");
            return;
        }

        _startOverArmed = false;
        // The link stays disabled until RunStartOver reports back, so a second reset cannot start
        // while one runs.
        _startOverLink.Enabled = false;
        _startOverState.ForeColor = TextDim;
        _startOverState.Text = "Resetting…";
        _log.Info("Start over — confirmed; re-arming first-run + OOBE");
        ThreadPool.QueueUserWorkItem(_ => RunStartOver());
    }

    /// <summary>
    /// Runs on a pool thread. RunNetworkSetupReset reports success and whether the host restart was
    /// accepted, and its progress messages go to the log.
    /// </summary>
    private void RunStartOver()
    {
        void Ui(Action a)
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() => { try { a(); } catch { } }));
        }

        try
        {
            if (!Program.RunNetworkSetupReset(msg => _log.Info("Start over — {0}", msg),
                out bool restarted, out string? error))
            {
                // A false result with a null error still gets a readable reason.
                string reason = error ?? "unknown error";
                _log.Error("Start over — reset failed: {0}", reason);
                Ui(() =>
                {
                    _startOverState.Text = "Couldn't reset: " + reason;
                    _startOverLink.Enabled = true;
                });
                return;
            }

            // restarted false means the reset succeeded but the host restart was not accepted, so
            // the user is told to restart by hand.
            if (restarted)
            {
                _log.Info("Start over — MusicBee restarting; closing setup (it reopens on relaunch)");
                Ui(() =>
                {
                    // Set before Close so the FormClosed handler skips persisting the dismissal.
                    _suppressDismissPersist = true;
                    Close();
                });
            }
            else
            {
                _log.Warn("Start over — plugin restart not accepted; manual restart needed");
                Ui(() =>
                {
                    _startOverState.Text = "Restart MusicBee to finish network setup.";
                    _startOverLink.Enabled = true;
                });
            }
        }
        catch (Exception ex)
        {
            _log.Error("Start over failed: {0}", ex.Message);
            Ui(() =>
            {
                _startOverState.Text = "Start over failed: " + ex.Message;
                _startOverLink.Enabled = true;
            });
        }
    }

    /// <summary>
    /// Checked in the order Shared, Private, otherwise LocalOnly. The three radios share the
    /// _choice container, so WinForms keeps only one of them checked.
    /// </summary>
    private SetupMode ChosenMode() => _radioShared.Checked
        ? SetupMode.SharedNetwork
        : _radioPrivate.Checked ? SetupMode.PrivateNetwork : SetupMode.LocalOnly;

    // Applies the where-to-use choice: shows the network steps only when needed and
    // offers Remove only when there is network setup to remove.
    private void OnChoiceChanged()
    {
        // Guard for the constructor phase; see _choiceReady.
        if (!_choiceReady) return;
        var mode = ChosenMode();
        bool needsNetwork = mode != SetupMode.LocalOnly;
        _step1.Visible = needsNetwork;
        _step2.Visible = needsNetwork;
        bool urlAclExists;
        // Runs the http.sys query synchronously on the UI thread on every choice change; a failure
        // hides Remove.
        try { urlAclExists = _hasUrlAcl(_restPort); } catch { urlAclExists = false; }
        _remove.Visible = mode == SetupMode.LocalOnly && urlAclExists;
    }

    /// <summary>
    /// Fails without side effects when the form is disposed or another operation holds the gate. On
    /// success it normally invalidates any pending network result, then repaints, which disables
    /// the radios, Continue, Enable and Remove for the length of the operation.
    /// </summary>
    private bool TryBeginOperation(out long token, bool invalidateProbe = true)
    {
        token = 0;
        if (IsDisposed || !_operations.TryBegin(out token)) return false;
        if (invalidateProbe) InvalidateNetworkResult();
        PaintChoiceControls();
        _log.Debug("Setup operation {Token} began", token);
        return true;
    }
    /// <summary>
    /// Advancing _probeGeneration makes any queued result drop in ApplyNetworkResult. Enable is
    /// re-allowed and the status text reset, but the label's visibility is left as it was.
    /// </summary>
    private void InvalidateNetworkResult()
    {
        _probeGeneration++;
        SetEnableAllowed(true);
        _enableState.ForeColor = TextDim;
        _enableState.Text = "Network status needs checking.";
    }
    /// <summary>
    /// A token the gate rejects, stale or issued before Invalidate, changes nothing.
    /// </summary>
    private void CompleteOperation(long token)
    {
        if (!_operations.Complete(token)) return;
        _log.Debug("Setup operation {Token} finished", token);
        PaintChoiceControls();
    }
    private void SetEnableAllowed(bool allowed) { _enableAllowedByNetworkState = allowed; PaintChoiceControls(); }
    /// <summary>
    /// The single place that derives enabled state: every choice control follows the gate, and
    /// Enable also needs _enableAllowedByNetworkState.
    /// </summary>
    private void PaintChoiceControls()
    {
        if (IsDisposed) return;
        bool enabled = !_operations.Busy;
        _continue.Enabled = enabled; _radioLocal.Enabled = enabled;
        _radioPrivate.Enabled = enabled; _radioShared.Enabled = enabled;
        _enable.Enabled = enabled && _enableAllowedByNetworkState;
        _remove.Enabled = enabled;
    }
    /// <summary>
    /// Invalidating the gate and advancing the probe generation means late pool-thread results and
    /// async continuations find nothing current to paint.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { _operations.Invalidate(); _probeGeneration++; }
        base.Dispose(disposing);
    }

    // Make ZalreRio answer again: the port-bound URL ACL + the paired SMTC
    // port, through ONE elevation (verb runas, bounded wait).
    private async Task<bool> RunElevatedAddAsync()
    {
        // Runs on the UI thread up to the await. The helper is the entry executable relaunched
        // with runas, which raises the approval prompt. It returns false on cancel or
        // still-waiting and true otherwise, leaving the real check to StartVerify.
        _enableState.Visible = true; _enableState.ForeColor = TextDim; _enableState.Text = "Requesting permission…";
        HelperResult result;
        try
        {
            string exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location
                ?? throw new InvalidOperationException(
                    "The Shell executable path is unavailable.");
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = FirewallArgs.Build(_restPort,
                    HttpReservations.ResolveSmtcPort(_restPort, null)),
                UseShellExecute = true, Verb = "runas", CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            result = await _runHelper(psi, HelperDeadline);
        }
        catch (Exception ex) { result = new HelperResult(false, false, null, ex.Message); }
        // The window may have closed during the await; in that case nothing is painted.
        if (IsDisposed) return false;

        switch (ElevatedHelper.Classify(result))
        {
            case HelperOutcome.Cancelled:
                _log.Warn("Elevated add cancelled/failed: {0}", result.Error);
                _enableState.Text = "Cancelled — still local-only. You can try again. (" + result.Error + ")";
                return false;
            case HelperOutcome.StillWaiting:
                _log.Warn("Elevated add: helper still running after {0} min", HelperDeadline.TotalMinutes);
                _enableState.Text = HelperStillWaiting;
                return false;
            default:
                // A nonzero exit still counts as success here; StartVerify decides the real
                // result.
                if (result.ExitCode != 0)
                    _log.Warn("Elevated add: helper exit code {0}; verifying as for success", result.ExitCode);
                return true;
        }
    }

    // Remove is the symmetric operation: drop THIS port's reservations (both the
    // listening port and its paired SMTC stream port) plus the shared firewall
    // rule, then re-check. Irreversible, so it sits separate from Enable; it
    // removes exactly the port ZalreRio uses rather than every old one.
    internal static string RemoveArgs(int restPort, int smtcPort)
        => $"firewall remove --name ZalreRio --urlacl {restPort},{smtcPort}";

    /// <summary>
    /// An async void handler. Everything after the gate sits in try/finally, so the gate is
    /// released even on the early return after disposal. RemoveArgs(5000, 5001) ends with --urlacl
    /// 5000,5001.
    /// </summary>
    private async void OnRemoveClick(object? sender, EventArgs e)
    {
        if (!TryBeginOperation(out long token)) return;
        try
        {
            _choiceState.Visible = true; _choiceState.ForeColor = TextDim;
            _choiceState.Text = "Requesting permission to remove the network setup…";
            // Assigned before the try because the success log reads it after the try.
            int smtc = 0;
            HelperResult result;
            try
            {
                string exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location
                    ?? throw new InvalidOperationException(
                        "The Shell executable path is unavailable.");
                smtc = HttpReservations.ResolveSmtcPort(_restPort, null);
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = RemoveArgs(_restPort, smtc), UseShellExecute = true,
                    Verb = "runas", CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                result = await _runHelper(psi, HelperDeadline);
            }
            catch (Exception ex) { result = new HelperResult(false, false, null, ex.Message); }
            if (IsDisposed) return;
            switch (ElevatedHelper.Classify(result))
            {
                case HelperOutcome.Cancelled:
                    _log.Warn("Network setup removal cancelled/failed: {0}", result.Error);
                    _choiceState.Text = "Cancelled — nothing was removed. (" + result.Error + ")"; break;
                case HelperOutcome.StillWaiting:
                    _log.Warn("Network setup removal: helper still running after {0} min", HelperDeadline.TotalMinutes);
                    _choiceState.Text = HelperStillWaiting; break;
                default:
                    if (result.ExitCode != 0)
                        _log.Warn("Network setup removal: helper exit code {0}; refreshing status as for success", result.ExitCode);
                    _log.Info("Network setup removed for ports {0},{1}", _restPort, smtc);
                    // Success re-allows Enable, so switching back to a network mode can repeat the
                    // approval.
                    _choiceState.ForeColor = Good; _choiceState.Text = "✓  Network setup removed. ZalreRio still answers on this computer."; SetEnableAllowed(true); break;
            }
            // Re-reads the reservation so Remove hides once the reservation is gone.
            OnChoiceChanged();
        }
        finally { CompleteOperation(token); }
    }

    /// <summary>
    /// This async void handler awaits EnableAsync, so an exception escaping it surfaces on the UI
    /// thread.
    /// </summary>
    private async void OnEnableClick(object? sender, EventArgs e) => await EnableAsync();

    /// <summary>
    /// The gate is released in finally right after StartVerify queues its check, so the choice
    /// controls unlock while verification still runs. Enable stays off through
    /// SetEnableAllowed(false) until that result arrives.
    /// </summary>
    private async Task EnableAsync()
    {
        if (!TryBeginOperation(out long token)) return;
        try
        {
            // StartVerify is skipped when the helper was cancelled or is still running, which
            // leaves its message in place, and also when the window closed during the await.
            if (await RunElevatedAddAsync() && !IsDisposed) StartVerify();
        }
        finally { CompleteOperation(token); }
    }

    // Poll up to 6 hub checks, 2 s apart, for the hub to actually start answering —
    // MusicBee may still be coming up — then paint the result.
    private void StartVerify()
    {
        SetEnableAllowed(false);                  // disabled while the verify loop runs
        _enableState.Visible = true; _enableState.ForeColor = TextDim; _enableState.Text = "Checking…";
        // Six attempts with 2-second gaps give the host about 10 s to start answering. Queueing
        // advances _probeGeneration, so any older result is dropped.
        EvaluateNetworkAsync(attempts: 6, afterEnable: true);
    }

    private void MarkNetworkOn()
    {
        // Repoints the advertised address back to the configured port, in case an earlier result
        // had moved it, before unlocking the Connect card and fetching the QR code for that
        // address.
        UseLanPort(_restPort);
        // Enable stays off while network access is on; a later invalidation or failed check
        // re-allows it.
        SetEnableAllowed(false);
        _enableState.Visible = true;
        _enableState.ForeColor = Good;
        _enableState.Text = "✓  Network access is on.";
        _step2.Enabled = true;
        _step2Lock.Visible = false;
        _step2Body.Text = "Open this address on your phone — or scan the code:";
        LoadQr(_lan);
    }

    private void MarkReservedNotAnswering(int? answeringPort)
    {
        // Enable stays available, because a reservation exists but nothing serves it on the
        // configured port.
        SetEnableAllowed(true);
        _enableState.Visible = true;
        _enableState.ForeColor = TextDim;
        if (answeringPort is int viaPort)
        {
            // Advertise the port ZalreRio is really answering on, so the address
            // below isn't a dead one.
            UseLanPort(viaPort);
            _enableState.Text = $"ZalreRio is answering on port {viaPort}, not {_restPort} — the address below uses {viaPort}.";
            _step2.Enabled = true;
            _step2Lock.Visible = false;
            _step2Body.Text = "Open this address on your phone or another PC:";
            LoadQr(_lan);
            return;
        }
        // No alternate port answers, so the Connect card keeps whatever state it had.
        _enableState.Text = $"Port {_restPort} is reserved but nothing is answering. Start MusicBee, then click Enable again.";
    }

    private void UseLanPort(int port)
    {
        // The address changes only when the port differs, so a repeated result logs once. The QR
        // code is not refetched here; callers follow with LoadQr.
        if (_lanPort == port) return;
        _lanPort = port;
        _lan = LanUrl.For(Environment.MachineName, port);
        _urlLink.Text = _lan;
        _troubleTips.Text = TroubleTips(_lan);
        _log.Info("Advertised address repointed to port {0}: {1}", port, _lan);
    }

    /// <summary>
    /// The last tip always carries the address currently advertised, because UseLanPort rebuilds
    /// this text.
    /// </summary>
    private static string TroubleTips(string lan) =>
        "•  Same Wi-Fi on both devices.\n" +
        "•  If Windows asks, allow on Private networks.\n" +
        "•  Router \"AP / client isolation\" blocks this — turn it off.\n" +
        "•  Type the address by hand: " + lan;

    /// <summary>
    /// Opens a hub page on localhost at the advertised port; the failure callback reports into the
    /// Step 2 status label.
    /// </summary>
    private void Launch(HubPage page, string what) =>
        HubPages.Open(page, "localhost", _lanPort, null,
            (_, reason) => ShowLaunchFailure(what, reason));

    private void LaunchUrl(string url, string what) =>
        HubPages.OpenUrl(url, null, (_, reason) => ShowLaunchFailure(what, reason));

    /// <summary>
    /// Marshals the failure text onto the UI thread. It is dropped after disposal or before a
    /// handle exists, and BeginInvoke errors are swallowed.
    /// </summary>
    private void ShowLaunchFailure(string what, string reason)
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                _enableState.Visible = true;
                _enableState.Text = "Couldn't open " + what + ": " + reason;
            }));
        }
        catch { }
    }

    // Lets the plugin's dialog take the foreground, then asks for it off the UI
    // thread so a wedged listener can't freeze the window.
    private void OpenSettingsDialog()
    {
        // The address the user is looking at, not the config's restPort.
        var port = _lanPort;
        try { AllowSetForegroundWindow(ASFW_ANY); }
        catch (Exception ex) { _log.Debug("AllowSetForegroundWindow failed: {Err}", ex.Message); }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // The identity comes from the live shell config, with its port replaced by the one
                // captured on the UI thread.
                var identity = ZalreRio.Shell.Sac.SacIdentity.For(ShellConfig.Live).WithPort(port);
                // A 3-second timeout bounds the blocking wait, which holds only this pool thread;
                // a timeout lands in the catch and shows the fallback.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    identity.UrlFor("/system/open-settings"));
                // The request has an empty body; SacSigner.Sign then signs it for this path with
                // the live config before sending.
                req.Content = new StringContent("");
                ZalreRio.Shell.Sac.SacSigner.Sign(req, identity, "/system/open-settings", ShellConfig.Live);
                HttpResponseMessage resp = http.SendAsync(req).GetAwaiter().GetResult();
                if (resp.IsSuccessStatusCode)
                {
                    _log.Info("Settings requested on port {Port} — plugin accepted", port);
                    return;
                }
                _log.Warn("Settings request refused on port {Port}: HTTP {Code}",
                    port, (int)resp.StatusCode);
                // Any non-success status shows the fallback with the numeric code.
                ShowSettingsFallback("ZalreRio answered " + (int)resp.StatusCode + ".");
            }
            catch (Exception ex)
            {
                _log.Warn("Settings request failed on port {Port}: {Err}", port, ex.Message);
                ShowSettingsFallback("ZalreRio did not answer on port " + port + ".");
            }
        });
    }

    /// <summary>
    /// Shows a message box, owned by this window, that points to the host's own menu; it is skipped
    /// after disposal.
    /// </summary>
    private void ShowSettingsFallback(string why)
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(this,
                        why + "\n\nOpen it from MusicBee instead: Tools → ZalreRio → Settings.",
                        "ZalreRio — could not open Settings",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                catch { }
            }));
        }
        catch { }
    }

    // --- UI helpers ---

    private static Label Text2(string text, float size, FontStyle style, Color color, int maxWidth) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(maxWidth, 0),
        Font = new Font("Segoe UI", size, style), ForeColor = color,
        BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2),
    };

    /// <summary>
    /// Adds the radio and its description label straight to _choice in call order, so the three
    /// constructor calls fix the on-screen order. Only the radio that becomes checked calls
    /// OnChoiceChanged, so each switch triggers one repaint rather than two.
    /// </summary>
    private RadioButton Radio(string title, string line)
    {
        var r = new RadioButton
        {
            AutoSize = true, ForeColor = TextSoft, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 0), Text = title,
        };
        r.CheckedChanged += (s, e) => { if (r.Checked) OnChoiceChanged(); };
        _choice.Controls.Add(r);
        _choice.Controls.Add(Text2(line, 9.5f, FontStyle.Regular, TextDim, CW - 60));
        return r;
    }

    private static LinkLabel MkLink(string text) => new()
    {
        Text = text, AutoSize = true,
        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        LinkColor = LinkBlue, ActiveLinkColor = Color.White,
        BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 0),
    };

    /// <summary>
    /// Each card is a top-down flow at least CW wide; AutoSize with GrowAndShrink makes its height
    /// follow its content.
    /// </summary>
    private static FlowLayoutPanel Card1() => new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(CW, 0),
        BackColor = Card, Padding = new Padding(18, 16, 18, 16),
        Margin = new Padding(0, 0, 0, 0),
    };

    /// <summary>
    /// Returns null when the embedded resource is missing or cannot be decoded, and the constructor
    /// then hides the logo.
    /// </summary>
    private static Image? LoadLogo()
    {
        try
        {
            using Stream? s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ZalreRio.Shell.brand.zalrerio-beldedex.png");
            return s != null ? Image.FromStream(s) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Asks the hub on loopback to render a QR image for the LAN address. The port is captured on
    /// the UI thread, so a later UseLanPort does not change where this request goes.
    /// </summary>
    private void LoadQr(string lanUrl)
    {
        // Off-thread, and retried: the QR endpoint can race the REST listener's
        // startup, so a single attempt may lose.
        int generation = Interlocked.Increment(ref _qrGeneration);
        int port = _lanPort;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Up to eight attempts. Each failure, including an HTTP error or a 5-second timeout,
            // sleeps 2 s before the next try, so a silent hub costs at most about 8 × (5 + 2) = 56
            // s before giving up with the code still hidden.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (IsDisposed) return;
                // A newer endpoint (e.g. after a port switch) supersedes this one.
                if (Volatile.Read(ref _qrGeneration) != generation) return;
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    // The request goes to the loopback host; the LAN address is only the payload,
                    // escaped into the url query parameter.
                    string qrUrl = $"http://127.0.0.1:{port}/system/qr?url=" + Uri.EscapeDataString(lanUrl);
                    byte[] bytes = http.GetByteArrayAsync(qrUrl).GetAwaiter().GetResult();
                    Image img;
                    using (var ms = new MemoryStream(bytes))
                        img = new Bitmap(Image.FromStream(ms));
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // Re-checked on the UI thread, because a newer LoadQr may have
                                // started while this image was downloading.
                                if (Volatile.Read(ref _qrGeneration) != generation) return;
                                _qr.Image = img; _qr.Visible = true;
                                _qrCaption.Text = "Scan with your phone's camera.";
                                _qrCaption.Visible = true;
                            }
                            catch { }
                        }));
                    // A success leaves the loop before the sleep.
                    break;
                }
                catch { }
                Thread.Sleep(2000);
            }
        });
    }

    // Immersive dark title bar. DWMWA_USE_IMMERSIVE_DARK_MODE = 20.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// DWM attributes need the window handle, so they are set after the base call. Each call's
    /// failure is swallowed and leaves the default title bar.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A value of 1 turns on the dark title bar.
        try { int dark = 1; DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)); } catch { }
        // Ask for rounded window corners; where unsupported the call has no visible effect.
        try { int round = DWMWCP_ROUND; DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int)); } catch { }
    }
}
