using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using PRIVIVIK.Cast;
using ZalreRio.Shell.Cast;
using PRIVIVIK;
using ZalreRio.Shell.Oobe;
using ZalreRio.Shell.Smtc;

namespace ZalreRio.Shell;

public enum HubPage { Home, Dashboard, Diagnostics, Qr, Settings, Configure }

public static partial class Program
{
    private static readonly Logger _log = ShellLog.GetLogger("Shell");

    /// <summary>The event POST /meta/app/exit and the tray's Exit set to end this process.</summary>
    internal static string ShutdownEventName => $"Global\\ZalreRio.Shutdown.{System.Diagnostics.Process.GetCurrentProcess().Id}";

    [STAThread]
    public static int Main(string[] args)
    {
        // The elevated helper mode this program launches on itself (no UI).
        if (args.Length > 0 && string.Equals(args[0], "firewall", StringComparison.OrdinalIgnoreCase))
            return FirewallHelper.Run(args);

        // Process setup and logging.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ShellLog.FilePath = Path.Combine(Path.GetDirectoryName(ShellConfig.DefaultPath)!, "zalrerio-shell.log");

        // Config.
        var config = ShellConfig.Live;
        ShellLog.SetLevel(config.LogLevel);
        _log.Info("ZalreRio Shell starting: hub {0}:{1}, Shell port {2}, config {3}", config.Host, config.Port, config.Smtc.Port, ShellConfig.DefaultPath);
        // Retired keys are removed from the live copy and then from the saved config file.
        var retired = RolledOverlayKeys.Strip(config.Extra);
        if (retired.Count > 0)
        {
            _log.Info("Retired settings removed: {0}", string.Join(", ", retired));
            ShellConfig.Mutate(ShellConfig.DefaultPath, c => RolledOverlayKeys.Strip(c.Extra));
        }

        // Lifetime: the shutdown event ends the message loop.
        using var shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, ShutdownEventName);
        var context = new ApplicationContext();
        var ui = new Control();
        // The handle is created on the UI thread so BeginInvoke from the waiter runs there. Once
        // the handle is gone, InvalidOperationException is ignored.
        ui.CreateControl();
        _ = Toasted.ToastManager.Instance; // Toasts: made on this thread, shown from listener threads.
        var waiter = new Thread(() =>
        {
            shutdown.WaitOne();
            _log.Info("Shutdown event set; closing the Shell");
            try { ui.BeginInvoke(new Action(context.ExitThread)); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true, Name = "ShellShutdownWaiter" };
        waiter.Start();
        if (ShellStartup.StopShellOnMusicBeeClose(ShellStartup.IsEnabled()))
            new Thread(() => WatchMusicBee(shutdown)) { IsBackground = true, Name = "ShellMusicBeeWatch" }.Start();

        // Hub access through the SMTC bridge's target.
        using var bridge = new BridgeHost(config);

        // The HTTP listener on the Shell's port (Program.Listener.cs).
        var owned = new List<IDisposable>();
        StartListener(config, bridge, owned);

        // Setup window, while this machine lacks network access and it wasn't waved off.
        if (OobeDecision.ShouldShow(HasNetworkAccess(config.Port), config.OobeDismissed))
            OobeForm.Present(config.Port, () => ShellConfig.Mutate(ShellConfig.DefaultPath, c => c.OobeDismissed = true));

        // Tray icon.
        using var tray = config.Tray.DisableTrayIcon ? null : new ShellTray(config, bridge, () => shutdown.Set());

        // MusicBee, unless the tray flags say not to.
        if (!config.Tray.DisableAutoLaunchMusicBee)
            ThreadPool.QueueUserWorkItem(_ => MusicBeeLaunchFeedback.Report(
                MusicBeeLauncher.OpenOrFocus(config.Tray.DisableMusicBeeFocusOnOpen, false), false));

        Application.Run(context);
        // The listener's resources are disposed only after the message loop ends.
        owned.ForEach(o => o.Dispose());
        _log.Info("ZalreRio Shell stopped");
        return 0;
    }

    // The /meta/* listener; its handlers join the build with the Cast and discovery types they use.
    static partial void StartListener(ShellConfig config, BridgeHost bridge, List<IDisposable> owned);

    // Not started with Windows: the Shell goes when the MusicBee it saw running closes.
    private static void WatchMusicBee(EventWaitHandle shutdown)
    {
        var seen = false;
        // This polls every 2 seconds. Shutdown happens only after MusicBee has been seen running,
        // so a MusicBee that never starts keeps the Shell alive.
        while (!shutdown.WaitOne(2000))
        {
            var running = MusicBeeLauncher.Running();
            foreach (var p in running) p.Dispose();
            if (running.Length > 0) seen = true;
            else if (seen)
            {
                _log.Info("MusicBee closed; the Shell does not start with Windows, so it closes too");
                shutdown.Set();
            }
        }
    }

    private static bool HasNetworkAccess(int port)
    {
        // A failed check counts as no access, so the setup window can still appear.
        try { return new Firebug.FirebugManager().HasUrlAcl(port); }
        catch (Exception ex) { _log.Debug("URL ACL check failed: {0}", ex.Message); return false; }
    }

    /// <summary>The plugin's zalrerio.json: the user's copy, else the install tree's default.</summary>
    public static string ResolvePluginConfigPath()
    {
        var installRoot = InstallIdentity.ResolveMusicBeeRoot(AppDomain.CurrentDomain.BaseDirectory) ?? AppDomain.CurrentDomain.BaseDirectory;
        return PluginConfigResolver.Resolve(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), installRoot);
    }

