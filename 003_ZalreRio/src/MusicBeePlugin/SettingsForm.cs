/*
 * Builds the maintenance section of the settings form. It reads shuffle progress from files in a
 * "shuffle" folder next to the settings file and shows that progress beside the AutoQ state. It
 * adds buttons that ask for confirmation and then delete shuffle state, influences or the banlist.
 * It also adds links to the REST dashboard, an optional diagnostics page and the local data files.
 * Every path comes from the directory of _settings.SettingsPath, so the counters, the reset
 * buttons and the file links all work on the same files. Under a Remote Desktop session, links
 * copy their URL instead of launching it, and the file links are left out.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    /// <summary>
    /// Settings form for the ZalreRio plugin.
    /// </summary>
    public partial class SettingsForm : Form
    {
        #region Maintenance UI

        /// <summary>
        /// Builds the maintenance group of the main ZalreRio settings form:
        /// a status row, the shuffle/influence/banlist
        /// reset buttons, and the row of link labels (Dashboard, Diagnostics, etc.).
        /// </summary>
        private Panel BuildMaintenanceGroup()
        {
            // Outer panel that stacks rows top to bottom without wrapping and sizes itself to its
            // content, so the order of the g.Controls.Add calls below is the order shown on
            // screen.
            FlowLayoutPanel g = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };

            // Status row
            int playedCount = 0;
            int totalCount = 0;
            // The outer try covers computing the directory and listing files, for example when
            // SettingsPath has no usable directory. Any failure leaves both counts at zero instead
            // of stopping the form from being built.
            try
            {
                string shuffleDir = Path.Combine(Path.GetDirectoryName(_settings.SettingsPath), "shuffle");
                if (Directory.Exists(shuffleDir))
                {
                    // totalCount adds up the total from every state_*.meta.json file. With two
                    // files reporting 120 and 80, the status shows 200.
                    foreach (string metaFile in Directory.GetFiles(shuffleDir, "state_*.meta.json"))
                    {
                        try
                        {
                            string metaJson = File.ReadAllText(metaFile);
                            // The JSON is not parsed; the regex takes the first "totalTracks":
                            // number pair in the text. A file without that key adds nothing. A
                            // number too large for int makes int.Parse throw, and the inner catch
                            // then skips only that file.
                            Match totalMatch = Regex.Match(metaJson, "\"totalTracks\":\\s*(\\d+)");
                            if (totalMatch.Success)
                                totalCount += int.Parse(totalMatch.Groups[1].Value);
                        }
                        catch { }
                    }
                    // Played count is the number of lines in each state_*.played file, blank lines
                    // included, summed over all such files. Files holding 35 and 10 lines give 45.
                    foreach (string playedFile in Directory.GetFiles(shuffleDir, "state_*.played"))
                    {
                        // Each file has its own try, so one unreadable or locked file does not
                        // lose the counts of the others.
                        try { playedCount += File.ReadAllLines(playedFile).Length; }
                        catch { }
                    }
                }
            }
            catch { }
            // The counts computed above are kept in fields after the method returns; the reset
            // handlers below change only the label text, not these fields.
            _shufflePlayedCount = playedCount;
            _shuffleTotalCount = totalCount;

            // When Shuffle is null, a fresh ShuffleSettings supplies the Enabled flag, so the text
            // then depends on that type's default. Example: 45 played of 200 gives "Shuffle: 45 of
            // 200 played".
            string shuffleStatus = (_settings.Shuffle ?? new ShuffleSettings()).Enabled ? $"Shuffle: {playedCount} of {totalCount} played" : "Shuffle: disabled";
            // The PickMode enum name is lowercased for display after the "AutoQ: " prefix.
            string autoQStatus = _settings.AutoQ.Enabled ? $"AutoQ: {_settings.AutoQ.PickMode.ToString().ToLower()}" : "AutoQ: disabled";

            FlowLayoutPanel statusRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };

            // Shuffle status label
            _shuffleStatusLabel = new Label
            {
                Text = shuffleStatus,
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0, 0, 16, 0)
            };
            // Kept in a field because the Reset Shuffle and Reset All handlers rewrite its text
            // after the form is built.
            statusRow.Controls.Add(_shuffleStatusLabel);

            // AutoQ status label
            _autoQStatusLabel = new Label
            {
                Text = autoQStatus,
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0)
            };
            statusRow.Controls.Add(_autoQStatusLabel);

            g.Controls.Add(statusRow);

            // Buttons row 1
            FlowLayoutPanel row1 = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };

            // The four reset buttons follow one pattern: a Yes/No prompt, deletion of files, then
            // either a completion box or an error box showing the exception message. Answering No
            // does nothing.
            Button resetShuffleBtn = new Button
            {
                Text = "Reset Shuffle",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0, 0, 4, 0)
            };
            resetShuffleBtn.Click += delegate {
                if (MessageBox.Show("Reset shuffle history? All tracks will be marked as unplayed.", "Reset Shuffle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        string shuffleDir = Path.Combine(Path.GetDirectoryName(_settings.SettingsPath), "shuffle");
                        if (Directory.Exists(shuffleDir))
                        {
                            // These patterns are wider than the state_* patterns counted above, so
                            // any .json, .txt or .played file directly in the shuffle folder is
                            // removed; subfolders are not touched. If a delete throws partway,
                            // earlier files stay deleted and the catch reports the error.
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.json")) File.Delete(file);
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.txt")) File.Delete(file);
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.played")) File.Delete(file);
                        }
                        // The label follows the checkbox's current state rather than the saved
                        // setting, so it reflects an unsaved toggle. The text is reset to zero
                        // counts without re-reading the folder.
                        _shuffleStatusLabel.Text = _shuffleEnabledCheckBox.Checked ? "Shuffle: 0 of 0 played" : "Shuffle: disabled";
                        MessageBox.Show("Shuffle history cleared.", "Reset Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to reset: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            row1.Controls.Add(resetShuffleBtn);

            Button resetInfluencesBtn = new Button
            {
                Text = "Reset Influences",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0, 0, 4, 0)
            };
            resetInfluencesBtn.Click += delegate {
                if (MessageBox.Show("Clear all artist/genre influences?", "Reset Influences", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // A missing influences.txt is treated as already cleared, so the user
                        // still sees the success message.
                        string influencePath = Path.Combine(Path.GetDirectoryName(_settings.SettingsPath), "influences.txt");
                        if (File.Exists(influencePath))
                            File.Delete(influencePath);
                        MessageBox.Show("Influences cleared.", "Reset Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to reset: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            row1.Controls.Add(resetInfluencesBtn);

            Button clearBanlistBtn = new Button
            {
                Text = "Reset Banlist",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0, 0, 4, 0)
            };
            clearBanlistBtn.Click += delegate {
                if (MessageBox.Show("Clear the banlist? All banned tracks will be unbanned.", "Reset Banlist", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // Same as influences: the banlist file is deleted only if it exists, and
                        // success is reported either way.
                        string banPath = Path.Combine(Path.GetDirectoryName(_settings.SettingsPath), "banned.txt");
                        if (File.Exists(banPath))
                            File.Delete(banPath);
                        MessageBox.Show("Banlist cleared.", "Reset Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to reset: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            row1.Controls.Add(clearBanlistBtn);

            Button resetBtn = new Button
            {
                Text = "Reset All",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(200, 80, 80),
                Margin = new Padding(0)
            };
            // Runs the same three deletions in order: shuffle files, influences, then banlist. One
            // exception stops all later steps, so a locked shuffle file leaves influences and
            // banlist in place.
            resetBtn.Click += delegate {
                if (MessageBox.Show("Reset ALL data? This will clear shuffle history, influences, and banlist.", "Reset All", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try
                    {
                        string configDir = Path.GetDirectoryName(_settings.SettingsPath);
                        string shuffleDir = Path.Combine(configDir, "shuffle");
                        if (Directory.Exists(shuffleDir))
                        {
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.json")) File.Delete(file);
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.txt")) File.Delete(file);
                            foreach (string file in Directory.GetFiles(shuffleDir, "*.played")) File.Delete(file);
                        }
                        string influencePath = Path.Combine(configDir, "influences.txt");
                        if (File.Exists(influencePath)) File.Delete(influencePath);
                        string banPath = Path.Combine(configDir, "banned.txt");
                        if (File.Exists(banPath)) File.Delete(banPath);
                        // The status label is only updated once every deletion above has
                        // succeeded.
                        _shuffleStatusLabel.Text = _shuffleEnabledCheckBox.Checked ? "Shuffle: 0 of 0 played" : "Shuffle: disabled";
                        MessageBox.Show("All data cleared.", "Reset Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to reset: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            row1.Controls.Add(resetBtn);

            g.Controls.Add(row1);

            // Tooltips are attached through the shared _toolTip, which must already exist before
            // this method runs.
            _toolTip.SetToolTip(resetShuffleBtn, "Clear shuffle play history");
            _toolTip.SetToolTip(resetInfluencesBtn, "Clear artist/genre preferences");
            _toolTip.SetToolTip(clearBanlistBtn, "Unban all tracks");
            _toolTip.SetToolTip(resetBtn, "Clear all ZalreRio data");

            // Stale resources notice (hidden initially)
            _staleResourcesLabel = new Label
            {
                Text = "",
                AutoSize = true,
                ForeColor = Color.FromArgb(200, 150, 50),
                Font = new Font("Segoe UI", 8),
                Margin = new Padding(0, 8, 0, 0),
                Visible = false
            };
            // Added hidden and with empty text; nothing in this method fills or shows it.
            g.Controls.Add(_staleResourcesLabel);

            // Dashboard link
            bool isRdp = SystemInformation.TerminalServerSession;
            string localIp = isRdp ? GetLocalIpAddress() : "localhost";
            string dashboardUrl = $"http://{localIp}:{_settings.RestPort}/dashboard";
            LinkLabel dashboardLink = new LinkLabel
            {
                Text = dashboardUrl + " - Web Dashboard",
                AutoSize = true,
                Font = new Font("Segoe UI", 8),
                LinkColor = Color.FromArgb(100, 100, 100),
                Margin = new Padding(0, 8, 0, 2)
            };
            if (isRdp)
            {
                dashboardLink.Click += delegate {
                    // Clipboard failures are ignored, so a click can end with nothing copied and
                    // no message.
                    try { Clipboard.SetText(dashboardUrl); } catch { }
                };
                _toolTip.SetToolTip(dashboardLink, "Click to copy URL to clipboard");
            }
            else
            {
                dashboardLink.Click += delegate {
                    // Process.Start with a URL hands it to the shell to open the default handler;
                    // any failure is swallowed.
                    try { System.Diagnostics.Process.Start(dashboardUrl); } catch { }
                };
            }
            g.Controls.Add(dashboardLink);

            // Diagnostics link (only if enabled)
            if (_settings.Diagnostics?.DiagEndpointEnabled == true)
            {
                // Reached only when Diagnostics is non-null and DiagEndpointEnabled is true,
                // because a null from ?. never equals true. The link reuses the same host and port
                // as the dashboard link.
                string diagUrl = $"http://{localIp}:{_settings.RestPort}/diag";
                LinkLabel diagLink = new LinkLabel
                {
                    Text = diagUrl + " - Diagnostics",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8),
                    LinkColor = Color.FromArgb(100, 100, 100),
                    Margin = new Padding(0, 0, 0, 2)
                };
                // Same choice as the dashboard link: copy the URL under RDP, open it otherwise.
                if (isRdp)
                {
                    diagLink.Click += delegate {
                        try { Clipboard.SetText(diagUrl); } catch { }
                    };
                    _toolTip.SetToolTip(diagLink, "Click to copy URL to clipboard");
                }
                else
                {
                    diagLink.Click += delegate {
                        try { System.Diagnostics.Process.Start(diagUrl); } catch { }
                    };
                }
                g.Controls.Add(diagLink);
            }

            // File system links (hidden in RDP mode)
            if (!isRdp)
            {
                LinkLabel settingsLink = new LinkLabel
                {
                    Text = "Open settings file (zalrerio.json)",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8),
                    LinkColor = Color.FromArgb(100, 100, 100),
                    Margin = new Padding(0, 0, 0, 2)
                };
                settingsLink.Click += delegate {
                    // Opens the settings file with its associated program only if it exists;
                    // otherwise the click does nothing.
                    try { if (File.Exists(_settings.SettingsPath)) System.Diagnostics.Process.Start(_settings.SettingsPath); }
                    catch { }
                };
                g.Controls.Add(settingsLink);

                // Settings folder, Banlist, and Influences in one row
                FlowLayoutPanel fileLinkRow = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Margin = new Padding(0)
                };

                // The folder and the paths built from it are captured by the click handlers below,
                // so they are fixed when the form is built.
                string mFolder = Path.GetDirectoryName(_settings.SettingsPath);
                LinkLabel folderLink = new LinkLabel
                {
                    Text = "Settings Folder",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8),
                    LinkColor = Color.FromArgb(100, 100, 100),
                    Margin = new Padding(0, 0, 8, 0)
                };
                folderLink.Click += delegate {
                    // Explorer is started with the folder as its argument, so it opens that folder
                    // in a window.
                    try { System.Diagnostics.Process.Start("explorer.exe", mFolder); }
                    catch { }
                };
                fileLinkRow.Controls.Add(folderLink);

                string bPath = Path.Combine(mFolder, "banned.txt");
                LinkLabel banlistLink = new LinkLabel
                {
                    Text = "Banlist",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8),
                    LinkColor = Color.FromArgb(100, 100, 100),
                    Margin = new Padding(0, 0, 8, 0)
                };
                banlistLink.Click += delegate {
                    // An existing banlist opens in its associated program. A missing one is passed
                    // to Notepad, which offers to create it.
                    try { if (File.Exists(bPath)) System.Diagnostics.Process.Start(bPath); else System.Diagnostics.Process.Start("notepad.exe", bPath); }
                    catch { }
                };
                fileLinkRow.Controls.Add(banlistLink);

                string iPath = Path.Combine(mFolder, "influences.txt");
                LinkLabel influencesLink = new LinkLabel
                {
                    Text = "Influences",
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8),
                    LinkColor = Color.FromArgb(100, 100, 100),
                    Margin = new Padding(0)
                };
                influencesLink.Click += delegate {
                    // Same open-or-create behaviour as the banlist link, applied to
                    // influences.txt.
                    try { if (File.Exists(iPath)) System.Diagnostics.Process.Start(iPath); else System.Diagnostics.Process.Start("notepad.exe", iPath); }
                    catch { }
                };
                fileLinkRow.Controls.Add(influencesLink);

                g.Controls.Add(fileLinkRow);
            }

            // The returned panel carries all rows and links; the caller places it in the form.
            return g;
        }
        #endregion

    }
}
