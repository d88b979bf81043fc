/*
 * Gives a search TextBox a dropdown of completions for its query language. On each text change it
 * asks DslCompletion.Classify what token sits at the caret. It fills a list from the grammar's
 * suggestions or, for entity values, from a library-value cache, and shows it in a non-activating
 * popup under the token. Arrow keys move the selection while focus stays in the box; Tab, Enter or
 * a click splices the chosen item over the token's ReplaceFrom..ReplaceTo range. _current ties the
 * shown list to that range and is cleared whenever the popup hides.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.Core.SearchDsl;

namespace ZalreRio.Plugin
{
    // Inline autocomplete for one search-only TextBox. Owns a private
    // borderless popup. Keyboard nav never steals focus (TextBox keeps the
    // caret/typing).
    internal sealed class DslAutocomplete
    {
        private readonly TextBox _box;
        private readonly IReadOnlyList<QualifierEntry> _grammar;
        public bool IsPopupOpen { get { return _popup.Visible; } }
        // Cached library values for entity suggestions. Null when no
        // IMusicBeeApi is given: entity suggestions then simply never appear.
        private readonly EntityValueCache _entityCache;
        /// <summary>
        /// Set only together with _entityCache; without an API, null is what Classify receives
        /// here.
        /// </summary>
        private readonly IReadOnlyCollection<string> _entitySet;
        /// <summary>
        /// Caps both the values requested from the cache and the rows the popup is sized for.
        /// </summary>
        private const int EntityCap = 12;
        private readonly ListBox _list;
        private readonly PopupForm _popup;
        /// <summary>
        /// The suggestion whose replace range Accept rewrites; null whenever the popup is hidden.
        /// </summary>
        private DslSuggestions _current;
        /// <summary>
        /// True while Accept assigns Text, so the resulting TextChanged does not reopen the popup.
        /// </summary>
        private bool _suppressRefresh;
        /// <summary>
        /// Remembers which form's events are subscribed, so each host is hooked once.
        /// </summary>
        private Form _hookedHost;

        public static DslAutocomplete Attach(TextBox box, IReadOnlyList<QualifierEntry> grammar,
            IMusicBeeApi mbApi = null)
        {
            // Returns null rather than throwing when either argument is missing.
            if (box == null || grammar == null) return null;
            return new DslAutocomplete(box, grammar, mbApi);
        }

        private DslAutocomplete(TextBox box, IReadOnlyList<QualifierEntry> grammar, IMusicBeeApi mbApi)
        {
            _box = box;
            _grammar = grammar;
            if (mbApi != null)
            {
                _entityCache = new EntityValueCache(mbApi);
                _entitySet = EntityValueCache.Fields;
            }

            _list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            _list.Click += delegate { Accept(); };
            _popup = new PopupForm();
            _popup.Controls.Add(_list);

            _box.TextChanged += delegate { if (!_suppressRefresh) Refresh(); };
            // Only while the popup shows, navigation keys are marked as input keys so they reach
            // OnKeyDown instead of moving focus or pressing a default button.
            _box.PreviewKeyDown += (s, e) =>
            {
                if (!_popup.Visible) return;
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down
                    || e.KeyCode == Keys.Tab || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                    e.IsInputKey = true; // keep Enter/Tab inside the TextBox path
            };
            _box.KeyDown += OnKeyDown;
            // A click in the list takes focus from the box; the popup stays if the mouse is over
            // it so the list's Click can still Accept.
            _box.LostFocus += delegate { if (!(_popup.Visible && _popup.Bounds.Contains(Control.MousePosition))) Hide(); };
            _box.VisibleChanged += delegate { if (!_box.Visible) Hide(); };
            // The popup has no other owner disposing it here, so it goes with the box's handle;
            // errors are ignored.
            _box.HandleDestroyed += delegate { try { _popup.Dispose(); } catch { } };
        }

        private void Refresh()
        {
            // Changes made while the box is unfocused never show suggestions.
            if (!_box.Focused) { Hide(); return; }
            DslSuggestions s;
            // A classifier failure just hides the popup instead of surfacing to the user.
            try { s = DslCompletion.Classify(_box.Text, _box.SelectionStart, _grammar, _entitySet); }
            catch { Hide(); return; }
            if (s == null || s.Kind == DslTokenKind.None) { Hide(); return; }

            if (s.Kind == DslTokenKind.EntityValue)
            {
                if (_entityCache == null) { Hide(); return; }
                // Both ends are clamped to the text, e.g. text "artist:Bea" with range 7..10 gives
                // typed "Bea".
                string typed = _box.Text.Substring(
                    Math.Max(0, Math.Min(s.ReplaceFrom, _box.Text.Length)),
                    Math.Max(0, Math.Min(s.ReplaceTo, _box.Text.Length)) - Math.Max(0, Math.Min(s.ReplaceFrom, _box.Text.Length)));
                IReadOnlyList<string> vals;
                // A cache hit returns at most EntityCap matching values; an empty match hides the
                // popup.
                if (_entityCache.TryFilter(s.QualName, typed, EntityCap, out vals))
                {
                    if (vals.Count == 0) { Hide(); return; }
                    _current = s; Populate(vals); ShowAt(s.ReplaceTo); return;
                }
                Hide();
                // Cache miss: populate in background and refresh in place once
                // the values are loaded.
                _entityCache.EnsureAsync(s.QualName, () =>
                {
                    try
                    {
                        // The load callback may arrive off the UI thread, so Refresh is marshalled
                        // via BeginInvoke, and only re-runs if the box still has focus.
                        if (_box.IsHandleCreated)
                            _box.BeginInvoke(new Action(() => { if (_box.Focused) Refresh(); }));
                    }
                    catch { }
                });
                return;
            }

            // Non-entity tokens use the classifier's own item list.
            if (s.Items == null || s.Items.Count == 0) { Hide(); return; }
            _current = s; Populate(s.Items); ShowAt(s.ReplaceTo);
        }

        private void Populate(IReadOnlyList<string> items)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var v in items) _list.Items.Add(v);
            // Preselecting the first row lets Enter or Tab accept without navigating.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            _list.EndUpdate();
        }

        private void ShowAt(int caretIndex)
        {
            EnsureHostHooks();
            // E.g. 20 items with ItemHeight 15 give 12 rows: 12*15+4 = 184 pixels; an empty list
            // still gets one row.
            int visible = Math.Min(_list.Items.Count, EntityCap);
            int height = _list.ItemHeight * Math.Max(visible, 1) + 4;
            int width = Math.Max(_box.Width, 280);
            _popup.Size = new Size(width, height);

            // Anchor under the typed token.
            int idx = Math.Max(0, Math.Min(caretIndex, _box.Text.Length));
            var tokenPos = _box.GetPositionFromCharIndex(idx);
            // Places the popup one font height plus 2 pixels below the character at the given
            // index, in screen coordinates.
            _popup.Location = _box.PointToScreen(new Point(Math.Max(tokenPos.X, 0), tokenPos.Y + _box.Font.Height + 2));
            _popup.ShowNoActivate();
        }

        private void Hide()
        {
            if (_popup.Visible) _popup.Hide();
            _current = null;
        }

        /// <summary>
        /// Deferred to first show because the box may not be on a form when attached.
        /// </summary>
        private void EnsureHostHooks()
        {
            var host = _box.FindForm();
            if (host == null || host == _hookedHost) return;
            _hookedHost = host;
            try { _popup.Owner = host; } catch { }
            // The popup sits at fixed screen coordinates, so moving, resizing or leaving the host
            // hides it rather than leaving it stranded.
            host.Deactivate += delegate { Hide(); };
            host.LocationChanged += delegate { Hide(); };
            host.Resize += delegate { Hide(); };
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!_popup.Visible) return;
            switch (e.KeyCode)
            {
                case Keys.Down:
                    if (_list.Items.Count > 0)
                        _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
                    e.Handled = e.SuppressKeyPress = true; break;
                case Keys.Up:
                    if (_list.Items.Count > 0)
                        _list.SelectedIndex = (_list.SelectedIndex - 1 + _list.Items.Count) % _list.Items.Count;
                    e.Handled = e.SuppressKeyPress = true; break;
                case Keys.Tab:
                case Keys.Enter:
                    Accept(); e.Handled = e.SuppressKeyPress = true; break;
                case Keys.Escape:
                    Hide(); e.Handled = e.SuppressKeyPress = true; break;
            }
        }

        private void Accept()
        {
            // With nothing to apply, the popup just closes.
            if (_current == null || _list.SelectedItem == null) { Hide(); return; }
            string value = _list.SelectedItem.ToString();
            string text = _box.Text ?? "";
            int rf = Math.Max(0, Math.Min(_current.ReplaceFrom, text.Length));
            // rt is never below rf, so the Substring calls cannot get a negative length.
            int rt = Math.Max(rf, Math.Min(_current.ReplaceTo, text.Length));

            string inserted;
            if (_current.Kind == DslTokenKind.EntityValue)
            {
                // In a quote the opening mark is already typed, so only the escaped value and
                // closing quote are added; otherwise a value like Foo Bar becomes "Foo Bar".
                if (_current.InQuote) inserted = EscapeQuoted(value) + "\"";
                else if (NeedsQuote(value)) inserted = "\"" + EscapeQuoted(value) + "\"";
                else inserted = value;
            }
            else inserted = value; // qualifier keys / op words

            _suppressRefresh = true;
            try
            {
                _box.Text = text.Substring(0, rf) + inserted + text.Substring(rt);
                // Caret lands right after the inserted text.
                _box.SelectionStart = rf + inserted.Length;
                _box.SelectionLength = 0;
            }
            finally { _suppressRefresh = false; }
            Hide();
            // Returns focus to the box so typing continues after a list click.
            _box.Focus();
        }

        // Values containing spaces, tabs or quotes need quoting; plain
        // tokens stay bare.
        private static bool NeedsQuote(string v)
        {
            // Null or empty values are inserted bare.
            if (string.IsNullOrEmpty(v)) return false;
            foreach (var c in v)
                if (c == ' ' || c == '\t' || c == '"') return true;
            return false;
        }

        private static string EscapeQuoted(string v)
        {
            // Backslashes are doubled first so the ones added before quotes are not doubled again,
            // e.g. a"b\ becomes a\"b\\.
            return v.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // Borderless, no-activate popup. Owned by the host form;
        // toolwindow/noactivate styles keep the player focused while the
        // user types.
        private sealed class PopupForm : Form
        {
            public PopupForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                MinimumSize = new Size(140, 0);
            }

            /// <summary>
            /// Lets WinForms show the popup without taking activation from the host.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    // The tool-window style keeps it out of the taskbar and Alt+Tab; no-activate
                    // stops clicks on it from activating it.
                    cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                    return cp;
                }
            }

            [DllImport("user32.dll")]
            private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
            private const int SW_SHOWNOACTIVATE = 4;
            private const int WS_EX_NOACTIVATE = 0x08000000;
            private const int WS_EX_TOOLWINDOW = 0x00000080;

            /// <summary>
            /// Shows through ShowWindow first, then sets Visible so WinForms' state matches; does
            /// nothing if already visible.
            /// </summary>
            public void ShowNoActivate()
            {
                // Mono has no user32 ShowWindow: there Visible shows it (ShowWithoutActivation).
                if (!Visible) { try { ShowWindow(Handle, SW_SHOWNOACTIVATE); } catch (EntryPointNotFoundException) { } Visible = true; }
            }
        }
    }
}
