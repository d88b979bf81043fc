/*
 * A borderless, topmost window that shows either a hub page in a WebBrowser or a Spout sender
 * drawn into its body panel. Both public constructors run the shared private one, which builds the
 * drag strip and the state and offline panels. Content loads on the first Summon: a Spout window
 * calls its presenter factory, and a page window navigates and pings the hub. A failed ping puts
 * up offline buttons built from the callbacks the owner set. Messages from the page arrive through
 * PageBridge, are forwarded and parsed, and are dispatched to those callbacks or answered back
 * through PostToPage. Moves and resizes are reported as [x, y, w, h] through the moved callback.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using ZalreRio.Shell.Hubs;
using ZalreRio.Shell.Spout;
using Timer = System.Windows.Forms.Timer;

namespace ZalreRio.Shell.Overlay;

/// <summary>
/// The borderless overlay window: a hub page in the WinForms web control, or a Spout sender
/// through <see cref="ISpoutNative"/>. A strip along its edge moves it (with a title and a close
/// button when the view has host chrome). A hub that does not answer shows the offline actions:
/// start MusicBee, change the target, or switch to / start a hub found elsewhere.
/// </summary>
public sealed class OverlayWindow : Form
{
    private static readonly Logger _log = ShellLog.GetLogger("Overlay");
    /// <summary>
    /// Called with [x, y, width, height] after a strip drag or a system move or resize ends, and
    /// never while fullscreen.
    /// </summary>
    private readonly Action<OverlayWindow, int[]> _moved;
    private readonly OverlayMode _mode;
    private readonly Action<string> _pageMessage;
    /// <summary>
    /// Used for page messages of unknown type; a non-null reply is posted back to the page.
    /// </summary>
    private readonly Func<string, string?> _answer;
    /// <summary>
    /// The strip is 14 high, or 24 with host chrome; for a horizontal bar it docks left and is 14
    /// wide.
    /// </summary>
    private readonly Panel _strip = new() { Dock = DockStyle.Top, Height = 14, BackColor = Color.FromArgb(52, 52, 64), Cursor = Cursors.SizeAll };
    private readonly Panel _body = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 24, 30) };
    private readonly Label _state = new() { Dock = DockStyle.Fill, ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.MiddleCenter };
    private readonly FlowLayoutPanel _offline = new() { Dock = DockStyle.Bottom, AutoSize = true, Visible = false, Padding = new Padding(6) };
    /// <summary>
    /// Null for Spout windows and when the web control could not be created.
    /// </summary>
    private readonly WebBrowser? _browser;
    /// <summary>
    /// Non-null only for Spout windows; Summon and ReloadContent call it instead of LoadContent.
    /// </summary>
    private readonly Func<SpoutPresenter>? _startSpout;
    private SpoutPresenter? _spout;
    private Timer? _lease;
    private string _url = "";
    /// <summary>
    /// The bounds from before fullscreen, restored when fullscreen ends.
    /// </summary>
    private Rectangle _restore;
    private bool _fullscreen, _shown;
    /// <summary>
    /// The point inside the strip where the left button went down; null when no drag is in
    /// progress.
    /// </summary>
    private Point? _grab;
    private BarSide? _barSide;

    private OverlayWindow(Rectangle bounds, Action<OverlayWindow, int[]> moved, OverlayMode mode, Action<string> pageMessage,
        Func<string, string?> answer, OverlayViewCapabilities? caps)
    {
        _moved = moved;
        _mode = mode;
        _pageMessage = pageMessage;
        _answer = answer;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // With no capabilities, the window shows in the taskbar.
        ShowInTaskbar = caps?.HostChrome ?? true;
        TopMost = true;
        BackColor = _body.BackColor;
        Text = caps?.Label is { Length: > 0 } label ? "ZalreRio " + label : "ZalreRio";
        Bounds = bounds;
        _body.Controls.Add(_state);
        _body.Controls.Add(_offline);
        Controls.Add(_body);
        Controls.Add(_strip);
        // Capabilities decide chrome when present, so Full mode with HostChrome false gets none;
        // without them, only Full mode gets a title and close button.
        if (caps?.HostChrome ?? mode == OverlayMode.Full)
        {
            _strip.Height = 24;
            var close = new Label { Text = "\u00D7", Dock = DockStyle.Right, Width = 24, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            close.Click += (_, _) => Close();
            _strip.Controls.Add(close);
            _strip.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.MiddleLeft, Enabled = false });
        }
        // No drag starts in fullscreen. The window then follows the cursor, offset by the grab
        // point.
        _strip.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && !_fullscreen) _grab = e.Location; };
        _strip.MouseMove += (_, _) => { if (_grab is Point g) Location = new Point(Cursor.Position.X - g.X, Cursor.Position.Y - g.Y); };
        // The move is reported once, when the drag ends.
        _strip.MouseUp += (_, _) => { if (_grab is null) return; _grab = null; ReportMoved(); };
    }

    /// <summary>A window showing the hub page at <paramref name="url"/>.</summary>
    public OverlayWindow(string url, Rectangle bounds, Action<OverlayWindow, int[]> moved, OverlayMode mode, Action<string> pageMessage,
        Func<string, string?> answer, OverlayViewCapabilities? caps)
        : this(bounds, moved, mode, pageMessage, answer, caps)
    {
        // The URL is stored before the browser is created, so LoadContent can still show it if
        // creation fails.
        _url = url;
        try
        {
            // PageBridge becomes window.external for the page.
            _browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true, ObjectForScripting = new PageBridge(this) };
            _body.Controls.Add(_browser);
            // Once a page loads, the browser covers the state label, unless the offline panel is
            // showing.
            _browser.DocumentCompleted += (_, _) => { if (!_offline.Visible) _browser.BringToFront(); };
        }
        catch (Exception ex)
        {
            // Mono's WebBrowser needs a web engine it rarely has: the window still opens and says where its page is.
            _log.Warn("Web control unavailable ({0}); the overlay shows its address instead", ex.Message);
            // With no browser, LoadContent shows the address with a no-web-engine note.
            _browser = null;
        }
    }

    /// <summary>A window showing the Spout sender <paramref name="sender"/>; its state is reported to <paramref name="stateChanged"/>.</summary>
    public OverlayWindow(ISpoutNative native, string sender, Rectangle bounds, Action<OverlayWindow, int[]> moved, OverlayMode mode,
        Action<string> pageMessage, Func<string, string?> answer, OverlayViewCapabilities? caps, Action<SpoutViewState>? stateChanged)
        : this(bounds, moved, mode, pageMessage, answer, caps)
    {
        Text = "ZalreRio: " + sender;
        // The presenter is created only on Summon or ReloadContent and draws into _body's handle.
        // Each state it reports becomes the label text, and Live clears it.
        _startSpout = () => new SpoutPresenter(native, sender, _body.Handle, s =>
        {
            _state.Text = s switch
            {
                SpoutViewState.Live => "",
                SpoutViewState.Waiting => $"Waiting for \u201C{sender}\u201D\u2026",
                SpoutViewState.DeviceLost => "The graphics device was lost; reconnecting\u2026",
                SpoutViewState.Abandoned => $"\u201C{sender}\u201D did not appear.",
                _ => $"Video from \u201C{sender}\u201D can't be shown here (code {native.LastNativeCode}).",
            };
            // The caller's callback sees every state after the label has been updated.
            stateChanged?.Invoke(s);
        });
    }

    public Action<string, string, int[], bool>? OpenWindowRequested { get; set; }
    public Func<string, string, bool>? OpenCastControlRequested { get; set; }
    public Action<string, string, int[], bool>? OpenSourceRequested { get; set; }
    public Action? OpenMusicBeeRequested { get; set; }
    public Action? ChangeTargetRequested { get; set; }
    /// <summary>
    /// ShowOffline ignores the verdict and uses only the candidate list.
    /// </summary>
    public Func<Task<(HubVerdict Verdict, IReadOnlyList<HubVerdict> Candidates)>>? OfflineHubsProvider { get; set; }
    public Action<string, int>? StartHubRequested { get; set; }
    public Action<string>? SwitchTargetRequested { get; set; }
    /// <summary>
    /// The Start MusicBee button appears only when this, OfflineCanStartMusicBee and
    /// OpenMusicBeeRequested are all set.
    /// </summary>
    public bool OfflineTargetIsLocal { get; set; }
    public string? MusicBeeIconDataUrl { get; set; }
    public bool OfflineCanStartMusicBee { get; set; }
    /// <summary>
    /// Only passed to the page in the window-state message.
    /// </summary>
    public int BarIconSize { get; set; }

    /// <summary>The edge a Charm Bar docks to; a bar along the top or bottom is moved by a strip at its left end.</summary>
    public BarSide? BarSideOrNull
    {
        get => _barSide;
        set
        {
            // Setting null or a vertical side docks the strip along the top again.
            _barSide = value;
            var horizontal = value is BarSide s && BarSides.IsHorizontal(s);
            _strip.Dock = horizontal ? DockStyle.Left : DockStyle.Top;
            if (horizontal) _strip.Width = 14;
        }
    }

    /// <summary>Bounds for a native Cast window: its minimum size never exceeds the work area it lands in.</summary>
    public void SetNativeCastBounds(Rectangle bounds)
    {
        // The minimum size is limited before Bounds is set, so a large minimum cannot push the
        // window past the work area.
        MinimumSize = NativeCastPlacement.LimitMinimumSize(MinimumSize, Screen.FromRectangle(bounds).WorkingArea);
        Bounds = bounds;
    }

    /// <summary>Keeps a source window tied to its grant: every 30 s the hub is asked again, and a withdrawn grant closes it.</summary>
    public void BindSourceLease(string hubRootUrl, string windowId, string source, string placement)
    {
        // Binding again replaces the previous lease timer.
        _lease?.Dispose();
        _lease = new Timer { Interval = 30_000 };
        _lease.Tick += async (_, _) =>
        {
            bool granted;
            // A failed check keeps the window open; only an explicit refusal closes it.
            try { granted = await SourceAuthorization.Checker(hubRootUrl, windowId, source, placement); }
            catch (Exception ex) { _log.Debug("Source lease check for {0} failed: {1}", windowId, ex.Message); return; }
            if (!granted && !IsDisposed) { _log.Info("Source grant for {0} withdrawn; closing its window", windowId); Close(); }
        };
        _lease.Start();
    }

    /// <summary>Shows the window the first time (and loads its content), or brings it back to the front.</summary>
    public void Summon()
    {
        if (IsDisposed) return;
        // The first call shows the window before loading, so the body's handle already exists for
        // the Spout presenter and the browser.
        if (!_shown)
        {
            _shown = true;
            Show();
            if (_startSpout != null) _spout = _startSpout();
            else LoadContent();
            return;
        }
        // Later calls bring back a minimized or hidden window without reloading it.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Visible = true;
        BringToFront();
        Activate();
    }

    /// <summary>
    /// Sets a new page address and loads it, which also starts a fresh ping of the hub.
    /// </summary>
    public void Retarget(string url)
    {
        _url = url;
        LoadContent();
    }

    public void ReloadContent()
    {
        // The old presenter is disposed before its replacement starts.
        if (_startSpout != null) { _spout?.Dispose(); _spout = _startSpout(); }
        else LoadContent();
    }

    /// <summary>Covers the whole monitor, or goes back to the bounds it had before.</summary>
    public void SetFullscreen(bool on)
    {
        // Ignoring a repeat keeps _restore from being overwritten with the fullscreen bounds.
        if (on == _fullscreen) return;
        _fullscreen = on;
        // The monitor's full bounds are used, not its work area, so the taskbar is covered too.
        if (on) { _restore = Bounds; Bounds = Screen.FromRectangle(Bounds).Bounds; }
        else Bounds = _restore;
    }

    /// <summary>Grows the window out of <paramref name="anchor"/> to its bounds in a few frames.</summary>
    public void PopFrom(Rectangle anchor)
    {
        // The target is read before the window jumps to the anchor, and the first Summon also
        // loads content.
        var target = Bounds;
        Bounds = anchor;
        Summon();
        var step = 0;
        var timer = new Timer { Interval = 15 };
        timer.Tick += (_, _) =>
        {
            // Ticks 1 to 7 interpolate and tick 8 lands exactly on the target. For anchor X 0 and
            // target X 800: 100, 200, … 700, then 800, over roughly 120 ms.
            if (IsDisposed || ++step >= 8) { timer.Dispose(); if (!IsDisposed) Bounds = target; return; }
            int Lerp(int a, int b) => a + (b - a) * step / 8;
            Bounds = new Rectangle(Lerp(anchor.X, target.X), Lerp(anchor.Y, target.Y), Lerp(anchor.Width, target.Width), Lerp(anchor.Height, target.Height));
        };
        timer.Start();
    }

    /// <summary>Tells the page which overlay windows are visible, and how this one is laid out.</summary>
    public void PostWindowStateToPage(IReadOnlyList<string> visibleIds)
        => PostToPage(JsonSerializer.Serialize(new { type = "overlay.windowState", visible = visibleIds, mode = _mode.ToString().ToLowerInvariant(), barSide = _barSide?.ToString().ToLowerInvariant(), iconSize = BarIconSize }));

    /// <summary>
    /// Runs when a system move or resize ends, and reports the new bounds as a strip drag does.
    /// </summary>
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        ReportMoved();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _spout?.Dispose(); _lease?.Dispose(); }
        base.Dispose(disposing);
    }

    private void ReportMoved()
    {
        if (_fullscreen || IsDisposed) return;
        _moved(this, [Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height]);
    }

    private void LoadContent()
    {
        // Hides any offline buttons and puts the state label over the browser until the page
        // completes.
        _offline.Visible = false;
        // The address shows until the page has loaded (under Mono's WebBrowser, with no engine, it never does).
        _state.Text = (_browser != null ? "Loading " : "This page can't be drawn here (no web engine):\n") + _url;
        _state.BringToFront();
        _browser?.Navigate(_url);
        // The URL is captured so that a late probe result after a Retarget is dropped.
        var url = _url;
        Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // Any response, even an error status, counts as the hub answering. Only a connection
            // error or the 3 s timeout leads to the offline view.
            try { (await http.GetAsync(OverlayOrigin.Normalize(url) + "/ping").ConfigureAwait(false)).Dispose(); return; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            // Marshalled to the UI thread, and only if the window still exists and still shows the
            // same URL.
            if (!IsDisposed && url == _url) BeginInvoke(new Action(() => ShowOffline(url)));
        });
    }

    // The hub did not answer: say so, and offer what the factory wired up.
    private async void ShowOffline(string url)
    {
        _state.BringToFront();
        _offline.BringToFront();
        _state.Text = "ZalreRio does not answer at " + OverlayOrigin.Normalize(url);
        _offline.Controls.Clear();
        if (OfflineCanStartMusicBee && OfflineTargetIsLocal && OpenMusicBeeRequested is Action open)
            AddAction("Start MusicBee", open, MusicBeeIconDataUrl);
        if (ChangeTargetRequested is Action change) AddAction("Change target", change);
        _offline.Visible = _offline.Controls.Count > 0;
        if (OfflineHubsProvider is null) return;
        try
        {
            // After the await, the window may be gone or retargeted; either one drops the result.
            var (_, candidates) = await OfflineHubsProvider();
            if (IsDisposed || url != _url) return;
            foreach (var v in candidates)
            {
                // A hub that is up switches the target to "host:port". A startable one is started
                // with its ShellPort. Other reaches add nothing.
                if (v.Reach == HubReach.HubUp && SwitchTargetRequested is Action<string> sw)
                    AddAction($"Use {v.Candidate.Host}:{v.Candidate.Port}", () => sw(v.Candidate.Host + ":" + v.Candidate.Port));
                else if (v.Reach == HubReach.Startable && StartHubRequested is Action<string, int> start)
                    AddAction($"Start ZalreRio on {v.Candidate.Host}", () => start(v.Candidate.Host, v.ShellPort));
            }
            // Shown now if only candidate buttons were added.
            _offline.Visible = _offline.Controls.Count > 0;
        }
        catch (Exception ex) { _log.Debug("Offline hub list failed: {0}", ex.Message); }
    }

    /// <summary>
    /// Adds a flat button to the offline panel. The icon is decoded from the text after ";base64,"
    /// (8 characters) and scaled to 16×16; a decode failure leaves the button with text only.
    /// </summary>
    private void AddAction(string text, Action act, string? iconDataUrl = null)
    {
        var b = new Button { Text = text, AutoSize = true, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, TextImageRelation = TextImageRelation.ImageBeforeText };
        var comma = iconDataUrl?.IndexOf(";base64,", StringComparison.Ordinal) ?? -1;
        if (comma > 0)
        {
            try { b.Image = new Bitmap(Image.FromStream(new MemoryStream(Convert.FromBase64String(iconDataUrl!.Substring(comma + 8)))), 16, 16); }
            catch (Exception) { }
        }
        b.Click += (_, _) => act();
        _offline.Controls.Add(b);
    }

    private void PostToPage(string json)
    {
        // Nothing happens with no browser or no loaded document, and script errors are only
        // logged.
        try { _browser?.Document?.InvokeScript("eval", new object[] { "window.postMessage(" + json + ", '*')" }); }
        catch (Exception ex) { _log.Debug("Message to the overlay page not delivered: {0}", ex.Message); }
    }

    // A message the page sent through window.external.postMessage(json).
    private void OnPageMessage(string json)
    {
        // Every message reaches the owner first, even one that then fails to parse.
        _pageMessage(json);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            // Str returns "" for a missing property or one that is not a string.
            string Str(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // A missing bounds property gives an empty array. An element that is not an int
            // throws, and the catch below drops the message.
            int[] Bounds() => m.TryGetProperty("bounds", out var b) && b.ValueKind == JsonValueKind.Array ? b.EnumerateArray().Select(x => x.GetInt32()).ToArray() : [];
            // Only a JSON true counts as additive.
            bool Additive() => m.TryGetProperty("additive", out var a) && a.ValueKind == JsonValueKind.True;
            switch (Str("type"))
            {
                case "overlay.open": OpenWindowRequested?.Invoke(Str("windowId"), Str("page"), Bounds(), Additive()); break;
                case "overlay.openSource": OpenSourceRequested?.Invoke(Str("windowId"), Str("sender"), Bounds(), Additive()); break;
                case CastControlPopout.RequestType:
                    // The cast-control answer is serialized and posted back to the page.
                    PostToPage(JsonSerializer.Serialize(CastControlPopout.Handle(_url, _browser?.Url?.ToString(), m, OpenCastControlRequested)));
                    break;
                case "musicbee.open": OpenMusicBeeRequested?.Invoke(); break;
                case "target.change": ChangeTargetRequested?.Invoke(); break;
                case "target.switch": SwitchTargetRequested?.Invoke(Str("target")); break;
                // A missing or non-integer port is passed as 0.
                case "hub.start": StartHubRequested?.Invoke(Str("host"), m.TryGetProperty("port", out var p) && p.TryGetInt32(out var n) ? n : 0); break;
                default:
                    // Unknown types go to _answer, and any reply is posted back.
                    if (_answer(json) is string reply) PostToPage(reply);
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            _log.Debug("Overlay page message ignored: {0}", ex.Message);
        }
    }

    /// <summary>What the page sees as window.external.</summary>
    [ComVisible(true)]
    public sealed class PageBridge
    {
        private readonly OverlayWindow _owner;
        internal PageBridge(OverlayWindow owner) => _owner = owner;
        /// <summary>
        /// ObjectForScripting needs a COM-visible class; the page calls this as
        /// window.external.postMessage(json).
        /// </summary>
        public void postMessage(string json) => _owner.OnPageMessage(json);
    }
}