    /// <summary>The REST ports ZalreRio may answer on: the configured ones first, then the port ladder.</summary>
    public static IEnumerable<int> KnownRestPorts()
    {
        var config = ShellConfig.Live;
        int? pluginPort = null;
        try
        {
            var path = ResolvePluginConfigPath();
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // restPort is used only when it is an integer. A bad file is ignored and the
                // defaults are used.
                if (doc.RootElement.TryGetProperty("restPort", out var p) && p.TryGetInt32(out var n)) pluginPort = n;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) { }
        // Distinct keeps first occurrences, so configured ports stay ahead of the ladder.
        return LocalRestPort.Resolve(config.Host, config.Port, pluginPort).Candidates
            .Concat(PortLadder.CandidatePairs().Select(p => p.RestPort)).Distinct().ToList();
    }

    /// <summary>
    /// "Start over": re-arms first run (and a new identity) in the plugin config and the setup
    /// window in the Shell config, then asks the plugin to restart (SAC-signed /app/restart).
    /// </summary>
    public static bool RunNetworkSetupReset(Action<string> log, out bool restarted, out string? error)
    {
        restarted = false;
        error = null;
        try
        {
            var pluginPath = ResolvePluginConfigPath();
            if (File.Exists(pluginPath))
            {
                // With no plugin config, this step is skipped but the Shell's setup window is
                // still re-armed.
                File.WriteAllText(pluginPath, ResetPlan.ArmNewIdentity(ResetPlan.ArmFirstRun(File.ReadAllText(pluginPath))));
                log("plugin config re-armed: " + pluginPath);
            }
            ShellConfig.Mutate(ShellConfig.DefaultPath, c => c.OobeDismissed = false);
            log("setup window re-armed");

            var config = ShellConfig.Live;
            var identity = Sac.SacIdentity.For(config);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var req = new HttpRequestMessage(HttpMethod.Post, identity.UrlFor("/app/restart")) { Content = new StringContent("") };
            Sac.SacSigner.Sign(req, identity, "/app/restart", config);
            try
            {
                // This blocks the caller for up to the 5-second timeout. A failed restart still
                // returns true with restarted false.
                using var resp = http.SendAsync(req).GetAwaiter().GetResult();
                restarted = resp.IsSuccessStatusCode;
                log("plugin restart answered " + (int)resp.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                log("plugin restart not reached: " + ex.Message);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
