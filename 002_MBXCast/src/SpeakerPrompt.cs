/*
 * Shows a fixed dialog for one outage episode with three buttons: retry awaits the supplied
 * callback, change opens a menu of outputs fetched from the ISpeakerOutage source, and close
 * dismisses the dialog. Results are reported through an AnnouncingLabel, which updates its
 * accessible name and notifies screen readers, raising a live-region change when the same line
 * repeats. Exceptions from the source and from the retry callback are swallowed, so a failure
 * either shows as a status line or just re-enables the button. Episode lets callers tell which
 * outage an open prompt belongs to.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MBXCast
{
    /// The recovery panel for a single offline speaker, offering to try again or to
    /// change the output device.
    internal sealed class SpeakerPrompt : Form
    {
        /// <summary>
        /// Copied from the outage at construction and never changed afterwards.
        /// </summary>
        internal readonly long Episode;
        readonly ISpeakerOutage _source;
        readonly Func<Task> _tryAgain;
        readonly CastTheme _theme;
        readonly Label _text;
        readonly AnnouncingLabel _status;
        readonly Button _change;

        /// <summary>
        /// Ignored once the form is disposed, so results that arrive late do not touch a disposed
        /// label.
        /// </summary>
        internal void Say(string line) { if (!IsDisposed) _status.Announce(line); }

        /// The device menu - a real ContextMenuStrip, so it inherits keyboard navigation,
        /// theming and dismissal rather than being hand-drawn.
        internal ContextMenuStrip Choices { get; } =
            new ContextMenuStrip { Name = "speakerChoices", ShowItemToolTips = true };
        /// <summary>
        /// ShowAlways keeps tips appearing even while the form is not the active window.
        /// </summary>
        internal ToolTip Tips { get; } = new ToolTip { ShowAlways = true };

        /// <summary>
        /// source, outage and tryAgain must be non-null; theme may be null, in which case no theme
        /// is applied.
        /// </summary>
        internal SpeakerPrompt(ISpeakerOutage source, SpeakerOutage outage, CastTheme theme,
                               Func<Task> tryAgain)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _tryAgain = tryAgain ?? throw new ArgumentNullException(nameof(tryAgain));
            if (outage == null) throw new ArgumentNullException(nameof(outage));
            Episode = outage.Episode;
            _theme = theme;

            SuspendLayout();
            Text = "MBXCast";
            // Sizes below are written in 96-DPI units and scaled by DPI autoscaling.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            _text = new Label
            {
                Name = "speakerPromptText",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(380, 0),
                Margin = new Padding(0, 0, 0, 12),
                Text = CastPanelModel.SpeakerNotFound(outage.Speaker)
            };
            // The accessible name carries the full prompt text so a screen reader reads it on
            // focus.
            _text.AccessibleName = _text.Text;
            _status = new AnnouncingLabel
            {
                Name = "speakerPromptStatus",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(380, 0),
                Margin = new Padding(0, 0, 0, 12),
                AccessibleName = "Prompt status"
            };

            var retry = new Button { Name = "speakerTryAgain", Text = "Try again",
                                      AccessibleName = "Try again", AutoSize = true };
            _change = new Button { Name = "speakerChangeDevice", Text = "Change the device",
                                    AccessibleName = "Change the device", AutoSize = true };
            var close = new Button { Name = "speakerPromptClose", Text = "Close",
                                      AccessibleName = "Close", AutoSize = true };
            Tips.SetToolTip(retry, $"Ask {outage.Speaker} to connect once more.");
            Tips.SetToolTip(_change, "Choose another output for MusicBee to play to.");
            Tips.SetToolTip(close, "Close this message without changing anything.");
            retry.Click += async (s, e) =>
            {
                // The Enabled check drops clicks while a retry is still running; finally
                // re-enables the button even when the callback throws, unless the button has been
                // disposed.
                if (!retry.Enabled) return;
                retry.Enabled = false;
                try { await _tryAgain(); }
                catch { }
                finally { if (!retry.IsDisposed) retry.Enabled = true; }
            };
            _change.Click += (s, e) => ShowChoices();
            close.Click += (s, e) => Close();
            // Setting CancelButton makes Escape act as the Close button.
            CancelButton = close;

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = System.Windows.Forms.Padding.Empty, Anchor = AnchorStyles.Right
            };
            buttons.Controls.AddRange(new Control[] { retry, _change, close });

            var layout = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = System.Windows.Forms.Padding.Empty
            };
            layout.Controls.Add(_text, 0, 0);
            layout.Controls.Add(_status, 0, 1);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);

            // Applied after every control is added, so the theme reaches all of them.
            theme?.Apply(this);
            ResumeLayout(performLayout: true);
        }

        void ShowChoices()
        {
            // Each opening disposes the previous items and rebuilds the list from the current
            // outputs.
            foreach (var old in Choices.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
            Choices.Items.Clear();
            string[] outputs;
            // A null result or a throwing source yields an empty list, which shows a single
            // disabled entry.
            try { outputs = _source.OutputChoices() ?? Array.Empty<string>(); }
            catch { outputs = Array.Empty<string>(); }
            foreach (var name in outputs)
            {
                // Each item captures its own output name for Choose.
                var output = name;
                var item = new ToolStripMenuItem(output)
                {
                    ToolTipText = $"Play to {output} instead."
                };
                item.Click += (s, e) => Choose(output);
                Choices.Items.Add(item);
            }
            if (outputs.Length == 0)
                Choices.Items.Add(new ToolStripMenuItem("MusicBee lists no other output")
                {
                    Enabled = false,
                    ToolTipText = "Choose an output in MusicBee's own settings."
                });
            _theme?.ApplyMenu(Choices);
            // The menu opens at the bottom-left corner of the Change button.
            Choices.Show(_change, new System.Drawing.Point(0, _change.Height));
        }

        void Choose(string name)
        {
            bool switched;
            try { switched = _source.ChangeOutput(name); }
            catch { switched = false; }
            // Success closes the prompt; false or an exception leaves it open and announces the
            // failure.
            if (switched) { Close(); return; }
            Say($"MusicBee did not switch to {name}.");
        }

        protected override void Dispose(bool disposing)
        {
            // Choices and Tips are not in the Controls collection, so they are disposed here
            // explicitly.
            if (disposing) { Choices.Dispose(); Tips.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// A label whose text change is announced to screen reader users.
    internal sealed class AnnouncingLabel : Label
    {
        /// <summary>
        /// Polite live setting lets screen readers announce changes without interrupting current
        /// speech.
        /// </summary>
        internal AnnouncingLabel() { LiveSetting = System.Windows.Forms.Automation.AutomationLiveSetting.Polite; }

        /// <summary>
        /// Counts only lines that reached the notification step: non-empty and with a created
        /// handle.
        /// </summary>
        internal int Announcements { get; private set; }

        /// Set and announce a result. A line equal to the current text is announced
        /// again through the live region.
        internal void Announce(string line)
        {
            // Null is treated as empty, which clears the label and resets its name to "Prompt
            // status" without notifying.
            line = line ?? "";
            // Compared before assignment, since afterwards the text always matches.
            bool unchanged = line == Text;
            Text = line;
            AccessibleName = Text.Length == 0 ? "Prompt status" : Text;
            AccessibleDescription = "Latest result from this message";
            // Empty text and a label whose handle does not exist yet are updated silently.
            if (Text.Length == 0 || !IsHandleCreated) return;
            try
            {
                AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            }
            catch { }
            // A repeated line also raises a live-region change in addition to the name change.
            if (unchanged)
            {
                try { AccessibilityObject.RaiseLiveRegionChanged(); }
                catch { }
            }
            Announcements++;
        }
    }
}
