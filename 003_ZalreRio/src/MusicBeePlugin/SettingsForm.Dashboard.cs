/*
 * Builds two settings panels for the dashboard and keeps their editing state. The first lists
 * dashboard sections as checkable rows with Up/Down reordering. Below it are the collapse count,
 * the Now Playing style and the two extra-button dropdowns, one for the dashboard and one for the
 * HUD. The second lists charms the same way and adds a per-charm size and a row-break option, kept
 * in the draft collections _charmSizeOverridesDraft and _charmBreakBeforeDraft. The panels share
 * fields: hiding the "charms" section in the layout list disables the charm list and its buttons.
 * The charm details handlers are held off by _suppressCharmDetailsEvents while a selection is
 * being loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.REST.Handlers;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    // Dashboard-specific settings UI: layout editor, extra transport buttons and Charm Bar editor.
    public partial class SettingsForm
    {
        #region Build UI

        /// <summary>
        /// Reads _settings.DashboardLayout and the extra-button settings into new controls and
        /// returns the filled group. It writes nothing back to _settings; the controls hold the
        /// user's edits.
        /// </summary>
        private GroupBox BuildDashboardLayoutGroup()
        {
            var group = new GroupBox
            {
                Text = "Dashboard Layout - check to show, reorder with Up/Down",
                AutoSize = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(10, 4, 10, 6)
            };

            var stack = new TableLayoutPanel { AutoSize = false, ColumnCount = 1, Dock = DockStyle.Fill };

            var editorRow = BuildEditorListRow();
            // A missing layout falls back to a default DashboardLayoutSettings, so later reads of
            // Order, Hidden and CollapseAfter need no null checks on the layout itself.
            var layout = _settings.DashboardLayout ?? new DashboardLayoutSettings();
            // The case-insensitive comparer means a stored "Volume" in Hidden still unchecks the
            // "volume" row.
            var hidden = new HashSet<string>(layout.Hidden ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Saved order comes first. Ids are lowercased, unknown ones are dropped and only the
            // first copy is kept. Example: Order ["Volume", "bogus", "volume"] gives ["volume"].
            var orderedSections = new List<string>();
            if (layout.Order != null)
            {
                foreach (var id in layout.Order)
                {
                    var lower = id.ToLowerInvariant();
                    if (DashboardLayoutSettings.AllSections.Contains(lower) && !orderedSections.Contains(lower))
                        orderedSections.Add(lower);
                }
            }
            // Any known section the saved order leaves out is appended in AllSections order, so
            // every section gets a row even if the stored order is empty or stale.
            foreach (var id in DashboardLayoutSettings.AllSections)
                if (!orderedSections.Contains(id)) orderedSections.Add(id);

            // Maps section ids to row text. An id with no entry here shows as its raw id (see the
            // displayName lookup below).
            var sectionLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "status", "Status Message" },
                { "search", "Search" },
                { "nowplaying", "Now Playing" },
                { "rating", "Rating (stars, ban, love)" },
                { "controls", "Playback Controls" },
                { "volume", "Volume" },
                { "playlists", "Playlists" },
                { "toggles", "Shuffle / Repeat" },
                { "mood", "Mood / Reactions" },
                { "charms", "Charm Bar" },
                { "footer", "Footer Links" }
            };

            // With CheckOnClick off, a single click only selects a row for Up/Down instead of also
            // toggling its visibility.
            _dashLayoutListBox = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = false,
                IntegralHeight = false,
                Margin = new Padding(0, 0, 6, 0)
            };

            foreach (var sectionId in orderedSections)
            {
                // Because of this skip, the footer's position and hidden state cannot be changed
                // from this list.
                if (string.Equals(sectionId, "footer", StringComparison.OrdinalIgnoreCase)) continue; // Fixed at bottom, not movable
                var displayName = sectionLabels.ContainsKey(sectionId) ? sectionLabels[sectionId] : sectionId;
                // Rows start checked unless their id is in Hidden, so checked means shown.
                var isChecked = !hidden.Contains(sectionId);
                _dashLayoutListBox.Items.Add(new DashLayoutItem(sectionId, displayName), isChecked);
            }

            // ItemCheck is raised before the check state changes, so the new state is read from
            // e.NewValue rather than from the list. The charm fields are null-checked because the
            // charm panel may not have been built when this fires.
            _dashLayoutListBox.ItemCheck += (s, e) =>
            {
                var item = _dashLayoutListBox.Items[e.Index] as DashLayoutItem;
                if (item == null) return;
                var isChecked = (e.NewValue == CheckState.Checked);
                // Visually disable charms sub-controls when charm bar is hidden
                if (string.Equals(item.Id, "charms", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the charm list and its arrows are toggled here. The size combo and
                    // break box take their enabled state from _charmsListBox.Enabled on the next
                    // charm selection.
                    if (_charmsListBox != null) _charmsListBox.Enabled = isChecked;
                    if (_charmsUpButton != null) _charmsUpButton.Enabled = isChecked;
                    if (_charmsDownButton != null) _charmsDownButton.Enabled = isChecked;
                }
            };

            editorRow.Controls.Add(_dashLayoutListBox);

            var dashUpDownPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            _dashLayoutUpButton = new Button { Text = "\u25B2", Size = new Size(S(32), S(32)), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 0, 4) };
            // Up passes -1 and Down passes +1 to the shared move routine.
            _dashLayoutUpButton.Click += (s, e) => MoveDashLayoutItem(-1);
            _dashLayoutDownButton = new Button { Text = "\u25BC", Size = new Size(S(32), S(32)), FlatStyle = FlatStyle.Flat, Margin = new Padding(0) };
            _dashLayoutDownButton.Click += (s, e) => MoveDashLayoutItem(1);
            dashUpDownPanel.Controls.Add(_dashLayoutUpButton);
            dashUpDownPanel.Controls.Add(_dashLayoutDownButton);
            editorRow.Controls.Add(dashUpDownPanel);

            // Settings row
            var dashSettingsPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };

            var collapseLabel = new Label { Text = "Always show first", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            // The stored value is clamped before it is assigned, because NumericUpDown throws when
            // Value lies outside Minimum..Maximum. Example: CollapseAfter 12 shows 8 and -1 shows
            // 0.
            _dashLayoutCollapseNumeric = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 8,
                Value = Math.Max(0, Math.Min(8, layout.CollapseAfter)),
                Width = S(50)
            };
            var panelsSuffix = new Label { Text = "panels", AutoSize = true, Margin = new Padding(6, 6, 20, 0) };

            var npLabel = new Label { Text = "Now Playing style", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            _nowPlayingStyleCombo = new ComboBox { Width = S(120), DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0) };
            _nowPlayingStyleCombo.Items.AddRange(new object[] { "Full", "No Artwork", "Horizontal", "Split", "Immersive" });
            // A null style reads as "full". Lowercasing makes "Split" and "split" both match.
            var npCurrent = (layout.NowPlayingStyle ?? "full").ToLowerInvariant();
            // Maps the stored style key to the combo index in the order of the items above.
            // Example: "immersive" gives 4, and any unrecognised value selects "Full" at index 0.
            _nowPlayingStyleCombo.SelectedIndex = npCurrent == "noart" ? 1 : npCurrent == "horizontal" ? 2 : npCurrent == "split" ? 3 : npCurrent == "immersive" ? 4 : 0;

            dashSettingsPanel.Controls.AddRange(new Control[] { collapseLabel, _dashLayoutCollapseNumeric, panelsSuffix, npLabel, _nowPlayingStyleCombo });
            stack.Controls.Add(dashSettingsPanel);

            // Extra transport button settings row
            var transportPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
            var transportLabel = new Label { Text = "Transport extra button", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            // DropDown style, not DropDownList, lets the user type a URL that is not in the list.
            _extraTransportCombo = new ComboBox { Width = S(220), DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(0, 0, 12, 0) };

            // Scan for installed charms.
            try
            {
                // The charms folder sits next to the settings file. With no settings path the scan
                // is skipped and the dropdown holds only the fixed page paths.
                string charmsDir = !string.IsNullOrEmpty(_settings.SettingsPath) ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settings.SettingsPath), "charms") : "";
                if (!string.IsNullOrEmpty(charmsDir))
                {
                    // Every loaded charm with a non-empty id becomes a dropdown choice. Any
                    // failure while scanning is swallowed, so the panel still builds with just the
                    // fixed paths.
                    var charms = CharmLoader.LoadAllUnfiltered(charmsDir, null, false);
                    foreach (var charm in charms)
                        if (!string.IsNullOrEmpty(charm?.Id)) _extraTransportCombo.Items.Add(charm.Id);
                }
            }
            catch { }

            // Add well-known page paths.
            foreach (var p in new[] { "hud", "/pages/play.html", "/pages/browse.html", "/pages/nowplaying.html" })
                if (!_extraTransportCombo.Items.Contains(p)) _extraTransportCombo.Items.Add(p);

            // An empty setting shows "explore". That text is typed into the box and is not one of
            // the listed items.
            _extraTransportCombo.Text = string.IsNullOrEmpty(_settings.ExtraTransportButton) ? "explore" : _settings.ExtraTransportButton;

            _disableExploreCheckBox = new CheckBox { Text = "Hide", Checked = _settings.DisableExploreButton, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            _disableExploreCheckBox.CheckedChanged += (s, e) => { _extraTransportCombo.Enabled = !_disableExploreCheckBox.Checked; };
            // Set once here because the Checked value above was assigned before the CheckedChanged
            // handler was attached, so that handler never ran for the starting state.
            _extraTransportCombo.Enabled = !_disableExploreCheckBox.Checked;

            transportPanel.Controls.Add(transportLabel);
            transportPanel.Controls.Add(_extraTransportCombo);
            transportPanel.Controls.Add(_disableExploreCheckBox);
            stack.Controls.Add(transportPanel);
            _toolTip.SetToolTip(_extraTransportCombo, "What the extra transport button (next to Now Playing) opens. Pick a charm by id, a page path like /pages/play.html, or type any URL.");
            _toolTip.SetToolTip(_disableExploreCheckBox, "Hide the extra transport button entirely.");

            // HUD extra button. Its own setting, separate from the dashboard's button.
            var hudTransportPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
            var hudTransportLabel = new Label { Text = "HUD extra button", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
            _hudExtraTransportCombo = new ComboBox { Width = S(220), DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(0, 0, 12, 0) };

            // The same choices as the dashboard's dropdown, minus the HUD itself - it cannot
            // open the HUD. Built the same way, so a charm installed later appears in both.
            _hudExtraTransportCombo.Items.Add(HudExtraDefaultItem);
            // Runs after the charm ids and page paths are in the dashboard list, so the HUD list
            // receives all of them except items for which NamesTheHud returns true. The default
            // item stays first.
            foreach (var item in _extraTransportCombo.Items)
                if (!StaticFileHandler.NamesTheHud(item as string)) _hudExtraTransportCombo.Items.Add(item);

            // Stored value is a command, not a label: blank = hidden, "explore" = the HUD's
            // own default (no override), anything else = shown as given.
            var hudCurrent = _settings.HudExtraTransportButton;
            // Null or "explore" (trimmed, any case) shows the default item. Any other value is
            // shown trimmed, so "" or whitespace leaves the box blank, which means hidden.
            // Example: " Explore " gives HudExtraDefaultItem and " /pages/play.html" gives
            // "/pages/play.html".
            _hudExtraTransportCombo.Text = hudCurrent == null
                || string.Equals(hudCurrent.Trim(), "explore", StringComparison.OrdinalIgnoreCase)
                    ? HudExtraDefaultItem
                    : hudCurrent.Trim();

            var hudMute = new Label { Text = "Blank = hidden on the HUD", AutoSize = true, ForeColor = Color.Gray,
                Margin = new Padding(0, 6, 0, 0) };
            hudTransportPanel.Controls.Add(hudTransportLabel);
            hudTransportPanel.Controls.Add(_hudExtraTransportCombo);
            hudTransportPanel.Controls.Add(hudMute);
            stack.Controls.Add(hudTransportPanel);
            _toolTip.SetToolTip(_hudExtraTransportCombo,
                "What the HUD's extra transport button opens. \"" + HudExtraDefaultItem +
                "\" is the HUD's own default. Pick a charm by id or a page path, or type any URL, to change " +
                "it. Clear the box to hide the button on the HUD. The dashboard's button and its Hide are " +
                "separate and do not affect the HUD.");

            // The list row is added after both settings rows, so it comes last in the
            // single-column stack.
            stack.Controls.Add(editorRow);

            _toolTip.SetToolTip(_dashLayoutListBox, "Check to show, uncheck to hide. Use Up/Down to reorder.");
            _toolTip.SetToolTip(_dashLayoutUpButton, "Move selected panel up");
            _toolTip.SetToolTip(_dashLayoutDownButton, "Move selected panel down");
            _toolTip.SetToolTip(_dashLayoutCollapseNumeric, "Always-visible panels. Rest are collapsible. 0 = all collapsed.");
            _toolTip.SetToolTip(_nowPlayingStyleCombo, "Full: artwork + vertical metadata. No Artwork: vertical without artwork. Horizontal: artwork left, metadata right.");

            // Receives the stack together with the list row; the charm panel makes the same call
            // with its own list row.
            ConfigureEditorRows(stack, editorRow);
            group.Controls.Add(stack);
            return group;
        }

        /// <summary>
        /// Moves the selected row one place up (-1) or down (+1). With no selection, or when the
        /// target is past either end, it does nothing. Example: row 0 with direction -1 gives -1
        /// and returns.
        /// </summary>
        private void MoveDashLayoutItem(int direction)
        {
            int idx = _dashLayoutListBox.SelectedIndex;
            if (idx < 0) return;
            int newIdx = idx + direction;
            if (newIdx < 0 || newIdx >= _dashLayoutListBox.Items.Count) return;
            var item = _dashLayoutListBox.Items[idx];
            // The check state is read before removal because RemoveAt discards it and Insert adds
            // the row unchecked; it is restored just after.
            bool isChecked = _dashLayoutListBox.GetItemChecked(idx);
            _dashLayoutListBox.Items.RemoveAt(idx);
            _dashLayoutListBox.Items.Insert(newIdx, item);
            _dashLayoutListBox.SetItemChecked(newIdx, isChecked);
            // Reselecting the moved row lets repeated clicks keep moving the same panel.
            _dashLayoutListBox.SelectedIndex = newIdx;
        }

        // Charm Bar editor. Lays charms out in a vertical list matching the Dashboard Layout
        // editor: checkbox = visible, up/down reorder via ▲/▼ buttons.
        private GroupBox BuildCharmsGroup()
        {

            // Charm panel: reads the installed charms plus _settings.CharmBar and builds the list,
            // the arrows and the per-charm details row.
            var group = new GroupBox
            {
                Text = "Charm Bar - dashboard action buttons",
                AutoSize = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 2),
                Padding = new Padding(10, 4, 10, 6)
            };

            var stack = new TableLayoutPanel { AutoSize = false, ColumnCount = 1, Dock = DockStyle.Fill };

            // Scans the same folder next to the settings file as the transport dropdown; an empty
            // path is passed when there is no settings path.
            var charms = CharmLoader.LoadAllUnfiltered(
                !string.IsNullOrEmpty(_settings.SettingsPath)
                    ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settings.SettingsPath), "charms")
                    : "",
                null, false
            );
            // A missing CharmBar falls back to defaults, so Order and Hidden can be read without
            // checking it.
            var charmBar = _settings.CharmBar ?? new CharmBarSettings();
            var hidden = new HashSet<string>(charmBar.Hidden ?? new System.Collections.Generic.List<string>(), StringComparer.OrdinalIgnoreCase);

            // Build an "ordered list of charms" that mirrors the dashboard layout editor: each row is a
            // checkbox + label, with the user picking order by moving rows up and down. Rows are seeded
            // from charmBar.Order; charms not in Order fall to the end in their manifest-scan order, with
            // unchecked (hidden) states preserved from charmBar.Hidden.
            var orderedCharms = new System.Collections.Generic.List<CharmManifest>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byId = new System.Collections.Generic.Dictionary<string, CharmManifest>(StringComparer.OrdinalIgnoreCase);
            // Lookup by id, case-insensitive. If two manifests share an id, the later one in scan
            // order is kept here.
            foreach (var c in charms) byId[c.Id] = c;
            if (charmBar.Order != null)
            {
                foreach (var id in charmBar.Order)
                {
                    // An Order entry counts only if it names a loaded charm and has not been
                    // placed yet. Example: Order ["b", "x", "B"] with charms a, b, c places just b
                    // here.
                    if (byId.TryGetValue(id, out var g) && added.Add(id)) orderedCharms.Add(g);
                }
            }
            foreach (var c in charms)
            {
                // Charms left out of Order follow in scan order; for that example the rows end up
                // b, a, c.
                if (added.Add(c.Id)) orderedCharms.Add(c);
            }

            var charmsEditorRow = BuildEditorListRow();
            _charmsListBox = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = false,
                IntegralHeight = false,
                Margin = new Padding(0, 0, 6, 0)
            };
            foreach (var charm in orderedCharms)
            {
                // An icon containing '<' is left out of the row text. Any other icon is trimmed
                // and put before the label. Example: Icon "★", Label null, Id "dice" gives "★
                // dice".
                var iconPart = charm.Icon != null && charm.Icon.IndexOf('<') < 0 ? charm.Icon.Trim() : null;
                var label = charm.Label ?? charm.Id;
                var display = string.IsNullOrEmpty(iconPart) ? label : iconPart + " " + label;
                // As in the layout list, a checked row means the charm is not in Hidden.
                var isChecked = !hidden.Contains(charm.Id);
                _charmsListBox.Items.Add(new CharmItem(charm.Id, display), isChecked);
            }

            charmsEditorRow.Controls.Add(_charmsListBox);

            var charmsUpDownPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            _charmsUpButton = new Button { Text = "\u25B2", Size = new Size(S(29), S(29)), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 0, 4) };
            _charmsUpButton.Click += (s, e) => MoveCharmsItem(-1);
            _charmsDownButton = new Button { Text = "\u25BC", Size = new Size(S(29), S(29)), FlatStyle = FlatStyle.Flat, Margin = new Padding(0) };
            _charmsDownButton.Click += (s, e) => MoveCharmsItem(1);
            charmsUpDownPanel.Controls.Add(_charmsUpButton);
            charmsUpDownPanel.Controls.Add(_charmsDownButton);
            charmsEditorRow.Controls.Add(charmsUpDownPanel);
            // Arrows use the same -1/+1 convention as the layout editor.
            stack.Controls.Add(charmsEditorRow);

            // The drafts are copies with case-insensitive comparers, so the size and row-break
            // handlers change only these collections and not the ones inside _settings.CharmBar.
            _charmSizeOverridesDraft = new System.Collections.Generic.Dictionary<string, string>(
                _settings.CharmBar?.SizeOverrides ?? new System.Collections.Generic.Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            _charmBreakBeforeDraft = new System.Collections.Generic.HashSet<string>(
                _settings.CharmBar?.BreakBefore ?? new System.Collections.Generic.List<string>(), StringComparer.OrdinalIgnoreCase);

            var detailsRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0)
            };

            _charmSelectedLabel = new Label { Text = "Selected: (none)", AutoSize = true, Margin = new Padding(0, 6, 10, 0), MinimumSize = new Size(S(180), 0) };
            var sizeLabel = new Label { Text = "Size:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
            _charmSizeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(100), Margin = new Padding(0, 2, 10, 0) };
            _charmSizeCombo.Items.AddRange(new object[] { "Default", "S", "M", "L", "XL", "XXL" });
            // The combo starts on "Default" and disabled. This is set before the handler is
            // attached, so no draft is written during setup.
            _charmSizeCombo.SelectedIndex = 0;
            _charmSizeCombo.Enabled = false;
            _charmSizeCombo.SelectedIndexChanged += OnCharmSizeChanged;

            // Disabled until a charm is selected, like the size combo.
            _charmBreakBox = new CheckBox { Text = "Start new row", AutoSize = true, Margin = new Padding(0, 4, 0, 0), Enabled = false };
            _charmBreakBox.CheckedChanged += OnCharmBreakChanged;

            detailsRow.Controls.Add(_charmSelectedLabel);
            detailsRow.Controls.Add(sizeLabel);
            detailsRow.Controls.Add(_charmSizeCombo);
            detailsRow.Controls.Add(_charmBreakBox);
            stack.Controls.Add(detailsRow);

            // Attached after the rows are added, so filling the list does not fire it.
            _charmsListBox.SelectedIndexChanged += OnCharmSelectionChanged;

            // With no charms, a hint about where manifests go is shown under the details row.
            if (orderedCharms.Count == 0)
            {
                var empty = new Label
                {
                    Text = "No charms found. Place .json manifests in the charms/ folder.",
                    AutoSize = true,
                    ForeColor = Color.Gray,
                    Font = new Font("Segoe UI", 8.5f),
                    Margin = new Padding(0, 8, 0, 0)
                };
                stack.Controls.Add(empty);
            }

            _toolTip.SetToolTip(_charmsListBox, "Check to show on dashboard, uncheck to hide.");
            _toolTip.SetToolTip(_charmsUpButton, "Move selected charm up");
            _toolTip.SetToolTip(_charmsDownButton, "Move selected charm down");
            _toolTip.SetToolTip(_charmSizeCombo, "Per-charm size override (Default = use bar-level Charm Size)");
            _toolTip.SetToolTip(_charmBreakBox, "Wrap the charm bar to a new row starting at this charm");

            // If charms section is hidden via Dashboard Layout, disable the charms editing controls.
            if ((_settings.DashboardLayout?.Hidden ?? new List<string>()).Any(h => string.Equals(h, "charms", StringComparison.OrdinalIgnoreCase)))
            {
                // The starting state comes from the saved Hidden list, not the layout list box.
                // The ItemCheck handler only reacts to later toggles, and this panel may be built
                // before the layout one.
                _charmsListBox.Enabled = false;
                _charmsUpButton.Enabled = false;
                _charmsDownButton.Enabled = false;
                _charmSizeCombo.Enabled = false;
                _charmBreakBox.Enabled = false;
            }

            ConfigureEditorRows(stack, charmsEditorRow);
            group.Controls.Add(stack);
            return group;
        }

        /// <summary>
        /// Same rules as the layout move: no selection or an out-of-range target does nothing. The
        /// check state is kept across the remove and insert. Setting SelectedIndex afterwards
        /// raises OnCharmSelectionChanged, which reloads the details for the moved charm.
        /// </summary>
        private void MoveCharmsItem(int direction)
        {
            int idx = _charmsListBox.SelectedIndex;
            if (idx < 0) return;
            int newIdx = idx + direction;
            if (newIdx < 0 || newIdx >= _charmsListBox.Items.Count) return;

            var item = _charmsListBox.Items[idx];
            bool isChecked = _charmsListBox.GetItemChecked(idx);
            _charmsListBox.Items.RemoveAt(idx);
            _charmsListBox.Items.Insert(newIdx, item);
            _charmsListBox.SetItemChecked(newIdx, isChecked);
            _charmsListBox.SelectedIndex = newIdx;
        }

        /// <summary>
        /// Loads the details row from the drafts for the selected charm. The suppress flag stops
        /// the size and break handlers from writing back while the controls are being set. The
        /// finally block clears it on every path, including the early return.
        /// </summary>
        private void OnCharmSelectionChanged(object sender, EventArgs e)
        {
            var item = _charmsListBox.SelectedItem as CharmItem;
            _suppressCharmDetailsEvents = true;
            try
            {
                // With no selection the details are reset to "Default", unchecked and disabled.
                if (item == null)
                {
                    _charmSelectedLabel.Text = "Selected: (none)";
                    _charmSizeCombo.SelectedIndex = 0;
                    _charmSizeCombo.Enabled = false;
                    _charmBreakBox.Checked = false;
                    _charmBreakBox.Enabled = false;
                    return;
                }

                _charmSelectedLabel.Text = "Selected: " + (item.DisplayName ?? item.Id);
                // The details are editable only while the charm list itself is enabled, that is,
                // while the charm section is visible.
                _charmSizeCombo.Enabled = _charmsListBox.Enabled;
                _charmBreakBox.Enabled = _charmsListBox.Enabled;

                if (_charmSizeOverridesDraft.TryGetValue(item.Id, out var size) && !string.IsNullOrWhiteSpace(size))
                {
                    // Stored sizes are trimmed and uppercased to match the items. Example: " xl"
                    // gives "XL" at index 4. An unknown value such as "tiny" shows "Default" and
                    // leaves the draft entry as it is until the user picks a size.
                    var idx = _charmSizeCombo.Items.IndexOf(size.Trim().ToUpperInvariant());
                    _charmSizeCombo.SelectedIndex = idx >= 0 ? idx : 0;
                }
                else
                {
                    _charmSizeCombo.SelectedIndex = 0;
                }

                // The break box mirrors whether the charm's id is in the break-before draft.
                _charmBreakBox.Checked = _charmBreakBeforeDraft.Contains(item.Id);
            }
            finally
            {
                _suppressCharmDetailsEvents = false;
            }
        }

        /// <summary>
        /// Writes the chosen size for the selected charm into the draft. "Default" removes the
        /// override and any other choice is stored as its shown text, such as "L".
        /// </summary>
        private void OnCharmSizeChanged(object sender, EventArgs e)
        {
            if (_suppressCharmDetailsEvents) return;
            var item = _charmsListBox.SelectedItem as CharmItem;
            if (item == null) return;

            var selected = _charmSizeCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(selected) || selected == "Default")
            {
                _charmSizeOverridesDraft.Remove(item.Id);
            }
            else
            {
                _charmSizeOverridesDraft[item.Id] = selected;
            }
        }

        /// <summary>
        /// Adds or removes the selected charm's id in the break-before draft. Adding an id already
        /// present, or removing one that is absent, changes nothing.
        /// </summary>
        private void OnCharmBreakChanged(object sender, EventArgs e)
        {
            if (_suppressCharmDetailsEvents) return;
            var item = _charmsListBox.SelectedItem as CharmItem;
            if (item == null) return;

            if (_charmBreakBox.Checked) _charmBreakBeforeDraft.Add(item.Id);
            else _charmBreakBeforeDraft.Remove(item.Id);
        }

        #endregion
    }
}
