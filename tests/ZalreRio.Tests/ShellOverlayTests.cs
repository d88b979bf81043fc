/*
 * Exercises the Shell's overlay windows: the placement math in OverlayRules, target and origin
 * parsing, OverlayWindowManager toggling real WinForms windows, and a tray click into the offline
 * panel backed by loopback HTTP servers. Both window tests share a collection that forbids
 * parallel runs, because one of them swaps the thread's SynchronizationContext and turns off the
 * process-wide WindowsFormsSynchronizationContext.AutoInstall. Expected positions for live windows
 * come from the primary screen's working area and its MonitorScale, so they don't depend on a
 * particular display.
 */
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ZalreRio.Shell;
using ZalreRio.Shell.Oobe;
using ZalreRio.Shell.Overlay;
using ZalreRio.Shell.Smtc;
using Xunit;

namespace ZalreRio.Tests;

// Mono's WinForms posts each WindowsFormsSynchronizationContext continuation to the thread that first made a control:
// the offline panel's test turns that context off for a context of its own thread, so these run alone.
[CollectionDefinition("WinForms context", DisableParallelization = true)]
public class WinFormsContextCollection
{
}

// The Shell's overlay windows: where the rules put them, and the tray's open/close path through manager and factory.
[Collection("WinForms context")]
public class ShellOverlayTests
{
    [Fact]
    public void TrayViewsOpenWhereTheRulesPutThemAndClose()
    {
        var config = new ShellConfig { OverlayRailSide = "left" };
        // The saved transport bounds start far off-screen and are wider than the display; the
        // manager must pull them to the working area's left, top and width while keeping the saved
        // height of 60.
        config.OverlayWindowBounds["transport"] = new[] { -500, -500, 5000, 60 };
        // Both callbacks do nothing; the test reads state straight from the manager.
        var manager = new OverlayWindowManager(new OverlayWindowFactory(config, (_, _) => { }), (_, _) => { });
        var area = Screen.PrimaryScreen.WorkingArea;
        var scale = MonitorScale.ForRect(area);
        try
        {
            Assert.True(manager.Toggle("rail", "/?mode=rail"));
            var rail = manager.OpenWindows["rail"].Bounds;
            // With OverlayRailSide "left" the rail sits at the working area's left edge, and its
            // width is the design width 76 scaled by the monitor factor.
            Assert.Equal((area.Left, OverlayRules.Scale(76, scale)), (rail[0], rail[2]));

            Assert.True(manager.Toggle("transport", "/?mode=transport", config.OverlayWindowBounds["transport"]));
            Assert.Equal(new[] { area.Left, area.Top, area.Width, 60 }, manager.OpenWindows["transport"].Bounds);

            // A second Toggle on an open id closes that window and returns false, which leaves
            // only transport visible.
            Assert.False(manager.Toggle("rail", "/?mode=rail"));
            Assert.Equal(new[] { "transport" }, manager.VisibleIds());
        }
        finally { manager.CloseAll(); }
        // CloseAll runs in finally and must also empty OpenWindows, so no window outlives this
        // test.
        Assert.Empty(manager.OpenWindows);
    }

