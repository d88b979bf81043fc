/*
 * Turns an indexed EdgeRow into a display view of its head and tail, then into a dictionary
 * payload. From sets the overall state from the lookup and the switch. Segment copies details only
 * from usable windows. ToPayload and SegmentPayload emit keys only for values that are set,
 * rounding decimals to one place.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZalreRio.Core.Edges {
    /// <summary>
    /// Compact, display-ready head/tail segment analysis for a result row, built from an <see cref="EdgeRow"/>.
    /// </summary>
    public sealed class EdgeSegmentView {
        public string Status;            // ok | short | unavailable | failed
        public int StartMs, EndMs;
        public string Camelot;           // null when key not usable
        public string Key;
        public int? KeyAgreement, KeyVotes;
        public double? Bpm;
        public double? StartLufs, EndLufs;
        public int? FadeMs;
    }

    public sealed class EdgeSegmentsView {
        public string State;             // on | off | building | none
        public bool InUse;
        public EdgeSegmentView Start, End;
    }

    public static class EdgeSegments {
        /// <summary>Map (index lookup, indexed row, switch) to the result block.</summary>
        public static EdgeSegmentsView From(EdgeLookup lookup, EdgeRow row, bool switchOn) {
            // Building is checked first, so it wins even when a row is supplied. Any other
            // non-Ready lookup, or no row, gives "none" with no segments.
            if (lookup == EdgeLookup.Building) return new EdgeSegmentsView { State = "building" };
            if (lookup != EdgeLookup.Ready || row == null) return new EdgeSegmentsView { State = "none" };
            // The switch sets only the state word and InUse; segment details are filled whether it
            // is on or off.
            return new EdgeSegmentsView {
                State = switchOn ? "on" : "off",
                InUse = switchOn,
                Start = Segment(row.Head),
                End = Segment(row.Tail)
            };
        }

        public static Dictionary<string, object> ToPayload(EdgeSegmentsView v) {
            // A null view still yields state "none" and inUse false.
            var o = new Dictionary<string, object> {
                ["state"] = v?.State ?? "none",
                ["inUse"] = v != null && v.InUse
            };
            if (v?.Start != null) o["start"] = SegmentPayload(v.Start);
            if (v?.End != null) o["end"] = SegmentPayload(v.End);
            return o;
        }

        static Dictionary<string, object> SegmentPayload(EdgeSegmentView s) {
            var o = new Dictionary<string, object> { ["status"] = s.Status, ["startMs"] = s.StartMs, ["endMs"] = s.EndMs };
            if (s.Camelot != null) o["camelot"] = s.Camelot;
            if (s.Key != null) o["key"] = s.Key;
            if (s.KeyAgreement != null) o["keyAgreement"] = s.KeyAgreement.Value;
            if (s.KeyVotes != null) o["keyVotes"] = s.KeyVotes.Value;
            // Rounded to one decimal place, e.g. 123.46 becomes 123.5.
            if (s.Bpm != null) o["bpm"] = Math.Round(s.Bpm.Value, 1);
            if (s.StartLufs != null) o["startLufs"] = Math.Round(s.StartLufs.Value, 1);
            if (s.EndLufs != null) o["endLufs"] = Math.Round(s.EndLufs.Value, 1);
            if (s.FadeMs != null) o["fadeMs"] = s.FadeMs.Value;
            return o;
        }

        static EdgeSegmentView Segment(EdgeWindow w) {
            // A missing window is reported as unavailable with a 0 to 0 range.
            if (w == null) return new EdgeSegmentView { Status = "unavailable" };
            var v = new EdgeSegmentView { Status = StatusWord(w.Status), StartMs = w.StartMs, EndMs = w.EndMs };
            // Unusable windows keep their status and range but get no key, tempo or loudness.
            if (!w.Usable) return v;
            // Key fields are set only when the code is non-empty. The text joins name and scale,
            // e.g. "A" and "minor" give "A minor", and is the name alone when there is no scale.
            if (w.Key != null && !string.IsNullOrEmpty(w.Key.Code)) {
                v.Camelot = w.Key.Code;
                v.Key = string.IsNullOrEmpty(w.Key.Scale) ? w.Key.Name : w.Key.Name + " " + w.Key.Scale;
                v.KeyAgreement = w.Key.Agreement;
                v.KeyVotes = w.Key.VotesPresent;
            }
            // A tempo of 0 or below is treated as no tempo.
            if (w.Bpm != null && w.Bpm.Value > 0) v.Bpm = w.Bpm.Value;
            if (w.Loudness != null) {
                v.StartLufs = w.Loudness.StartLufs;
                v.EndLufs = w.Loudness.EndLufs;
                v.FadeMs = w.Loudness.FadeMs;
            }
            return v;
        }

        static string StatusWord(EdgeStatus s) {
            switch (s) {
                case EdgeStatus.Ok: return "ok";
                // ShortContext is shortened to "short" in the payload.
                case EdgeStatus.ShortContext: return "short";
                case EdgeStatus.Failed: return "failed";
                default: return "unavailable";
            }
        }
    }
}
