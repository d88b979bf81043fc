/*
 * Builds three parts of the settings dialog: the AutoQ group box, a diagnostics row, and the
 * bottom version/OK panel. Each builder reads current values from _settings, creates the controls,
 * keeps in form fields the ones other code needs to reach, and returns the container for the
 * caller to place. Inside the AutoQ group, local lambdas link controls together: the source-type
 * combo refills the source-value combo, the pick-mode combo swaps a description label, the
 * mood-tag combo refreshes a status line, and the master Enable checkbox turns most AutoQ inputs
 * on or off. Each link attaches its handler first and then runs it once, because values set in
 * initializers raise no events before a handler exists. BuildBottomPanel calls BuildDebugRow
 * itself, so building the bottom panel also sets _debugRow.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Returns a top-docked, auto-sizing group whose single-column table stacks every AutoQ row
        /// in the order it is added. Controls that other members must reach are stored in fields;
        /// the rest are locals owned only by the layout.
        /// </summary>
        private GroupBox BuildAutoQGroup()
        {
            var autoQGroup = new GroupBox
            {
                Text = "AutoQ - Track Selection",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(10, 4, 10, 6)
            };

            // With one column, each Controls.Add below appends a new row, so the on-screen order
            // is exactly the order of the Add calls in this method.
            var autoQLayout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };

            // A missing AutoQ or Shuffle section falls back to a fresh default object, so every
            // initial value below can be read without null checks. The fallback is only read here
            // and is never stored back into _settings.
            var autoQ = _settings.AutoQ ?? new AutoQSettings();
            var shuffle = _settings.Shuffle ?? new ShuffleSettings();

            // AutoQ enable
            var autoQEnableRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 2)
            };
            // Only the starting Checked state comes from settings here; its CheckedChanged handler
            // is attached near the end, after every control it toggles exists.
            _autoQEnabledCheckBox = new CheckBox
            {
                Text = "Enable AutoQ",
                Checked = autoQ.Enabled,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };
            var autoQDesc = new Label
            {
                Text = "— monitors queue, scores by reactions/mood/influences",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5F),
                Margin = new Padding(0, 4, 0, 0)
            };
            autoQEnableRow.Controls.AddRange(new Control[] { _autoQEnabledCheckBox, autoQDesc });
            autoQLayout.Controls.Add(autoQEnableRow);

            // Heart/Fire reaction writes Love to the playing track (opt-in, off by default).
            // Respects: Love feature toggle (master), solo-mode only, library read-only mode.
            _autoQAutoHeartCheckBox = new CheckBox
            {
                Text = "Heart/Fire reaction loves the now-playing track (solo mode)",
                Checked = autoQ.AutoHeart?.Enabled ?? false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            _toolTip.SetToolTip(_autoQAutoHeartCheckBox,
                "When on, pressing Heart or Fire on the now-playing track writes Love " +
                "to it in your MusicBee library (solo mode only). Off by default. " +
                "Respects the Loved feature toggle and read-only tag restrictions.");
            autoQLayout.Controls.Add(_autoQAutoHeartCheckBox);

            // Source selection
            var sourceRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 4)
            };
            var sourceLabel = new Label
            {
                Text = "Source:",
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0)
            };
            _shuffleSourceTypeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = S(200)
            };
            _shuffleSourceTypeCombo.Items.AddRange(new object[] { "Library", "Playlist" });
            // Any SourceType other than the exact, case-sensitive string "Playlist", including
            // null, falls back to index 0, Library.
            var sourceTypeIndex = 0;
            if (shuffle.SourceType == "Playlist")
                sourceTypeIndex = 1;
            // Setting the index here runs no update, because the SelectedIndexChanged handler is
            // attached only after updateValueCombo is defined below.
            _shuffleSourceTypeCombo.SelectedIndex = sourceTypeIndex;

            // Nothing is added to this combo directly; updateValueCombo fills it for whichever
            // source type is selected.
            _shuffleSourceValueCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = S(300)
            };

            // Rebuilds the value combo from scratch for the selected source type. Library gets one
            // disabled placeholder entry. Playlist enables the combo and lists _playlists,
            // selecting the saved SourcePlaylistName when it is present and the first playlist
            // otherwise. With a null or empty playlist list, the combo ends up enabled but empty,
            // with no selection. Because the saved name comes from the captured settings object,
            // each switch back to Playlist re-selects the saved name, not the one last picked in
            // this dialog.
            Action updateValueCombo = () =>
            {
                _shuffleSourceValueCombo.Items.Clear();
                // A null selection is handled the same way as Library.
                var typeText = _shuffleSourceTypeCombo.SelectedItem?.ToString() ?? "Library";
                if (typeText == "Library")
                {
                    _shuffleSourceValueCombo.Items.Add("(entire library)");
                    _shuffleSourceValueCombo.SelectedIndex = 0;
                    _shuffleSourceValueCombo.Enabled = false;
                }
                else if (typeText == "Playlist")
                {
                    _shuffleSourceValueCombo.Enabled = true;
                    if (_playlists != null && _playlists.Count > 0)
                    {
                        _shuffleSourceValueCombo.Items.AddRange(_playlists.ToArray());
                        // Example: if the saved name "A" is in _playlists, it is selected; if it
                        // is no longer there, index 0 (the first playlist) is selected instead.
                        if (!string.IsNullOrEmpty(shuffle.SourcePlaylistName) && _playlists.Contains(shuffle.SourcePlaylistName))
                            _shuffleSourceValueCombo.SelectedItem = shuffle.SourcePlaylistName;
                        else if (_shuffleSourceValueCombo.Items.Count > 0)
                            _shuffleSourceValueCombo.SelectedIndex = 0;
                    }
                }
            };

            // The handler is attached first and then run once, so the value combo is filled for
            // the initial type; setting SelectedIndex earlier triggered no handler.
            _shuffleSourceTypeCombo.SelectedIndexChanged += (s, e) => updateValueCombo();
            updateValueCombo();
            sourceRow.Controls.AddRange(new Control[] { sourceLabel, _shuffleSourceTypeCombo, _shuffleSourceValueCombo });
            autoQLayout.Controls.Add(sourceRow);

            var selectionModeLabel = new Label
            {
                Text = "Selection Mode",
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                Margin = new Padding(0, 2, 0, 2)
            };
            autoQLayout.Controls.Add(selectionModeLabel);

            // Pick strategy dropdown
            var pickModeRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 4)
            };
            var pickModeLabel = new Label
            {
                Text = "Pick mode",
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0)
            };
            _autoQPickModeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = S(180),
                Margin = new Padding(0, 2, 6, 0)
            };
            _autoQPickModeCombo.Items.AddRange(new object[] {
                "Off — stop filling",
                "Favorites",
                "Weighted",
                "Random",
                "Fresh"
            });
            // The enum value is used directly as the index, so the items above must follow
            // PickMode's numeric order, Off = 0 through Fresh = 4. A value outside 0–4 makes the
            // SelectedIndex setter throw.
            _autoQPickModeCombo.SelectedIndex = (int)autoQ.PickMode;
            // Description shown for each pick mode.
            string[] pickModeDescriptions = {
                "Nothing fills the queue — playback runs out. TrueShuffle still skips banned and corrupt tracks.",
                "Always picks the highest-scored tracks",
                "Score-proportional random from top candidates",
                "Uniform random from all candidates",
                "Least-recently-played first; never-played is freshest"
            };
            // The descriptions array is indexed by the same SelectedIndex, so it needs one entry
            // per pick mode in the same order. The label starts with the text for the initial
            // mode, and it wraps at S(300) because a MaximumSize height of 0 limits only the
            // width.
            var lblPickMode = new Label
            {
                Text = pickModeDescriptions[_autoQPickModeCombo.SelectedIndex],
                AutoSize = true,
                MaximumSize = new Size(S(300), 0),
                Margin = new Padding(0, 6, 0, 0),
                ForeColor = Color.FromArgb(120, 120, 120)
            };
            _autoQPickModeCombo.SelectedIndexChanged += (s, e) =>
            {
                int idx = _autoQPickModeCombo.SelectedIndex;
                // SelectedIndex can be -1 when nothing is selected; any out-of-range index leaves
                // the previous description in place.
                if (idx >= 0 && idx < pickModeDescriptions.Length)
                    lblPickMode.Text = pickModeDescriptions[idx];
            };
            pickModeRow.Controls.AddRange(new Control[] { pickModeLabel, _autoQPickModeCombo, lblPickMode });
            autoQLayout.Controls.Add(pickModeRow);

            // Fresh-mode strict toggle
            _autoQFreshStrictCheckBox = new CheckBox
            {
                Text = "Strict freshest-first (Fresh mode)",
                Checked = autoQ.FreshStrict,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            _toolTip.SetToolTip(_autoQFreshStrictCheckBox,
                "Applies to the Fresh pick mode. On: strictly picks the least-recently-played track first (never-played, then oldest-heard). Off (default): a freshness-weighted random pick that still favors fresh tracks.");
            autoQLayout.Controls.Add(_autoQFreshStrictCheckBox);

            // Mood discovery (uses MetaServer mood data or local catalog)
            _shuffleUseMoodCheckBox = new CheckBox
            {
                Text = "Use mood data",
                Checked = shuffle.UseMoodData,
                AutoSize = true,
                Margin = new Padding(12, 0, 0, 0)
            };
            autoQLayout.Controls.Add(_shuffleUseMoodCheckBox);

            // The larger left margin (28) indents this status line under the Use mood data
            // checkbox.
            var moodLimitPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(28, 0, 0, 0)
            };
            // The icon and text labels start with placeholder text; this method sets nothing else
            // on them.
            _moodIconLabel = new Label
            {
                Text = "…",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Margin = new Padding(0, 0, 4, 0)
            };
            _moodTextLabel = new Label
            {
                Text = "Checking mood data…",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8F),
                Margin = new Padding(0, 1, 0, 0)
            };
            moodLimitPanel.Controls.AddRange(new Control[] { _moodIconLabel, _moodTextLabel });
            autoQLayout.Controls.Add(moodLimitPanel);

            // Local (install) mood-catalog status line with a "use this install" action; hidden by default.
            _moodStampPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(28, 2, 0, 0),
                Visible = false
            };
            _moodStampLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(170, 110, 30),
                Font = new Font("Segoe UI", 8F),
                Margin = new Padding(0, 5, 8, 0)
            };
            _moodStampButton = new Button
            {
                Text = "Use this install's catalog",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 0)
            };
            // Clicks go to MoodStampButton_Click, but the panel starts hidden, so the button can
            // only be used once the panel is made visible.
            _moodStampButton.Click += MoodStampButton_Click;
            _moodStampPanel.Controls.AddRange(new Control[] { _moodStampLabel, _moodStampButton });
            autoQLayout.Controls.Add(_moodStampPanel);

            var moodWriteRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 0)
            };
            moodWriteRow.Controls.Add(new Label
            {
                Text = "Write mood labels to:",
                AutoSize = true,
                Margin = new Padding(0, 5, 6, 0)
            });
            // The fixed width of 380 set here is overwritten below with a width measured from the
            // entries.
            _autoQMoodTagFieldCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 380,
                DropDownWidth = 380,
                Margin = new Padding(0, 1, 0, 0)
            };
            // Option values are the real MetaDataType enum values; "Mood" is the real mood field.
            _autoQMoodTagFieldOptions = new List<MetaDataType?> { null };
            // Item 0 pairs with the null option, so combo index i always maps to
            // _autoQMoodTagFieldOptions[i]; the two lists must always grow together.
            _autoQMoodTagFieldCombo.Items.Add("None (don't write)");
            var moodTargetTypes = new List<MetaDataType> { MetaDataType.Mood };
            // Only the Custom1–Custom16 names that exist in MetaDataType are added; a name that
            // does not exist fails TryParse and is skipped, so the options are Mood plus at most
            // 16 custom fields.
            for (int i = 1; i <= 16; i++)
            {
                if (Enum.TryParse($"Custom{i}", out MetaDataType cf))
                    moodTargetTypes.Add(cf);
            }
            foreach (var mt in moodTargetTypes)
            {
                _autoQMoodTagFieldOptions.Add(mt);
                _autoQMoodTagFieldCombo.Items.Add(MoodTagFieldLabel(mt)); // Mood… / Custom1…
            }

            // Size the combo to its longest entry plus breathing room, so text isn't truncated.
            int longestEntryWidth = 0;
            // Measured with the form's Font. Example: if the longest label measures 300 px, both
            // Width and DropDownWidth become 300 + S(40).
            foreach (var item in _autoQMoodTagFieldCombo.Items)
            {
                int w = TextRenderer.MeasureText(item.ToString(), Font).Width;
                if (w > longestEntryWidth) longestEntryWidth = w;
            }
            int dropWidth = longestEntryWidth + S(40); // room for the dropdown arrow + padding
            _autoQMoodTagFieldCombo.Width = dropWidth;
            _autoQMoodTagFieldCombo.DropDownWidth = dropWidth;
            int selectedIdx = 0; // default "None"
            // A stored field is preselected only when WriteMoodTags is on and MoodTagField parses,
            // ignoring case, to a MetaDataType; a null or unknown name keeps None. Example:
            // "custom3" parses to Custom3, which is index 4 when Custom1 and Custom2 exist (None
            // 0, Mood 1, Custom1 2, Custom2 3).
            if (autoQ.WriteMoodTags && Enum.TryParse<MetaDataType>(autoQ.MoodTagField ?? "", true, out var stored))
            {
                // IndexOf returns -1 for a valid MetaDataType that is neither Mood nor a listed
                // Custom field, and the idx > 0 check then keeps None.
                int idx = _autoQMoodTagFieldOptions.IndexOf(stored);
                if (idx > 0) selectedIdx = idx;
            }
            _autoQMoodTagFieldCombo.SelectedIndex = selectedIdx;
            moodWriteRow.Controls.Add(_autoQMoodTagFieldCombo);
            autoQLayout.Controls.Add(moodWriteRow);
            var moodTagFieldStatusRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(28, 0, 0, 0)
            };
            _autoQMoodTagStatusIcon = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Margin = new Padding(0, 0, 4, 0)
            };
            _autoQMoodTagStatusLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 8F),
                Margin = new Padding(0, 1, 0, 0)
            };
            moodTagFieldStatusRow.Controls.AddRange(new Control[] { _autoQMoodTagStatusIcon, _autoQMoodTagStatusLabel });
            autoQLayout.Controls.Add(moodTagFieldStatusRow);
            // The handler is attached, then the status is refreshed once so the icon and text
            // match the initial selection before any change.
            _autoQMoodTagFieldCombo.SelectedIndexChanged += (s, e) => RefreshMoodTagFieldStatus();
            RefreshMoodTagFieldStatus();

            _autoQMoodTagMultiValueCheckBox = new CheckBox
            {
                Text = "Save each mood as a separate tag value",
                Checked = autoQ.MoodTagMultiValue,
                AutoSize = true,
                Margin = new Padding(12, 2, 0, 0)
            };
            _autoQMoodTagIncludeEmojisCheckBox = new CheckBox
            {
                Text = "Include emojis in saved mood tags",
                Checked = autoQ.MoodTagIncludeEmojis,
                AutoSize = true,
                Margin = new Padding(12, 2, 0, 0)
            };
            autoQLayout.Controls.Add(_autoQMoodTagMultiValueCheckBox);
            autoQLayout.Controls.Add(_autoQMoodTagIncludeEmojisCheckBox);
            autoQLayout.Controls.Add(new Label
            {
                Text = "Use Mood Tools > Retag to update existing tags. No rescan needed.",
                AutoSize = true,
                Font = new Font("Segoe UI", 8F),
                Margin = new Padding(12, 2, 0, 4)
            });

            _toolTip.SetToolTip(_autoQMoodTagMultiValueCheckBox,
                "Writes the selected moods separated by semicolons for MusicBee. Custom fields must be mapped to a tag that supports multiple values. Mood names cannot contain semicolons in this mode. Saving does not bulk retag.");
            _toolTip.SetToolTip(_autoQMoodTagIncludeEmojisCheckBox,
                "Controls saved tags only; on-screen mood labels keep their emojis. Saving does not bulk retag.");

            autoQLayout.Controls.Add(new Label
            {
                Text = "Queue Settings",
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                Margin = new Padding(0, 2, 0, 2)
            });

            // Numeric row: Keep at least N in queue / add X at a time
            var numericRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 4)
            };
            var keepLabel = new Label { Text = "Keep at least", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            // Object initializers assign in the order written, so Minimum and Maximum are in place
            // before Value; a stored QueueThreshold outside 1–20 makes the Value setter throw. The
            // batch-size box below follows the same rule.
            _autoQThresholdNumeric = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 20,
                Value = autoQ.QueueThreshold,
                Width = S(50)
            };
            var inQueueLabel = new Label { Text = "in queue, add", AutoSize = true, Margin = new Padding(6, 6, 6, 0) };
            _autoQBatchSizeNumeric = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 20,
                Value = autoQ.BatchSize,
                Width = S(50)
            };
            var atATimeLabel = new Label { Text = "at a time", AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
            numericRow.Controls.AddRange(new Control[] { keepLabel, _autoQThresholdNumeric, inQueueLabel, _autoQBatchSizeNumeric, atATimeLabel });
            autoQLayout.Controls.Add(numericRow);

            // Diversity quotas
            var quotaRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 4)
            };
            var maxLabel = new Label { Text = "Max in a row:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            // Both quota boxes allow 0, which the genre label describes as no limit; the range is
            // 0–10, and a stored value outside it throws as above.
            _autoQArtistQuotaNumeric = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 10,
                Value = autoQ.ArtistQuota,
                Width = S(50)
            };
            var artistLabel = new Label { Text = "(artist)", AutoSize = true, Margin = new Padding(4, 6, 10, 0) };
            _autoQGenreQuotaNumeric = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 10,
                Value = autoQ.GenreQuota,
                Width = S(50)
            };
            var genreLabel = new Label { Text = "(genre)   0 = no limit", AutoSize = true, Margin = new Padding(4, 6, 0, 0) };
            quotaRow.Controls.AddRange(new Control[] { maxLabel, _autoQArtistQuotaNumeric, artistLabel, _autoQGenreQuotaNumeric, genreLabel });
            autoQLayout.Controls.Add(quotaRow);

            _autoQClearOnRefreshCheckBox = new CheckBox
            {
                Text = "Clear queue on mood refresh (sage)",
                Checked = autoQ.ClearQueueOnMoodRefresh,
                AutoSize = true,
                Margin = new Padding(12, 2, 0, 0)
            };
            autoQLayout.Controls.Add(_autoQClearOnRefreshCheckBox);

            // Function to set enabled state of AutoQ controls
            Action<bool> setAutoQControlsEnabled = (bool enabled) =>
            {
                // When enabling, the source value combo goes through updateValueCombo instead of
                // just setting Enabled, so Library still leaves it disabled. The rebuild also
                // resets its selection to the saved playlist or the first one.
                _shuffleSourceTypeCombo.Enabled = enabled;
                if (enabled)
                    updateValueCombo();
                else
                    _shuffleSourceValueCombo.Enabled = false;
                // The auto-heart checkbox, the strict-Fresh checkbox and the mood-stamp button are
                // not in this list, so they stay enabled whatever the master switch is set to.
                _autoQPickModeCombo.Enabled = enabled;
                _shuffleUseMoodCheckBox.Enabled = enabled;
                _autoQMoodTagFieldCombo.Enabled = enabled;
                _autoQMoodTagMultiValueCheckBox.Enabled = enabled;
                _autoQMoodTagIncludeEmojisCheckBox.Enabled = enabled;
                _autoQThresholdNumeric.Enabled = enabled;
                _autoQBatchSizeNumeric.Enabled = enabled;
                _autoQArtistQuotaNumeric.Enabled = enabled;
                _autoQGenreQuotaNumeric.Enabled = enabled;
                _autoQClearOnRefreshCheckBox.Enabled = enabled;
            };

            // The handler is attached once all dependent controls exist; the next call applies the
            // saved state once, since the Checked value from the initializer raised no event.
            _autoQEnabledCheckBox.CheckedChanged += (s, e) => setAutoQControlsEnabled(_autoQEnabledCheckBox.Checked);
            setAutoQControlsEnabled(autoQ.Enabled);

            _toolTip.SetToolTip(_autoQEnabledCheckBox, "Master switch — when off, the queue is not automatically filled");
            _toolTip.SetToolTip(_autoQPickModeCombo,
                "Disabled: No scoring — queue fills randomly from pool\n" +
                "Favorites: Always picks the highest-scored tracks (deterministic)\n" +
                "Weighted: Score-proportional random from top candidates (default)\n" +
                "Random: Uniform random — ignores scores, diversity caps still apply");
            _toolTip.SetToolTip(_autoQThresholdNumeric, "When queue drops below this many tracks, AutoQ adds more");
            _toolTip.SetToolTip(_autoQBatchSizeNumeric, "How many tracks AutoQ adds each time it replenishes the queue");
            _toolTip.SetToolTip(_autoQArtistQuotaNumeric, "Limits consecutive tracks from the same artist (0 = unlimited)");
            _toolTip.SetToolTip(_autoQGenreQuotaNumeric, "Limits consecutive tracks of the same genre (0 = unlimited)");
            _toolTip.SetToolTip(_autoQClearOnRefreshCheckBox, "Remove queued tracks when the vibe list refreshes (sage reaction)");
            _toolTip.SetToolTip(_shuffleUseMoodCheckBox, "Weight track selection by mood similarity (MetaServer or mbxmoods.json)");
            _toolTip.SetToolTip(_autoQMoodTagFieldCombo, "Write estimated mood labels to a MusicBee tag field (Mood or Custom1-16). None = don't write.");

            autoQGroup.Controls.Add(autoQLayout);
            return autoQGroup;
        }

        /// <summary>
        /// Builds the debug checkbox and the log-level combo into _debugRow and returns that same
        /// row. Its visibility is fixed from _devModeUnlocked at build time.
        /// </summary>
        private FlowLayoutPanel BuildDebugRow()
        {
            // Diagnostics row (debug checkbox + log level), shown only when dev mode is unlocked.
            _debugRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Visible = _devModeUnlocked,
                Margin = new Padding(0, 4, 0, 0)
            };

            _debugCheckBox = new CheckBox
            {
                Text = "Enable debug logging",
                Checked = _settings.DebugMode,
                AutoSize = true,
                Margin = new Padding(0, 0, 12, 0)
            };
            _toolTip.SetToolTip(_debugCheckBox, "Show debug info in dashboard");

            // Log level — drives the plugin's file log verbosity.
            var logLevelLabel = new Label
            {
                Text = "Log level:",
                AutoSize = true,
                Margin = new Padding(0, 4, 4, 0)
            };
            _logLevelCombo = new ComboBox
            {
                Width = S(100),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0)
            };
            _logLevelCombo.Items.AddRange(new object[] { "Trace", "Debug", "Info", "Warn", "Error" });
            // SelectedItem matches items by string equality, so only the exact, case-sensitive
            // names listed are found; a null LogLevel is treated as Debug.
            _logLevelCombo.SelectedItem = _settings.LogLevel ?? "Debug";
            // Any other stored value leaves SelectedIndex at -1, and index 1 (Debug) is chosen;
            // for example, a stored lowercase "info" ends up as Debug.
            if (_logLevelCombo.SelectedIndex < 0) _logLevelCombo.SelectedIndex = 1; // default Debug
            _toolTip.SetToolTip(_logLevelCombo, "Log verbosity. Trace = maximum detail, Error = errors only. Takes effect immediately.");

            _debugRow.Controls.AddRange(new Control[] { _debugCheckBox, logLevelLabel, _logLevelCombo });
            return _debugRow;
        }

        /// <summary>
        /// Returns a fixed-height two-by-two table: the version label and OK button on row 0, and
        /// the diagnostics row spanning both columns on row 1. Calling this also runs
        /// BuildDebugRow, which sets _debugRow.
        /// </summary>
        private Panel BuildBottomPanel()
        {
            // Compact two-row block: version and OK on the first row,
            // diagnostics toggles underneath.
            var bottomMainRow = new TableLayoutPanel
            {
                AutoSize = false,
                ColumnCount = 2,
                RowCount = 2,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 2, 0, 0),
                // Explicit height: a non-filling TableLayout can't derive one and renders collapsed.
                Height = S(72)
            };
            // Column 0 takes all the width left after column 1, which sizes itself to the OK
            // button, so the button stays at the right edge.
            bottomMainRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottomMainRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The two fixed rows add up to S(40) + S(32) = S(72), the Height set above; changing
            // one of these means changing that Height to match.
            bottomMainRow.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            bottomMainRow.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32)));

            // _versionText keeps the plain string; the label adds " [DEV]" only when dev mode was
            // unlocked at build time.
            _versionText = GetVersionString();
            _versionLabel = new Label
            {
                Text = _devModeUnlocked ? _versionText + " [DEV]" : _versionText,
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 100),
                Font = new Font("Segoe UI", 8F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, S(10), 0, 0)
            };
            _versionLabel.Click += OnVersionClick;
            bottomMainRow.Controls.Add(_versionLabel, 0, 0);

            // With DialogResult.OK, a click closes a modally shown form with that result after the
            // Click handlers run; setting it as AcceptButton below makes Enter do the same.
            var okButton = new Button
            {
                Text = "OK",
                Size = new Size(S(80), S(36)),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(76, 175, 80),
                ForeColor = Color.White,
                DialogResult = DialogResult.OK,
                Margin = new Padding(S(16), 0, 0, 0)
            };
            okButton.Click += OkButton_Click;
            AcceptButton = okButton;
            bottomMainRow.Controls.Add(okButton, 1, 0);

            // Diagnostics toggles (debug checkbox + log level) span both columns on the second row,
            // under version / OK.
            var debugRow = BuildDebugRow();
            // The span, together with adding the row at cell (0, 1), places the diagnostics row
            // under both the version label and the OK button instead of only the left column.
            bottomMainRow.SetColumnSpan(debugRow, 2);
            bottomMainRow.Controls.Add(debugRow, 0, 1);

            return bottomMainRow;
        }
    }
}