    // Tray > Overlay > Normal with the hub down (MusicBee.exe beside the tests): the offline panel offers Start MusicBee,
    // Change target and a start through the hub machine's Shell; once that started the hub, a page's source request opens through the manager (Spout unavailable here).
    [Fact]
    public void TrayOverlayOffersTheOfflineActionsAndOpensAPagesSource()
    {
        // The current context is kept so the finally block can put it back.
        var context = SynchronizationContext.Current;
        // With AutoInstall off, creating the Control below doesn't install a
        // WindowsFormsSynchronizationContext over the one set next.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var pump = new Control();
        pump.CreateControl();
        // From here on, posted continuations go through pump.BeginInvoke to this thread and run
        // when Pump calls Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new ControlContext(pump));
        // FreePort gives loopback ports with nothing listening, so the hub stays down until the
        // fake Shell starts it.
        var config = new ShellConfig { Host = "127.0.0.1", Port = TestNet.FreePort() };
        config.Smtc.Port = TestNet.FreePort();
        using var bridge = new BridgeHost(config);
        HttpListener hub = null;
        // The fake Shell on the SMTC port answers the app-list and canStart probes. Any other call
        // starts a hub on config.Port that lists one member with a Spout source, and replies ok
        // once that hub listens. Assigning hub inside the switch is what lets Pump below wait for
        // it.
        using var shell = Serve(config.Smtc.Port, call => call switch
        {
            "GET /meta/smtc/apps" => "{\"endpoints\":[]}",
            "GET /meta/app/start" => "{\"canStart\":true}",
            _ => (hub = Serve(config.Port, _ => "{\"members\":[{\"windowId\":\"cam\",\"sourceSpec\":\"spout:Cam\"}]}")).IsListening ? "{\"ok\":true}" : "",
        });
        // Clicks Normal in the tray's Overlay menu, the same path a user takes, after which
        // exactly one OverlayWindow must exist.
        ShellTray.OverlayMenu(config, bridge).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Normal").PerformClick();
        var window = Application.OpenForms.OfType<OverlayWindow>().Single();
        try
        {
            // The buttons appear only after the offline check finishes, so Pump keeps the message
            // loop running until three exist or fifteen seconds pass.
            var actions = Pump(() => All(window).OfType<Button>().ToList(), b => b.Count == 3);
            Assert.Equal(new[] { "Start MusicBee", "Change target", "Start ZalreRio on 127.0.0.1" }, actions.Select(b => b.Text));
            // The third button asks the hub machine's Shell to start ZalreRio; that request falls
            // through to the switch's default arm and starts the hub.
            actions[2].PerformClick();
            Pump(() => hub, h => h != null);

            // Requests the cam member's source; with no Spout here, the window that opens shows an
            // explanatory label.
            window.OpenSourceRequested("cam", "Cam", new int[0], true);
            var source = Pump(() => Application.OpenForms.OfType<OverlayWindow>().FirstOrDefault(f => f.Text == "ZalreRio: Cam"), f => f != null);
            Assert.Contains(All(source).OfType<Label>(), l => l.Text.Contains("can't be shown here"));
        }
        finally
        {
            // QuiesceOverlays is called while the test's context is still installed, before the
            // context and AutoInstall are restored.
            OobeForm.QuiesceOverlays();
            hub?.Close();
            SynchronizationContext.SetSynchronizationContext(context);
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        // Depth-first walk that yields each control before its children, so nested buttons and
        // labels are found too.
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        // Pump returns read()'s latest value even on timeout, so the following assert reports what
        // was actually there.
        static T Pump<T>(Func<T> read, Func<T, bool> done)
        {
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; Thread.Sleep(20))
            {
                // DoEvents runs the callbacks that ControlContext queued on this thread's message
                // loop.
                Application.DoEvents();
                if (done(read())) break;
            }
            return read();
        }
    }

    // A loopback server answering each "METHOD /path" with the JSON the test gives.
    sealed class ControlContext(Control control) : SynchronizationContext
    {
        /// <summary>
        /// Sends each Post through the control's BeginInvoke, so continuations resume on the thread
        /// that created pump.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => control.BeginInvoke(d, state);
    }

