/*
 * Builds the real overlay windows for the manager and wraps each one in a handle. OpenContent
 * works out the page URL for the kind of window, picks the screen from any saved bounds, and
 * scales sizes to that monitor. It then places the window: the rail docks to a side, and a
 * floating window is clamped and kept off the bar. Next it builds a web or Spout-source window and
 * wires the callbacks. Hub-switching callbacks go only to windows that follow the active Hub. The
 * returned Handle uses the same follow rule to route later retargets and moves.
 */
using System.Drawing;
using PRIVIVIK;
using ZalreRio.Shell.Hubs;
using ZalreRio.Shell.Spout;
using SysDraw = System.Drawing.Size;
using WinForms = System.Windows.Forms.Screen;

namespace ZalreRio.Shell.Overlay;

/// <summary>
/// Wires <see cref="OverlayWindowManager"/> to the real <see cref="OverlayWindow"/>, with the
/// hub URL from <see cref="ShellConfig"/> and default placement from
/// <see cref="OverlayRules.DefaultSize"/>. The factory takes a move callback so a manager can
/// persist bounds on drag.
/// </summary>
internal sealed class OverlayWindowFactory : IOverlayWindowFactory
{
    private readonly ShellConfig _config;
    /// <summary>
    /// Required. Each window calls it with its id and the new bounds when dragged.
    /// </summary>
    private readonly Action<string, int[]> _onMoved;
    private readonly Action<string, string, int[], bool>? _onOpenRequested;
    private readonly Action<string>? _onVisibilityChanged;
    private readonly Action? _onOpenMusicBee;
    private readonly Action? _onChangeTarget;
    /// <summary>
    /// Like the other hub-switching callbacks below, this is passed only to windows that follow the
    /// hub target; other windows get null.
    /// </summary>
    private readonly Func<Task<(HubVerdict Verdict, IReadOnlyList<HubVerdict> Candidates)>>? _onOfflineHubs;
    private readonly Action<string, int>? _onStartHub;
    private readonly Action<string>? _onSwitchTarget;
    private readonly Func<string, bool>? _isLocalTarget;

    public OverlayWindowFactory(
        ShellConfig config,
        Action<string, int[]> onMoved,
        Action<string, string, int[], bool>? onOpenRequested = null,
        Action<string>? onVisibilityChanged = null,
        Action? onOpenMusicBee = null,
        Action? onChangeTarget = null,
        Func<Task<(HubVerdict, IReadOnlyList<HubVerdict>)>>? onOfflineHubs = null,
        Action<string, int>? onStartHub = null,
        Action<string>? onSwitchTarget = null,
        Func<string, bool>? isLocalTarget = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _onMoved = onMoved ?? throw new ArgumentNullException(nameof(onMoved));
        _onOpenRequested = onOpenRequested;
        _onVisibilityChanged = onVisibilityChanged;
        _onOpenMusicBee = onOpenMusicBee;
        _onChangeTarget = onChangeTarget;
        _onOfflineHubs = onOfflineHubs;
        _onStartHub = onStartHub;
        _onSwitchTarget = onSwitchTarget;
        _isLocalTarget = isLocalTarget;
    }

    // The configured diameter is design size at 100%; scale it on the target screen.
    private SysDraw ScaledBarSize(BarSide side, double scale)
    {
        SysDraw design = OverlayRules.BarDesignSize(side, _config.OverlayRailIconSize);
        return new SysDraw(
            OverlayRules.Scale(design.Width, scale),
            OverlayRules.Scale(design.Height, scale));
    }

    /// <summary>
    /// A null sender name makes OpenContent build a web-page window rather than a Spout source
    /// window.
    /// </summary>
    public IOverlayWindowHandle Open(string windowId, string pagePath, int[] bounds) =>
        OpenContent(windowId, pagePath, bounds, senderName: null);

