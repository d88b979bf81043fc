/*
 * Turns a BridgeState snapshot into a CastPanelView through CastPanelModel.For, which picks a mode
 * and fills in texts and visibility flags without touching any window. For checks availability,
 * then the enabled switch, then whether an active cast is fresh, then ownership. It returns at the
 * first branch that applies, so each later branch can assume the earlier conditions failed.
 * CastSharingSwitch is a separate checkbox that paints itself as a pill-shaped toggle, scales its
 * pixel sizes by Dpi.Of, and takes its colours from a CastTheme.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace MBXCast
{
    /// The cast panel's mode - a disabled cast control is explained to the user
    /// rather than merely grayed.
    public enum CastPanelMode { Unavailable, Idle, Casting, Foreign }

    /// <summary>
    /// Setters are internal, so outside the assembly a view is read-only once For has built it.
    /// </summary>
    public sealed class CastPanelView
    {
        public CastPanelMode Mode { get; internal set; }
        public string PrimaryText { get; internal set; }
        /// The primary control's hover/focus text - names what a click does.
        public string PrimaryHover { get; internal set; }
        public string Message { get; internal set; }
        public bool ShowCast { get; internal set; }
        public bool ShowDrawer { get; internal set; }
        public bool ShowQueueChoices { get; internal set; }
        public bool OthersMayAddTracks { get; internal set; }
        public bool ShowOrder { get; internal set; }
        /// <summary>
        /// Holds 0, 1 or 2 as mapped from the policy string in For.
        /// </summary>
        public int RemoteOrder { get; internal set; }
        public bool Busy { get; internal set; }
    }

    /// The pure cast-panel view model - unit-testable without any window.
    public static class CastPanelModel
    {
        // Exact UI label strings.
        public const string CastLabel = "Cast";
        public const string CastControlLabel = "Open Cast Control";
        public const string OthersMayAddTracksLabel = "Let others add tracks";

        // Fixed messages; ForeignMessage also stands in when the bridge supplies none.
        public const string ForeignMessage =
            "Another app is casting to this speaker. Control it from the HUD.";
        public const string SharedCastLabel = "Shared cast";
        public const string NoHubMessage = "Enable ZalreRio in this MusicBee instance to cast.";
        public const string CastingOffMessage =
            "Casting is switched off in ZalreRio settings.";

        /// The speaker prompt's body copy.
        public static string SpeakerNotFound(string speaker) =>
            speaker + " not found - make sure it's powered on and enabled for Casting. " +
            "Would you like to try again or change the device?";
        public static string NotReachable(string speaker) => speaker + " not reachable";

        /// Derives the panel view from the bridge state, a busy flag and an
        /// unreachable speaker, if any.
        public static CastPanelView For(BridgeState state, bool busy,
                                        string unreachableSpeaker = null)
        {
            // A null state is rejected up front rather than failing at the first property read
            // below.
            if (state == null) throw new ArgumentNullException(nameof(state));
            // These defaults hold in every branch unless overwritten; all Show flags start false,
            // so Unavailable never shows the cast control and Foreign shows no drawer, queue
            // choices or order.
            var view = new CastPanelView
            {
                Busy = busy,
                PrimaryText = CastLabel,          // the primary control's resting text
                PrimaryHover = CastControlLabel,  // hover/focus names what a click does
                Message = state.Message
            };

            // Unavailability is checked before the enabled switch, so with Available false the
            // message is always the no-hub text whatever Enabled says.
            if (!state.Available)
            {
                view.Mode = CastPanelMode.Unavailable;
                view.Message = NoHubMessage;
                view.ShowDrawer = true;
                return view;
            }
            if (!state.Enabled)
            {
                view.Mode = CastPanelMode.Unavailable;
                view.Message = CastingOffMessage;
                view.ShowDrawer = true;
                return view;
            }

            view.ShowCast = true;
            // For example "lifo" gives 1 and "always-tail" gives 2, while any other value, null
            // included, gives 0.
            view.RemoteOrder = state.Policy == "lifo" ? 1
                              : state.Policy == "always-tail" ? 2 : 0;
            bool musicBeeOwned = state.MusicBeeOwned;
            // While a fresh cast is running, the live cast's mode decides sharing; otherwise the
            // configured mode does. Only the exact string "shared" counts.
            view.OthersMayAddTracks = (state.Active && state.Fresh
                                       ? state.CastMode : state.Mode) == "shared";

            // An active but stale cast is treated as idle, so Casting and Foreign are only ever
            // shown from a fresh report.
            if (!state.Active || !state.Fresh)
            {
                view.Mode = CastPanelMode.Idle;
                // The preferred receiver's name replaces the Cast label only when that receiver is
                // both capable and enabled, and a null name falls back to Cast.
                if (state.PreferredCapable && state.PreferredEnabled)
                {
                    view.PrimaryText = state.PreferredReceiverName ?? CastLabel;
                    // Precedence runs from the bridge message when it is an error or pending, to
                    // the preferred receiver's message, to the bridge message again. With no
                    // error, nothing pending and a null PreferredMessage, the result is
                    // state.Message.
                    view.Message = ((state.MessageIsError || state.Pending) ? state.Message : null)
                                   ?? state.PreferredMessage ?? state.Message;
                }
                if (unreachableSpeaker != null)
                {
                    // Because && binds tighter than ||, this reads as (capable and occupied) or
                    // (capable, enabled and connect request equal to false).
                    bool connectFailed = state.PreferredCapable && state.PreferredState == "occupied"
                        || state.PreferredCapable && state.PreferredEnabled
                           && state.PreferredConnectRequested == false;
                    // When the connection attempt counts as failed, the message chosen above
                    // stays. Otherwise the first non-null of the error or pending message, a
                    // release notice, a connection-affecting failure and a connecting notice wins,
                    // and only when all are null does a speaker "Kitchen" produce "Kitchen not
                    // reachable".
                    if (!connectFailed)
                        view.Message = ((state.MessageIsError || state.Pending) ? state.Message : null)
                            ?? (state.PreferredReleasePending ? state.PreferredMessage : null)
                            ?? (state.PreferredFailureAffectsConnection ? state.PreferredMessage : null)
                            ?? (state.PreferredCapable && state.PreferredEnabled
                                && state.PreferredState == "connecting" ? state.PreferredMessage : null)
                            ?? NotReachable(unreachableSpeaker);
                }
                view.ShowDrawer = true;
                view.ShowQueueChoices = true;
                // The order control appears only when others may add tracks.
                view.ShowOrder = view.OthersMayAddTracks;
                return view;
            }

            // Reached only for a fresh active cast; one not owned by this player is shown but
            // offers no drawer, queue choices or order.
            if (!musicBeeOwned)
            {
                view.Mode = CastPanelMode.Foreign;
                // Falls back to the receiver address when no name is reported.
                view.PrimaryText = state.ReceiverName ?? state.ReceiverAddress;
                view.Message = state.Message ?? ForeignMessage;
                return view;
            }

            view.Mode = CastPanelMode.Casting;
            view.PrimaryText = state.ReceiverName ?? state.ReceiverAddress;
            view.ShowDrawer = true;
            view.ShowQueueChoices = true;
            view.ShowOrder = view.OthersMayAddTracks;
            // Unlike Foreign mode, a null bridge message stays null here.
            view.Message = state.Message;
            return view;
        }
    }
}

namespace MBXCast
{
    /// The sharing switch drawn as a hand-painted pill whose knob position says off/on,
    /// with the label drawn beside it.
    internal sealed class CastSharingSwitch : CheckBox
    {
        /// The palette painting the switch; without one the default palette is read.
        internal CastTheme Palette { get; set; }

        /// <summary>
        /// UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer lets OnPaint draw the
        /// whole control into one buffer; clearing Opaque keeps the background painted underneath.
        /// </summary>
        internal CastSharingSwitch()
        {
            // Painted entirely by the control, double-buffered and redrawn on resize.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                     | System.Windows.Forms.ControlStyles.ResizeRedraw
                     | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                     | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(System.Windows.Forms.ControlStyles.Opaque, false);
            AutoSize = true;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Scales a size given at 96 DPI; if Dpi.Of reports 144, S(22) is 33.
        /// </summary>
        int S(int value) => (int)Math.Round(value * Dpi.Of(this) / 96.0);

        /// <summary>
        /// The width reserves 54 units for the 44-unit track plus the 10-unit gap before the text,
        /// and the height is the taller of 26 units and the text.
        /// </summary>
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            var text = System.Windows.Forms.TextRenderer.MeasureText(Text, Font);
            return new System.Drawing.Size(
                S(54) + text.Width + Padding.Horizontal,
                Math.Max(S(26), text.Height) + Padding.Vertical);
        }

        /// <summary>
        /// Checked and Enabled both change the colours and the knob position, so either change
        /// repaints.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // A 44 by 22 unit track is centred vertically and drawn as two end circles joined by a
            // rectangle.
            var track = new System.Drawing.Rectangle(
                Padding.Left, (Height - S(22)) / 2, S(44), S(22));
            var saved = e.Graphics.Save();
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Without an assigned Palette, a palette is read on each paint with the current
            // high-contrast setting.
            var palette = Palette ?? CastTheme.Read(null, SystemInformation.HighContrast, null);
            using (var fill = new System.Drawing.SolidBrush(
                       !Enabled ? palette.Border : Checked ? palette.Accent : palette.Muted))
            {
                e.Graphics.FillEllipse(fill, track.Left, track.Top, track.Height, track.Height);
                e.Graphics.FillRectangle(fill, track.Left + track.Height / 2, track.Top,
                                         track.Width - track.Height, track.Height);
                e.Graphics.FillEllipse(fill, track.Right - track.Height, track.Top,
                                       track.Height, track.Height);
            }
            // The knob: at the right when on, at the left when off.
            int plate = track.Height - S(6);
            using (var knob = new System.Drawing.SolidBrush(
                       Checked && Enabled ? palette.AccentText : palette.Background))
            {
                // The knob is inset 3 units on every side; at 96 DPI it is 16 pixels wide and its
                // left edge is at Left+3 when off or Right-19 when on.
                e.Graphics.FillEllipse(knob,
                    Checked ? track.Right - S(3) - plate : track.Left + S(3),
                    track.Top + S(3), plate, plate);
            }
            // Restoring the saved state drops antialiasing before TextRenderer draws the label.
            e.Graphics.Restore(saved);
            var textArea = new System.Drawing.Rectangle(
                track.Right + S(10), Padding.Top,
                Math.Max(0, ClientSize.Width - track.Right - S(10) - Padding.Right),
                Math.Max(0, ClientSize.Height - Padding.Vertical));
            // NoPrefix shows an ampersand literally instead of as a mnemonic, and EndEllipsis
            // trims text that overflows the area.
            System.Windows.Forms.TextRenderer.DrawText(
                e.Graphics, Text, Font, textArea,
                Enabled ? ForeColor : palette.Muted,
                System.Windows.Forms.TextFormatFlags.Left
                | System.Windows.Forms.TextFormatFlags.VerticalCenter
                | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            // The focus rectangle covers the whole client area and is drawn only when keyboard
            // cues are on.
            if (Focused && ShowFocusCues)
                System.Windows.Forms.ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }
    }
}
