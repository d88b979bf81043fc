/*
 * Turns one JSON row object into an EdgeRow and reports failure by returning false rather than
 * throwing. TryParse requires head and tail windows. TryWindow requires a string status and fills
 * each optional section that is present as an object; small helpers return null or 0 for absent or
 * non-numeric members. A texture whose vectors have the wrong length rejects its window, and with
 * it the whole row.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZalreRio.Core.Edges {
    public static class EdgeRowParser {
        /// <summary>
        /// Any other word, including "unavailable" and null, becomes Unavailable.
        /// </summary>
        public static EdgeStatus ParseStatus(string word) {
            switch (word) {
                case "ok": return EdgeStatus.Ok;
                case "short-context": return EdgeStatus.ShortContext;
                case "failed": return EdgeStatus.Failed;
                default: return EdgeStatus.Unavailable;
            }
        }

        public static bool TryParse(JsonElement o, out EdgeRow row) {
            row = null;
            try {
                if (o.ValueKind != JsonValueKind.Object) return false;
                var r = new EdgeRow();
                // durationMs is optional and stays 0 when it is missing or not a number. A
                // fractional or out-of-range number makes GetInt32 throw, and the catch below
                // handles it.
                if (o.TryGetProperty("durationMs", out var d) && d.ValueKind == JsonValueKind.Number) r.DurationMs = d.GetInt32();
                // A missing or invalid head or tail makes the whole row fail.
                if (!o.TryGetProperty("head", out var hd) || !TryWindow(hd, out r.Head)) return false;
                if (!o.TryGetProperty("tail", out var tl) || !TryWindow(tl, out r.Tail)) return false;
                // A divergence that is not an object gives null rather than a failure.
                if (o.TryGetProperty("divergence", out var dv)) r.Divergence = Divergence(dv);
                row = r;
                return true;
            } catch {
                row = null;
                return false;
            }
        }

        static bool TryWindow(JsonElement e, out EdgeWindow w) {
            w = null;
            if (e.ValueKind != JsonValueKind.Object) return false;
            if (!e.TryGetProperty("status", out var st) || st.ValueKind != JsonValueKind.String) return false;
            var win = new EdgeWindow { Status = ParseStatus(st.GetString()) };
            if (e.TryGetProperty("startMs", out var a) && a.ValueKind == JsonValueKind.Number) win.StartMs = a.GetInt32();
            if (e.TryGetProperty("endMs", out var b) && b.ValueKind == JsonValueKind.Number) win.EndMs = b.GetInt32();
            // Missing key members read as 0 or null, and counts are truncated by the int cast,
            // e.g. 2.9 becomes 2.
            if (e.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.Object)
                win.Key = new EdgeKey {
                    Name = Str(k, "name"), Code = Str(k, "code"), Scale = Str(k, "scale"),
                    Strength = Num(k, "strength"), Agreement = (int)Num(k, "agreement"), VotesPresent = (int)Num(k, "votesPresent")
                };
            if (e.TryGetProperty("bpm", out var m) && m.ValueKind == JsonValueKind.Object)
                win.Bpm = new EdgeBpm { Value = Num(m, "value"), Beats = (int)Num(m, "beats"), Regularity = Num(m, "regularity") };
            // Absent LUFS values stay null rather than 0, and fadeMs is null unless it is a
            // number, so consumers can tell a missing value from zero.
            if (e.TryGetProperty("loudness", out var l) && l.ValueKind == JsonValueKind.Object)
                win.Loudness = new EdgeLoudness {
                    StartLufs = NumOrNull(l, "startLufs"), EndLufs = NumOrNull(l, "endLufs"), MeanLufs = NumOrNull(l, "meanLufs"),
                    FadeMs = l.TryGetProperty("fadeMs", out var f) && f.ValueKind == JsonValueKind.Number ? (int?)f.GetInt32() : null,
                    SilenceMs = (int)Num(l, "silenceMs"), SilenceSource = Str(l, "silenceSource")
                };
            if (e.TryGetProperty("rms", out var r) && r.ValueKind == JsonValueKind.Object)
                win.Rms = new EdgeRms { CrestDb = Num(r, "crestDb"), TransitionMs = (int)Num(r, "transitionMs") };
            if (e.TryGetProperty("texture", out var t) && t.ValueKind == JsonValueKind.Object) {
                var tx = new EdgeTexture {
                    MfccMean = Arr(t, "mfccMean"), MfccSpread = Arr(t, "mfccSpread"),
                    SpectralMean = Arr(t, "spectralMean"), SpectralSpread = Arr(t, "spectralSpread")
                };
                // Texture needs 13 MFCC means and 11 spectral means. The spreads may be absent,
                // but if present they must match those lengths. Arr returns null for any
                // non-number item, which fails the check the same way.
                if (tx.MfccMean == null || tx.MfccMean.Length != 13 || tx.SpectralMean == null || tx.SpectralMean.Length != 11) return false;
                if (tx.MfccSpread != null && tx.MfccSpread.Length != 13) return false;
                if (tx.SpectralSpread != null && tx.SpectralSpread.Length != 11) return false;
                win.Texture = tx;
            }
            // This window-level divergence is separate from the row-level one and is also
            // optional.
            if (e.TryGetProperty("divergence", out var dv)) win.Divergence = Divergence(dv);
            win.Centroid = NumOrNull(e, "centroid");
            win.Dissonance = NumOrNull(e, "dissonance");
            w = win;
            return true;
        }

        static EdgeDivergence Divergence(JsonElement d) {
            if (d.ValueKind != JsonValueKind.Object) return null;
            return new EdgeDivergence { Loudness = Num(d, "loudness"), Texture = Num(d, "texture"), Harmony = Num(d, "harmony") };
        }

        static double? NumOrNull(JsonElement o, string name) {
            if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) return null;
            return v.GetDouble();
        }

        static string Str(JsonElement o, string name) {
            return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Absent or non-numeric members read as 0.0, so a zero here does not tell a missing value
        /// from a measured one.
        /// </summary>
        static double Num(JsonElement o, string name) {
            var v = NumOrNull(o, name);
            return v ?? 0.0;
        }

        /// <summary>
        /// Returns null, not a partial array, if any element is not a number, e.g. [1, "x"].
        /// </summary>
        static double[] Arr(JsonElement o, string name) {
            if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var list = new List<double>();
            foreach (var x in v.EnumerateArray()) {
                if (x.ValueKind != JsonValueKind.Number) return null;
                list.Add(x.GetDouble());
            }
            return list.ToArray();
        }
    }
}
