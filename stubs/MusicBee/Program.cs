// Stand-in for MusicBee's main window: the library and the now-playing list, player buttons, the Tools
// menu with the items the plugins add, a Plugins menu that calls each plugin's Configure, and Close on exit.
// Start: MusicBee.exe <library folder> [--storage <folder>] [--plugins <folder>]
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MusicBeeStandIn
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string library = null;
            string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MusicBee");
            string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--storage" && i + 1 < args.Length) storage = args[++i];
                else if (args[i] == "--plugins" && i + 1 < args.Length) plugins = args[++i];
                else library = args[i];
            }
            if (library == null || !Directory.Exists(library))
            {
                Console.Error.WriteLine("usage: MusicBee.exe <library folder> [--storage <folder>] [--plugins <folder>]");
                return 2;
            }
            Application.EnableVisualStyles();
            using (var host = new MusicBeeHost(library, storage))
            {
                Console.WriteLine("library: " + host.Library.Count + " files; storage: " + host.StoragePath);
                Application.Run(new MainForm(host, plugins));
            }
            return 0;
        }
    }

    public sealed class MainForm : Form
    {
        private readonly MusicBeeHost _host;
        private readonly string _pluginFolder;
        private readonly ToolStripMenuItem _tools = new ToolStripMenuItem("Tools");
        private readonly ToolStripMenuItem _configure = new ToolStripMenuItem("Plugins");
        private readonly ListBox _library = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly ListBox _nowPlaying = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private readonly System.Windows.Forms.Timer _refresh = new System.Windows.Forms.Timer { Interval = 500 };

        public MainForm(MusicBeeHost host, string pluginFolder)
        {
            _host = host;
            _pluginFolder = pluginFolder;
            Text = "MusicBee (stand-in)";
            ClientSize = new Size(760, 420);
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            menu.Items.Add(file);
            menu.Items.Add(_tools);
            menu.Items.Add(_configure);
            var output = new ToolStripMenuItem("Output");
            output.DropDownItems.Add("-");
            output.DropDownOpening += (s, e) =>
            {
                output.DropDownItems.Clear();
                _host.Player_GetOutputDevices(out string[] names, out string active);
                foreach (string name in names)
                    output.DropDownItems.Add(new ToolStripMenuItem(name, null, (o, a) => _host.Player_SetOutputDevice(name)) { Checked = name == active });
            };
            menu.Items.Add(output);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            AddButton(buttons, "Previous", () => _host.Player_PlayPreviousTrack());
            AddButton(buttons, "Play/Pause", () => _host.Player_PlayPause());
            AddButton(buttons, "Stop", () => _host.Player_Stop());
            AddButton(buttons, "Next", () => _host.Player_PlayNextTrack());
            AddButton(buttons, "Vol -", () => _host.Player_SetVolume(_host.Player_GetVolume() - 0.1f));
            AddButton(buttons, "Vol +", () => _host.Player_SetVolume(_host.Player_GetVolume() + 0.1f));
            AddButton(buttons, "Play library", () =>
            {
                _host.NowPlayingList_Clear();
                _host.NowPlayingList_QueueFilesLast(_host.Library.Select(t => t.Url).ToArray());
                _host.Player_PlayPause();
            });
            var split = new SplitContainer { Width = 760, SplitterDistance = 370, Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(_library);
            split.Panel2.Controls.Add(_nowPlaying);
            var statusBar = new StatusStrip();
            statusBar.Items.Add(_status);
            Controls.Add(split);
            Controls.Add(buttons);
            Controls.Add(statusBar);
            Controls.Add(menu);
            MainMenuStrip = menu;
            ShowLibrary();
            _library.DoubleClick += (s, e) =>
            {
                if (_library.SelectedIndex >= 0) _host.NowPlayingList_PlayNow(_host.Library[_library.SelectedIndex].Url);
            };
            _refresh.Tick += (s, e) => RefreshView();
            _host.MenuItemAdded += path => BeginInvoke((Action)(() => PlaceMenuItems()));
            _host.PanelsRefreshRequested += () => BeginInvoke((Action)(() => { ShowLibrary(); RefreshView(); }));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _host.WindowHandle = Handle;
            _host.NotifyContext = SynchronizationContext.Current;
            _host.LoadPlugins(_pluginFolder);
            foreach (LoadedPlugin plugin in _host.Plugins)
            {
                LoadedPlugin target = plugin;
                _configure.DropDownItems.Add("Configure " + plugin.Name, null, (s, a) => _host.Configure(target));
            }
            PlaceMenuItems();
            foreach (LoadedPlugin plugin in _host.Plugins)
            {
                var dock = new Panel { Dock = DockStyle.Bottom };
                Controls.Add(dock);
                Controls.SetChildIndex(dock, 1);
                int height = _host.CreateDockablePanel(plugin, dock);
                if (height > 0) dock.Height = height;
                else Controls.Remove(dock);
            }
            _host.Notify("PluginStartup");
            _refresh.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _refresh.Stop();
            _host.Close();
            base.OnFormClosing(e);
        }

        private void AddButton(Control panel, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            panel.Controls.Add(button);
        }

        // Files each item under Tools by its MusicBee path: "mnuTools/ZalreRio/Settings" is Tools > ZalreRio > Settings.
        private void PlaceMenuItems()
        {
            foreach (var pair in _host.MenuItems.ToList())
            {
                // Only items under mnuTools/ are shown in this stub; items added under any other
                // path, such as MusicBee's context-menu paths, never appear, whereas MusicBee
                // places those too.
                if (pair.Value.OwnerItem != null || !pair.Key.StartsWith("mnuTools/", StringComparison.Ordinal)) continue;
                ToolStripMenuItem parent = _tools;
                string[] folders = pair.Key.Substring("mnuTools/".Length).Split('/');
                foreach (string folder in folders.Take(folders.Length - 1))
                {
                    var existing = parent.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == folder);
                    if (existing == null) parent.DropDownItems.Add(existing = new ToolStripMenuItem(folder));
                    parent = existing;
                }
                parent.DropDownItems.Add(pair.Value);
            }
        }

        private string Describe(string url)
        {
            Track track = _host.Find(url);
            return track == null ? url : (track.Tags.TryGetValue("Artist", out string artist) ? artist : "") + " - " + track.Tags["TrackTitle"];
        }

        private void ShowLibrary()
        {
            _library.Items.Clear();
            _library.Items.AddRange(_host.Library.Select(t => (object)Describe(t.Url)).ToArray());
        }

        private void RefreshView()
        {
            var list = _host.NowPlaying;
            int current = _host.NowPlayingList_GetCurrentIndex();
            var rows = list.Select((url, i) => (i == current ? "> " : "  ") + Describe(url)).ToArray();
            if (!rows.SequenceEqual(_nowPlaying.Items.Cast<string>()))
            {
                _nowPlaying.Items.Clear();
                _nowPlaying.Items.AddRange(rows);
            }
            _status.Text = _host.Player_GetPlayState() + "  "
                + TimeSpan.FromMilliseconds(_host.Player_GetPosition()).ToString(@"m\:ss") + " / "
                + TimeSpan.FromMilliseconds(_host.NowPlaying_GetDuration()).ToString(@"m\:ss")
                + "   " + _host.BackgroundMessage;
        }
    }
}
