/*
 * Tests HubSettings persistence and the HubLogger that follows it. Each test gets a fresh temp
 * storage folder, loads settings from it, edits them through Mutate and then reads the saved file
 * back with a second Load. Mutate's return value reports whether the save worked, while Changed
 * fires either way. HubLogger is configured from one settings object and then follows later Mutate
 * edits of its level without being configured again.
 */
using System.Text.Json;
using Xunit;
using ZalreRio.Core;

namespace ZalreRio.Tests;

public class HubSettingsTests
{
    /// <summary>
    /// Gives each test its own empty folder under the temp path, named by a GUID in "N" format (32
    /// hex digits, no dashes), so no test loads or saves another test's file.
    /// </summary>
    static string NewStorage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zr-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Mutate_saves_the_edit_that_Load_reads_back_and_raises_Changed()
    {
        var storage = NewStorage();
        var settings = HubSettings.Load(storage);
        HubSettings raised = null;
        // Keeps the argument passed to Changed so the test can check that the event hands over the
        // same instance that was mutated.
        settings.Changed += s => raised = s;

        Assert.True(settings.Mutate(storage, s => s.Truedat.Path = "truedat.exe"));

        Assert.Same(settings, raised);
        Assert.Equal(Path.Combine(storage, "ZalreRio", "zalrerio.json"), settings.SettingsPath);
        // A second Load from the same storage shows that the edit reached the file and is not just
        // held in memory.
        Assert.Equal("truedat.exe", HubSettings.Load(storage).Truedat.Path);
    }

    [Fact]
    public void Mutate_without_a_storage_path_saves_to_SettingsPath_and_a_failed_save_keeps_the_edit_in_memory()
    {
        var storage = NewStorage();
        var loaded = HubSettings.Load(storage);
        // With null as the storage argument, Mutate saves to the SettingsPath that the instance
        // got from Load.
        Assert.True(loaded.Mutate(null, s => { s.StopPlaybackAfterMinutes = 30; s.Diagnostics.DiagEndpointEnabled = true; }));
        Assert.Equal(30, HubSettings.Load(storage).StopPlaybackAfterMinutes);
        // The file uses the camelCase names the messages tell users to edit ("diagnostics.diagEndpointEnabled").
        Assert.True(JsonDocument.Parse(File.ReadAllText(loaded.SettingsPath)).RootElement
            .GetProperty("diagnostics").GetProperty("diagEndpointEnabled").GetBoolean());

        // An instance made with new was never loaded, so it has no file to save to. Mutate returns
        // false for the failed save, but the test expects the edit applied and Changed raised.
        var unsaved = new HubSettings();
        bool changed = false;
        unsaved.Changed += _ => changed = true;
        Assert.False(unsaved.Mutate(null, s => s.RestPort = 8090));
        Assert.Equal(8090, unsaved.RestPort);
        Assert.True(changed);
    }

    [Fact]
    public void Settings_json_writes_the_shortest_number_that_reads_back()
    {
        // Compact writes the float 0.1f as 0.1, not the longer digits a widened double would show,
        // and a nullable double writes its plain value.
        string json = JsonSerializer.Serialize(new { d = 0.1, f = 0.1f, n = (double?)2.5 }, JsonOptions.Compact);
        Assert.Equal("{\"d\":0.1,\"f\":0.1,\"n\":2.5}", json);
    }

    [Fact]
    public void HubLogger_follows_the_settings_level_and_writes_zalrerio_log()
    {
        var storage = NewStorage();
        var settings = HubSettings.Load(storage);
        settings.LogLevel = "Warn";
        HubLogger.Configure(settings);
        Assert.False(HubLogger.IsLevelEnabled(LogLevel.Info));
        Assert.True(HubLogger.IsLevelEnabled(LogLevel.Warn));

        // The edit goes through Mutate on the instance given to Configure, and the logger's
        // effective level changes with no second Configure call.
        settings.Mutate(null, s => s.LogLevel = "Trace");
        Assert.Equal(LogLevel.Trace, HubLogger.EffectiveLevel);

        HubLogger.GetLogger("Test").Info("hello {Name}", "log");
        // The line may reach the file after Info returns, so the test polls every 50 ms for up to
        // 10 seconds. An IOException while the file is still open for writing is ignored and the
        // read is tried again.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string text = "";
        while (DateTime.UtcNow < deadline && !text.Contains("[Test] hello log"))
        {
            Thread.Sleep(50);
            try { text = File.Exists(settings.LogPath) ? File.ReadAllText(settings.LogPath) : ""; } catch (IOException) { }
        }
        Assert.Contains("[Info] [Test] hello log", text);
        Assert.Equal(Path.Combine(storage, "ZalreRio", "zalrerio.log"), settings.LogPath);
    }
}