    /// <summary>
    /// Resolves a window's full content URL. Cast Control popouts and native Cast windows
    /// resolve on their own terms; every other window resolves against the overlay target.
    /// </summary>
    internal static string ResolvePageUrl(ShellConfig config, string windowId, string pagePath)
    {
        // Cast Control is checked first, then native Cast, and only then the overlay target. A
        // reserved id whose page or binding fails validation throws ArgumentException instead of
        // falling through.
        if (CastControlPopout.IsReserved(windowId))
        {
            if (!CastControlPopout.TryResolve(windowId, pagePath, out string popoutUrl))
            {
                throw new ArgumentException(
                    "Cast Control windows require their bound hub and the shared Cast page.");
            }

            return popoutUrl;
        }

        if (NativeCastWindowRequest.IsReserved(windowId))
        {
            if (!NativeCastWindowRequest.TryGetPort(windowId, out int castPort) ||
                !NativeCastWindowRequest.IsValidPage(pagePath))
            {
                throw new ArgumentException(
                    "Native Cast windows require a canonical local port and the shared Cast page.");
            }

            return "http://localhost:" + castPort.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + pagePath;
        }

        (string resolvedHost, int resolvedPort) = OverlayTarget.Resolve(
            config.OverlayTarget, config.Host, config.Port);
        return OverlayRules.ComposeUrl(resolvedHost, resolvedPort, pagePath);
    }

    /// <summary>
    /// True for the windows that travel with the active Hub - the launcher, the rail, and
    /// the ordinary hub-hosted overlay windows. False for the native Cast palette and the
    /// Cast Control popout, which must not chase a Hub switch.
    /// </summary>
    internal static bool FollowsHudTarget(string windowId) =>
        !NativeCastWindowRequest.IsReserved(windowId) && !CastControlPopout.IsReserved(windowId);

    /// <summary>
    /// A source window gets an empty page path. Handle.Retarget relies on that to recognise the
    /// window and dispose it.
    /// </summary>
    public IOverlayWindowHandle OpenSource(string windowId, string senderName, int[] bounds) =>
        OpenContent(windowId, pagePath: "", bounds, senderName);

    /// <summary>
    /// Asks the resolved hub root for permission, using the same "spout:" sender key and "window"
    /// kind that OpenContent later binds as the source lease.
    /// </summary>
    public Task<bool> AuthorizeSourceAsync(string windowId, string senderName)
    {
        (string host, int port) =
            OverlayTarget.Resolve(_config.OverlayTarget, _config.Host, _config.Port);

        return SourceAuthorization.Checker(
            OverlayRules.ComposeUrl(host, port, "/"),
            windowId,
            "spout:" + senderName,
            "window");
    }

