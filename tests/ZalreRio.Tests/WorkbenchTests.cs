using System.Reflection;
using System.Windows.Forms;
using MusicBeePlugin;
using MusicBeeStandIn;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// The plugin's registry and HubLogger are process-wide: these run with the plugin start tests, one after another.
[Collection("Plugin start")]
public class WorkbenchTests
{
    /// <summary>
    /// Recursive walk that yields each control before its children, so controls nested inside
    /// panels are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "zalrerio-workbench-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // The Workbench on the plugin's own HubController and API adapter, as Tools > ZalreRio > AutoQ Workbench makes it.
    private static AutoQDialog OpenWorkbench(LoadedPlugin plugin, out HubController controller)
    {
        // A renamed or missing private field makes GetField return null, and the test then fails
        // here with an exception.
        object Field(string name) => plugin.Instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(plugin.Instance)!;
        controller = (HubController)Field("_controller");
        var workbench = new AutoQDialog(controller, (IMusicBeeApi)Field("_adapter")) { CanDock = () => false };
        workbench.ApplyLocation(false);
        workbench.Show();
        return workbench;
    }

    [Fact]
    public void Start_and_Stop_on_the_Workbench_start_and_stop_the_AutoQ_run()
    {
        using var host = new MusicBeeHost(NewFolder(), NewFolder());
        using var workbench = OpenWorkbench(host.LoadPlugin(typeof(HubSettings).Assembly.Location), out HubController controller);
        var engine = controller.AutoQEngine;
        var startStop = All(workbench).OfType<Button>().Single(b => b.Text == "▶ Start");
        Assert.Equal(AutoQMode.Off, engine.Mode);

        startStop.PerformClick();
        Assert.True(engine.IsRadioActive);
        Assert.Equal(AutoQMode.AutoPilot, engine.Mode);
        Assert.Equal("■ Stop", startStop.Text);

        startStop.PerformClick();
        Assert.False(engine.IsRadioActive);
        Assert.Equal(AutoQMode.Off, engine.Mode);
        Assert.Equal("▶ Start", startStop.Text);
    }

    [Fact]
    public void Stop_after_takes_1_to_1440_minutes_and_the_tuning_reset_keeps_what_is_not_a_knob()
    {
        using var host = new MusicBeeHost(NewFolder(), NewFolder());
        using var workbench = OpenWorkbench(host.LoadPlugin(typeof(HubSettings).Assembly.Location), out HubController controller);
        var label = All(workbench).OfType<Label>().Single(l => l.Text == "Stop after");
        // This lookup depends on the layout: the text box sits at column 1, row 1 of the same
        // table as its label.
        var box = (TextBox)((TableLayoutPanel)label.Parent).GetControlFromPosition(1, 1);
        // OnLeave is protected, so it is invoked by reflection to act as if focus left the box,
        // which is when the value is committed.
        var leave = typeof(Control).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance)!;
        void Commit(string text) { box.Text = text; leave.Invoke(box, new object[] { EventArgs.Empty }); }

        Commit("90");
        Assert.Equal(90, controller.AutoQEngine.RunBudgetMinutes);
        // 1441 is one above the allowed range, so the engine keeps 90 and an error label appears
        // instead.
        Commit("1441");
        Assert.Equal(90, controller.AutoQEngine.RunBudgetMinutes);
        Assert.Contains(All(workbench).OfType<Label>(), l => l.Text.StartsWith("Stop after must be 1-1440 minutes"));
        // Empty text clears the budget to null rather than being rejected.
        Commit("");
        Assert.Null(controller.AutoQEngine.RunBudgetMinutes);

        var s = new AutoQSettings { BatchSize = 12, GlideTightness = 0.1, ContinuityHarmonicTextureAuto = false, Filter = "genre:Rock", SendMode = "reuse" };
        s.ScoringWeights.InfluenceWeight = 1.9;
        s.Estimation.BpmMax = 200;
        s.Estimation.ArousalWeightBpm = 0.9;
        AutoQTuningReset.ApplyDefaults(s);
        var d = new AutoQSettings();
        // Expected values come from a fresh AutoQSettings, except ContinuityHarmonicTextureAuto,
        // which is compared with true.
        Assert.Equal((d.BatchSize, d.GlideTightness, true, d.ScoringWeights.InfluenceWeight, d.Estimation.BpmMax),
            (s.BatchSize, s.GlideTightness, s.ContinuityHarmonicTextureAuto, s.ScoringWeights.InfluenceWeight, s.Estimation.BpmMax));
        Assert.Equal(("genre:Rock", "reuse", 0.9), (s.Filter, s.SendMode, s.Estimation.ArousalWeightBpm));
    }
}