    /// <summary>
    /// Answers each request on a background task with the string returned for "METHOD /path", e.g.
    /// "GET /meta/app/start", sent as JSON. The loop ends when GetContextAsync throws after the
    /// listener is closed.
    /// </summary>
    static HttpListener Serve(int port, Func<string, string> answer)
    {
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); } catch (Exception) { return; }
                var bytes = Encoding.UTF8.GetBytes(answer(ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath));
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        return server;
    }

    [Fact]
    public void ClampKeepsSavedBoundsInsideTheWorkArea()
    {
        var area = new Rectangle(100, 50, 1000, 700);
        var def = new Size(420, 900);
        // With no saved bounds, the default 420x900 is cut to the area's height of 700 and centred
        // horizontally: 100 + (1000 - 420) / 2 = 390.
        Assert.Equal(new Rectangle(390, 50, 420, 700), OverlayRules.ClampBounds(null, area, def, 1.0));
        // Bounds larger than the area and far outside it collapse to the whole work area.
        Assert.Equal(area, OverlayRules.ClampBounds(new[] { -3000, 9000, 5000, 5000 }, area, def, 1.0));
        // At scale 2.0 a 3x3 window grows to 88x88 and is kept inside the right edge: 1100 - 88 =
        // 1012.
        Assert.Equal(new Rectangle(1012, 50, 88, 88), OverlayRules.ClampBounds(new[] { 2000, 0, 3, 3 }, area, def, 2.0));

        var corner = new Rectangle(100, 50, 200, 100);
        // Inset moves a window that touches the corner 8 pixels inward at scale 1.0, to (108, 58);
        // AllowFlush leaves it where it is.
        Assert.Equal(new Rectangle(108, 58, 200, 100), OverlayRules.KeepReachable(corner, area, OverlayPlacement.Inset, 1.0));
        Assert.Equal(corner, OverlayRules.KeepReachable(corner, area, OverlayPlacement.AllowFlush, 1.0));
    }

    [Fact]
    public void BarDocksFlushToItsEdgeAndWindowsStepClearOfIt()
    {
        var area = new Rectangle(0, 0, 1280, 800);
        var design = OverlayRules.BarDesignSize(BarSide.Left, 0);
        // Side bars are 76 wide and 320 tall; top and bottom bars swap the two.
        Assert.Equal((new Size(76, 320), new Size(320, 76)), (design, OverlayRules.BarDesignSize(BarSide.Bottom, 0)));
        // Docking centres the bar along its edge: (800 - 320) / 2 = 240 down the left side, and on
        // the right x = 1280 - 76 = 1204.
        Assert.Equal(new Rectangle(0, 240, 76, 320), OverlayRules.DockBar(area, BarSide.Left, design));
        Assert.Equal(new Rectangle(1204, 240, 76, 320), OverlayRules.DockBar(area, BarSide.Right, design));
        // Bottom bar: x = (1280 - 320) / 2 = 480, y = 800 - 76 = 724.
        Assert.Equal(new Rectangle(480, 724, 320, 76), OverlayRules.DockBar(area, BarSide.Bottom, new Size(320, 76)));
        // A top bar only 10 high comes out 88 high at scale 2.0, so a thin bar is raised to a
        // scaled minimum.
        Assert.Equal(new Rectangle(480, 0, 320, 88), OverlayRules.DockBar(area, BarSide.Top, new Size(320, 10), 2.0));

        var bar = OverlayRules.DockBar(area, BarSide.Right, design);
        // A window overlapping the right bar at x = 1204 moves left until its right edge is clear:
        // 776 + 420 = 1196, which is 8 short of the bar.
        Assert.Equal(new Rectangle(776, 100, 420, 600), OverlayRules.ClearOfBar(new Rectangle(1000, 100, 420, 600), bar, BarSide.Right, area, 1.0));
        var clear = new Rectangle(100, 100, 420, 600);
        Assert.Equal(clear, OverlayRules.ClearOfBar(clear, bar, BarSide.Right, area, 1.0));
        // Parse trims spaces and ignores case, and an unrecognised name like "sideways" gives
        // Right.
        Assert.Equal((BarSide.Right, BarSide.Top), (BarSides.Parse("sideways"), BarSides.Parse(" TOP ")));
    }

    [Fact]
    public void TargetAndOriginDecideWhereAWindowPoints()
    {
        Assert.Equal(("localhost", 8080), OverlayTarget.Resolve(null, "localhost", 8080));
        // Resolve trims the override and takes both host and port from it. A bare host keeps the
        // default port, and a bracketed IPv6 address loses its brackets.
        Assert.Equal(("studio", 8090), OverlayTarget.Resolve(" studio:8090 ", "localhost", 8080));
        Assert.Equal(("studio", 8080), OverlayTarget.Resolve("studio", "localhost", 8080));
        Assert.Equal(("::1", 8092), OverlayTarget.Resolve("[::1]:8092", "localhost", 8080));
        // ComposeUrl puts the brackets back around an IPv6 host so the URL is valid.
        Assert.Equal("http://[::1]:8092/pages/cast.html", OverlayRules.ComposeUrl("::1", 8092, "pages/cast.html"));

        // Origins match regardless of case, path and the default port 80; a different port or a
        // null URL doesn't match.
        Assert.True(OverlayOrigin.Matches("HTTP://Hub:80/pages/a.html", "http://hub/other"));
        Assert.False(OverlayOrigin.Matches("http://hub:8080/", "http://hub:8081/"));
        Assert.False(OverlayOrigin.Matches(null, "http://hub/"));
    }
}
