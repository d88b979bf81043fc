/*
 * Turns a pairing snapshot, the peer record and whether a secret exists into the texts and button
 * flags a pairing panel binds to. An armed snapshot yields the grouped code and a countdown.
 * Otherwise the text says who is paired, followed by a closed sentence when a close detail is
 * passed in.
 */
using System;

namespace ZalreRio.Core
{
    public sealed class SacPairingStatus
    {
        public string Text { get; set; }
        public bool CanArm { get; set; }
        public bool CanCancel { get; set; }
        public bool CanUnpair { get; set; }
        public string CodeDisplay { get; set; }
        public bool CodeVisible { get; set; }
        public string Countdown { get; set; }
        public string CountdownText { get; set; }
    }

    public static class SacPairingViewModel
    {
        public const string ModeAuto = "auto";
        private const int GroupSize = 5;
        private const string ClosedPrefix = "Pairing closed: ";

        /// <summary>
        /// The close detail comes from the closedDetail parameter, not from pairing.ClosedDetail.
        /// Arm and Cancel are enabled only when controllerAvailable is true, and Unpair follows
        /// hasSecret in both branches.
        /// </summary>
        public static SacPairingStatus Status(
            PRIVIVIK.SacPeerRecord peer,
            bool hasSecret,
            PairState pairing,
            DateTimeOffset now,
            string closedDetail = null,
            bool controllerAvailable = true)
        {
            if (pairing != null && pairing.IsArmed)
            {
                var countdown = Countdown(pairing.Remaining, now);
                return new SacPairingStatus
                {
                    Text = "Pairing is open. Enter this code in the Shell.",
                    CanArm = false,
                    CanCancel = controllerAvailable,
                    CanUnpair = hasSecret,
                    CodeDisplay = Group(pairing.Code),
                    CodeVisible = true,
                    Countdown = countdown,
                    CountdownText = countdown + " left"
                };
            }
            var text = PairedSentence(peer, hasSecret);
            var closed = ClosedSentence(closedDetail);
            if (closed.Length > 0) text = text + " " + closed;
            return new SacPairingStatus
            {
                Text = text,
                CanArm = controllerAvailable,
                CanCancel = false,
                CanUnpair = hasSecret,
                CodeDisplay = string.Empty,
                CodeVisible = false,
                Countdown = string.Empty,
                CountdownText = string.Empty
            };
        }

        /// <summary>
        /// The order of precedence is: no secret, then auto mode (trimmed and compared
        /// case-insensitively), then a non-blank host, then a generic line.
        /// </summary>
        private static string PairedSentence(PRIVIVIK.SacPeerRecord peer, bool hasSecret)
        {
            if (!hasSecret) return "No Shell is paired with this hub.";
            var mode = peer == null ? null : peer.Mode;
            if (!string.IsNullOrWhiteSpace(mode) && mode.Trim().Equals(ModeAuto, StringComparison.OrdinalIgnoreCase))
                return "Paired with the Shell on this computer.";
            var host = peer == null ? null : peer.Host;
            if (!string.IsNullOrWhiteSpace(host)) return "Paired with the Shell at " + host.Trim() + ".";
            return "Paired with a Shell.";
        }

        /// <summary>
        /// Re-cased and terminated so a close detail reads as a sentence of its own.
        /// </summary>
        internal static string ClosedSentence(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return string.Empty;
            // Example: "  the five minutes ran out. " becomes "Pairing closed: The five minutes
            // ran out.". A detail made only of dots gives an empty string.
            var text = detail.Trim().TrimEnd('.').Trim();
            if (text.Length == 0) return string.Empty;
            return ClosedPrefix + char.ToUpperInvariant(text[0]) + text.Substring(1) + ".";
        }

        internal static string Group(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            var raw = code.Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
            // Only a ten-character code is regrouped, so "ABCDE FGHJK" becomes "ABCDE-FGHJK". A
            // code of any other length is returned trimmed as given.
            if (raw.Length != GroupSize * 2) return code.Trim();
            return raw.Substring(0, GroupSize) + "-" + raw.Substring(GroupSize);
        }

        internal static string Countdown(TimeSpan remaining, DateTimeOffset now)
        {
            // Rounds up, so 0.2 s left shows 00:01 and 299.4 s shows 05:00. Negative time is
            // clamped to 00:00.
            var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
            if (seconds < 0) seconds = 0;
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
    }
}
