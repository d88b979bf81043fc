/*
 * Builds the plugin's Settings window from a HubSettings object. The constructor measures the
 * screen scale, reads MusicBee's playlist names, stacks the Build methods' groups into a General
 * tab and a Network and API tab, lets the charm tabs join, and docks a bottom panel. The Build
 * methods create the controls held in the form's fields, loading each one from the current
 * settings. OkButton_Click later reads those fields and writes them back in one HubSettings.Mutate
 * call. API key changes are the exception: New key and Revoke write to the settings at once,
 * before OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    /// <summary>
    /// The Settings window's main part: the fields the partial files fill, the tabs that hold their
    /// groups, the network, API key and footer-link groups, and OK, which saves through HubSettings.
    /// </summary>
    public partial class SettingsForm : Form
    {
        private readonly HubSettings _settings;
        private readonly IMusicBeeApi? _mbApi;
        /// <summary>
        /// Holds the names of MusicBee's playlists, gathered once in the constructor. It stays
        /// empty when no API is given.
        /// </summary>
        private readonly List<string> _playlists = new List<string>();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Screen DPI divided by 96: 1.0 at 96 DPI and 1.5 at 144 DPI. S multiplies pixel sizes by
        /// it.
        /// </summary>
        private readonly float _scale;
        private readonly SettingsTabControl _charmTabs;
        private TabPage? _charmManagerPage;
        private ToolTip _exemptTooltip;
        private string _versionText;
        private int _devClickCount, _shufflePlayedCount, _shuffleTotalCount;
        private bool _devModeUnlocked, _suppressCategoryToggle, _suppressChildToggle, _suppressCharmDetailsEvents;
        private List<MetaDataType?> _autoQMoodTagFieldOptions;
        private HashSet<string> _charmBreakBeforeDraft;
        private Dictionary<string, string> _charmSizeOverridesDraft;
        /// <summary>
        /// The control fields below are created by the Build methods during construction and read
        /// back in OkButton_Click, so each must exist before OK is pressed.
        /// </summary>
        private FlowLayoutPanel _debugRow, _moodStampPanel;
        private CheckedListBox _footerLinksListBox, _dashLayoutListBox, _charmsListBox;
        private NumericUpDown _restPortNumeric, _autoQThresholdNumeric, _autoQBatchSizeNumeric, _autoQArtistQuotaNumeric,
            _autoQGenreQuotaNumeric, _dashLayoutCollapseNumeric;
        private Label _versionLabel, _shuffleStatusLabel, _autoQStatusLabel, _staleResourcesLabel, _moodIconLabel, _moodTextLabel,
            _moodStampLabel, _autoQMoodTagStatusIcon, _autoQMoodTagStatusLabel, _charmSelectedLabel;
        private Button _moodStampButton, _dashLayoutUpButton, _dashLayoutDownButton, _charmsUpButton, _charmsDownButton;
        private ComboBox _shuffleSourceTypeCombo, _shuffleSourceValueCombo, _shufflePlayOrderCombo, _autoQPickModeCombo,
            _autoQMoodTagFieldCombo, _logLevelCombo, _extraTransportCombo, _hudExtraTransportCombo, _nowPlayingStyleCombo, _charmSizeCombo;
        private CheckBox _remoteAppEnabledCheckBox, _hideFooterLinksCheckBox, _debugCheckBox, _charmBreakBox, _disableExploreCheckBox,
            _shuffleEnabledCheckBox, _shuffleTreatSkippedCheckBox, _shuffleSkipPlayedCheckBox, _shuffleAutoResetCheckBox,
            _shuffleIgnoreQueuedCheckBox, _shufflePlayUnheardCheckBox, _shuffleIncludeNewCheckBox, _shuffleUseMoodCheckBox,
            _autoQEnabledCheckBox, _autoQAutoHeartCheckBox, _autoQFreshStrictCheckBox, _autoQMoodTagMultiValueCheckBox,
            _autoQMoodTagIncludeEmojisCheckBox, _autoQClearOnRefreshCheckBox, _remoteAppApiDisabledCheckBox,
            _apiReadOnlyModeCheckBox, _apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerSeekCheckBox,
            _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox,
            _apiReadOnlyQueueReorderCheckBox, _apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox,
            _apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox,
            _apiReadOnlyPlaylistsModifyCheckBox, _apiDisableBanlistCheckBox, _apiDisableRatingsCheckBox, _apiDisableLovedCheckBox,
            _apiDisableReactionsCheckBox, _apiDisableProxyCheckBox, _apiDisablePartyModeCheckBox, _apiDisableLyricsFallbackCheckBox,
            _apiDisablePlayReportingCheckBox, _apiDisablePlayCountUpdatesCheckBox, _apiDisableUndoHistoryCheckBox,
            _disableStreamingCheckBox, _disableMediaCheckBox, _disableAppRestartCheckBox, _disableDeviceWakeCheckBox,
            _disableRemoteConfigCheckBox, _disableTagEditNoticeCheckBox;

        // The Dashboard and Charm Manager tabs (SettingsForm.Tabs.cs) join these once their charm types build.
        partial void AddCharmTabs(TabControl tabs);
        partial void SaveCharmTabs(HubSettings settings);

        /// <summary>
        /// settings must not be null. mbApi may be null, in which case no playlists are listed and
        /// field labels fall back to the enum names.
        /// </summary>
        public SettingsForm(HubSettings settings, IMusicBeeApi? mbApi = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _mbApi = mbApi;
            // Mono's WinForms has no Control.DeviceDpi: the screen's Graphics DPI gives the scale.
            using (Graphics g = CreateGraphics()) _scale = g.DpiX / 96f;
            // The playlist query works as a cursor. After Playlist_QueryPlaylists succeeds, each
            // Playlist_QueryGetNextPlaylist call returns the next playlist's URL until it returns
            // null, and only the display names are kept.
            if (_mbApi != null && _mbApi.Playlist_QueryPlaylists())
                for (string url = _mbApi.Playlist_QueryGetNextPlaylist(); url != null; url = _mbApi.Playlist_QueryGetNextPlaylist())
                    _playlists.Add(_mbApi.Playlist_GetName(url));

            Text = "ZalreRio Settings";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(S(720), S(760));
            // Layout is suspended while the tabs and bottom panel are built, then resumed with one
            // full layout pass.
            SuspendLayout();
            _charmTabs = new SettingsTabControl { Dock = DockStyle.Fill };
            // The tab control takes its colours from the form's own colours plus the system window
            // and highlight colours.
            _charmTabs.SetPalette(BackColor, ForeColor, SystemColors.Window, SystemColors.Highlight);
            _charmTabs.TabPages.Add(Page("General", BuildShuffleGroup(), BuildAutoQGroup(), BuildMaintenanceGroup()));
            _charmTabs.TabPages.Add(Page("Network and API", BuildNetworkGroup(), BuildPairingGroup(), CreateApiSettingsGroup(), BuildApiKeysGroup(), BuildFooterLinksGroup()));
            // AddCharmTabs runs after the two fixed pages, so any charm tabs it adds come after
            // them.
            AddCharmTabs(_charmTabs);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = S(76), Padding = new Padding(S(8), 0, S(8), 0) };
            bottom.Controls.Add(BuildBottomPanel());
            // The Fill tabs are added before the Bottom panel. WinForms docks in reverse z-order,
            // so the later-added panel claims its bottom strip first and the tabs fill what is
            // left.
            Controls.Add(_charmTabs);
            Controls.Add(bottom);
            ResumeLayout(true);
        }

        /// <summary>
        /// Scales a 96-DPI pixel size and rounds the result. At scale 1.25, S(720) is 900. S(90) is
        /// 112.5, which Math.Round's default banker's rounding turns into 112.
        /// </summary>
        private int S(int value) => (int)Math.Round(value * _scale);

        private TabPage Page(string title, params Control[] groups)
        {
            // The panel flows top-down without wrapping and with AutoScroll, so a tall page
            // scrolls instead of spilling groups into a second column.
            var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(S(8)) };
            foreach (Control group in groups)
            {
                // Group boxes grow and shrink with their content but share a minimum width of
                // S(660), so the page's groups line up. Other controls are added unchanged.
                if (group is GroupBox box) { box.AutoSize = true; box.AutoSizeMode = AutoSizeMode.GrowAndShrink; box.MinimumSize = new Size(S(660), 0); }
                stack.Controls.Add(group);
            }
            var page = new TabPage(title);
            page.Controls.Add(stack);
            return page;
        }

        private GroupBox BuildNetworkGroup()
        {
            var group = new GroupBox { Text = "Network", Padding = new Padding(10, 4, 10, 6) };
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
            // NumericUpDown throws when Value lies outside Minimum and Maximum. That is why the
            // initializer sets both bounds before Value and clamps the stored port first: a saved
            // 80 shows as 1024 and 70000 as 65535.
            _restPortNumeric = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = Math.Max(1024, Math.Min(65535, _settings.RestPort)), Width = S(80) };
            _remoteAppEnabledCheckBox = new CheckBox { Text = "Remote app (RDP) enabled", Checked = _settings.RemoteAppEnabled, AutoSize = true, Margin = new Padding(S(12), 3, 0, 0) };
            var script = new Button { Text = "Firewall script…", AutoSize = true, Margin = new Padding(S(12), 0, 0, 0) };
            script.Click += OnGenerateScript;
            _toolTip.SetToolTip(_restPortNumeric, "Port of the REST and WebSocket server; a change restarts the server.");
            row.Controls.AddRange(new Control[] { new Label { Text = "REST port:", AutoSize = true, Margin = new Padding(0, 5, 4, 0) }, _restPortNumeric, _remoteAppEnabledCheckBox, script });
            group.Controls.Add(row);
            return group;
        }

        // API keys: a new key is shown once (ApiKeyRevealDialog); only its hash is kept.
        private GroupBox BuildApiKeysGroup()
        {
            var group = new GroupBox { Text = "API keys", Padding = new Padding(10, 4, 10, 6) };
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
            var list = new ListBox { Width = S(360), Height = S(70) };
            var add = new Button { Text = "New key…", AutoSize = true };
            var revoke = new Button { Text = "Revoke", AutoSize = true };
            // Rebuilds the list from ApiKeys in stored order, so a list index equals the key's
            // index in ApiKeys, which Revoke relies on. A null ApiKeys shows an empty list.
            Action fill = () => { list.Items.Clear(); foreach (var k in _settings.ApiKeys ?? new List<ApiKeyRecord>()) list.Items.Add(k.Name + " (" + k.Capability + ")"); };
            add.Click += (s, e) =>
            {
                using (var dialog = new ApiKeyNewDialog())
                {
                    // Cancelling the name dialog ends here, before any key is made or saved.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    byte[] bytes = new byte[32];
                    // The key is built from 32 bytes of the cryptographic random generator.
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                    // Base64 of 32 bytes is 44 characters ending in one '='. Trimming it and
                    // swapping '+' and '/' for '-' and '_' leaves a 43-character URL-safe key.
                    string key = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    var record = new ApiKeyRecord { Name = dialog.Label, Hash = BasicAuthCredential.Hash(key), Capability = dialog.Capability };
                    // The record is saved right away through Mutate, not on OK. Concat builds a
                    // new list, and a null ApiKeys is treated as empty.
                    _settings.Mutate(null, st => st.ApiKeys = (st.ApiKeys ?? new List<ApiKeyRecord>()).Concat(new[] { record }).ToList());
                    fill();
                    // The reveal dialog opens only after the record is saved. Apart from that
                    // dialog, the plain key lives only in this handler's local variable.
                    using (var reveal = new ApiKeyRevealDialog(record.Name, key)) reveal.ShowDialog(this);
                }
            };
            revoke.Click += (s, e) =>
            {
                int index = list.SelectedIndex;
                // With nothing selected there is nothing to revoke.
                if (index < 0) return;
                // Keeps every key except the one at the selected position, matching the order fill
                // displayed. Like New key, this saves at once.
                _settings.Mutate(null, st => st.ApiKeys = st.ApiKeys.Where((k, i) => i != index).ToList());
                fill();
            };
            fill();
            row.Controls.AddRange(new Control[] { list, add, revoke });
            group.Controls.Add(row);
            return group;
        }

        private GroupBox BuildFooterLinksGroup()
        {
            var group = new GroupBox { Text = "Dashboard footer links", Padding = new Padding(10, 4, 10, 6) };
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
            _hideFooterLinksCheckBox = new CheckBox { Text = "Hide footer links", Checked = _settings.HideFooterLinks, AutoSize = true };
            _hideFooterLinksCheckBox.CheckedChanged += OnHideFooterLinksChanged;
            _footerLinksListBox = new CheckedListBox { Width = S(360), Height = S(90), CheckOnClick = true };
            // A null FooterLinks falls back to the defaults. Each item starts checked when its
            // link is enabled.
            foreach (var link in _settings.FooterLinks ?? HubSettings.GetDefaultFooterLinks())
                _footerLinksListBox.Items.Add(new FooterLinkItem(link.Label, link.Url), link.Enabled);
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
            // Each entry pairs a button caption with its click handler; the buttons stack top-down
            // beside the list.
            foreach (var (text, handler) in new (string, EventHandler)[] { ("\u25B2", OnMoveFooterLinkUp), ("\u25BC", OnMoveFooterLinkDown), ("Remove", OnRemoveFooterLink), ("Reset", OnResetFooterLinks) })
            {
                var b = new Button { Text = text, AutoSize = true };
                b.Click += handler;
                buttons.Controls.Add(b);
            }
            row.Controls.AddRange(new Control[] { _hideFooterLinksCheckBox, _footerLinksListBox, buttons });
            group.Controls.Add(row);
            // Checked was set in the initializer before CheckedChanged was hooked, so the handler
            // never ran. This call sets the list's starting enabled state by hand.
            SetFooterLinksEnabled(!_hideFooterLinksCheckBox.Checked);
            return group;
        }

        private void SetFooterLinksEnabled(bool enabled) => _footerLinksListBox.Enabled = enabled;

        private void MoveFooterLinkItem(int direction)
        {
            // The target is the selected index plus direction: with item 2 selected, direction -1
            // targets 1. Moves past either end, or with nothing selected, do nothing.
            int index = _footerLinksListBox.SelectedIndex, target = index + direction;
            if (index < 0 || target < 0 || target >= _footerLinksListBox.Items.Count) return;
            object item = _footerLinksListBox.Items[index];
            // Removing an item drops its check state, so the state is read first and restored at
            // the new position. The moved item is then reselected so repeated moves keep working.
            bool isChecked = _footerLinksListBox.GetItemChecked(index);
            _footerLinksListBox.Items.RemoveAt(index);
            _footerLinksListBox.Items.Insert(target, item);
            _footerLinksListBox.SetItemChecked(target, isChecked);
            _footerLinksListBox.SelectedIndex = target;
        }

        // Read-only mode covers every granular switch, so they are greyed while it is on.
        private void UpdateApiSettingsState()
        {
            bool granular = !_apiReadOnlyModeCheckBox.Checked;
            // Null entries are skipped, so this can run while only some of the switches exist.
            foreach (var box in new[] { _apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerSeekCheckBox,
                _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox,
                _apiReadOnlyQueueReorderCheckBox, _apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox,
                _apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox })
                if (box != null) box.Enabled = granular;
        }

        private string GetVersionString() => "ZalreRio v" + typeof(SettingsForm).Assembly.GetName().Version.ToString(3);

        private static string GetLocalIpAddress()
        {
            try
            {
                // Picks the first IPv4 address that is not loopback. If there is none, or the
                // lookup throws a SocketException, the result is "localhost".
                return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "localhost";
            }
            catch (SocketException) { return "localhost"; }
        }

        // "Mood" or "Custom3 (Energy)": MusicBee's own name for the custom field when it has one.
        private string MoodTagFieldLabel(MetaDataType type)
        {
            string name = _mbApi?.Setting_GetFieldName(type);
            // An empty name, or one equal to the enum name, adds nothing, so such fields show just
            // the enum name. With no API the name is null, so the same rule applies.
            return string.IsNullOrEmpty(name) || name == type.ToString() ? type.ToString() : type + " (" + name + ")";
        }

        private void RefreshMoodTagFieldStatus()
        {
            // _autoQMoodTagFieldOptions runs parallel to the combo's items, and a null entry means
            // mood labels are not written. A SelectedIndex of -1 (nothing selected) is read as 0.
            MetaDataType? field = _autoQMoodTagFieldOptions[Math.Max(0, _autoQMoodTagFieldCombo.SelectedIndex)];
            // Writing counts as blocked only when a field is chosen and either of the two settings
            // turns tag writes off.
            bool blocked = field != null && (_settings.MoodTagWriteDisabled || _settings.ProtectMetadata);
            // The icon and text follow three cases: no field chosen, a field that is blocked
            // (amber icon), or a field that will be written.
            _autoQMoodTagStatusIcon.Text = field == null ? "\u2013" : blocked ? "\u26A0" : "\u2713";
            _autoQMoodTagStatusIcon.ForeColor = blocked ? Color.FromArgb(200, 150, 50) : Color.Gray;
            _autoQMoodTagStatusLabel.Text = field == null ? "Mood labels are not written to tags."
                : blocked ? "Tag writes are turned off (metadata protection); nothing is written."
                : "Mood labels are written to " + _autoQMoodTagFieldCombo.SelectedItem + ".";
        }

        // Nothing fills the install-catalog notice yet (it stays hidden); its action dismisses it.
        private void MoodStampButton_Click(object sender, EventArgs e) => _moodStampPanel.Visible = false;

        private void OkButton_Click(object sender, EventArgs e)
        {
            // All values are written in one Mutate call. ??= creates Shuffle, AutoQ and AutoHeart
            // when they are missing, so the assignments below always have a target.
            _settings.Mutate(null, s =>
            {
                var shuffle = s.Shuffle ??= new ShuffleSettings();
                shuffle.Enabled = _shuffleEnabledCheckBox.Checked;
                shuffle.TreatSkippedAsPlayed = _shuffleTreatSkippedCheckBox.Checked;
                shuffle.SkipAlreadyPlayed = _shuffleSkipPlayedCheckBox.Checked;
                shuffle.AutoReset = _shuffleAutoResetCheckBox.Checked;
                shuffle.IgnoreQueuedTracks = _shuffleIgnoreQueuedCheckBox.Checked;
                shuffle.PlayUnheardFirst = _shufflePlayUnheardCheckBox.Checked;
                shuffle.IncludeNewFiles = _shuffleIncludeNewCheckBox.Checked;
                shuffle.UseMoodData = _shuffleUseMoodCheckBox.Checked;
                shuffle.PlayOrder = _shufflePlayOrderCombo.SelectedIndex;
                // With no selection, the source is saved as Library. The playlist name is kept
                // only for a Playlist source and is cleared for any other.
                shuffle.SourceType = _shuffleSourceTypeCombo.SelectedItem?.ToString() ?? "Library";
                shuffle.SourcePlaylistName = shuffle.SourceType == "Playlist" ? _shuffleSourceValueCombo.SelectedItem?.ToString() ?? "" : "";

                var autoQ = s.AutoQ ??= new AutoQSettings();
                autoQ.Enabled = _autoQEnabledCheckBox.Checked;
                (autoQ.AutoHeart ??= new AutoHeartSettings()).Enabled = _autoQAutoHeartCheckBox.Checked;
                // The pick-mode enum value is the combo's index, with no selection read as 0.
                autoQ.PickMode = (AutoQPickMode)Math.Max(0, _autoQPickModeCombo.SelectedIndex);
                autoQ.FreshStrict = _autoQFreshStrictCheckBox.Checked;
                MetaDataType? field = _autoQMoodTagFieldOptions[Math.Max(0, _autoQMoodTagFieldCombo.SelectedIndex)];
                autoQ.WriteMoodTags = field != null;
                // With no field chosen, WriteMoodTags becomes false and the stored MoodTagField
                // and MoodTagFieldName stay as they were. With a field, its name comes from
                // MusicBee when an API is present, otherwise from the enum name.
                if (field != null) { autoQ.MoodTagField = field.ToString(); autoQ.MoodTagFieldName = _mbApi?.Setting_GetFieldName(field.Value) ?? field.ToString(); }
                autoQ.MoodTagMultiValue = _autoQMoodTagMultiValueCheckBox.Checked;
                autoQ.MoodTagIncludeEmojis = _autoQMoodTagIncludeEmojisCheckBox.Checked;
                // The numeric boxes hold decimals, and the casts to int drop any fraction.
                autoQ.QueueThreshold = (int)_autoQThresholdNumeric.Value;
                autoQ.BatchSize = (int)_autoQBatchSizeNumeric.Value;
                autoQ.ArtistQuota = (int)_autoQArtistQuotaNumeric.Value;
                autoQ.GenreQuota = (int)_autoQGenreQuotaNumeric.Value;
                autoQ.ClearQueueOnMoodRefresh = _autoQClearOnRefreshCheckBox.Checked;

                s.RestPort = (int)_restPortNumeric.Value;
                s.RemoteAppEnabled = _remoteAppEnabledCheckBox.Checked;
                s.RemoteAppApiDisabled = _remoteAppApiDisabledCheckBox.Checked;
                s.DebugMode = _debugCheckBox.Checked;
                // With no log level selected, Debug is saved.
                s.LogLevel = _logLevelCombo.SelectedItem?.ToString() ?? "Debug";
                s.ApiReadOnlyMode = _apiReadOnlyModeCheckBox.Checked;
                s.ApiReadOnlyPlayer = _apiReadOnlyPlayerCheckBox.Checked;
                s.ApiReadOnlyPlayerPlayback = _apiReadOnlyPlayerPlaybackCheckBox.Checked;
                s.ApiReadOnlyPlayerSeek = _apiReadOnlyPlayerSeekCheckBox.Checked;
                s.ApiReadOnlyPlayerVolume = _apiReadOnlyPlayerVolumeCheckBox.Checked;
                s.ApiReadOnlyQueue = _apiReadOnlyQueueCheckBox.Checked;
                s.ApiReadOnlyQueueAdd = _apiReadOnlyQueueAddCheckBox.Checked;
                s.ApiReadOnlyQueueRemove = _apiReadOnlyQueueRemoveCheckBox.Checked;
                s.ApiReadOnlyQueueReorder = _apiReadOnlyQueueReorderCheckBox.Checked;
                s.ApiReadOnlyLibrary = _apiReadOnlyLibraryCheckBox.Checked;
                s.ApiReadOnlyLibraryTags = _apiReadOnlyLibraryTagsCheckBox.Checked;
                s.ApiReadOnlyLibraryDelete = _apiReadOnlyLibraryDeleteCheckBox.Checked;
                s.ApiReadOnlyPlaylists = _apiReadOnlyPlaylistsCheckBox.Checked;
                s.ApiReadOnlyPlaylistsCreate = _apiReadOnlyPlaylistsCreateCheckBox.Checked;
                s.ApiReadOnlyPlaylistsDelete = _apiReadOnlyPlaylistsDeleteCheckBox.Checked;
                s.ApiReadOnlyPlaylistsModify = _apiReadOnlyPlaylistsModifyCheckBox.Checked;
                s.ApiDisableBanlist = _apiDisableBanlistCheckBox.Checked;
                s.ApiDisableRatings = _apiDisableRatingsCheckBox.Checked;
                s.ApiDisableLoved = _apiDisableLovedCheckBox.Checked;
                s.ApiDisableReactions = _apiDisableReactionsCheckBox.Checked;
                s.ApiDisableProxy = _apiDisableProxyCheckBox.Checked;
                s.ApiDisablePartyMode = _apiDisablePartyModeCheckBox.Checked;
                s.ApiDisableLyricsFallback = _apiDisableLyricsFallbackCheckBox.Checked;
                s.ApiDisablePlayReporting = _apiDisablePlayReportingCheckBox.Checked;
                s.ApiDisablePlayCountUpdates = _apiDisablePlayCountUpdatesCheckBox.Checked;
                s.ApiDisableUndoHistory = _apiDisableUndoHistoryCheckBox.Checked;
                s.DisableStreaming = _disableStreamingCheckBox.Checked;
                s.DisableMedia = _disableMediaCheckBox.Checked;
                s.DisableAppRestart = _disableAppRestartCheckBox.Checked;
                s.DisableDeviceWake = _disableDeviceWakeCheckBox.Checked;
                s.DisableRemoteConfig = _disableRemoteConfigCheckBox.Checked;
                s.DisableTagEditNotice = _disableTagEditNoticeCheckBox.Checked;
                s.HideFooterLinks = _hideFooterLinksCheckBox.Checked;
                // Footer links are rebuilt in the list's current order, each Enabled taken from
                // its check box, so the dialog's moves, removals and resets are saved here.
                s.FooterLinks = Enumerable.Range(0, _footerLinksListBox.Items.Count).Select(i => (FooterLinkItem)_footerLinksListBox.Items[i])
                    .Select((item, i) => new FooterLink { Label = item.Label, Url = item.Url, Enabled = _footerLinksListBox.GetItemChecked(i) }).ToList();
                // SaveCharmTabs runs inside the same Mutate, so charm-tab values are saved in the
                // same call as everything above.
                SaveCharmTabs(s);
            });
        }
    }
}
