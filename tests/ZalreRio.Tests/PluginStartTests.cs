/*
 * Loads the plugin assembly into MusicBeeHost and follows startup and shutdown through the log
 * file under storage/ZalreRio. One test checks the plugin name, its menu entries, a HubId saved at
 * startup and a single "Teardown done" after Close. The other keeps a first runtime open while a
 * second one loads, makes the first start fail by blocking the settings write, and checks that a
 * later runtime then starts normally.
 */
using MusicBeeStandIn;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// The plugin's registry and HubLogger are process-wide: these run alone, one after another.
[CollectionDefinition("Plugin start", DisableParallelization = true)]
public class PluginStartCollection
{
}

[Collection("Plugin start")]
public class PluginStartTests
{
    private static readonly string PluginDll = typeof(HubSettings).Assembly.Location;

    private static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "zalrerio-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Polls the log up to 200 times at 100 ms, about 20 seconds, and returns the whole text once
    /// it holds the line, otherwise throws. FileShare.ReadWrite lets the read succeed while the
    /// logger still has the file open for writing.
    /// </summary>
    internal static string WaitForLog(string storage, string line)
    {
        string log = Path.Combine(storage, "ZalreRio", HubSettings.LogFileName);
        for (int i = 0; i < 200; i++)
        {
            if (File.Exists(log))
            {
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                string text = reader.ReadToEnd();
                if (text.Contains(line)) return text;
            }
            Thread.Sleep(100);
        }
        throw new Xunit.Sdk.XunitException("no '" + line + "' in " + log);
    }

    /// <summary>
    /// Counts the log lines that contain the text, so a repeated message shows up as more than 1.
    /// </summary>
    private static int Count(string text, string line) => text.Split('\n').Count(l => l.Contains(line));

    [Fact]
    public void Initialise_and_the_startup_notification_write_the_settings_and_complete_the_start()
    {
        string storage = NewFolder();
        using var host = new MusicBeeHost(NewFolder(), storage);
        LoadedPlugin plugin = host.LoadPlugin(PluginDll);

        Assert.Equal("ZalreRio", plugin.Name);
        Assert.Equal(new[] { "mnuTools/ZalreRio/Settings", "mnuTools/ZalreRio/AutoQ Workbench", "mnuTools/ZalreRio/Client Management" },
            host.MenuItems.Select(m => m.Key));
        host.Notify("PluginStartup");
        WaitForLog(storage, "Start sequence completed");
        Assert.False(string.IsNullOrEmpty(HubSettings.Load(storage).HubId));

        host.Close();
        var close = plugin.Instance.GetType().GetMethod("Close")!;
        close.Invoke(plugin.Instance, new[] { Enum.Parse(close.GetParameters()[0].ParameterType, "MusicBeeClosing") });
        string log = WaitForLog(storage, "Hub stopped");
        // Waits briefly and reads the log again, so a late second teardown would push the count
        // above 1.
        Thread.Sleep(300);
        Assert.Equal(1, Count(WaitForLog(storage, "Teardown done"), "Teardown done"));
    }

    [Fact]
    public void A_second_runtime_waits_for_the_first_to_close_and_a_failed_start_still_tears_down_once()
    {
        string storage = NewFolder();
        // zalrerio.json can't be written: its temporary file's name is taken by a folder.
        Directory.CreateDirectory(HubSettings.PathFor(storage) + ".tmp");
        var first = new MusicBeeHost(NewFolder(), storage);
        first.LoadPlugin(PluginDll);
        // The second runtime uses its own folders, yet it is refused with a message while the
        // first has not closed, and it registers no menu items.
        using var second = new MusicBeeHost(NewFolder(), NewFolder());
        second.LoadPlugin(PluginDll);
        Assert.Contains("has not finished closing", second.BackgroundMessage);
        Assert.Empty(second.MenuItems);

        first.Notify("PluginStartup");
        WaitForLog(storage, "Start sequence failed at step hub");
        first.Close();
        Assert.Equal(1, Count(WaitForLog(storage, "Teardown done"), "Teardown done"));
        // The failed start leaves no zalrerio.json behind.
        Assert.False(File.Exists(HubSettings.PathFor(storage)));

        string third = NewFolder();
        using var again = new MusicBeeHost(NewFolder(), third);
        again.LoadPlugin(PluginDll);
        // Once the first runtime has closed, a new one loads with all three menu items.
        Assert.Equal(3, again.MenuItems.Count);
        again.Notify("PluginStartup");
        WaitForLog(third, "Start sequence completed");
        again.Close();
    }
}
