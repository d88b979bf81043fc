/*
 * Builds the tuning tab's knob groups and moves their values between the controls and the live
 * settings objects (LiveAutoQ, LiveEstimation, LiveScoringWeights, LiveReactionScores,
 * LiveInfluenceScores). Each knob is bound by a getter and a setter over one of those objects, and
 * a group whose objects are null comes back with no knobs. PopulateBehavior walks the numeric,
 * checkbox and choice binding lists to load the controls. SaveBehavior writes them back, persists
 * through the controller, pushes the values to the running AutoQ engine and then reloads the
 * controls. Two weight boxes follow auto-tune switches and are skipped on save while disabled.
 * Named presets go through a TuningStore opened on the station data folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    public partial class AutoQDialog : Form
    {
        /// <summary>
        /// Fills the Behavior Tuning group with spin boxes, checkboxes and one choice, all bound to
        /// LiveAutoQ or LiveEstimation through get and set lambdas.
        /// </summary>
        private Control BuildBehaviorGroup()
        {
            var builder = new KnobGroup(this, "Behavior Tuning");
            // Pass-through wrapper: it forwards its arguments to builder.Add in the same order.
            // min and max bound the spin box, step is its increment and decimals is how many
            // places it shows.
            void AddNum(string label, string tip, double min, double max, double step, int decimals, Func<double> get, Action<double> set)
            {
                builder.Add(label, tip, min, max, step, decimals, get, set);
            }
            // The knobs below mix the two settings objects, so both must exist. If either one is
            // null, the group is returned with no knobs at all.
            if (LiveAutoQ != null && LiveEstimation != null)
            {
            // Mood Match is stored on LiveAutoQ, while the three knobs after it are stored on
            // LiveEstimation. Each knob writes to the object named in its own lambdas.
            AddNum("Mood Match", "How much mood similarity counts in candidate scoring (0-1). Higher = picks hug the target mood tighter; lower = taste and variety matter more.", 0.0, 1.0, 0.01, 2,
                () => LiveAutoQ.MoodMatchWeight, v => LiveAutoQ.MoodMatchWeight = v);
            AddNum("Min Similarity", "Gate: a track must be at least this similar to a mood channel to count as matching it at all (0-1).", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.MoodMatchMinSimilarity, v => LiveEstimation.MoodMatchMinSimilarity = v);
            AddNum("Combo Min Score", "How close (relative to the best match) a second mood must score to join a combo label like Drive + Upbeat (0-1).", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.MoodComboMinScore, v => LiveEstimation.MoodComboMinScore = v);
            // Integer knobs use step 1 and 0 decimals, so the box only holds whole numbers and the
            // setter's (int) cast drops nothing. For example, Combo Max can only be 1, 2, 3, 4 or
            // 5.
            AddNum("Combo Max", "Most mood labels a track can carry in a combo classification (1 = single mood only).", 1, 5, 1, 0,
                () => LiveEstimation.MoodComboMaxResults, v => LiveEstimation.MoodComboMaxResults = (int)v);
            AddNum("Conf: mood data", "Base confidence when the track has real audio-analysis features from a library scan - the best case.", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.ConfidenceEssentiaBase, v => LiveEstimation.ConfidenceEssentiaBase = v);
            AddNum("Conf: Fallback+Genre", "Base confidence when there is no scan data but the genre matched a genre-defaults entry.", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.ConfidenceFallbackGenre, v => LiveEstimation.ConfidenceFallbackGenre = v);
            AddNum("Conf: Fallback Only", "Base confidence when there is no scan data AND no genre match - the track sits at neutral mood.", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.ConfidenceFallbackNone, v => LiveEstimation.ConfidenceFallbackNone = v);
            AddNum("Conf: Min for Tag", "Below this confidence the mood label is NOT written to the tag field during retag - uncertain guesses stay out of your files.", 0.0, 1.0, 0.01, 2,
                () => LiveEstimation.ConfidenceMinForTag, v => LiveEstimation.ConfidenceMinForTag = v);
            AddNum("Reaction Decay", "How fast a reaction's boost fades over time (lambda). Higher = reactions wear off sooner; lower = old reactions keep steering picks.", 0.01, 1.0, 0.01, 2,
                () => LiveAutoQ.RecencyDecayLambda, v => LiveAutoQ.RecencyDecayLambda = v);
            // Penalty Decay uses step 0.001 and 3 decimals, unlike the 0.01 and 2-decimal knobs
            // around it. This lets it hold values below 0.01, down to its 0.001 floor.
            AddNum("Penalty Decay", "How fast the recently-played penalty fades (mu). Higher = tracks become eligible again sooner.", 0.001, 1.0, 0.001, 3,
                () => LiveAutoQ.RecencyPenaltyDecay, v => LiveAutoQ.RecencyPenaltyDecay = v);
            // The range 0 to 120 caps this knob at two hours, and 0 is an allowed value.
            AddNum("Min Replay (min)", "Minimum minutes before the same track can be picked again (0 = off). Same setting as the web console's Behavior slider.", 0, 120, 1, 0,
                () => LiveAutoQ.MinReplayMinutes, v => LiveAutoQ.MinReplayMinutes = (int)v);
            AddNum("Min Entropy", "Session-variety floor (0-5). When recent picks get too same-y (below this), diversity boosting kicks in.", 0.0, 5.0, 0.1, 1,
                () => LiveAutoQ.MinSessionEntropy, v => LiveAutoQ.MinSessionEntropy = v);
            AddNum("Diversity Window", "How many recently played tracks count when measuring variety and repeat penalties.", 1, 50, 1, 0,
                () => LiveAutoQ.DiversityWindowSize, v => LiveAutoQ.DiversityWindowSize = (int)v);
            AddNum("Genre Quota", "Max consecutive same-genre picks (0 = off). Suspended per-run on genre-free stations and seeded starts.", 0, 20, 1, 0,
                () => LiveAutoQ.GenreQuota, v => LiveAutoQ.GenreQuota = (int)v);
            AddNum("Queue Threshold", "Fill the queue when fewer than this many tracks are queued ahead; also the fallback seed window - a seeded start seeds from the track playing now, and from this many queued-ahead tracks only when nothing is playing.", 1, 20, 1, 0,
                () => LiveAutoQ.QueueThreshold, v => LiveAutoQ.QueueThreshold = (int)v);
            AddNum("Batch Size", "How many tracks each fill adds to the queue.", 1, 20, 1, 0,
                () => LiveAutoQ.BatchSize, v => LiveAutoQ.BatchSize = (int)v);
            AddNum("Artist Quota", "Max tracks from the same artist per fill batch (0 = off).", 0, 10, 1, 0,
                () => LiveAutoQ.ArtistQuota, v => LiveAutoQ.ArtistQuota = (int)v);
            AddNum("Reach (funnel width)", "How wide the candidate pool is drawn around the run center (0-1). Higher = looser, more variety; lower = tighter, hugs the mood.", 0.0, 1.0, 0.01, 2,
                () => LiveAutoQ.FunnelReach01, v => LiveAutoQ.FunnelReach01 = v);
            AddNum("Continuity (flow from last)", "How hard each pick flows from the previous track - harmonic key, tempo, timbre (0-1). Higher = tighter DJ-style mixing; lower = free to roam.", 0.0, 1.0, 0.01, 2,
                () => LiveAutoQ.GlideTightness, v => LiveAutoQ.GlideTightness = v);
            AddNum("Slide Every (0 = off)", "Every Nth pick deliberately steps outside the neighbourhood, so a run does not close in on itself. 0 disables the slide.", 0, 50, 1, 0,
                () => LiveAutoQ.SlideEvery, v => LiveAutoQ.SlideEvery = (int)v);
            AddNum("Slide Reach", "How far that slide pick jumps from the previous track in mood/tempo space (0-1). Higher = a bigger jolt.", 0.0, 1.0, 0.01, 2,
                () => LiveAutoQ.SlideReach, v => LiveAutoQ.SlideReach = v);
            // This knob moves in 30-second steps across 0 to 3600, so it tops out at one hour. For
            // example, 600 means ten minutes.
            AddNum("Max Track Length (s, 0 = off)", "Keep tracks longer than this out of the auto-pick pool - DJ sets, sleep pieces, hour-long live recordings. 0 = no limit. Tracks you queue yourself are unaffected.", 0, 3600, 30, 0,
                () => LiveAutoQ.MaxTrackLengthSeconds, v => LiveAutoQ.MaxTrackLengthSeconds = (int)v);
            builder.AddCheck("Exclude speech tracks", "Keep tracks truedat judged to be speech (podcasts, interviews, spoken word) out of the auto-pick pool. Tracks you queue yourself, journey waypoints and station seeds are unaffected.",
                () => LiveAutoQ.ExcludeSpeechTracks, v => LiveAutoQ.ExcludeSpeechTracks = v);
            builder.AddCheck("Play rated tracks at their rating", "A track you rated on the annotation page plays at your rating; the model only fills in unrated tracks, and that rating is the point AutoQ matches, picks and maps the track by. Off: every track plays at the model's number. Ratings are kept, not applied.",
                () => LiveAutoQ.ServeRatedTracks, v => LiveAutoQ.ServeRatedTracks = v);
            // The binding is inverted. The checkbox shows !DisableEdgeTransitions and its setter
            // writes !v, so a ticked box means the setting is false.
            builder.AddCheck("Edge transitions", "Order each fill tail-to-head from truedat's edge file (the outgoing track's last 30 s against each candidate's first 30 s). Off = the whole-track point everywhere. Needs mbxedges.v1.json beside the catalog.",
                () => !LiveAutoQ.DisableEdgeTransitions, v => LiveAutoQ.DisableEdgeTransitions = !v);
            // The display labels and the stored values are paired by index. PopulateBehavior turns
            // the stored string back into an index, and SaveBehavior writes values[SelectedIndex].
            builder.AddChoice("Edge key", "strict = the edge key replaces the whole-track key at the join; blended = the harmonic term averages the edge pair and the whole-track pair.", new[] { "Strict", "Blended" }, new[] { "strict", "blended" },
                () => LiveAutoQ.EdgeKeyMode, v => LiveAutoQ.EdgeKeyMode = v);
            }
            return builder.Group;
        }

        /// <summary>
        /// Only LiveAutoQ is needed here. The returned spin boxes and checkboxes are kept in fields
        /// so SyncAutoTunedKnobs can reach them later.
        /// </summary>
        private Control BuildHarmonicDynamicsGroup()
        {
            var builder = new KnobGroup(this, "Harmonic & Dynamics");
            if (LiveAutoQ != null)
            {
                builder.Add("Key weight", "How much key compatibility (Camelot) counts when picking the next track - a preference, not a rule: a clash still wins if the track fits better on mood, tempo and timbre. Raising this mostly dilutes those; it cannot stop clashes. Around 0.25-0.40 is the useful range - higher and key decides more than everything else. For smoother harmony try Harmonic texture weight instead. 0 ignores key entirely.", 0.0, 1.0, 0.05, 2,
                    () => LiveAutoQ.ContinuityKeyWeight, v => LiveAutoQ.ContinuityKeyWeight = v);
                builder.AddCheck("Prefer key-compatible picks", "Prefer key-compatible tracks when choosing and ordering a run, within its candidate pool and existing rules. Uses available edge data when enabled; otherwise uses whole-track catalog data. Key weight controls the blend within that preference. When no compatible choice is available, the best eligible track still plays. Missing or distrusted keys give no harmonic preference. On by default.",
                    () => LiveAutoQ.ContinuityPreferKeyCompatible, v => LiveAutoQ.ContinuityPreferKeyCompatible = v);
                // builder.Add returns the created box, and AddCheck returns the checkbox. They are
                // stored so each auto switch can be paired with the weight box it governs.
                _numHarmonicTexture = builder.Add("Harmonic texture weight", "How much of the continuity blend is continuous chroma similarity (HPCP) - texture within and across the key, complementing Key weight. While the switch below is on this box shows the weight in force and cannot be edited.", 0.0, 1.0, 0.05, 2,
                    () => LiveAutoQ.ContinuityHarmonicTextureWeight, v => LiveAutoQ.ContinuityHarmonicTextureWeight = v);
                _chkHarmonicTextureAuto = builder.AddCheck("Auto-tune it from my library", "Set the harmonic texture weight from how much of your library carries chroma data, instead of from the box above. On by default. Turn it off to set the weight by hand.",
                    () => LiveAutoQ.ContinuityHarmonicTextureAuto, v => LiveAutoQ.ContinuityHarmonicTextureAuto = v);
                _numDynamics = builder.Add("Dynamics weight", "How much of the continuity blend is loudness-dynamics closeness (Essentia dynamic complexity), on the energy side. Small by design. While the switch below is on this box shows the weight in force and cannot be edited.", 0.0, 1.0, 0.05, 2,
                    () => LiveAutoQ.ContinuityDynamicsWeight, v => LiveAutoQ.ContinuityDynamicsWeight = v);
                _chkDynamicsAuto = builder.AddCheck("Auto-tune it from my library", "Set the dynamics weight from how much of your library carries dynamic-complexity data, instead of from the box above. On by default. Turn it off to set the weight by hand.",
                    () => LiveAutoQ.ContinuityDynamicsAuto, v => LiveAutoQ.ContinuityDynamicsAuto = v);
                builder.Add("Loudness Smoothing", "How much of the continuity blend is keeping the volume close where one track ends and the next begins (the last and first 30 s, in LU; a 6 LU jump or more reads as far). Needs edge data. 0 = off.", 0.0, 1.0, 0.05, 2,
                    () => LiveAutoQ.ContinuityLevelStepWeight, v => LiveAutoQ.ContinuityLevelStepWeight = v);
                // Toggling either switch re-syncs right away. Switching on disables the box and
                // shows the engine's effective weight. Switching off enables it and shows the
                // stored weight again.
                _chkHarmonicTextureAuto.CheckedChanged += (s, e) => SyncAutoTunedKnobs();
                _chkDynamicsAuto.CheckedChanged += (s, e) => SyncAutoTunedKnobs();
            }
            return builder.Group;
        }

        /// Show each auto-tuned knob's current effective weight and grey the box out while its
        /// auto-tune switch is on, so the number on screen always matches the number in force.
        private void SyncAutoTunedKnobs()
        {
            // The fields stay null when BuildHarmonicDynamicsGroup ran without LiveAutoQ, so the
            // null guard makes this a no-op in that case.
            void Sync(NumericUpDown num, CheckBox chk, double effective, double stored)
            {
                if (num == null || chk == null) return;
                num.Enabled = !chk.Checked;
                // A double that cannot become a decimal, such as NaN or infinity, throws here and
                // the box keeps its old value. Otherwise the value is clamped into the box range,
                // so an effective weight of 1.3 shows as 1.00.
                try
                {
                    decimal v = (decimal)(chk.Checked ? effective : stored);
                    num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, v));
                }
                catch { }
            }
            var s = LiveAutoQ;
            if (s == null) return;
            // With no engine, the effective weight reads as 0.0. While a switch is on, its box
            // then shows 0 rather than the stored weight.
            var engine = _controller?.AutoQEngine;
            Sync(_numHarmonicTexture, _chkHarmonicTextureAuto, engine?.EffectiveHarmonicTextureWeight ?? 0.0, s.ContinuityHarmonicTextureWeight);
            Sync(_numDynamics, _chkDynamicsAuto, engine?.EffectiveDynamicsWeight ?? 0.0, s.ContinuityDynamicsWeight);
        }

        /// <summary>
        /// Seven scoring weights, a1 to a7, each with range 0 to 2 in steps of 0.01. The group is
        /// empty if LiveScoringWeights is null.
        /// </summary>
        private Control BuildScoringGroup()
        {
            var builder = new KnobGroup(this, "Scoring Weights");
            if (LiveScoringWeights != null)
            {
            builder.Add("Feature Similarity (a1)", "How much a candidate's audio features matching your session taste vector counts.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.FeatureSimilarity, v => LiveScoringWeights.FeatureSimilarity = v);
            builder.Add("Track Sentiment (a2)", "How much your reactions to THIS track count.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.TrackSentiment, v => LiveScoringWeights.TrackSentiment = v);
            builder.Add("Artist Sentiment (a3)", "How much your reactions to the artist's other tracks count.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.ArtistSentiment, v => LiveScoringWeights.ArtistSentiment = v);
            builder.Add("Recency Penalty (a4)", "How hard recently played tracks are pushed down.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.RecencyPenalty, v => LiveScoringWeights.RecencyPenalty = v);
            builder.Add("Diversity Penalty (a5)", "How hard picks that look like what just played are pushed down.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.DiversityPenalty, v => LiveScoringWeights.DiversityPenalty = v);
            builder.Add("Exploration Bonus (a6)", "How much never-played tracks are lifted, so the pool keeps opening up.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.ExplorationBonus, v => LiveScoringWeights.ExplorationBonus = v);
            builder.Add("Influence Weight (a7)", "How much your artist / genre influences count.", 0.0, 2.0, 0.01, 2,
                () => LiveScoringWeights.InfluenceWeight, v => LiveScoringWeights.InfluenceWeight = v);
            }
            return builder.Group;
        }

        private Control BuildReactionScoreGroup()
        {
            // Each of the two sections below checks its own settings object. The group can hold
            // reaction scores, influence scores, both or neither.
            var builder = new KnobGroup(this, "Reaction && Influence Scores");
            if (LiveReactionScores != null)
            {
                // Reaction scores are whole numbers in -10 to 10, so a reaction can be set to add
                // or subtract points whatever its name.
                builder.Add("Fire", "Points a Fire reaction adds to that track.", -10, 10, 1, 0, () => LiveReactionScores.Fire, v => LiveReactionScores.Fire = (int)v);
                builder.Add("Heart", "Points a Heart reaction adds to that track.", -10, 10, 1, 0, () => LiveReactionScores.Heart, v => LiveReactionScores.Heart = (int)v);
                builder.Add("Like", "Points a Like adds to that track.", -10, 10, 1, 0, () => LiveReactionScores.Like, v => LiveReactionScores.Like = (int)v);
                builder.Add("Dislike", "Points a Dislike takes off that track (negative).", -10, 10, 1, 0, () => LiveReactionScores.Dislike, v => LiveReactionScores.Dislike = (int)v);
                // Ban has a much wider range, -200 to 0, so it can never be set to add points.
                builder.Add("Ban", "Points a Ban takes off - low enough that the track is effectively excluded.", -200, 0, 1, 0, () => LiveReactionScores.Ban, v => LiveReactionScores.Ban = (int)v);
            }
            if (LiveInfluenceScores != null)
            {
                // Influence scores accept -20 to 20 for both the + and the - entries. The sign
                // actually applied is whatever number is stored.
                builder.Add("Artist +", "Points added to every track by an artist you marked as an influence.", -20, 20, 1, 0, () => LiveInfluenceScores.PositiveArtist, v => LiveInfluenceScores.PositiveArtist = (int)v);
                builder.Add("Genre +", "Points added to every track in a genre you marked as an influence.", -20, 20, 1, 0, () => LiveInfluenceScores.PositiveGenre, v => LiveInfluenceScores.PositiveGenre = (int)v);
                builder.Add("Artist -", "Points taken off every track by an artist you marked down.", -20, 20, 1, 0, () => LiveInfluenceScores.NegativeArtist, v => LiveInfluenceScores.NegativeArtist = (int)v);
                builder.Add("Genre -", "Points taken off every track in a genre you marked down.", -20, 20, 1, 0, () => LiveInfluenceScores.NegativeGenre, v => LiveInfluenceScores.NegativeGenre = (int)v);
            }
            return builder.Group;
        }

        /// <summary>
        /// Bound entirely to LiveEstimation. It holds one checkbox plus the fixed ranges and mode
        /// credits, and is empty if that object is null.
        /// </summary>
        private Control BuildNormalizationGroup()
        {
            var builder = new KnobGroup(this, "Normalization Ranges");
            if (LiveEstimation != null)
            {
            builder.AddCheck("Percentile Normalization", "On (recommended): each feature is ranked against your own library, so the scale adapts to your collection - the fixed ranges below are ignored. Off: features are scaled by those fixed ranges. Needs 10+ scanned tracks.",
                () => LiveEstimation.UsePercentileNormalization, v => LiveEstimation.UsePercentileNormalization = v);
            // The BPM, loudness, MFCC, centroid and mode knobs write whole-number or two-decimal
            // values. BPM is cast to int on set, while the others are stored as doubles.
            builder.Add("BPM Min", "Bottom of the fixed BPM range (percentile normalization off).", 20, 300, 1, 0, () => LiveEstimation.BpmMin, v => LiveEstimation.BpmMin = (int)v);
            builder.Add("BPM Max", "Top of the fixed BPM range (percentile normalization off).", 20, 300, 1, 0, () => LiveEstimation.BpmMax, v => LiveEstimation.BpmMax = (int)v);
            builder.Add("Centroid Min (Hz)", "Bottom of the fixed spectral-centroid (brightness) range.", 0, 10000, 50, 0, () => LiveEstimation.CentroidMin, v => LiveEstimation.CentroidMin = v);
            builder.Add("Centroid Max (Hz)", "Top of the fixed spectral-centroid (brightness) range.", 0, 10000, 50, 0, () => LiveEstimation.CentroidMax, v => LiveEstimation.CentroidMax = v);
            builder.Add("Loudness Min (dB)", "Bottom of the fixed loudness range.", -80, 0, 1, 0, () => LiveEstimation.LoudnessMin, v => LiveEstimation.LoudnessMin = v);
            builder.Add("Loudness Max (dB)", "Top of the fixed loudness range.", -80, 0, 1, 0, () => LiveEstimation.LoudnessMax, v => LiveEstimation.LoudnessMax = v);
            builder.Add("Onset Rate Max", "Onset rate that counts as the busy end of the scale.", 1.0, 50.0, 0.5, 1, () => LiveEstimation.OnsetRateMax, v => LiveEstimation.OnsetRateMax = v);
            builder.Add("ZCR Max", "Zero-crossing rate that counts as the top of the scale.", 0.01, 1.0, 0.01, 2, () => LiveEstimation.ZcrMax, v => LiveEstimation.ZcrMax = v);
            builder.Add("RMS Max", "Spectral RMS that counts as the top of the scale.", 0.001, 2.0, 0.001, 3, () => LiveEstimation.RmsMax, v => LiveEstimation.RmsMax = v);
            builder.Add("Chords Rate Max", "Chord-change rate that counts as the top of the scale.", 0.1, 10.0, 0.1, 1, () => LiveEstimation.ChordsRateMax, v => LiveEstimation.ChordsRateMax = v);
            builder.Add("MFCC Min", "Bottom of the fixed MFCC range.", -500, 500, 1, 0, () => LiveEstimation.MfccMin, v => LiveEstimation.MfccMin = v);
            builder.Add("MFCC Max", "Top of the fixed MFCC range.", 0, 500, 1, 0, () => LiveEstimation.MfccMax, v => LiveEstimation.MfccMax = v);
            builder.Add("Mode Major", "Valence credit a major-key track gets from mode alone.", 0.0, 1.0, 0.05, 2, () => LiveEstimation.ModeScoreMajor, v => LiveEstimation.ModeScoreMajor = v);
            builder.Add("Mode Minor", "Valence credit a minor-key track gets from mode alone.", 0.0, 1.0, 0.05, 2, () => LiveEstimation.ModeScoreMinor, v => LiveEstimation.ModeScoreMinor = v);
            }
            return builder.Group;
        }

        // --- Behavior tuning knob management ---

        /// Load the current settings into every bound knob. A knob whose value cannot be read is
        /// skipped silently (the control keeps its current value).
        private void PopulateBehavior()
        {
            // Each getter's double is converted to decimal and clamped into the box range. A
            // stored 150 on a 0 to 120 knob shows as 120, and the next save writes 120 back.
            foreach (var binding in _tuningBindings)
            {
                var num = binding.num;
                var get = binding.get;
                try
                {
                    decimal v = (decimal)get();
                    num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, v));
                }
                catch { }
            }
            foreach (var binding in _tuningCheckBindings)
            {
                var chk = binding.chk;
                var get = binding.get;
                // A getter that throws leaves the checkbox in its current state. The loop then
                // continues with the next binding.
                try { chk.Checked = get(); } catch { }
            }
            foreach (var binding in _tuningChoiceBindings)
            {
                var cmb = binding.cmb;
                var values = binding.values;
                var get = binding.get;
                try
                {
                    // Null reads as empty, then the value is trimmed and lowercased and matched
                    // exactly against values. " Blended " becomes index 1, while an unknown string
                    // gives -1 and selects index 0.
                    string v = (get() ?? "").Trim().ToLowerInvariant();
                    int i = Array.IndexOf(values, v);
                    cmb.SelectedIndex = i < 0 ? 0 : i;
                }
                catch { }
            }
            // Runs after the loops so the two auto-tuned boxes end up showing the effective weight
            // whenever their switches are on, rather than anything written above.
            SyncAutoTunedKnobs();
            // Refresh the map tab's footnote unless anchor mode is on.
            if (_mapData != null && !(_chkAnchorMode?.Checked ?? true))
                SetMapNote(MapNoteWithEdges(_mapData));
        }

        /// Read every knob back into settings and persist. Ranges are already clamped by the
        /// spin boxes themselves, so everything read back is in-range.
        private void SaveBehavior()
        {
            // No numeric bindings means no knobs were built. Together with a missing LiveAutoQ,
            // either condition stops the save before anything is written.
            if (_tuningBindings.Count == 0 || LiveAutoQ == null)
            {
                SetMoodStatusText("Settings unavailable");
                return;
            }
            try
            {
                // Values are written in the order numeric, checkbox, choice. If a setter throws,
                // the loop stops: earlier values stay on the live objects, but nothing is saved or
                // applied to the engine.
                foreach (var binding in _tuningBindings)
                {
                    var num = binding.num;
                    var set = binding.set;
                    // A disabled (auto-tuned) knob must never be written - its box shows the live
                    // effective weight, not a value destined for the store.
                    if (!num.Enabled) continue;
                    set((double)num.Value);
                }
                foreach (var binding in _tuningCheckBindings)
                {
                    var chk = binding.chk;
                    var set = binding.set;
                    set(chk.Checked);
                }
                foreach (var binding in _tuningChoiceBindings)
                {
                    var cmb = binding.cmb;
                    var values = binding.values;
                    var set = binding.set;
                    // A SelectedIndex of -1, meaning nothing is selected, falls outside the check,
                    // so no value is written for that choice.
                    if (cmb.SelectedIndex >= 0 && cmb.SelectedIndex < values.Length)
                        set(values[cmb.SelectedIndex]);
                }
                // Settings are persisted before they are pushed to the active run. A failure in
                // SaveSettings therefore leaves the engine untouched and reports through the catch
                // below.
                _controller.SaveSettings();
                // The knobs just written are the ones the running AutoQ reads - apply to the live
                // engine straight away
                _controller.AutoQEngine?.ApplyTuningToActiveRun();
                // Re-read the boxes so they show what was actually stored.
                PopulateBehavior();
                SetMoodStatusText("Tuning saved");
            }
            catch (Exception ex)
            {
                SetMoodStatusText("Tuning save failed: " + ex.Message);
            }
        }

        /// Restore every knob's shipped default and save immediately. Mood channels, stations,
        /// programs, filters, Send To settings and the Estimation Mixer weights are left alone.
        private void ResetTuningToDefaults()
        {
            // This first guard avoids showing the confirmation at all when there is nothing to
            // reset.
            if (LiveAutoQ == null)
            {
                SetMoodStatusText("Settings unavailable");
                return;
            }
            var answer = MessageBox.Show(this,
                "Reset every knob on this tab to its shipped default?\n\n" +
                "This restores Behavior Tuning, Scoring Weights, Reaction & Influence Scores and " +
                "Normalization Ranges, and saves immediately. That includes the queue knobs shared " +
                "with the plugin Settings window - Queue Threshold, Batch Size, Artist Quota and " +
                "Genre Quota.\n\n" +
                "Your mood channels, stations, programs, filters, Send To settings and the " +
                "Estimation Mixer weights are NOT changed.",
                "Reset tuning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (answer != DialogResult.OK) return;
            // LiveAutoQ is read again after the modal dialog closes and checked once more. That
            // single read is the object handed to ApplyDefaults.
            var settings = LiveAutoQ;
            if (settings == null)
            {
                SetMoodStatusText("Settings unavailable");
                return;
            }
            try
            {
                // Unlike SaveBehavior, this reloads the controls before saving. The defaults land
                // on the live object first, then the boxes show them, then they are persisted and
                // applied to the run.
                AutoQTuningReset.ApplyDefaults(settings);
                PopulateBehavior();
                _controller.SaveSettings();
                _controller.AutoQEngine?.ApplyTuningToActiveRun();
                SetMoodStatusText("Tuning reset to defaults");
            }
            catch (Exception ex)
            {
                SetMoodStatusText("Tuning reset failed: " + ex.Message);
            }
        }

        // --- Saved tunings: named presets of the tuning knobs, kept in the station data folder. ---

        private TuningStore OpenTuningStore()
        {
            // A new store is created on each call, so every list, save or exists check reads the
            // folder as it is at that moment.
            return new TuningStore(StationDataFolder());
        }

        /// Open the tuning library's context menu under its toolbar button: Save tuning as..., then
        /// the saved tunings (double-click a name to load it). Empty library, unreadable folder -
        /// the menu still opens with Save tuning as... on top, never throws.
        private void ShowTuningsMenu(Button anchor)
        {
            // The menu is rebuilt from scratch on every open, so the list of names reflects the
            // store at click time.
            if (_mnuTunings == null || anchor == null) return;
            _mnuTunings.Items.Clear();
            var save = new ToolStripMenuItem("💾 Save tuning as...");
            save.Click += (s, e) => SaveTuningAs();
            _mnuTunings.Items.Add(save);
            _mnuTunings.Items.Add(new ToolStripSeparator());
            IReadOnlyList<SavedTuning> items = null;
            // Any exception while opening or listing the store is treated like an empty library.
            // The Save entry stays usable either way.
            try { items = OpenTuningStore().List(); } catch (Exception) { /* keep the menu usable */ }
            if (items == null || items.Count == 0)
            {
                var none = _mnuTunings.Items.Add("No saved tunings");
                none.Enabled = false;
            }
            else
            {
                foreach (var it in items)
                {
                    // The name row doubles as the load action (double-click), with Load and
                    // Delete in its submenu.
                    var nameItem = new ToolStripMenuItem("🎚 " + it.Name);
                    // The tuning name is stored in Tag on each item, and every handler reads it
                    // back from its sender's Tag.
                    nameItem.Tag = it.Name;
                    nameItem.DoubleClickEnabled = true;
                    nameItem.DoubleClick += (s, e) =>
                    {
                        string n = (string)((ToolStripMenuItem)s).Tag;
                        // The menu is closed explicitly before LoadTuning runs, because this path
                        // is a double-click rather than an item click.
                        _mnuTunings.Close(ToolStripDropDownCloseReason.ItemClicked);
                        LoadTuning(n);
                    };
                    var loadBtn = new ToolStripMenuItem("▲ Load");
                    loadBtn.Tag = it.Name;
                    loadBtn.Click += (s, e) => LoadTuning((string)((ToolStripMenuItem)s).Tag);
                    var delBtn = new ToolStripMenuItem("🗑 Delete");
                    delBtn.Tag = it.Name;
                    delBtn.Click += (s, e) => DeleteTuning((string)((ToolStripMenuItem)s).Tag);
                    nameItem.DropDownItems.Add(loadBtn);
                    nameItem.DropDownItems.Add(delBtn);
                    _mnuTunings.Items.Add(nameItem);
                }
            }
            // The point is in the button's client coordinates, so (0, Height) drops the menu from
            // the button's bottom-left corner.
            _mnuTunings.Show(anchor, new Point(0, anchor.Height));
        }

        /// Save the live values as a named tuning. Saving over an existing name asks first rather
        /// than silently replacing it.
        private void SaveTuningAs()
        {
            if (LiveAutoQ == null)
            {
                SetMoodStatusText("Settings unavailable");
                return;
            }
            string name;
            using (var dlg = new TextPromptDialog("Save tuning as", ""))
            {
                // Cancelling or entering an empty string returns before the store is opened, so
                // nothing is written.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
                name = dlg.Value;
            }
            try
            {
                var store = OpenTuningStore();
                // An overwrite happens only after OK is clicked in the warning dialog. Cancel
                // returns without saving.
                if (store.Exists(name))
                {
                    var answer = MessageBox.Show(this,
                        "A tuning named '" + name + "' already exists.\n\n" +
                        "Overwrite it with the values currently in settings? The saved copy is " +
                        "replaced and the old one cannot be recovered.\n\n" +
                        "Nothing in AutoQ changes - your live knobs, mood channels, stations, " +
                        "programs, filters and Send To settings are left exactly as they are.",
                        "Save tuning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (answer != DialogResult.OK) return;
                }
                // LiveAutoQ is read again after the possible confirmation dialog, and this read is
                // the object whose values are saved.
                var live = LiveAutoQ;
                if (live == null)
                {
                    SetMoodStatusText("Settings unavailable");
                    return;
                }
                // A null result from Save is reported as a missing name. A non-null result gives
                // the name the store actually saved under.
                var saved = store.Save(name, live);
                SetMoodStatusText(saved == null ? "Tuning not saved: a name is required" : "Tuning saved as '" + saved.Name + "'");
            }
            catch (Exception ex)
            {
                // Any exception from the store, whether in Exists or in Save, ends up as status
                // text instead of propagating.
                SetMoodStatusText("Tuning save failed: " + ex.Message);
            }
        }
    }
}