    private IOverlayWindowHandle OpenContent(
        string windowId,
        string pagePath,
        int[] bounds,
        string? senderName)
    {
        string url = ResolvePageUrl(_config, windowId, pagePath);
        bool follows = FollowsHudTarget(windowId);

        // Saved bounds choose the screen only when both width and height exceed 50. For example,
        // [100, 100, 40, 300] keeps the primary screen because its width is 40.
        Rectangle area = WinForms.PrimaryScreen.WorkingArea;
        if (bounds is not null && bounds.Length == 4)
        {
            int[] candidate = bounds;
            if (candidate[2] > 50 && candidate[3] > 50)
            {
                area = WinForms.FromRectangle(
                    new Rectangle(candidate[0], candidate[1], candidate[2], candidate[3])).WorkingArea;
            }
        }

        double scale = MonitorScale.ForRect(area);
        OverlayViewCapabilities overlayCaps = OverlayViews.For(windowId);
        // A view whose capabilities carry no mode is treated as the rail.
        bool isRail = overlayCaps.Mode is null;

        Rectangle chosen;
        BarSide barSide = BarSides.Parse(_config.OverlayRailSide);
        if (isRail)
        {
            // Without saved bounds, the rail is docked with a default length along its side and a
            // scaled thickness. On a horizontal side the width is that length and the height is
            // the scaled design height.
            if (bounds is null || bounds.Length != 4)
            {
                SysDraw design = OverlayRules.BarDesignSize(barSide, _config.OverlayRailIconSize);
                int length = OverlayRules.RailDefaultLength(area, barSide, scale);
                SysDraw size = BarSides.IsHorizontal(barSide)
                    ? new SysDraw(length, OverlayRules.Scale(design.Height, scale))
                    : new SysDraw(OverlayRules.Scale(design.Width, scale), length);
                chosen = OverlayRules.DockBar(area, barSide, size, scale);
            }
            else
            {
                // Saved rail bounds are clamped to the working area, then pulled back so the rail
                // stays reachable for its placement.
                chosen = OverlayRules.ClampBounds(
                    bounds, area, OverlayRules.DefaultSize(area, scale), scale);
                chosen = OverlayRules.KeepReachable(chosen, area, overlayCaps.Placement, scale);
            }
        }
        else
        {
            chosen = OverlayRules.ClampBounds(
                bounds, area, OverlayRules.DefaultSize(area, scale), scale);
        }

        // A floating window with no saved bounds never opens on top of the bar.
        if (!isRail && (bounds is null || bounds.Length != 4))
        {
            // The bar is taken from the rail's saved bounds when four values are stored, otherwise
            // from where the default dock would put it.
            Rectangle barRect = _config.OverlayWindowBounds.TryGetValue(
                                    OverlayViews.Rail.Key, out int[]? savedRail) &&
                                savedRail is not null && savedRail.Length == 4
                ? new Rectangle(savedRail[0], savedRail[1], savedRail[2], savedRail[3])
                : OverlayRules.DockBar(area, barSide, ScaledBarSize(barSide, scale));
            chosen = OverlayRules.ClearOfBar(chosen, barRect, barSide, area, scale);
        }

        OverlayWindow window;
        // The web window loads the resolved URL. The source window instead gets a Spout receiver
        // from SpoutNativeFactory, full mode, and no view capabilities.
        if (senderName is null)
        {
            window = new OverlayWindow(
                url,
                chosen,
                (_, b) => _onMoved(windowId, b),
                overlayCaps.Mode ?? OverlayMode.Rail,
                _ => { },
                _ => null,
                overlayCaps);
        }
        else
        {
            window = new OverlayWindow(
                SpoutNativeFactory.Create(),
                senderName,
                chosen,
                (_, b) => _onMoved(windowId, b),
                OverlayMode.Full,
                _ => { },
                _ => null,
                null,
                null);
        }

        // Windows that do not follow the hub target take their bounds through SetNativeCastBounds,
        // and Handle.MoveTo keeps doing the same.
        if (!follows)
        {
            window.SetNativeCastBounds(chosen);
        }

        // These two properties are read now, so a window keeps whatever delegates the factory held
        // at open time.
        window.OpenWindowRequested = _onOpenRequested;
        window.OpenCastControlRequested = OpenCastControlRequested;
        window.OpenSourceRequested = OpenSourceRequested;
        if (senderName is not null)
        {
            // Only source windows bind a lease, with the same window id, sender key and kind that
            // AuthorizeSourceAsync checked.
            window.BindSourceLease(
                url,
                windowId,
                "spout:" + senderName,
                "window");
        }
        window.OpenMusicBeeRequested = _onOpenMusicBee;
        window.ChangeTargetRequested = follows ? _onChangeTarget : null;
        window.OfflineHubsProvider = follows ? _onOfflineHubs : null;
        window.StartHubRequested = follows ? _onStartHub : null;
        window.SwitchTargetRequested = follows ? _onSwitchTarget : null;
        if (_isLocalTarget is not null)
        {
            // The predicate is evaluated once, against the URL resolved at open time.
            window.OfflineTargetIsLocal = _isLocalTarget(url);
        }

        if (_onOpenMusicBee is not null)
        {
            // The MusicBee icon and install state are looked up only when a launch callback
            // exists.
            window.MusicBeeIconDataUrl = MusicBeeLauncher.TryGetIconDataUrl();
            window.OfflineCanStartMusicBee = MusicBeeLauncher.IsInstalledLocally;
        }

        if (isRail)
        {
            window.BarSideOrNull = barSide;
            window.BarIconSize = OverlayRules.NormalizeIconSize(_config.OverlayRailIconSize);
        }

        if (_onVisibilityChanged is not null)
        {
            Action<string> cb = _onVisibilityChanged;
            // The callback is copied into a local, and each show or hide reports this window's id.
            window.VisibleChanged += (_, _) =>
            {
                try
                {
                    cb(windowId);
                }
                catch
                {
                    // best-effort observer; the window must not throw from a show/hide event
                }
            };
        }

        // The window is shown before the handle is returned. The handle keeps pagePath so Retarget
        // can rebuild the URL.
        window.Summon();
        return new Handle(windowId, window, pagePath);
    }

