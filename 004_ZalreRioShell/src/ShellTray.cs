/*
 * Builds the tray icon and its context menu. Page items open hub pages at the bridge's current
 * target, and other items run setup, MusicBee launch or restart, pairing and exit. OverlayMenu
 * wires an overlay window factory and manager through callbacks that save bounds and the overlay
 * target with ShellConfig.Mutate on the default path. Each time the menu opens, RefreshStatus asks
 * the hub for its features and updates the disabled "Connect:" line on the UI thread. Dispose
 * removes the icon.
 */
using System.Net.Http;
using System.Text.Json;
using ZalreRio.Shell.Hubs;
using ZalreRio.Shell.Oobe;
using ZalreRio.Shell.Smtc;

namespace ZalreRio.Shell;

/// <summary>The tray icon and its menu: hub pages, set-up, MusicBee, pairing, exit.</summary>
internal sealed class ShellTray : IDisposable
{
    private static readonly Logger _log = ShellLog.GetLogger("Tray");
    private readonly ShellConfig _config;
    private readonly BridgeHost _bridge;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// A placeholder that RefreshStatus overwrites each time the menu opens.
    /// </summary>
    private readonly ToolStripMenuItem _status = new("  Connect: …") { Enabled = false };

    public ShellTray(ShellConfig config, BridgeHost bridge, Action exit)
    {
        _config = config;
        _bridge = bridge;
        var menu = new ContextMenuStrip();
        menu.Items.Add(_status);
        menu.Items.Add(new ToolStripSeparator());
        // Each page is paired with its label. foreach gives each pass a fresh page variable, so
        // every item opens its own page.
        foreach (var (page, label) in new[] { (HubPage.Home, "Open ZalreRio"), (HubPage.Dashboard, "Dashboard"), (HubPage.Diagnostics, "Diagnostics"),
                     (HubPage.Qr, "QR code"), (HubPage.Settings, "Settings"), (HubPage.Configure, "Configure") })
            menu.Items.Add(label, null, (_, _) => OpenPage(page));
        menu.Items.Add(new ToolStripSeparator());
        // Setup gets the configured port and a callback that saves OobeDismissed to the config
        // file.
        menu.Items.Add("Set up…", null, (_, _) => OobeForm.Present(_config.Port, () => ShellConfig.Mutate(ShellConfig.DefaultPath, c => c.OobeDismissed = true)));
        menu.Items.Add("Open MusicBee", null, (_, _) => MusicBeeLaunchFeedback.Report(MusicBeeLauncher.OpenOrFocus(false, false), true));
        // The restart runs on a pool thread so the menu does not block while it waits; only a
        // failure is logged.
        menu.Items.Add("Restart MusicBee", null, (_, _) => ThreadPool.QueueUserWorkItem(_ =>
        {
            var outcome = MusicBeeRestarter.ViaProcess(15000);
            if (!outcome.Succeeded) _log.Warn("MusicBee restart: {0}", outcome.ErrorMessage);
        }));
        menu.Items.Add(OverlayMenu(_config, _bridge));
        menu.Items.Add("Pair with hub…", null, (_, _) => Sac.ShellPairing.PromptAndPair(_config));
        menu.Items.Add("Forget pairing", null, (_, _) => Sac.ShellSacSecret.Forget());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        // The status line is refreshed on every menu open, not on a timer.
        menu.Opening += (_, _) => RefreshStatus();

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "ZalreRio", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenPage(HubPage.Home);
        // The balloon shows once, at construction, unless the config turns it off.
        if (!config.Tray.DisableBalloon)
            _icon.ShowBalloonTip(4000, "ZalreRio", "ZalreRio is running. Right-click the tray icon for its menu.", ToolTipIcon.Info);
    }

    private void OpenPage(HubPage page)
    {
        var target = _bridge.CurrentTarget;
        var colon = target.LastIndexOf(':');
        HubPages.Open(page, target.Substring(0, colon), int.Parse(target.Substring(colon + 1)),
            url => _log.Info("Opened {0}", url), (url, why) => _log.Warn("Could not open {0}: {1}", url, why));
    }

