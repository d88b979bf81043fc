/*
 * A floating, always-on-top WinForms dialog where the user edits a filter query, sees a live
 * verdict, picks completions from an inline list and applies the result. Each text change
 * re-evaluates the verdict through FilterComposerState and re-classifies the token under the caret
 * through DslCompletion, while clicks and caret keys refresh only the suggestions. The
 * classification behind the list is kept so that accepting an entry splices text into the exact
 * span it was computed for. Entity values come from a cache that loads asynchronously and calls
 * back to rerun the refresh on the UI thread. Apply is gated by the verdict and hands normalized
 * text to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.Core.SearchDsl;

namespace ZalreRio.Plugin
{
    // Floating query composer.
    // A non-modal TopMost dialog: editor + verdict + inline autocomplete list + Apply.
    // Suggestions cover the filter grammar and, when a host API is available, library entity values.
    internal sealed class FilterComposerForm : Form
    {
        /// <summary>
        /// Upper bound on how many entity values are requested from the cache per refresh.
        /// </summary>
        private const int EntityCap = 12;

        private readonly TextBox _editor;
        private readonly Label _status;
        private readonly ListBox _list;
        private readonly Button _btnApply;
        private readonly IReadOnlyList<QualifierEntry> _grammar;
        /// <summary>
        /// Stays null when no host API is given, which also hides entity fields from Classify and
        /// suppresses entity-value suggestions.
        /// </summary>
        private readonly EntityValueCache _entityCache;
        /// <summary>
        /// Caller's callback that receives the normalized query; a null callback makes Apply a
        /// no-op apart from normalizing.
        /// </summary>
        private readonly Action<string> _onApply;
        /// <summary>
        /// Every path through RefreshSuggestions either sets this together with Populate or clears
        /// it through ClearList, so AcceptSelected never splices with a span from an earlier text.
        /// </summary>
        private DslSuggestions _current;

        /// <summary>
        /// Builds the layout, themes it, wires the handlers, then runs RefreshAll once so the
        /// seeded text (null becomes empty) already has a verdict and suggestions.
        /// </summary>
        public FilterComposerForm(string seedText, IReadOnlyList<QualifierEntry> grammar, IMusicBeeApi mbApi, Action<string> onApply)
        {
            _grammar = grammar;
            _onApply = onApply;
            if (mbApi != null)
            {
                _entityCache = new EntityValueCache(mbApi);
            }

            Text = "Filter Composer";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(750, 480);
            MinimumSize = new Size(520, 340);
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(25),
                ColumnCount = 1,
                RowCount = 4
            };
            // Rows: a fixed 84-pixel editor, an auto-sized status line, the list taking all
            // remaining height, then the auto-sized button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _editor = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                WordWrap = true,
                AcceptsReturn = false,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font(FontFamily.GenericMonospace, 9.75f),
                Text = seedText ?? string.Empty
            };
            root.Controls.Add(_editor, 0, 0);

            _status = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 4)
            };
            root.Controls.Add(_status, 0, 1);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                Font = new Font(FontFamily.GenericMonospace, 9.75f)
            };
            _list.DoubleClick += delegate(object s, EventArgs e) { AcceptSelected(); };
            _list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    AcceptSelected();
                    // Setting both flags stops the Enter key from going on to the list or the form
                    // after the pick is accepted.
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            root.Controls.Add(_list, 0, 2);

            // Right-to-left flow puts the first-added Close at the far right, with Apply to its
            // left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            Button btnClose = new Button { Text = "Close", AutoSize = true };
            btnClose.Click += delegate(object s, EventArgs e) { Close(); };
            _btnApply = new Button { Text = "Apply", AutoSize = true };
            _btnApply.Click += delegate(object s, EventArgs e) { ApplyIfEnabled(); };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(_btnApply);
            root.Controls.Add(buttons, 0, 3);

            Controls.Add(root);

            // Paint last so descendant controls created above already exist when we recurse.
            try { ApplySkinTheme(mbApi); } catch { }

            // Text edits refresh both verdict and suggestions; clicks and Left/Right/Home/End only
            // move the caret, so only suggestions need recomputing.
            _editor.TextChanged += delegate(object s, EventArgs e) { RefreshAll(); };
            _editor.Click += delegate(object s, EventArgs e) { RefreshSuggestions(); };
            _editor.KeyUp += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
                {
                    RefreshSuggestions();
                }
            };
            // Marking Up, Down and (with a non-empty list) unshifted Tab as input keys lets them
            // reach KeyDown below instead of being used for focus movement; Shift+Tab and Tab with
            // an empty list keep normal focus behaviour.
            _editor.PreviewKeyDown += delegate(object s, PreviewKeyDownEventArgs e)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down
                    || (e.KeyCode == Keys.Tab && !e.Shift && _list.Items.Count > 0))
                {
                    e.IsInputKey = true;
                }
            };
            _editor.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Up && _list.Items.Count > 0)
                {
                    // Wraps around: with 5 items, moving up from index 0 gives (0 - 1 + 5) % 5 =
                    // 4.
                    _list.SelectedIndex = (_list.SelectedIndex - 1 + _list.Items.Count) % _list.Items.Count;
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
                {
                    // With 5 items, moving down from index 4 gives (4 + 1) % 5 = 0.
                    _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Tab && !e.Shift && _list.Items.Count > 0)
                {
                    AcceptSelected();
                    e.Handled = e.SuppressKeyPress = true;
                }
            };

            RefreshAll();
        }

        /// <summary>
        /// Escape closes and Ctrl+Enter applies from any focused control; returning true marks the
        /// key as consumed.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Enter))
            {
                ApplyIfEnabled();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        // Skin-driven colors (SkinInputPanel/SkinInputControl/SkinButton) so the composer reads
        // as part of the app, whatever theme is active. Falls back to the dark palette if the host rejects.
        private void ApplySkinTheme(IMusicBeeApi mbApi)
        {
            // Reads the default-state skin colour as an ARGB int and forces alpha to 255, so a
            // colour whose alpha is zero cannot come out transparent; no API or any exception
            // yields the fallback.
            Color Skin(SkinElement el, ElementComponent comp, Color fallback)
            {
                try
                {
                    if (mbApi == null)
                    {
                        return fallback;
                    }
                    int c = mbApi.Setting_GetSkinElementColour(el, ElementState.ElementStateDefault, comp);
                    return Color.FromArgb(255, Color.FromArgb(c));
                }
                catch
                {
                    return fallback;
                }
            }
            Color bg = Skin(SkinElement.SkinInputPanel, ElementComponent.ComponentBackground, Color.FromArgb(32, 32, 32));
            Color fg = MusicBeePlugin.ThemeColors.EnsureContrast(
                Skin(SkinElement.SkinInputPanelLabel, ElementComponent.ComponentForeground, Color.FromArgb(230, 230, 230)), bg);
            Color surface = Skin(SkinElement.SkinInputControl, ElementComponent.ComponentBackground, Color.FromArgb(43, 43, 43));
            // On a dark background, an input surface much brighter than it is blended with the
            // background: bg luma 0.12 and surface 0.40 gives 0.40 > 0.34, so the blend applies.
            if (MusicBeePlugin.ThemeColors.Luma(bg) < 0.5 && MusicBeePlugin.ThemeColors.Luma(surface) > MusicBeePlugin.ThemeColors.Luma(bg) + 0.22)
            {
                surface = MusicBeePlugin.ThemeColors.Blend(bg, surface, 0.55);
            }
            // Border and the button fallback are derived from bg and fg, so they follow the theme
            // even when the skin calls fail.
            Color border = MusicBeePlugin.ThemeColors.Blend(bg, fg, 0.25);
            Color btnBg = Skin(SkinElement.SkinButton, ElementComponent.ComponentBackground, MusicBeePlugin.ThemeColors.Blend(bg, fg, 0.12));
            Color btnFg = MusicBeePlugin.ThemeColors.EnsureContrast(Skin(SkinElement.SkinButton, ElementComponent.ComponentForeground, fg), btnBg);

            BackColor = bg;
            ForeColor = fg;
            ThemeControls(Controls, bg, fg, surface, border, btnBg, btnFg);
        }

        /// <summary>
        /// Recursively styles a control tree: text and list boxes get the surface colour, buttons
        /// go flat with button colours, and all other controls get only the background, leaving
        /// their ForeColor to inherit from the form.
        /// </summary>
        private static void ThemeControls(Control.ControlCollection controls, Color bg, Color fg, Color surface, Color border, Color btnBg, Color btnFg)
        {
            foreach (Control c in controls)
            {
                if (c is TextBox tb)
                {
                    tb.BackColor = surface;
                    tb.ForeColor = fg;
                    tb.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (c is ListBox lb)
                {
                    lb.BackColor = surface;
                    lb.ForeColor = fg;
                    lb.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = btnBg;
                    b.ForeColor = btnFg;
                    // Without this the button keeps its visual-style background and ignores
                    // BackColor.
                    b.UseVisualStyleBackColor = false;
                    b.FlatAppearance.BorderColor = border;
                }
                else
                {
                    c.BackColor = bg;
                }
                // Recurses into containers such as the layout table and the button panel.
                if (c.HasChildren)
                {
                    ThemeControls(c.Controls, bg, fg, surface, border, btnBg, btnFg);
                }
            }
        }

        private void RefreshAll()
        {
            RefreshVerdict();
            RefreshSuggestions();
        }

        /// <summary>
        /// Any verdict other than Empty or Valid shows the reason text from Evaluate; Apply is
        /// enabled exactly when CanApply accepts the verdict.
        /// </summary>
        private void RefreshVerdict()
        {
            FilterVerdict v = FilterComposerState.Evaluate(_editor.Text, out string reason);
            switch (v)
            {
                case FilterVerdict.Empty:
                    _status.Text = "Empty — no filter";
                    _status.ForeColor = SystemColors.GrayText;
                    break;
                case FilterVerdict.Valid:
                    _status.Text = "Valid filter";
                    _status.ForeColor = Color.SeaGreen;
                    break;
                default:
                    _status.Text = reason;
                    _status.ForeColor = Color.Firebrick;
                    break;
            }
            _btnApply.Enabled = FilterComposerState.CanApply(v);
        }

        private void RefreshSuggestions()
        {
            DslSuggestions s;
            try
            {
                // Classify receives the text and caret position; the entity field list is passed
                // only when a cache exists. An exception here is treated as having no suggestions.
                s = DslCompletion.Classify(_editor.Text, _editor.SelectionStart, _grammar, _entityCache != null ? EntityValueCache.Fields : null);
            }
            catch
            {
                ClearList();
                return;
            }
            if (s == null || s.Kind == DslTokenKind.None)
            {
                ClearList();
                return;
            }
            if (s.Kind == DslTokenKind.EntityValue)
            {
                if (_entityCache == null)
                {
                    ClearList();
                    return;
                }
                // Clamps the span to the text: length 10 with ReplaceFrom 8 and ReplaceTo 14 gives
                // from 8, to 10 and a two-character prefix; to never drops below from, so
                // Substring never gets a negative length.
                int from = Math.Max(0, Math.Min(s.ReplaceFrom, _editor.Text.Length));
                int to = Math.Max(from, Math.Min(s.ReplaceTo, _editor.Text.Length));
                string prefix = _editor.Text.Substring(from, to - from);
                // False means this qualifier's values are not loaded yet; true with an empty list
                // means they are loaded but none matches the prefix.
                if (_entityCache.TryFilter(s.QualName, prefix, EntityCap, out IReadOnlyList<string> vals))
                {
                    if (vals.Count == 0)
                    {
                        ClearList();
                        return;
                    }
                    _current = s;
                    Populate(vals);
                }
                else
                {
                    // Not cached yet: clear and fetch off-thread; the callback re-runs us
                    // on the UI thread while this form is still alive.
                    ClearList();
                    // The callback can arrive after the form closes, so it posts only while the
                    // handle exists and the form is not disposed. The rerun classifies the caret
                    // afresh, so if the user has moved on it suggests for the new position.
                    _entityCache.EnsureAsync(s.QualName, () =>
                    {
                        try
                        {
                            if (IsHandleCreated && !IsDisposed)
                            {
                                BeginInvoke(new Action(RefreshSuggestions));
                            }
                        }
                        catch
                        {
                        }
                    });
                    return;
                }
            }
            else if (s.Items == null || s.Items.Count == 0)
            {
                ClearList();
                return;
            }
            else
            {
                _current = s;
                Populate(s.Items);
            }
        }

        /// <summary>
        /// Batches the refill into one redraw and preselects the first entry so Tab or Enter can
        /// accept it at once.
        /// </summary>
        private void Populate(IReadOnlyList<string> items)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (string it in items)
            {
                _list.Items.Add(it);
            }
            if (_list.Items.Count > 0)
            {
                _list.SelectedIndex = 0;
            }
            _list.EndUpdate();
        }

        private void ClearList()
        {
            _current = null;
            if (_list.Items.Count > 0)
            {
                _list.Items.Clear();
            }
        }

        /// <summary>
        /// Entity values are wrapped by BuildEntityInsert according to whether the caret was inside
        /// quotes, and grammar items go in verbatim. Setting Text fires TextChanged before the
        /// caret is placed, so the final RefreshSuggestions recomputes for the caret after the
        /// inserted text.
        /// </summary>
        private void AcceptSelected()
        {
            if (_current == null || _list.SelectedItem == null)
            {
                return;
            }
            string pick = _list.SelectedItem.ToString();
            string replacement = _current.Kind == DslTokenKind.EntityValue
                ? FilterComposerState.BuildEntityInsert(pick, _current.InQuote)
                : pick;
            string newText = FilterComposerState.Splice(_editor.Text, _current.ReplaceFrom, _current.ReplaceTo, replacement, out int caret);
            _editor.Text = newText;
            _editor.SelectionStart = caret;
            _editor.SelectionLength = 0;
            _editor.Focus();
            RefreshSuggestions();
        }

        /// <summary>
        /// Checks the button's state so Ctrl+Enter obeys the same verdict gate as the button.
        /// </summary>
        private void ApplyIfEnabled()
        {
            if (!_btnApply.Enabled)
            {
                return;
            }
            string normalized = FilterComposerState.Normalize(_editor.Text);
            try
            {
                // A throwing callback leaves the dialog open and shows the message in the status
                // line until the next edit re-evaluates the verdict.
                _onApply?.Invoke(normalized);
            }
            catch (Exception ex)
            {
                _status.Text = "Apply failed: " + ex.Message;
                _status.ForeColor = Color.Firebrick;
            }
        }
    }
}
