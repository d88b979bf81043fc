/*
 * Adds the Dashboard tab to the settings tabs and builds the charm manager page, which joins the
 * tabs only once developer mode is unlocked. The two helpers lay out an editor row and give that
 * row the spare height of a stacked panel. SaveCharmTabs copies the dashboard list order and
 * checked states, the now-playing style, the transport button choices and the charm bar's list and
 * drafts into the HubSettings it is handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    // The Dashboard tab (layout and charm bar) and the Charm Manager tab, shown after 7 clicks on the version label.
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// The HUD combo's placeholder entry. On save it is stored as "explore".
        /// </summary>
        private const string HudExtraDefaultItem = "Default (HUD's own)";

        partial void AddCharmTabs(TabControl tabs)
        {
            tabs.TabPages.Add(Page("Dashboard", BuildDashboardLayoutGroup(), BuildCharmsGroup()));
            // The charms folder sits beside the settings file. With no settings path, nothing is
            // combined.
            string charmsFolder = string.IsNullOrEmpty(_settings.SettingsPath) ? "" : Path.Combine(Path.GetDirectoryName(_settings.SettingsPath), "charms");
            // Only the built tab's Page is kept. The page is built even while locked, so it exists
            // whether or not it is added below.
            _charmManagerPage = CharmManagerTab.Build(_settings, charmsFolder, S).Page;
            if (_devModeUnlocked) tabs.TabPages.Add(_charmManagerPage);
        }

        // An editor row: the list on the left filling the width, its buttons on the right.
        private TableLayoutPanel BuildEditorListRow()
        {
            // The height is scaled through S. The percent column takes the width the auto-sized
            // button column leaves over.
            var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Height = S(180), Margin = new Padding(0, 0, 0, 4) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return row;
        }

        // The editor row takes the stack's spare height; every other row keeps its own.
        private static void ConfigureEditorRows(TableLayoutPanel stack, Control editorRow)
        {
            // Rows and styles are rebuilt from the controls already in stack, so this must run
            // after every row has been added.
            stack.RowCount = stack.Controls.Count;
            stack.RowStyles.Clear();
            foreach (Control row in stack.Controls)
                stack.RowStyles.Add(row == editorRow ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            // The stack's height is each row's height plus its vertical margin, summed.
            stack.Height = stack.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical);
        }

        partial void SaveCharmTabs(HubSettings s)
        {
            // Pairs each item, in list order, with its checked state.
            var items = Enumerable.Range(0, _dashLayoutListBox.Items.Count).Select(i => (Item: (DashLayoutItem)_dashLayoutListBox.Items[i], On: _dashLayoutListBox.GetItemChecked(i))).ToList();
            var layout = s.DashboardLayout ??= new DashboardLayoutSettings();
            // "footer" is always appended last, after the listed ids.
            layout.Order = items.Select(x => x.Item.Id).Concat(new[] { "footer" }).ToList();
            // Unchecked items become hidden.
            layout.Hidden = items.Where(x => !x.On).Select(x => x.Item.Id).ToList();
            layout.CollapseAfter = (int)_dashLayoutCollapseNumeric.Value;
            // Maps the selected index to a style name. Index -1 (nothing selected) is clamped to
            // 0, which is "full".
            layout.NowPlayingStyle = new[] { "full", "noart", "horizontal", "split", "immersive" }[Math.Max(0, _nowPlayingStyleCombo.SelectedIndex)];
            s.ExtraTransportButton = _extraTransportCombo.Text.Trim();
            s.DisableExploreButton = _disableExploreCheckBox.Checked;
            string hud = _hudExtraTransportCombo.Text.Trim();
            // For example, choosing "Default (HUD's own)" saves "explore". Any other text is saved
            // trimmed, as typed.
            s.HudExtraTransportButton = hud == HudExtraDefaultItem ? "explore" : hud;
            var charms = Enumerable.Range(0, _charmsListBox.Items.Count).Select(i => (Item: (CharmItem)_charmsListBox.Items[i], On: _charmsListBox.GetItemChecked(i))).ToList();
            var bar = s.CharmBar ??= new CharmBarSettings();
            bar.Order = charms.Select(x => x.Item.Id).ToList();
            bar.Hidden = charms.Where(x => !x.On).Select(x => x.Item.Id).ToList();
            // Copies the draft with case-insensitive keys, so later edits to the draft do not
            // reach the saved dictionary.
            bar.SizeOverrides = new Dictionary<string, string>(_charmSizeOverridesDraft, StringComparer.OrdinalIgnoreCase);
            bar.BreakBefore = _charmBreakBeforeDraft.ToList();
        }
    }
}
