/*
 * Builds the Windows Forms tab that lists every charm the view model reports for the charms
 * folder, shows what the selected charm asked for, and sends each approve, revoke, decline, ban
 * and settings action to CharmManagerViewModel. Build creates the controls once through Compose
 * and then fills them with Reload. Every action runs through RunVerb, which shows the outcome on
 * the status line and calls Reload, so the list, the detail panel and the revoked-and-banned panel
 * are rebuilt from fresh view-model rows after each change. The selection survives a rebuild
 * because its id is kept in _selectedId, and the _reloading flag stops selection events raised
 * during the rebuild from overwriting it. The detail panel's live controls are tracked in
 * _scopeChecks and _settingControls, which are emptied on every render so that Approve and Save
 * read only the controls currently shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.REST;
using ZalreRio.REST.Handlers;

namespace MusicBeePlugin
{
    // Charm Manager: what every charm the hub has ever been asked about may do, and the
    // only place a decision about any of them is made. Registrations are stamped with a
    // hub id, so resetting the hub writes a new one and wipes what was granted rather
    // than leaving it in force.
    internal sealed class CharmManagerTab
    {
        /// <summary>
        /// Passed to every view-model call. The list rows, the revoked-and-banned lines and every
        /// action all read or write through this folder.
        /// </summary>
        private readonly string _charmsFolder;
        /// <summary>
        /// Copied once at construction and used only for the identity text box. It is null when no
        /// settings were given, and then, or when it is empty, the box shows a placeholder.
        /// OffersSettings reads the hub id from _settings afresh instead of using this copy.
        /// </summary>
        private readonly string _hubId;
        // The durable flags (the runtime-prompt switch) and the launch-grant allow-list.
        // Null when this build never wired it in, in which case the controls that act on it
        // are disabled rather than quietly changing nothing.
        private readonly HubSettings _settings;
        /// <summary>
        /// Scaling function for pixel sizes. The constructor substitutes the identity function when
        /// null is passed, so S never has to check for null.
        /// </summary>
        private readonly Func<int, int> _s;
        /// <summary>
        /// One ToolTip is shared by every control on the tab. Compose disposes it together with the
        /// page.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// Tick boxes for the scopes of the charm currently rendered; TickedScopes reads them when
        /// Approve is clicked. ClearDetail empties the list before each render so it never holds
        /// disposed boxes from an earlier charm.
        /// </summary>
        private readonly List<CheckBox> _scopeChecks = new List<CheckBox>();
        // Every editable charm setting on the detail panel, with the entry it edits, read
        // back only when Save is pressed.
        private readonly List<KeyValuePair<SchemaEntry, Control>> _settingControls =
            new List<KeyValuePair<SchemaEntry, Control>>();
        /// <summary>
        /// Each of these fields stays null until Compose runs.
        /// </summary>
        private ListView _list;
        private Label _statusLine;
        private TableLayoutPanel _detail;
        private TableLayoutPanel _lists;
        private Label _promptStatus;
        /// <summary>
        /// Id of the charm to keep selected across Reload. It is matched case-insensitively against
        /// the new rows, and it is null when nothing is selected.
        /// </summary>
        private string _selectedId;
        /// <summary>
        /// True while Reload clears and refills the list, so that OnSelectionChanged ignores the
        /// selection events this raises.
        /// </summary>
        private bool _reloading;

        /// <summary>
        /// Private, because Build is the only entry point: Compose has to run before Reload, and
        /// Build guarantees that order.
        /// </summary>
        private CharmManagerTab(string charmsFolder, HubSettings settings, Func<int, int> scale)
        {
            _charmsFolder = charmsFolder;
            _settings = settings;
            _hubId = settings == null ? null : settings.HubId;
            _s = scale ?? (v => v);
        }

        public TabPage Page { get; private set; }

        /// <summary>
        /// The order of calls matters. Compose creates _list, _detail and _lists, and Reload
        /// dereferences all three, so calling Reload first would throw.
        /// </summary>
        public static CharmManagerTab Build(HubSettings settings, string charmsFolder,
            Func<int, int> scale)
        {
            var tab = new CharmManagerTab(charmsFolder, settings, scale);
            tab.Compose();
            tab.Reload();
            return tab;
        }

        /// <summary>
        /// Every pixel size on the tab passes through here so that it follows the display scale.
        /// </summary>
        private int S(int v)
        {
            return _s(v);
        }

        // Wrapping width for the descriptive lines, scaled for the display.
        private int ContentWidth
        {
            // With the identity scale this is 548; a scale function that doubles values makes it
            // 1096.
            get { return S(548); }
        }

        private void Compose()
        {
            // AutoScroll lets a tall detail panel or a long settings block scroll inside the tab
            // instead of being cut off.
            Page = new TabPage("Charm Manager") { Padding = new Padding(8) };
            Page.AutoScroll = true;
            Page.Disposed += (s, e) => _tips.Dispose();

            // A single-column panel that stacks its children from top to bottom in the order they
            // are added: intro, list, status line, detail, revoked-and-banned, runtime prompts,
            // and hub identity.
            var page = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Dock = DockStyle.Top
            };
            page.Controls.Add(new Label
            {
                UseMnemonic = false, Text =
                    "Every app that has registered with this hub, and what each one may do.\n" +
                    "Approving, revoking, declining and banning happen HERE and nowhere else - no web page and no API can change any of it.",
                AutoSize = true, MaximumSize = new Size(ContentWidth, 0), ForeColor = Color.Gray,
                Margin = new Padding(0, 0, 0, 8)
            });
            _list = new ListView
            {
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, GridLines = false,
                // Width is re-driven against the client area below, because a Top-docked
                // list does not follow the dialog.
                Width = ContentWidth, Height = S(140),
                Margin = new Padding(0, 0, 0, 6)
            };
            // At scale 1 the seven columns total 672 pixels, and the first six total 512.
            // FitGrantedColumn depends on exactly seven columns, with Granted at index 6.
            _list.Columns.Add("Charm", S(160));
            _list.Columns.Add("Kind", S(58));
            _list.Columns.Add("Publisher", S(100));
            _list.Columns.Add("Version", S(56));
            _list.Columns.Add("Status", S(58));
            _list.Columns.Add("Tier", S(80));
            _list.Columns.Add("Granted", S(160));
            _list.SelectedIndexChanged += OnSelectionChanged;
            // The Granted column takes whatever width the other six columns leave.
            _list.SizeChanged += (s, e) => FitGrantedColumn();
            page.Controls.Add(_list);
            // Shows the result of the last action, set through SetStatus in green for success and
            // red otherwise. RunVerb's Reload leaves it untouched, so it keeps the message after
            // the panels are rebuilt.
            _statusLine = new Label
            {
                UseMnemonic = false, Text = "", AutoSize = true, MaximumSize = new Size(ContentWidth, 0),
                Font = new Font(_list.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6)
            };
            page.Controls.Add(_statusLine);
            // Rebuilt entirely by RenderDetail on each selection change and each reload.
            _detail = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8)
            };
            page.Controls.Add(_detail);
            // Rebuilt entirely by RenderLists on each reload.
            _lists = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 8),
                AccessibleName = "Revoked and banned"
            };
            page.Controls.Add(_lists);
            page.Controls.Add(BuildPromptsBlock());
            page.Controls.Add(BuildIdentityBlock());
            Page.Controls.Add(page);
            // The size handlers keep fitting the list after this point; the two direct calls give
            // the right sizes before the first resize event.
            Page.ClientSizeChanged += (s, e) => FitListWidth();
            FitListWidth();
            FitGrantedColumn();
        }

        // Fills the client area less the tab's own padding and the list's margins, but
        // never under ContentWidth: the prose under the list wraps there, and the list is
        // what sets the tab's horizontal scrollable area.
        private void FitListWidth()
        {
            // Guards against a call made before Compose has created the page and the list.
            if (Page == null || _list == null)
            {
                return;
            }
            // When the vertical bar is hidden, its width is still subtracted so the list does not
            // widen and then shrink once the bar appears. When the bar is visible, ClientSize
            // already excludes it.
            int bar = Page.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth;
            // Example at scale 1: a client width of 700, padding of 16, list margins of 0 and a
            // hidden bar of 17 give 700 - 16 - 0 - 17 = 667, and Max(548, 667) = 667.
            int available = Page.ClientSize.Width - Page.Padding.Horizontal - _list.Margin.Horizontal - bar;
            int width = Math.Max(ContentWidth, available);
            // Assigns only on a real change. Each width change raises SizeChanged and, through it,
            // FitGrantedColumn.
            if (_list.Width != width)
            {
                _list.Width = width;
            }
        }

        // Stretches the Granted column to the list's visible width, less the other columns
        // and room for a vertical scroll bar, never below its starting width.
        private void FitGrantedColumn()
        {
            // The loop and the index 6 below are hard-coded, so any other column count skips the
            // resize.
            if (_list == null || _list.Columns.Count != 7)
            {
                return;
            }
            int others = 0;
            for (int i = 0; i < 6; i++)
            {
                others += _list.Columns[i].Width;
            }
            // Example at scale 1: a client width of 667, other columns of 512 and a bar of 17 give
            // 138. That is below 160, so the column stays at 160.
            int width = Math.Max(S(160), _list.ClientSize.Width - others - SystemInformation.VerticalScrollBarWidth);
            if (_list.Columns[6].Width != width)
            {
                _list.Columns[6].Width = width;
            }
        }

        // The runtime-prompt switch, and two demo buttons that run the real check for a
        // throwaway charm: nothing is registered or approved.
        private Control BuildPromptsBlock()
        {
            var group = new GroupBox
            {
                Text = "Runtime prompts", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8),
                Margin = new Padding(0, 0, 0, 8)
            };
            var inner = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Dock = DockStyle.Fill
            };
            // With no settings the box shows ticked and is disabled, so the user cannot produce a
            // change that has nowhere to be stored.
            var show = new CheckBox
            {
                UseMnemonic = false, Text = "Show runtime prompts", AutoSize = true,
                Checked = _settings == null || _settings.RuntimePromptsEnabled,
                Enabled = _settings != null, Margin = new Padding(0, 0, 0, 2)
            };
            // The handler is attached after Checked is first set, so building the box does not
            // write the setting. Only a later toggle calls SetRuntimePrompts and shows its result.
            show.CheckedChanged += (s, e) =>
                SetPromptStatus(CharmManagerViewModel.SetRuntimePrompts(_settings, show.Checked));
            inner.Controls.Add(show);
            inner.Controls.Add(new Label
            {
                UseMnemonic = false, Text = CharmManagerViewModel.RuntimePromptsNote, AutoSize = true,
                MaximumSize = new Size(ContentWidth - S(24), 0), ForeColor = Color.Gray,
                Margin = new Padding(0, 0, 0, 6)
            });
            var actions = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };
            var quiet = new Button
            {
                UseMnemonic = false, Text = "Demo: quiet", AutoSize = true,
                Margin = new Padding(0, 0, 6, 0)
            };
            var prompt = new Button
            {
                UseMnemonic = false, Text = "Demo: prompt", AutoSize = true,
                Margin = new Padding(0)
            };
            // Both buttons are handed to RunDemo, which disables both of them while either demo
            // runs.
            quiet.Click += (s, e) => RunDemo(quiet, prompt, CharmManagerViewModel.DemoQuiet);
            prompt.Click += (s, e) => RunDemo(quiet, prompt, CharmManagerViewModel.DemoPrompt);
            actions.Controls.Add(quiet);
            actions.Controls.Add(prompt);
            inner.Controls.Add(actions);
            inner.Controls.Add(new Label
            {
                UseMnemonic = false, Text =
                    "Both buttons run the real check, for a demo charm asking to reach devices on " +
                    "your network. The only difference is how the charm is signed: quiet is a signed " +
                    "one, prompt is an unsigned one. Whatever you answer is thrown away - nothing is " +
                    "granted to anything, and no charm is registered."
                , AutoSize = true,
                MaximumSize = new Size(ContentWidth - S(24), 0), ForeColor = Color.Gray,
                Margin = new Padding(0, 0, 0, 4)
            });
            // Besides showing demo and toggle results, this label is the control RunDemo marshals
            // its finish step through.
            _promptStatus = new Label
            {
                UseMnemonic = false, Text = "", AutoSize = true,
                MaximumSize = new Size(ContentWidth - S(24), 0),
                Font = new Font(_list.Font, FontStyle.Bold), Margin = new Padding(0)
            };
            inner.Controls.Add(_promptStatus);
            group.Controls.Add(inner);
            return group;
        }

        /// <summary>
        /// The demo function receives the prompt flag and an asker. Here the asker is always null,
        /// and the returned result is what gets shown.
        /// </summary>
        private void RunDemo(Button quiet, Button prompt, Func<bool, GrantPromptAsker, CharmActionResult> demo)
        {
            // Read on the UI thread before queuing, so the worker thread never touches _settings.
            // A missing settings object counts as prompts enabled, which matches the tick box.
            bool promptsEnabled = _settings == null || _settings.RuntimePromptsEnabled;
            quiet.Enabled = false;
            prompt.Enabled = false;
            SetPromptStatus(CharmActionResult.Done("Running…"));
            // The demo runs off the UI thread so it does not freeze the settings UI; the
            // result is shown and both buttons re-enabled afterwards either way.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                CharmActionResult result;
                try { result = demo(promptsEnabled, null); }
                catch (Exception ex) { result = CharmActionResult.Refused(ex.Message); }
                // Re-enables both buttons and shows the result, and runs only on the UI thread
                // through BeginInvoke.
                Action finish = () =>
                {
                    quiet.Enabled = true;
                    prompt.Enabled = true;
                    SetPromptStatus(result);
                };
                try
                {
                    // If the label has no handle or is already disposed, the result is dropped.
                    // The window can still close between this check and BeginInvoke, which is why
                    // the two exceptions below are caught.
                    if (_promptStatus != null && _promptStatus.IsHandleCreated && !_promptStatus.IsDisposed)
                    {
                        _promptStatus.BeginInvoke(finish);
                    }
                }
                catch (ObjectDisposedException) { /* the settings window closed first */ }
                catch (InvalidOperationException) { /* the settings window closed first */ }
            });
        }

        /// <summary>
        /// A null result leaves the previous text in place. A null message clears the label.
        /// </summary>
        private void SetPromptStatus(CharmActionResult result)
        {
            if (_promptStatus == null || result == null)
            {
                return;
            }
            _promptStatus.Text = result.Message ?? "";
            // The same green is used by SetStatus and by StateColor for granted scopes.
            _promptStatus.ForeColor = result.Ok ? Color.FromArgb(0x4C, 0xAF, 0x50) : Color.Red;
        }

        private Control BuildIdentityBlock()
        {
            var group = new GroupBox
            {
                Text = "This hub", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8)
            };
            var inner = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            // A read-only text box rather than a label, so the id can be selected and copied.
            inner.Controls.Add(new TextBox
            {
                Text = String.IsNullOrEmpty(_hubId) ? "(not yet minted)" : _hubId,
                ReadOnly = true, Width = S(300), Margin = new Padding(0, 0, 0, 4)
            });
            inner.Controls.Add(new Label
            {
                UseMnemonic = false, Text =
                    "Every registration below is stamped with this id. Resetting ZalreRio mints a " +
                    "new one, which restarts every registration on this machine.\n" +
                    CharmManagerViewModel.LicensingNote,
                AutoSize = true, MaximumSize = new Size(ContentWidth - S(24), 0),
                ForeColor = Color.Gray, Margin = new Padding(0)
            });
            group.Controls.Add(inner);
            return group;
        }

        /// <summary>
        /// Clearing and refilling the list raises selection events with nothing selected. Handling
        /// them would set _selectedId to null and lose the charm that Reload is about to reselect.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            if (_reloading)
            {
                return;
            }
            // Every item's Tag is the CharmRow that Reload attached, so the cast holds for any
            // item in the list.
            _selectedId = _list.SelectedItems.Count > 0
                ? ((CharmRow)_list.SelectedItems[0].Tag).Id : null;
            RenderDetail(_list.SelectedItems.Count > 0
                ? (CharmRow)_list.SelectedItems[0].Tag : null);
        }

        /// <summary>
        /// If the view model throws, the error goes to the status line and the list, detail and
        /// revoked-and-banned panels keep their previous contents.
        /// </summary>
        public void Reload()
        {
            IReadOnlyList<CharmRow> rows;
            try
            {
                // Passes the launch allow-list, which is null without settings, together with
                // OffersSettings as the check for whether each charm offers settings.
                rows = CharmManagerViewModel.Rows(
                    _charmsFolder,
                    _settings == null ? null : _settings.CharmLaunchAllowedSchemes,
                    OffersSettings);
            }
            catch (Exception error)
            {
                SetStatus("The charms folder could not be read: " + error.Message, false);
                return;
            }
            _reloading = true;
            // EndUpdate and the reset of _reloading sit in a finally block, so a throw while
            // adding items cannot leave the list frozen or selection events ignored for good.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var row in rows)
                {
                    var item = new ListViewItem(new[]
                    {
                        row.Id, row.Kind, row.PublisherLabel, row.VersionLabel,
                        row.StatusLabel, row.TierLabel, row.GrantedLabel
                    });
                    item.Tag = row;
                    // Reselects the previously selected charm by id, ignoring case. If that charm
                    // is no longer among the rows, nothing is selected and the detail panel shows
                    // its prompt.
                    if (String.Equals(row.Id, _selectedId, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = true;
                    }
                    _list.Items.Add(item);
                }
            }
            finally
            {
                _list.EndUpdate();
                _reloading = false;
            }
            // The detail panel is always redrawn from the new row object, so it reflects the state
            // after an action even when the selection did not change.
            RenderDetail(_list.SelectedItems.Count > 0
                ? (CharmRow)_list.SelectedItems[0].Tag : null);
            RenderLists();
        }

        // Takeback actions do not belong to a charm row, so the state that has to be
        // undone is laid out on its own: what is revoked and what is banned, each with
        // the action that undoes it.
        private void RenderLists()
        {
            // Controls.Clear removes controls without disposing them, so they are copied out first
            // and then disposed by hand. Clearing the collection while iterating over it directly
            // would fail.
            _lists.SuspendLayout();
            var stale = _lists.Controls.Cast<Control>().ToList();
            _lists.Controls.Clear();
            foreach (var control in stale)
            {
                control.Dispose();
            }
            var heading = new Label
            {
                UseMnemonic = false, Text = "Revoked and banned", AutoSize = true,
                Font = new Font(_list.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 4),
                AccessibleName = "Revoked and banned"
            };
            _tips.SetToolTip(heading,
                "Charms on these lists are not loaded. Each line stays here whether or not " +
                "its charm file is on disk.");
            _lists.Controls.Add(heading);
            // A note from the view model is shown in red, with its tooltip, above the lines.
            string note = CharmManagerViewModel.ListsNote(_charmsFolder);
            if (note != null)
            {
                var noteLabel = Gray(note);
                noteLabel.ForeColor = Color.Red;
                noteLabel.AccessibleName = note;
                _tips.SetToolTip(noteLabel, note);
                _lists.Controls.Add(noteLabel);
            }
            var lines = CharmManagerViewModel.ListRows(_charmsFolder);
            // The "nothing" line appears only when there are no lines and no note, so it never
            // sits under a red note.
            if (lines.Count == 0 && note == null)
            {
                var none = Gray("Nothing is revoked or banned on this hub.");
                none.AccessibleName = none.Text;
                _tips.SetToolTip(none, none.Text);
                _lists.Controls.Add(none);
            }
            foreach (var line in lines)
            {
                var row = new FlowLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                    Margin = new Padding(0, 2, 0, 0)
                };
                // A FlowLayoutPanel lays its children out at their preferred width, so the
                // label's wrap width is capped here to leave room for the button beside it.
                var text = Gray(line.Line, S(6), S(8));
                // Leaves 110 scaled pixels for the undo button; at scale 1 the label wraps at 438.
                text.MaximumSize = new Size(ContentWidth - S(110), 0);
                text.AccessibleName = line.Line;
                _tips.SetToolTip(text, line.Line);
                row.Controls.Add(text);
                // Copied into locals so that each button's lambda keeps this line's publisher and
                // id.
                string publisher = line.Publisher;
                string id = line.Id;
                // Only a list named exactly "Banned" gets Unban; a line from any other list gets
                // Unrevoke.
                bool banned = line.List == "Banned";
                var take = Verb(line.Verb, () => banned
                    ? CharmManagerViewModel.UnbanCharm(_charmsFolder, publisher, id)
                    : CharmManagerViewModel.Unrevoke(_charmsFolder, publisher, id));
                take.AccessibleName = line.Verb + " " + id;
                take.AccessibleDescription = line.VerbTip;
                _tips.SetToolTip(take, line.VerbTip);
                row.Controls.Add(take);
                _lists.Controls.Add(row);
            }
            _lists.ResumeLayout();
        }

        /// <summary>
        /// The checks run in a fixed order. No row shows a hint, a load error shows only the error,
        /// and an unregistered charm stops after its description. Only a registered charm gets
        /// scope rows, action buttons and settings.
        /// </summary>
        private void RenderDetail(CharmRow row)
        {
            _detail.SuspendLayout();
            // Also empties _scopeChecks and _settingControls, so the early returns below leave
            // nothing for Approve or Save to read.
            ClearDetail();
            if (row == null)
            {
                // Tells an empty folder apart from a list that has rows but no selection.
                _detail.Controls.Add(Gray(_list.Items.Count == 0
                    ? "No charm files in " + _charmsFolder
                    : "Select a charm above to see what it asked for."));
                _detail.ResumeLayout();
                return;
            }
            if (row.LoadError != null)
            {
                // Only the manifest path, the error text and reload advice are shown; no
                // definition lines or actions follow.
                _detail.Controls.Add(Gray("This charm could not be loaded: " + row.ManifestPath));
                _detail.Controls.Add(Gray(row.LoadError));
                _detail.Controls.Add(Gray(
                    "After saving the corrected file, reload the dashboard or reopen the Services drawer. " +
                    "A new MusicBee Tools menu entry requires restarting MusicBee."));
                _detail.ResumeLayout();
                return;
            }
            _detail.Controls.Add(new Label
            {
                UseMnemonic = false, Text = row.Id, AutoSize = true,
                Font = new Font(_list.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 2)
            });
            // Without a manifest on disk only the publisher, status and the row's own note are
            // known, so the definition lines are skipped.
            if (!row.ManifestOnFile)
            {
                _detail.Controls.Add(Gray("publisher: " + row.PublisherLabel
                    + "   status: " + row.StatusLabel));
                _detail.Controls.Add(Gray(row.NoCharmFileNote));
            }
            else
            {
                RenderDefinitionLines(row);
            }
            // Returning here means an unregistered charm never gets scope tick boxes, Approve,
            // Revoke or Ban.
            if (!row.IsRegistered)
            {
                _detail.Controls.Add(Gray(
                    "This charm file carries no registration, so there is nothing to approve: " +
                    "it is one of ZalreRio's own, or a manifest somebody placed in the folder by hand."));
                _detail.ResumeLayout();
                return;
            }
            if (row.Scopes.Count == 0)
            {
                _detail.Controls.Add(Gray("This charm asks for nothing."));
            }
            // With no scopes this loop adds nothing, and the "asks for nothing" line above stands
            // in.
            foreach (var scope in row.Scopes)
            {
                _detail.Controls.Add(BuildScopeRow(row, scope));
            }
            _detail.Controls.Add(BuildActionRow(row));
            // The editable block needs at least one schema entry. Otherwise only the view model's
            // note, if there is one, is shown.
            if (row.Settings != null && row.Settings.Count > 0)
            {
                _detail.Controls.Add(BuildSettingsBlock(row));
            }
            else if (!String.IsNullOrEmpty(row.SettingsNote))
            {
                _detail.Controls.Add(Gray("settings: " + row.SettingsNote, S(8), 0));
            }
            _detail.ResumeLayout();
        }

        // The charm's own content: what it is, who published it, how it is launched and
        // where it appears.
        private void RenderDefinitionLines(CharmRow row)
        {
            _detail.Controls.Add(Gray("kind: " + row.Kind + "   publisher: " + row.PublisherLabel
                + "   version: " + row.VersionLabel));
            // The credential and signer labels are appended only when they are set, so an absent
            // value leaves no trailing separator.
            string tier = "status: " + row.StatusLabel + "   tier: " + row.TierLabel;
            if (!String.IsNullOrEmpty(row.CredentialLabel))
            {
                tier += "   " + row.CredentialLabel;
            }
            if (!String.IsNullOrEmpty(row.SignerLabel))
            {
                tier += "   " + row.SignerLabel;
            }
            _detail.Controls.Add(Gray(tier));
            if (!String.IsNullOrEmpty(row.ObservedImagePath))
            {
                _detail.Controls.Add(Gray("image: " + row.ObservedImagePath));
            }
            _detail.Controls.Add(Gray("launch: " + row.LaunchTargetLabel
                + "   appears: " + row.PlacementsLabel));
            _detail.Controls.Add(Gray("launch fallback: " + row.LaunchFallbackTargetLabel));
            // The explanation appears only when a real fallback target is set; a blank or
            // whitespace target counts as none.
            if (!String.IsNullOrWhiteSpace(row.LaunchFallbackTarget))
            {
                _detail.Controls.Add(Gray(
                    "The fallback is tried only when the primary is unavailable or dispatch fails; "
                    + "both targets follow the same launch policy."));
            }
            _detail.Controls.Add(Gray("verbs: " + row.VerbPathsLabel));
            if (!String.IsNullOrEmpty(row.SourcesLabel))
            {
                _detail.Controls.Add(Gray("source: " + row.SourcesLabel));
            }
            if (!String.IsNullOrEmpty(row.LaunchNote))
            {
                _detail.Controls.Add(Gray(row.LaunchNote));
            }
            if (!String.IsNullOrEmpty(row.LaunchFallbackNote))
            {
                _detail.Controls.Add(Gray("Fallback: " + row.LaunchFallbackNote));
            }
        }

        // Whether a charm offers settings, decided by the same check the REST layer uses.
        private bool OffersSettings(CharmManifest manifest)
        {
            return SystemHandlers.OffersSettings(manifest,
                _settings == null ? null : _settings.HubId, DateTime.UtcNow);
        }

        // Editable settings, painted from the schema's declared type so a list is a dropdown of
        // its options, a bool is a tick box and a number a bounded counter. Nothing is written
        // until Save.
        private Control BuildSettingsBlock(CharmRow row)
        {
            // Three columns: name, editor and description. The heading, the Save button and the
            // closing note each span all three.
            var block = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3,
                Dock = DockStyle.Top, Margin = new Padding(0, S(10), 0, 0)
            };
            block.Controls.Add(new Label
            {
                UseMnemonic = false, Text = "Settings", AutoSize = true,
                Font = new Font(_list.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, S(4))
            });
            // The control just added is the heading, so this spans it across the three columns.
            block.SetColumnSpan(block.Controls[block.Controls.Count - 1], 3);
            string prefix = "charm." + row.Id + ".";
            foreach (var entry in row.Settings)
            {
                // Example: for row id "player" and key "charm.player.volume", the label reads
                // "volume". Keys without that prefix, in any case, are shown whole.
                string name = entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? entry.Key.Substring(prefix.Length) : entry.Key;
                block.Controls.Add(new Label
                {
                    UseMnemonic = false, Text = name, AutoSize = true,
                    Margin = new Padding(0, S(6), S(8), 0)
                });
                // A null editor means the type is not handled here. The entry is then left out of
                // _settingControls, so Save never writes it.
                Control editor = SettingControl(entry);
                if (editor != null)
                {
                    _settingControls.Add(new KeyValuePair<SchemaEntry, Control>(entry, editor));
                }
                // The placeholder takes the editor's cell so the description still lands in the
                // third column.
                block.Controls.Add(editor ?? Gray("(" + entry.Type + ": not editable here)",
                    S(6), S(8)));
                var info = Gray(entry.Description ?? "", S(6), 0);
                // At scale 1 descriptions wrap at 248 pixels.
                info.MaximumSize = new Size(ContentWidth - S(300), 0);
                block.Controls.Add(info);
            }
            var save = new Button
            {
                UseMnemonic = false, Text = "Save settings", AutoSize = true,
                Margin = new Padding(0, S(6), 0, 0)
            };
            string id = row.Id;
            // ChangedSettings runs when Save is clicked, so it reads the editors' values at that
            // moment rather than when the block was built.
            save.Click += (s, e) => RunVerb(() => CharmManagerViewModel.ApplySettings(
                _charmsFolder, id, ChangedSettings(), OffersSettings));
            block.Controls.Add(save);
            block.SetColumnSpan(save, 3);
            block.Controls.Add(Gray(
                "Saved to this charm's own store, where it reads them. Only what you changed is written."));
            block.SetColumnSpan(block.Controls[block.Controls.Count - 1], 3);
            return block;
        }

        /// <summary>
        /// Maps the schema type string to an editor. Any type other than bool, options, int, double
        /// or string gets null.
        /// </summary>
        private Control SettingControl(SchemaEntry entry)
        {
            var margin = new Padding(0, S(2), S(8), 0);
            switch (entry.Type)
            {
                case "bool":
                {
                    var box = new CheckBox
                    {
                        UseMnemonic = false, Text = "", AutoSize = true, Checked = entry.Current is bool ? (bool)entry.Current : false,
                        Margin = new Padding(0, S(6), S(8), 0)
                    };
                    return box;
                }
                case "options":
                {
                    var combo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList, Width = S(180), Margin = margin
                    };
                    // Null options leave the drop-down empty.
                    if (entry.Options != null)
                    {
                        combo.Items.AddRange(entry.Options.Cast<object>().ToArray());
                    }
                    // A current value that is not a string, or not among the options, leaves no
                    // item selected; ChangedSettings then reads null for it.
                    combo.SelectedItem = entry.Current as string;
                    return combo;
                }
                case "int":
                case "double":
                {
                    // The view model supplies the bounds, step, decimals and starting value for
                    // both int and double entries.
                    var editor = CharmManagerViewModel.NumberEditorFor(entry);
                    // The initializer assigns in the order written, so Minimum and Maximum are set
                    // before Value. Setting Value first could fall outside the default range of 0
                    // to 100 and throw.
                    return new NumericUpDown
                    {
                        Minimum = editor.Minimum, Maximum = editor.Maximum,
                        Increment = editor.Increment, DecimalPlaces = editor.DecimalPlaces,
                        Width = S(100), Margin = margin, Value = editor.Value
                    };
                }
                case "string":
                {
                    var text = new TextBox
                    {
                        Text = entry.Current as string ?? "", Width = S(220), Margin = margin
                    };
                    return text;
                }
                default:
                    return null;
            }
        }

        // Reads each editor's current value back against its entry; the view model keeps
        // only what changed.
        private IDictionary<string, object> ChangedSettings()
        {
            // Each value keeps the type its control yields: bool, string or null, decimal, or
            // string. Pairs whose control is of any other type are skipped.
            var values = new List<KeyValuePair<SchemaEntry, object>>();
            foreach (var pair in _settingControls)
            {
                object value;
                if (pair.Value is CheckBox check)
                {
                    value = check.Checked;
                }
                else if (pair.Value is ComboBox combo)
                {
                    value = combo.SelectedItem as string;
                }
                else if (pair.Value is NumericUpDown number)
                {
                    // NumericUpDown always yields a decimal, for int entries as well as double
                    // ones.
                    value = number.Value;
                }
                else if (pair.Value is TextBox text)
                {
                    value = text.Text;
                }
                else
                {
                    continue;
                }
                values.Add(new KeyValuePair<SchemaEntry, object>(pair.Key, value));
            }
            // The view model compares these values with each entry and keeps only the ones that
            // differ.
            return CharmManagerViewModel.ChangedSettings(values);
        }

        // One scope's line with its tick-box when it can be granted. The line itself is
        // produced by the view model.
        private Control BuildScopeRow(CharmRow row, CharmScopeRow scope)
        {
            var holder = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Dock = DockStyle.Top, Margin = new Padding(0, 6, 0, 0)
            };
            // A requested scope that cannot be granted still gets a tick box, but a disabled one:
            // it shows its state, and TickedScopes skips it.
            if (scope.CanGrant || scope.Requested)
            {
                // Wrapping to the content column keeps a long line only as tall as its text.
                var check = new CheckBox
                {
                    Text = scope.Line, UseMnemonic = false, AutoSize = true,
                    MaximumSize = new Size(ContentWidth - S(24), 0), Checked = scope.Granted,
                    Enabled = scope.CanGrant, Tag = scope.Scope, Margin = new Padding(0)
                };
                _scopeChecks.Add(check);
                holder.Controls.Add(check);
            }
            else
            {
                // Scopes that are neither grantable nor requested get a plain label, indented so
                // it lines up with the text of the tick boxes.
                holder.Controls.Add(new Label
                {
                    Text = scope.Line, UseMnemonic = false, AutoSize = true,
                    MaximumSize = new Size(ContentWidth - S(24), 0),
                    Margin = new Padding(S(18), 0, 0, 0)
                });
            }
            var actions = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(S(18), 0, 0, 0)
            };
            // The state label is always shown, coloured by StateColor.
            actions.Controls.Add(new Label
            {
                UseMnemonic = false, Text = scope.State, AutoSize = true,
                ForeColor = StateColor(scope.State), Font = new Font(_list.Font, FontStyle.Bold),
                Margin = new Padding(0, S(6), S(8), 0)
            });
            if (!String.IsNullOrEmpty(scope.ReleasedLabel))
            {
                actions.Controls.Add(new Label
                {
                    UseMnemonic = false, Text = scope.ReleasedLabel, AutoSize = true,
                    ForeColor = Color.Gray, Font = new Font(_list.Font, FontStyle.Bold),
                    Margin = new Padding(0, S(6), S(8), 0)
                });
            }
            if (!String.IsNullOrEmpty(scope.EnforcementLabel))
            {
                actions.Controls.Add(Gray(scope.EnforcementLabel, S(6), S(8)));
            }
            if (!String.IsNullOrEmpty(scope.CannotGrantReason))
            {
                actions.Controls.Add(Gray(scope.CannotGrantReason, S(6), S(8)));
            }
            if (!String.IsNullOrEmpty(scope.LicenseLabel))
            {
                actions.Controls.Add(Gray(scope.LicenseLabel, S(6), S(8)));
            }
            string scopeName = scope.Scope;
            // Decline appears only for a known scope that is neither declined nor banned, and Ban
            // for any known scope not yet banned. A banned scope shows Unban alone.
            if (scope.Known && !scope.Declined && !scope.Banned)
            {
                actions.Controls.Add(Verb("Decline", () =>
                    CharmManagerViewModel.Decline(_charmsFolder, row.Id, scopeName)));
            }
            if (scope.Known && !scope.Banned)
            {
                actions.Controls.Add(Verb("Ban", () =>
                    CharmManagerViewModel.Ban(_charmsFolder, row.Id, scopeName)));
            }
            if (scope.Banned)
            {
                actions.Controls.Add(Verb("Unban", () =>
                    CharmManagerViewModel.Unban(_charmsFolder, row.Id, scopeName)));
            }
            holder.Controls.Add(actions);
            return holder;
        }

        /// <summary>
        /// Approve, Revoke or Dismiss, and Ban this charm, each enabled by the row's flags, with a
        /// line explaining approval or why it is unavailable.
        /// </summary>
        private Control BuildActionRow(CharmRow row)
        {
            var holder = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 0)
            };
            var primary = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };
            var approve = new Button
            {
                UseMnemonic = false, Text = "Approve", AutoSize = true,
                Enabled = row.CanApprove, Margin = new Padding(0, 0, 6, 0)
            };
            string id = row.Id;
            // The hash of the manifest as rendered is sent to Approve together with the ticked
            // scopes, both captured when the detail panel was built.
            string shownHash = row.ManifestHash;
            // TickedScopes is evaluated at click time, so Approve receives the tick boxes as they
            // stand when the button is pressed.
            approve.Click += (s, e) => RunVerb(() =>
                CharmManagerViewModel.Approve(_charmsFolder, id, TickedScopes(), shownHash));
            primary.Controls.Add(approve);
            var revoke = new Button
            {
                UseMnemonic = false, Text = row.RevokeVerb, AutoSize = true,
                Enabled = row.CanRevoke, Margin = new Padding(0)
            };
            // Only a RevokeVerb of exactly "Dismiss" calls Dismiss; any other text calls Revoke.
            bool dismissing = row.RevokeVerb == "Dismiss";
            revoke.Click += (s, e) => RunVerb(() => dismissing
                ? CharmManagerViewModel.Dismiss(_charmsFolder, id)
                : CharmManagerViewModel.Revoke(_charmsFolder, id));
            primary.Controls.Add(revoke);
            var ban = new Button
            {
                UseMnemonic = false, Text = "Ban this charm", AutoSize = true,
                Enabled = row.CanBan, Margin = new Padding(6, 0, 0, 0)
            };
            ban.AccessibleName = "Ban this charm";
            ban.AccessibleDescription = row.BanTip;
            _tips.SetToolTip(ban, row.BanTip);
            // BanCharm is given the charm id and null as its third argument.
            ban.Click += (s, e) => RunVerb(() =>
                CharmManagerViewModel.BanCharm(_charmsFolder, id, null));
            primary.Controls.Add(ban);
            holder.Controls.Add(primary);
            holder.Controls.Add(Gray(row.CanApprove
                ? "Approve grants exactly what is ticked, and nothing else. A charm " +
                  "with no credential yet collects one the next time it registers - nothing " +
                  "is handed over now. A charm that is already running keeps the credential " +
                  "it has, and that credential now carries exactly what is ticked."
                : row.CannotApproveReason));
            // The reason is shown only when banning is unavailable and a reason was given.
            if (!row.CanBan && !String.IsNullOrEmpty(row.CannotBanReason))
            {
                holder.Controls.Add(Gray("Ban this charm: " + row.CannotBanReason, S(2), 0));
            }
            return holder;
        }

        /// <summary>
        /// Creates a small action button whose click goes through RunVerb, so it gets the same
        /// error handling, status line and reload.
        /// </summary>
        private Button Verb(string text, Func<CharmActionResult> act)
        {
            var button = new Button
            {
                UseMnemonic = false, Text = text, AutoSize = true,
                Margin = new Padding(0, S(2), S(4), 0)
            };
            button.Click += (s, e) => RunVerb(act);
            return button;
        }

        /// <summary>
        /// Any exception becomes a Refused result. The message is shown, then Reload rebuilds the
        /// list and both panels, so each action is followed by a full refresh.
        /// </summary>
        private void RunVerb(Func<CharmActionResult> act)
        {
            CharmActionResult result;
            try
            {
                result = act();
            }
            catch (Exception error)
            {
                result = CharmActionResult.Refused(error.Message);
            }
            SetStatus(result.Message, result.Ok);
            Reload();
        }

        /// <summary>
        /// Only boxes that are both ticked and enabled count. ToList takes a snapshot, so the
        /// result does not change when Reload clears _scopeChecks.
        /// </summary>
        private IEnumerable<string> TickedScopes()
        {
            return _scopeChecks.Where(c => c.Checked && c.Enabled)
                .Select(c => (string)c.Tag).ToList();
        }

        /// <summary>
        /// Does nothing when called before Compose has created the status line.
        /// </summary>
        private void SetStatus(string message, bool ok)
        {
            if (_statusLine == null)
            {
                return;
            }
            _statusLine.Text = message ?? "";
            _statusLine.ForeColor = ok ? Color.FromArgb(0x4C, 0xAF, 0x50) : Color.Red;
        }

        /// <summary>
        /// Exact, case-sensitive matches: granted is green, banned red, declined orange, and any
        /// other state gray.
        /// </summary>
        private static Color StateColor(string state)
        {
            if (state == "granted")
            {
                return Color.FromArgb(0x4C, 0xAF, 0x50);
            }
            if (state == "banned")
            {
                return Color.Red;
            }
            if (state == "declined")
            {
                return Color.FromArgb(0xC8, 0x64, 0x00);
            }
            return Color.Gray;
        }

        /// <summary>
        /// Standard gray note label. At scale 1 it wraps at 524 pixels, and the two margin
        /// parameters set only the top and right.
        /// </summary>
        private Label Gray(string text, int topMargin = 0, int rightMargin = 0)
        {
            return new Label
            {
                UseMnemonic = false, Text = text, AutoSize = true,
                MaximumSize = new Size(ContentWidth - S(24), 0),
                ForeColor = Color.Gray, Margin = new Padding(0, topMargin, rightMargin, 0)
            };
        }

        /// <summary>
        /// The tracking lists are cleared first so no handler can read controls about to be
        /// disposed. The children are copied before Clear, because Clear does not dispose them.
        /// </summary>
        private void ClearDetail()
        {
            _scopeChecks.Clear();
            _settingControls.Clear();
            var stale = _detail.Controls.Cast<Control>().ToList();
            _detail.Controls.Clear();
            foreach (var control in stale)
            {
                control.Dispose();
            }
        }

    }
}