    // The overlay views as checkboxes; each view's bounds persist under overlay.windows. A view whose hub does not
    // answer offers the offline actions, each run by the Shell's own /meta endpoints and the hub probe.
    internal static ToolStripMenuItem OverlayMenu(ShellConfig config, BridgeHost bridge)
    {
        // The factory's callbacks need the manager, but the manager is built from the factory. So
        // they reach it through this variable, which is assigned further down.
        Overlay.OverlayWindowManager? manager = null;
        int[]? Saved(string id) => config.OverlayWindowBounds.TryGetValue(id, out var b) ? b : null;
        // A view never moved opens at its design size, centred (the Charm Bar docks instead).
        int[]? Preset(Overlay.OverlayViewCapabilities view)
        {
            // A view without a Mode gets no preset bounds.
            if (view.Mode is null) return null;
            var area = Screen.PrimaryScreen.WorkingArea;
            var scale = Overlay.MonitorScale.ForRect(area);
            int w = Overlay.OverlayRules.Scale(view.DesignWidth, scale), h = Overlay.OverlayRules.Scale(view.DesignHeight, scale);
            // Centred in the primary working area. Example: area 0,0,1920,1040 with a scaled size
            // of 400×300 gives x 760, y 370.
            return new[] { area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h };
        }
        // A client for this Shell's own server on loopback at the SMTC port, where the /meta
        // routes are served.
        var shell = new HubClient("127.0.0.1", config.Smtc.Port, config);
        void Retarget(string target)
        {
            // The new target is saved first, then resolved against the configured host and port,
            // and every open overlay window is pointed at it.
            ShellConfig.Mutate(ShellConfig.DefaultPath, c => c.OverlayTarget = target);
            var (host, port) = Overlay.OverlayTarget.Resolve(target, config.Host, config.Port);
            manager!.RetargetAll(host, port);
        }
        var factory = new Overlay.OverlayWindowFactory(config, (id, b) => manager!.NotifyMoved(id, b),
            onOpenRequested: (id, page, anchor, additive) => manager!.ToggleFromLauncher(id, page, Saved(id)!, anchor, additive, null),
            onVisibilityChanged: id => manager!.NotifyVisibility(id),
            onOpenMusicBee: () => MusicBeeLaunchFeedback.Report(MusicBeeLauncher.OpenOrFocus(false, false), true),
            onChangeTarget: async () =>
            {
                // The dialog is prefilled with the bridge's current target; closing it or leaving
                // it blank cancels.
                if (Sac.ShellPairing.Ask("ZalreRio: change target", "The ZalreRio hub to follow (host:port):", "Change", bridge.CurrentTarget) is not string target) return;
                var (status, body) = await shell.PostJsonForBodyAsync("/meta/smtc/target", JsonSerializer.Serialize(new { target = target.Trim() }));
                // Only a 200 from the Shell's own /meta/smtc/target saves and applies the new
                // target; otherwise the status and body are logged.
                if (status == 200) Retarget(target.Trim());
                else _log.Warn("Change target to {0}: {1} {2}", target, status, body);
            },
            onOfflineHubs: () => OfflineHubsAsync(config, shell),
            onStartHub: async (host, port) =>
            {
                var (status, body) = await new HubClient(host, port, config).PostJsonForBodyAsync("/meta/app/start", "{}");
                _log.Info("Start ZalreRio on {0} (Shell port {1}): {2} {3}", host, port, status, body);
            },
            onSwitchTarget: Retarget,
            isLocalTarget: url => PRIVIVIK.LocalRestPort.IsLoopback(new Uri(url).Host));
        // True when the cast control window ended up open.
        factory.OpenCastControlRequested = (id, page) => !manager!.OpenOrRaise(id, page).IsClosed;
        factory.OpenSourceRequested = async (id, sender, anchor, additive) =>
        {
            // A failure to open a source window is logged, not thrown.
            try { await manager!.ToggleSourceFromLauncherAsync(id, sender, Saved(id)!, anchor, additive, null); }
            catch (Exception ex) { _log.Warn("Source window {0} ({1}) not opened: {2}", id, sender, ex.Message); }
        };
        // Moved windows save their bounds under their view id.
        manager = new Overlay.OverlayWindowManager(factory, (id, b) => ShellConfig.Mutate(ShellConfig.DefaultPath, c => c.OverlayWindowBounds[id] = b));
        // Every visibility change is sent to each open window.
        manager.VisibleChanged += ids => { foreach (var window in manager.OpenWindows.Values) window.PostWindowState(ids); };
        OobeForm.QuiesceOverlays = manager.CloseAll;
        var item = new ToolStripMenuItem("Overlay");
        // Tag holds the view key, so DropDownOpening can pick out the view items; "Reset overlay
        // layout" has no Tag.
        foreach (var view in Overlay.OverlayViews.Known)
            item.DropDownItems.Add(new ToolStripMenuItem(view.Label, null, (_, _) => manager.Toggle(view.Key, "/?mode=" + view.Key, Saved(view.Key) ?? Preset(view))) { Tag = view.Key });
        item.DropDownItems.Add("Reset overlay layout", null, (_, _) =>
        {
            // Windows close before the layout in config is reset.
            manager.CloseAll();
            ShellConfig.Mutate(ShellConfig.DefaultPath, c => Overlay.OverlayReset.ApplyLayout(c));
        });
        item.DropDownOpening += (_, _) =>
        {
            foreach (var entry in item.DropDownItems.OfType<ToolStripMenuItem>().Where(e => e.Tag is string))
                entry.Checked = manager.IsVisible((string)entry.Tag);
        };
        return item;
    }