    public Action<string, string, int[], bool>? OpenSourceRequested { get; set; }

    public Func<string, string, bool>? OpenCastControlRequested { get; set; }

    /// <summary>
    /// Adapts one OverlayWindow to the manager's handle interface, using FollowsHudTarget to decide
    /// how retargets and moves apply.
    /// </summary>
    private sealed class Handle : IOverlayWindowHandle
    {
        private readonly OverlayWindow _win;
        private readonly string _pagePath;

        public Handle(string windowId, OverlayWindow win, string pagePath)
        {
            WindowId = windowId;
            _win = win;
            _pagePath = pagePath;
        }

        public string WindowId { get; }

        public bool IsClosed => _win.IsDisposed;

        /// <summary>
        /// Bounds use the [x, y, width, height] layout that MoveTo and PopFrom also accept.
        /// </summary>
        public int[] Bounds => [_win.Bounds.X, _win.Bounds.Y, _win.Bounds.Width, _win.Bounds.Height];

        public void Retarget(string host, int port)
        {
            // Native Cast and Cast Control windows ignore hub switches.
            if (!FollowsHudTarget(WindowId))
            {
                return;
            }

            // A source window carries no page path: it is closed rather than repointed.
            if (string.IsNullOrEmpty(_pagePath))
            {
                _win.Dispose();
                return;
            }

            // The new URL keeps the stored page path and swaps only the host and port.
            _win.Retarget(OverlayRules.ComposeUrl(host, port, _pagePath));
        }

        public void Reload() => _win.ReloadContent();

        public void SetFullscreen(bool on) => _win.SetFullscreen(on);

        public void Close() => _win.Dispose();

        public void MoveTo(int[] bounds)
        {
            // Arrays without exactly four values are ignored, leaving the window where it is.
            if (bounds is null || bounds.Length != 4)
            {
                return;
            }

            var rect = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
            if (FollowsHudTarget(WindowId))
            {
                _win.Bounds = rect;
            }
            else
            {
                _win.SetNativeCastBounds(rect);
            }
        }

        public void Reveal() => _win.Summon();

        public bool IsVisible => !_win.IsDisposed && _win.Visible;

        public void PostWindowState(IReadOnlyList<string> visibleIds)
        {
            // A window already disposed, for example closed by the user, is skipped rather than
            // posted to.
            if (_win.IsDisposed)
            {
                return;
            }

            _win.PostWindowStateToPage(visibleIds);
        }

        public void PopFrom(int[] anchorBounds)
        {
            // A four-value anchor pops the window out of that rectangle; anything else simply
            // summons it.
            if (anchorBounds is not null && anchorBounds.Length == 4)
            {
                _win.PopFrom(new Rectangle(
                    anchorBounds[0], anchorBounds[1], anchorBounds[2], anchorBounds[3]));
            }
            else
            {
                _win.Summon();
            }
        }
    }
}
