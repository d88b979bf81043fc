/*
 * Opens SettingsForm on settings loaded from a fresh temp folder, changes two fields through their
 * controls and clicks the form's accept button. It then checks that Changed fired once, that the
 * saved JSON holds the new shuffle flag and port, and that a fresh Load reads the flag back. All
 * walks the control tree depth-first so that controls inside nested containers are found.
 */
using System.Text.Json;
using System.Windows.Forms;
using MusicBeePlugin;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

public class SettingsWindowTests
{
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void OkSavesAFieldChangedThroughItsControlToTheFileAndRaisesChanged()
    {
        string storage = Path.Combine(Path.GetTempPath(), "zr-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var settings = HubSettings.Load(storage);
            int changes = 0;
            settings.Changed += s => changes++;
            using var form = new SettingsForm(settings);
            form.Show();
            // Controls are picked by their label text and by the port's current value of 8080;
            // Single throws if none or more than one matches.
            var shuffle = All(form).OfType<CheckBox>().Single(c => c.Text == "Enable TrueShuffle rules");
            Assert.False(shuffle.Checked);
            shuffle.Checked = true;
            All(form).OfType<NumericUpDown>().Single(n => n.Value == 8080).Value = 8090;
            ((Button)form.AcceptButton).PerformClick();

            // Changed fires once for the OK click, not once per edited field.
            Assert.Equal(1, changes);
            using var saved = JsonDocument.Parse(File.ReadAllText(HubSettings.PathFor(storage)));
            Assert.True(saved.RootElement.GetProperty("shuffle").GetProperty("enabled").GetBoolean());
            Assert.Equal(8090, saved.RootElement.GetProperty("restPort").GetInt32());
            Assert.True(HubSettings.Load(storage).Shuffle.Enabled);
        }
        finally { if (Directory.Exists(storage)) Directory.Delete(storage, true); }
    }
}