    // The overlay target's verdict, and each hub /meta/smtc/apps lists, as HubProbe finds them (the target first).
    private static async Task<(HubVerdict, IReadOnlyList<HubVerdict>)> OfflineHubsAsync(ShellConfig config, HubClient shell)
    {
        // The overlay target goes in first, so verdicts[0] is its verdict.
        var candidates = new List<HubCandidate> { ToCandidate(config.OverlayTarget) };
        var (status, body) = await shell.GetForBodyAsync("/meta/smtc/apps");
        if (status == 200)
            foreach (var endpoint in JsonDocument.Parse(body).RootElement.GetProperty("endpoints").EnumerateArray())
                candidates.Add(ToCandidate(endpoint.GetProperty("address").GetString()));
        HubCandidate ToCandidate(string? target)
        {
            var (host, port) = Overlay.OverlayTarget.Resolve(target, config.Host, config.Port);
            return new HubCandidate(host, port);
        }
        using var http = new HttpClient { Timeout = HubProbe.Timeout };
        async Task<string?> Get(string url)
        {
            try { return await http.GetStringAsync(url); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        }
        var verdicts = new List<HubVerdict>();
        // Equal candidates are probed once. Only the candidate that a null target resolves to gets
        // this Shell's SMTC port as the extra argument.
        foreach (var candidate in candidates.Distinct())
            verdicts.Add(await HubProbe.ProbeAsync(candidate, candidate == ToCandidate(null) ? config.Smtc.Port : null, Get));
        return (verdicts[0], verdicts);
    }

    // The "Connect:" line from the hub's advertised LAN address.
    private void RefreshStatus()
    {
        // The client is taken before the task, so it keeps the target as it was when the menu
        // opened.
        var hub = _bridge.Hub();
        Task.Run(() => hub.GetForBodyAsync("/system/features")).ContinueWith(t =>
        {
            var (status, body) = t.Result;
            var line = StatusQr.Line(status == 200, StatusQr.ConnectUrl(StatusQr.LanBaseFrom(body)));
            var menu = _icon.ContextMenuStrip;
            // BeginInvoke moves the text change onto the menu's UI thread; nothing is updated if
            // the menu has no handle yet.
            if (menu.IsHandleCreated) menu.BeginInvoke(new Action(() => _status.Text = line));
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the notification area.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
