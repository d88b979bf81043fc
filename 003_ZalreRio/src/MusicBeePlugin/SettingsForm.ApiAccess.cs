/*
 * Builds the settings form's API access controls and a hidden developer toggle on the version
 * label. CreateApiSettingsGroup creates each checkbox from the current _settings value, stores it
 * in a form field and stacks everything in one GroupBox; nothing here writes values back to
 * _settings. Each read-only category checkbox is linked to its operation checkboxes through
 * OnCategoryCheckChanged and OnChildCheckChanged. These two handlers share the
 * _suppressCategoryToggle and _suppressChildToggle flags, so a value one handler sets in code does
 * not start the other. OnVersionClick counts clicks on the version label to show or hide the debug
 * row and the charm manager tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Timer = System.Windows.Forms.Timer;

namespace MusicBeePlugin
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Seven clicks on the version label unlock dev mode, and the next click after that locks
        /// it again at once. Clicks one to three (remaining 6, 5, 4) change nothing visible. Clicks
        /// four to six show "(3 more)", "(2 more)" and "(1 more)". Click seven shows "[DEV]", makes
        /// the debug row visible and adds the charm manager tab.
        /// </summary>
        private void OnVersionClick(object sender, EventArgs e)
        {
            // If already unlocked via click, relock
            if (_devModeUnlocked)
            {
                // Resetting the counter to 0 means unlocking again takes a full seven clicks, not
                // one.
                _devModeUnlocked = false;
                _devClickCount = 0;
                _debugRow.Visible = false;
                // Both the tab control and the page are checked for null, so relocking still hides
                // the debug row and restores the label when the charm tabs were never built.
                if (_charmTabs != null && _charmManagerPage != null)
                {
                    _charmTabs.TabPages.Remove(_charmManagerPage);
                }
                // Restores the plain version text, removing the "[DEV]" suffix set on unlock.
                _versionLabel.Text = _versionText;
                return;
            }

            _devClickCount++;
            // remaining never goes below 0. When it reaches 0 the form unlocks, and the next click
            // takes the relock branch above before any increment. After a relock the count
            // restarts at 1.
            int remaining = 7 - _devClickCount;
            if (remaining > 0 && remaining <= 3)
            {
                _versionLabel.Text = $"{_versionText} ({remaining} more)";
            }
            else if (remaining == 0)
            {
                _devModeUnlocked = true;
                _debugRow.Visible = true;
                // The Contains check keeps the tab from being added twice if it is already on the
                // control.
                if (_charmTabs != null && _charmManagerPage != null && !_charmTabs.TabPages.Contains(_charmManagerPage))
                {
                    _charmTabs.TabPages.Add(_charmManagerPage);
                }
                _versionLabel.Text = $"{_versionText} [DEV]";
            }
        }


        /// <summary>
        /// Stacks controls top to bottom in a one-column panel: the global read-only checkbox, a
        /// 4x4 grid of category and operation checkboxes, the tag-edit notice option, a
        /// three-column grid of feature switches, the remote configuration option, the RemoteApp
        /// option and a note. Each checkbox's Checked is set in its initializer, before any
        /// CheckedChanged handler is attached, so building the group raises no handlers.
        /// </summary>
        private GroupBox CreateApiSettingsGroup()
        {
            var group = new GroupBox
            {
                Text = "API Access Control",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(10, 4, 10, 6)
            };

            // Single column with Dock Fill, so each added control takes the next row in the order
            // of the Add calls below.
            var panel = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };

            _apiReadOnlyModeCheckBox = new CheckBox
            {
                Text = "Read-Only Mode (blocks all write operations)",
                Checked = _settings.ApiReadOnlyMode,
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Margin = new Padding(3, 3, 3, 4)
            };
            // Any change to the global read-only box re-runs UpdateApiSettingsState, which this
            // method also calls once at the end.
            _apiReadOnlyModeCheckBox.CheckedChanged += (s, e) => UpdateApiSettingsState();
            panel.Controls.Add(_apiReadOnlyModeCheckBox);

            var granularLabel = new Label
            {
                Text = "Check a box to block that operation:",
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(3, 0, 0, 2)
            };
            panel.Controls.Add(granularLabel);

            // Each category checkbox sits in column 0 of its row, with that category's operations
            // in columns 1 to 3. The left margin of 20 indents the grid under the global checkbox.
            var granularPanel = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 4,
                Margin = new Padding(20, 0, 0, 0)
            };
            // All four columns auto-size, so each column is as wide as the widest checkbox in it
            // across the four rows.
            for (int col = 0; col < 4; col++)
                granularPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // col/row positions: see checkbox construction order below.
            Action<CheckBox, int, int> place = (cb, col, row) =>
            {
                // Column 0 holds the category checkbox and gets a 2-pixel top margin. Columns 0 to
                // 2 get 12 pixels of right spacing, and column 3 gets none. For example, Library
                // at (0,0) gets Padding(0,2,12,0), Playback at (1,2) gets Padding(0,0,12,0) and
                // Seek at (3,2) gets all zeros.
                cb.Margin = new Padding(0, col == 0 ? 2 : 0, col == 3 ? 0 : 12, 0);
                // Adding with an explicit column and row puts the checkbox in that cell whatever
                // order the Add calls run in.
                granularPanel.Controls.Add(cb, col, row);
            };

            // Row 0: Library category + Tags + Delete
            _apiReadOnlyLibraryCheckBox = new CheckBox { Text = "Library", Checked = _settings.ApiReadOnlyLibrary, AutoSize = true };
            // The lambda reads the Tags and Delete fields when the event fires, not when it is
            // attached, so it sees those checkboxes even though they are assigned on the following
            // lines.
            _apiReadOnlyLibraryCheckBox.CheckedChanged += (s, e) => OnCategoryCheckChanged(_apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox);
            place(_apiReadOnlyLibraryCheckBox, 0, 0);

            _apiReadOnlyLibraryTagsCheckBox = new CheckBox { Text = "Tag edits", Checked = _settings.ApiReadOnlyLibraryTags, AutoSize = true };
            // Each operation checkbox passes the whole sibling set, so the category is worked out
            // from all of them, not just the one that changed.
            _apiReadOnlyLibraryTagsCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox);
            place(_apiReadOnlyLibraryTagsCheckBox, 1, 0);

            _apiReadOnlyLibraryDeleteCheckBox = new CheckBox { Text = "File deletion", Checked = _settings.ApiReadOnlyLibraryDelete, AutoSize = true };
            _apiReadOnlyLibraryDeleteCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox);
            // Library has only two operations, so cell (3,0) stays empty and the grid holds 15
            // checkboxes.
            place(_apiReadOnlyLibraryDeleteCheckBox, 2, 0);

            // Row 1: Queue category + Add / Remove / Reorder
            _apiReadOnlyQueueCheckBox = new CheckBox { Text = "Queue", Checked = _settings.ApiReadOnlyQueue, AutoSize = true };
            // Queue passes three children, so checking Queue checks and disables Add, Remove and
            // Reorder together.
            _apiReadOnlyQueueCheckBox.CheckedChanged += (s, e) => OnCategoryCheckChanged(_apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox, _apiReadOnlyQueueReorderCheckBox);
            place(_apiReadOnlyQueueCheckBox, 0, 1);

            _apiReadOnlyQueueAddCheckBox = new CheckBox { Text = "Add", Checked = _settings.ApiReadOnlyQueueAdd, AutoSize = true };
            _apiReadOnlyQueueAddCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox, _apiReadOnlyQueueReorderCheckBox);
            place(_apiReadOnlyQueueAddCheckBox, 1, 1);
            _toolTip.SetToolTip(_apiReadOnlyQueueAddCheckBox, "Block POST endpoints that add tracks to the queue.");

            _apiReadOnlyQueueRemoveCheckBox = new CheckBox { Text = "Remove", Checked = _settings.ApiReadOnlyQueueRemove, AutoSize = true };
            _apiReadOnlyQueueRemoveCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox, _apiReadOnlyQueueReorderCheckBox);
            place(_apiReadOnlyQueueRemoveCheckBox, 2, 1);
            _toolTip.SetToolTip(_apiReadOnlyQueueRemoveCheckBox, "Block endpoints that remove tracks from the queue.");

            _apiReadOnlyQueueReorderCheckBox = new CheckBox { Text = "Reorder", Checked = _settings.ApiReadOnlyQueueReorder, AutoSize = true };
            _apiReadOnlyQueueReorderCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox, _apiReadOnlyQueueReorderCheckBox);
            place(_apiReadOnlyQueueReorderCheckBox, 3, 1);
            _toolTip.SetToolTip(_apiReadOnlyQueueReorderCheckBox, "Block endpoints that reorder tracks in the queue.");

            // Row 2: Player category + Playback / Volume / Seek
            _apiReadOnlyPlayerCheckBox = new CheckBox { Text = "Player", Checked = _settings.ApiReadOnlyPlayer, AutoSize = true };
            _apiReadOnlyPlayerCheckBox.CheckedChanged += (s, e) => OnCategoryCheckChanged(_apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyPlayerSeekCheckBox);
            place(_apiReadOnlyPlayerCheckBox, 0, 2);

            _apiReadOnlyPlayerPlaybackCheckBox = new CheckBox { Text = "Playback", Checked = _settings.ApiReadOnlyPlayerPlayback, AutoSize = true };
            _apiReadOnlyPlayerPlaybackCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyPlayerSeekCheckBox);
            place(_apiReadOnlyPlayerPlaybackCheckBox, 1, 2);
            _toolTip.SetToolTip(_apiReadOnlyPlayerPlaybackCheckBox, "Block Play / Pause / Stop endpoints.");

            _apiReadOnlyPlayerVolumeCheckBox = new CheckBox { Text = "Volume", Checked = _settings.ApiReadOnlyPlayerVolume, AutoSize = true };
            _apiReadOnlyPlayerVolumeCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyPlayerSeekCheckBox);
            place(_apiReadOnlyPlayerVolumeCheckBox, 2, 2);
            _toolTip.SetToolTip(_apiReadOnlyPlayerVolumeCheckBox, "Block Volume / Mute endpoints.");

            _apiReadOnlyPlayerSeekCheckBox = new CheckBox { Text = "Seek", Checked = _settings.ApiReadOnlyPlayerSeek, AutoSize = true };
            _apiReadOnlyPlayerSeekCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyPlayerSeekCheckBox);
            place(_apiReadOnlyPlayerSeekCheckBox, 3, 2);
            _toolTip.SetToolTip(_apiReadOnlyPlayerSeekCheckBox, "Block Seek-position endpoints.");

            // Row 3: Playlists category + Create / Delete / Modify
            _apiReadOnlyPlaylistsCheckBox = new CheckBox { Text = "Playlists", Checked = _settings.ApiReadOnlyPlaylists, AutoSize = true };
            _apiReadOnlyPlaylistsCheckBox.CheckedChanged += (s, e) => OnCategoryCheckChanged(_apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox);
            place(_apiReadOnlyPlaylistsCheckBox, 0, 3);

            _apiReadOnlyPlaylistsCreateCheckBox = new CheckBox { Text = "Create", Checked = _settings.ApiReadOnlyPlaylistsCreate, AutoSize = true };
            _apiReadOnlyPlaylistsCreateCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox);
            place(_apiReadOnlyPlaylistsCreateCheckBox, 1, 3);

            _apiReadOnlyPlaylistsDeleteCheckBox = new CheckBox { Text = "Delete", Checked = _settings.ApiReadOnlyPlaylistsDelete, AutoSize = true };
            _apiReadOnlyPlaylistsDeleteCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox);
            place(_apiReadOnlyPlaylistsDeleteCheckBox, 2, 3);

            _apiReadOnlyPlaylistsModifyCheckBox = new CheckBox { Text = "Modify", Checked = _settings.ApiReadOnlyPlaylistsModify, AutoSize = true };
            _apiReadOnlyPlaylistsModifyCheckBox.CheckedChanged += (s, e) => OnChildCheckChanged(_apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox);
            place(_apiReadOnlyPlaylistsModifyCheckBox, 3, 3);
            _toolTip.SetToolTip(_apiReadOnlyPlaylistsModifyCheckBox, "Block endpoints that add/remove tracks from existing playlists.");

            // The grid is added after all its checkboxes are placed, so it sits under the granular
            // label and above the notice option.
            panel.Controls.Add(granularPanel);

            _disableTagEditNoticeCheckBox = new CheckBox
            {
                Text = "Don't explain why stars and hearts do nothing",
                Checked = _settings.DisableTagEditNotice,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            // Keeps the explanation in a tooltip, so the checkbox label stays one short line.
            _toolTip.SetToolTip(_disableTagEditNoticeCheckBox,
                "With 'Tag edits' blocked, clicking a star or heart does nothing. By default the " +
                "web surfaces explain why, once per session, on the first blocked click. Tick this " +
                "to stay silent — for a hub deliberately run read-only, where the refusal is the point.");
            panel.Controls.Add(_disableTagEditNoticeCheckBox);

            // Initialize state from current values
            SyncCategoryEnabled(_apiReadOnlyLibraryCheckBox, _apiReadOnlyLibraryTagsCheckBox, _apiReadOnlyLibraryDeleteCheckBox);
            // Only Enabled is synced here, not Checked, so each operation checkbox keeps its own
            // saved value. For example, Queue saved as checked with Add saved as unchecked shows
            // Add unchecked but greyed out, and Queue stays checked because no child handler runs
            // during setup.
            SyncCategoryEnabled(_apiReadOnlyQueueCheckBox, _apiReadOnlyQueueAddCheckBox, _apiReadOnlyQueueRemoveCheckBox, _apiReadOnlyQueueReorderCheckBox);
            SyncCategoryEnabled(_apiReadOnlyPlayerCheckBox, _apiReadOnlyPlayerPlaybackCheckBox, _apiReadOnlyPlayerVolumeCheckBox, _apiReadOnlyPlayerSeekCheckBox);
            SyncCategoryEnabled(_apiReadOnlyPlaylistsCheckBox, _apiReadOnlyPlaylistsCreateCheckBox, _apiReadOnlyPlaylistsDeleteCheckBox, _apiReadOnlyPlaylistsModifyCheckBox);

            // Disable Features
            var disableLabel = new Label
            {
                Text = "Disable Features (hide UI and API):",
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(3, 6, 0, 2)
            };
            panel.Controls.Add(disableLabel);

            // Checkboxes are added without a cell, so they fill three to a row from left to right
            // and AddRows adds rows as needed. The fourteen switches below fill five rows, the
            // last holding two.
            var disablePanel = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                Dock = DockStyle.Top,
                Margin = new Padding(20, 0, 0, 0)
            };

            // Every switch uses a 15-pixel right margin to space the three columns, and none of
            // them is linked to another by a handler.
            _apiDisableBanlistCheckBox = new CheckBox
            {
                Text = "Banlist",
                Checked = _settings.ApiDisableBanlist,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableBanlistCheckBox);
            _toolTip.SetToolTip(_apiDisableBanlistCheckBox, "Hides banlist UI and blocks /banlist/* endpoints. Existing bans stay in zalrerio.json but are not enforced or displayed.");

            _apiDisableRatingsCheckBox = new CheckBox
            {
                Text = "Ratings",
                Checked = _settings.ApiDisableRatings,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableRatingsCheckBox);
            _toolTip.SetToolTip(_apiDisableRatingsCheckBox, "Hides star-rating UI and blocks rating endpoints. Existing ratings on tracks are preserved in MusicBee tags.");

            _apiDisableLovedCheckBox = new CheckBox
            {
                Text = "Loved",
                Checked = _settings.ApiDisableLoved,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableLovedCheckBox);
            _toolTip.SetToolTip(_apiDisableLovedCheckBox, "Hides the heart/loved UI and blocks endpoints that toggle the loved flag.");

            _apiDisableReactionsCheckBox = new CheckBox
            {
                Text = "Reactions/Mood",
                Checked = _settings.ApiDisableReactions,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableReactionsCheckBox);
            _toolTip.SetToolTip(_apiDisableReactionsCheckBox, "Hides emoji reactions and mood-channel UI. AutoQ scoring still works internally; only the user-facing reaction surface and mood-write endpoints are blocked.");

            _apiDisableProxyCheckBox = new CheckBox
            {
                Text = "Device Proxy",
                Checked = _settings.ApiDisableProxy,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableProxyCheckBox);
            _toolTip.SetToolTip(_apiDisableProxyCheckBox, "Blocks /proxy/* endpoints that forward requests to discovered network endpoints. Local audio device control still works.");

            _apiDisablePartyModeCheckBox = new CheckBox
            {
                Text = "Party Mode",
                Checked = _settings.ApiDisablePartyMode,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisablePartyModeCheckBox);
            _toolTip.SetToolTip(_apiDisablePartyModeCheckBox, "Hard kill switch for party mode. /partymode/* REST routes return 404, /pages/partymode/* static pages return 404, and the Start Party tray menu is hidden. Use when the host doesn't want guest jukebox features available on the LAN at all.");

            _apiDisableLyricsFallbackCheckBox = new CheckBox
            {
                Text = "Lyrics Fallback",
                Checked = _settings.ApiDisableLyricsFallback,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableLyricsFallbackCheckBox);
            _toolTip.SetToolTip(_apiDisableLyricsFallbackCheckBox, "Disables the track Comment fallback on /nowplaying/lyrics. When checked, the endpoint never returns Comment text in place of empty lyrics — useful when comments are private/personal notes that shouldn't surface on dashboards or in remote views.");

            _disableStreamingCheckBox = new CheckBox
            {
                Text = "Streaming",
                Checked = _settings.DisableStreaming,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_disableStreamingCheckBox);
            _toolTip.SetToolTip(_disableStreamingCheckBox, "Blocks /stream/* HTTP audio-streaming endpoints. Library and metadata APIs unaffected.");

            _apiDisablePlayReportingCheckBox = new CheckBox
            {
                Text = "Play Reporting",
                Checked = _settings.ApiDisablePlayReporting,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisablePlayReportingCheckBox);
            _toolTip.SetToolTip(_apiDisablePlayReportingCheckBox, "Blocks /player/report-play. When checked, Listen Here (browser-streamed) plays no longer update MusicBee play counts, skip counts, Last Played, or shuffle progress. Streaming itself is unaffected.");

            _apiDisablePlayCountUpdatesCheckBox = new CheckBox
            {
                Text = "Play Count Updates",
                Checked = _settings.ApiDisablePlayCountUpdates,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisablePlayCountUpdatesCheckBox);
            // This switch and Play Reporting are separate settings; checking this one does not
            // change the Play Reporting checkbox on the form.
            _toolTip.SetToolTip(_apiDisablePlayCountUpdatesCheckBox, "Blocks ALL external play-count updates: /player/report-play, /player/update-play-statistics, and RPC Player_UpdatePlayStatistics. No API client can modify MusicBee play statistics while checked. MusicBee's own native counting is unaffected.");

            _disableMediaCheckBox = new CheckBox
            {
                Text = "Media",
                Checked = _settings.DisableMedia,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_disableMediaCheckBox);
            _toolTip.SetToolTip(_disableMediaCheckBox, "Blocks /media/* endpoints (image and video folder browser). Configure folders on the Configuration tab Media group.");

            _disableAppRestartCheckBox = new CheckBox
            {
                Text = "App Restart",
                Checked = _settings.DisableAppRestart,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_disableAppRestartCheckBox);
            _toolTip.SetToolTip(_disableAppRestartCheckBox, "Blocks /app/exit, /app/restart, and ARiA restart/shutdown commands for ALL callers, including this computer (localhost). Kill switch for the local one-click restart capability.");

            _disableDeviceWakeCheckBox = new CheckBox
            {
                Text = "Device Wake",
                Checked = _settings.DisableDeviceWake,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_disableDeviceWakeCheckBox);
            _toolTip.SetToolTip(_disableDeviceWakeCheckBox, "ZalreRio never sends Wake-on-LAN packets. Overrides MBXCast's \"Wake device when starting a Cast\".");

            _apiDisableUndoHistoryCheckBox = new CheckBox
            {
                Text = "Undo History",
                Checked = _settings.ApiDisableUndoHistory,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0)
            };
            disablePanel.Controls.Add(_apiDisableUndoHistoryCheckBox);
            _toolTip.SetToolTip(_apiDisableUndoHistoryCheckBox, "Blocks /undo and /actions for all API clients and hides web Undo. Local history recording and Workbench Ctrl+Z remain available.");

            panel.Controls.Add(disablePanel);

            // The left margin of 20 lines this checkbox up with the indented grids above it.
            _disableRemoteConfigCheckBox = new CheckBox
            {
                Text = "Disable Remote Configuration (only localhost may change config, theme, default page)",
                Checked = _settings.DisableRemoteConfig,
                AutoSize = true,
                Margin = new Padding(20, 2, 0, 0)
            };
            panel.Controls.Add(_disableRemoteConfigCheckBox);

            // RemoteApp
            var remoteAppLabel = new Label
            {
                Text = "RemoteApp:",
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(3, 6, 0, 2)
            };
            panel.Controls.Add(remoteAppLabel);

            _remoteAppApiDisabledCheckBox = new CheckBox
            {
                Text = "Disable RemoteApp API (/remoteapp/rdp endpoint)",
                Checked = _settings.RemoteAppApiDisabled,
                AutoSize = true,
                Enabled = _settings.RemoteAppEnabled,
                Margin = new Padding(20, 0, 0, 0)
            };
            _toolTip.SetToolTip(_remoteAppApiDisabledCheckBox, "Check to block .rdp file download via GET /remoteapp/rdp");
            panel.Controls.Add(_remoteAppApiDisabledCheckBox);

            // Exempt info
            var exemptLabel = new Label
            {
                Text = "Note: Read operations and PartyMode endpoints are always exempt.",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(3, 6, 0, 0),
                Cursor = Cursors.Help
            };
            // A separate ToolTip is used here so its timing can differ from _toolTip. AutoPopDelay
            // 15000 keeps the three-line note up for 15 seconds, InitialDelay 300 shows it after
            // 0.3 seconds, and ReshowDelay 100 applies when moving between tips.
            var exemptTooltip = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 300,
                ReshowDelay = 100
            };
            // Stores the instance in a form field, so the form holds a reference to it after this
            // method returns.
            _exemptTooltip = exemptTooltip;
            exemptTooltip.SetToolTip(exemptLabel, "Granular controls let you selectively block specific operations\nwithin each category rather than all-or-nothing blocking.\nSee API docs for full details.");
            panel.Controls.Add(exemptLabel);

            // The panel goes into the group only after all its rows are added.
            group.Controls.Add(panel);
            // Runs last, after every checkbox field used by this group has been assigned and the
            // panel attached.
            UpdateApiSettingsState();

            return group;
        }

        /// <summary>
        /// Checking a category checks and disables all its operation checkboxes. Unchecking it
        /// unchecks them all and enables them again, so earlier choices for single operations are
        /// cleared. For example, unchecking Player with only Seek checked leaves Playback, Volume
        /// and Seek all unchecked and editable.
        /// </summary>
        private void OnCategoryCheckChanged(CheckBox category, params CheckBox[] children)
        {
            // Returns when the change came from OnChildCheckChanged setting category.Checked, so
            // working out the category from its children never pushes that value back down onto
            // them.
            if (_suppressCategoryToggle) return;
            // Each c.Checked assignment below raises that child's CheckedChanged event, and this
            // flag makes OnChildCheckChanged return at once. Without it, checking Queue would set
            // Add, and Add's handler would see Remove still unchecked and set Queue back to false.
            // The loop would then use false for Remove and Reorder.
            _suppressChildToggle = true;
            try
            {
                foreach (var c in children)
                {
                    // Null entries are skipped instead of failing the loop.
                    if (c != null)
                    {
                        c.Checked = category.Checked;
                        // Children stay disabled while the category is checked, so the user can
                        // only clear them by unchecking the category.
                        c.Enabled = !category.Checked;
                    }
                }
            }
            finally
            {
                // Clearing the flag in finally makes sure later child clicks are handled even if
                // an assignment throws.
                _suppressChildToggle = false;
            }
        }

        /// <summary>
        /// Sets the category to checked only when every operation checkbox is checked, and to
        /// unchecked otherwise. For example, with Queue's Add and Remove checked and Reorder
        /// unchecked, Queue is false; checking Reorder makes Queue true.
        /// </summary>
        private void OnChildCheckChanged(CheckBox category, params CheckBox[] children)
        {
            if (_suppressChildToggle) return;
            // This flag makes OnCategoryCheckChanged return, so turning the category on here does
            // not disable the children. After the last child is checked by hand, the category
            // shows checked while its children stay enabled. Checking the category itself disables
            // them.
            _suppressCategoryToggle = true;
            try
            {
                // A null child counts as unchecked, which makes the category false. An empty
                // children array makes All return true.
                bool allChecked = children.All(c => c != null && c.Checked);
                category.Checked = allChecked;
            }
            finally
            {
                _suppressCategoryToggle = false;
            }
        }

        /// <summary>
        /// Sets only Enabled, never Checked, so no CheckedChanged handler runs and neither
        /// suppression flag is needed. A checked category disables its non-null children, and an
        /// unchecked one enables them.
        /// </summary>
        private void SyncCategoryEnabled(CheckBox category, params CheckBox[] children)
        {
            foreach (var c in children)
            {
                if (c != null) c.Enabled = !category.Checked;
            }
        }

    }
}
