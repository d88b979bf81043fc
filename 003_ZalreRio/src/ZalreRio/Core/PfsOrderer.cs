using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Flow primitive: orders or selects an opaque item batch along a flow
    /// around a valence/arousal centre, or along a journey of waypoints.
    /// Points are extracted by the caller via featureOf.
    ///
    /// Continuity is first-class: prev advances by TAIL, glide defaults to
    /// Smooth(), and when key compatibility is preferred the key tier
    /// (SAME, open, clash) outranks proximity. Only trusted key voices count;
    /// untrusted or keyless items rank as open.
    /// </summary>
    public static class PfsOrderer
    {
        /// <summary>
        /// Number of nearest candidates (by blend distance) kept as the band
        /// for key-aware choice when more candidates are available.
        /// </summary>
        internal const int KeyChoiceBand = 8;

        /// <summary>
        /// Orders a batch along the flow. Every point features only when
        /// HasData; unfeatured items trail in input order. tailOf defaults to
        /// featureOf (single-track pools).
        /// </summary>
        public static List<T> Order<T>(IReadOnlyList<T> batch, Func<T, PfsPoint> featureOf, (double valence, double arousal) center, FlowState flow, int phaseOffset = 0, PfsPoint? startAnchor = null, Func<T, PfsPoint> tailOf = null)
        {
            var result = new List<T>(batch.Count);
            if (batch.Count == 0) return result;
            flow ??= FlowState.Smooth();

            var remaining = new List<(T item, PfsPoint feat, int idx)>();
            var unfeatured = new List<T>();
            for (int i = 0; i < batch.Count; i++)
            {
                var f = featureOf(batch[i]);
                if (f.HasData) remaining.Add((batch[i], f, i)); else unfeatured.Add(batch[i]);
            }

            // Start from the anchor when given, otherwise from the centre.
            var prev = startAnchor ?? new PfsPoint { Valence = center.valence, Arousal = center.arousal, BpmNorm = 0.5, HasData = true };
            // n is fixed before the loop, so the ramp target spans the whole featured batch while
            // remaining shrinks.
            int n = remaining.Count;
            for (int step = 0; remaining.Count > 0; step++)
            {
                var target = FlowTarget(center, flow, step, n, phaseOffset);

                // Slide: every Nth step the glide resets — the ideal is

                // distance-gated to a fresh point (falls back to the pure
                // blend where none is reachable). Step 0 onward: the FIRST
                // item is a choice from the anchor, not the anchor itself.
                var slidePool = remaining;
                // phaseOffset carries the slide cadence across batches. With SlideEvery 4 the gate
                // applies at steps 3, 7, 11 for offset 0 and at steps 1, 5, 9 for offset 2.
                if (flow.SlideEvery > 0 && (step + phaseOffset + 1) % flow.SlideEvery == 0)
                {
                    var gated = remaining.Where(c => Dist(c.feat, prev) >= flow.SlideReach).ToList();
                    if (gated.Count > 0) slidePool = gated;
                }

                var prevLocal = prev;
                var targetLocal = target;
                // The key tier only ranks when PreferKeyCompatible is set; otherwise every
                // candidate ties at 0. The idx tie-break makes equal scores fall to input order.
                var best = slidePool.OrderBy(c => flow.PreferKeyCompatible ? KeyTier(prevLocal, c.feat) : 0)
                                    .ThenBy(c => BlendDistance(c.feat, prevLocal, targetLocal, flow)).ThenBy(c => c.idx).First();
                result.Add(best.item);
                // Tuples compare by value, and idx makes each entry unique, so a repeated item is
                // removed one occurrence at a time.
                remaining.Remove(best);
                // prev moves to the chosen item's tail, while the next candidates are measured at
                // their own feature.
                prev = tailOf != null ? tailOf(best.item) : best.feat;
            }
            // Unfeatured items never compete with featured ones; they trail in input order.
            result.AddRange(unfeatured);
            return result;
        }

        /// <summary>
        /// Journey through 2-5 waypoints named by batch index. Waypoints are
        /// pinned in route order at positions proportional to the VA-distance
        /// of their legs; the steps between are filled with the same
        /// key/distance selector as Order, aiming at the route point.
        /// Items without data are left out.
        /// </summary>
        public static List<T> OrderJourney<T>(IReadOnlyList<T> batch, Func<T, PfsPoint> featureOf,
            IReadOnlyList<int> waypointIdx, FlowState flow, Func<T, PfsPoint> tailOf = null)
        {
            var result = new List<T>();
            // A null or empty batch returns before the waypoints are checked.
            if (batch == null || batch.Count == 0) return result;
            if (waypointIdx == null || waypointIdx.Count < 2 || waypointIdx.Count > 5)
                throw new ArgumentException("waypointIdx must name 2-5 batch items in route order", nameof(waypointIdx));
            flow ??= FlowState.Smooth();

            // A repeated waypoint index is left out of the fill once but is pinned at each of its
            // positions, so that item appears more than once.
            var waypointSet = new HashSet<int>(waypointIdx);
            // Waypoint features are used whether or not they HasData. An index outside the batch
            // throws from the indexer.
            var wps = waypointIdx.Select(ix => featureOf(batch[ix])).ToList();
            var wpTails = tailOf != null ? waypointIdx.Select(ix => tailOf(batch[ix])).ToList() : wps;
            var remaining = new List<(T item, PfsPoint feat, int idx)>();
            for (int i = 0; i < batch.Count; i++)
            {
                if (waypointSet.Contains(i)) continue;
                var f = featureOf(batch[i]);
                if (f.HasData) remaining.Add((batch[i], f, i));
            }

            // last is the final output index. Example: 6 interior items and 3 waypoints give steps
            // 0 to 8.
            int last = remaining.Count + waypointIdx.Count - 1;
            var legs = new List<double>(); // VA-distance of each waypoint→waypoint leg
            double total = 0;
            for (int w = 0; w < wps.Count - 1; w++) { double L = VaDist(wps[w], wps[w + 1]); legs.Add(L); total += L; }

            var pins = JourneyPins(wps.Count, last, legs, total);

            PfsPoint prev = wpTails[0];
            for (int step = 0; step <= last; step++)
            {
                if (pins.TryGetValue(step, out int wi))
                { result.Add(batch[waypointIdx[wi]]); prev = wpTails[wi]; continue; }

                double frac = last > 0 ? (double)step / last : 0;
                var target = RoutePoint(wps, legs, total, frac);
                // This wave has no phase offset, and it rides on the route arousal rather than on
                // a centre.
                if (flow.Kind == FlowKind.Wave && flow.WavePeriod > 0)
                    target.Arousal = Clamp01(target.Arousal + flow.WaveDepth * Math.Sin(2 * Math.PI * step / flow.WavePeriod));

                var slidePool = remaining;
                if (flow.SlideEvery > 0 && (step + 1) % flow.SlideEvery == 0)
                {
                    var gated = remaining.Where(c => Dist(c.feat, prev) >= flow.SlideReach).ToList();
                    if (gated.Count > 0) slidePool = gated;
                }
                var prevLocal = prev; var targetLocal = target;
                var best = slidePool.OrderBy(c => flow.PreferKeyCompatible ? KeyTier(prevLocal, c.feat) : 0)
                                    .ThenBy(c => BlendDistance(c.feat, prevLocal, targetLocal, flow)).ThenBy(c => c.idx).First();
                result.Add(batch[best.idx]);
                // Every non-pin step finds a candidate. last counts the remaining items plus the
                // waypoints and the pins are distinct, so remaining empties exactly when the loop
                // ends.
                remaining.Remove(best);
                prev = tailOf != null ? tailOf(best.item) : best.feat;
            }
            return result;
        }

        /// <summary>
        /// Select-and-order over a pool: picks up to count items step by step
        /// toward the flow target (policy may forbid items, rank them within
        /// a key tier and observe each take), then orders the picks with
        /// Order and keeps that order unless it has more key clashes than
        /// the pick order.
        /// </summary>
        internal static List<T> Select<T>(IReadOnlyList<T> pool, int count,
            Func<T, PfsPoint> featureOf, (double valence, double arousal) center,
            FlowState flow, int phaseOffset = 0, PfsPoint? startAnchor = null, PfsSelectionPolicy<T> policy = null, Func<T, PfsPoint> tailOf = null)
        {
            var result = new List<T>();
            if (pool == null || count <= 0) return result;
            flow ??= FlowState.Smooth();
            // Unlike the journey pool, items without data stay candidates here.
            var cands = pool.Select((t, i) => (item: t, feat: featureOf(t), idx: i)).ToList();
            var simTrack = new List<(T item, PfsPoint feat, PfsPoint tail)>();
            int target = Math.Min(count, cands.Count);

            // Simulation anchor.
            PfsPoint prev = startAnchor ?? new PfsPoint { Valence = center.valence, Arousal = center.arousal, BpmNorm = 0.5, HasData = true };

            while (result.Count < target)
            {
                int step = result.Count;
                var tpt = FlowTarget(center, flow, step, target, phaseOffset);
                var pick = SelectStep(cands, prev, tpt, flow, step + phaseOffset, policy);
                // Stops early once the policy leaves no candidate, so the result can be shorter
                // than count.
                if (pick == null) break;
                result.Add(pick.Value.item);
                var tail = tailOf != null ? tailOf(pick.Value.item) : pick.Value.feat;
                simTrack.Add((pick.Value.item, pick.Value.feat, tail));
                // OnTake runs before the next step's CanTake, so a take can forbid later items.
                policy?.OnTake?.Invoke(pick.Value.item);
                prev = tail;
            }

            // D6: final ordering pass. Continuity is the criterion — prev
            // advances by TAIL while candidates are ranked at the CURRENT
            // item's feature.
            var ordered = Order(simTrack, t => t.feat, center, flow, phaseOffset, startAnchor, t => t.tail);
            // The baseline is the pick order with unfeatured items moved last, where Order also
            // puts them, so the two clash counts compare like chains.
            var baseline = simTrack.Where(t => t.feat.HasData).Concat(simTrack.Where(t => !t.feat.HasData)).ToList();
            // The anchor is passed so the transition from it into the first item also counts.
            return PreferFewerKeyClashes(baseline, ordered, flow.PreferKeyCompatible, startAnchor).Select(t => t.item).ToList();
        }

        /// <summary>
        /// One selection step: drops what the policy forbids, applies the
        /// slide gate, narrows to the nearest KeyChoiceBand candidates when
        /// keys are preferred, then picks by key tier, policy rank
        /// (highest first), blend distance and scan order. The pick is
        /// removed from remaining.
        /// </summary>
        private static (T item, PfsPoint feat, int idx)? SelectStep<T>(List<(T item, PfsPoint feat, int idx)> remaining,
            PfsPoint prev, PfsPoint target, FlowState flow, int phase, PfsSelectionPolicy<T> policy)
        {
            // RemoveAll changes the caller's candidate list. An item the policy forbids once stays
            // out of every later step, even if CanTake would allow it then.
            if (policy?.CanTake != null)
                remaining.RemoveAll(c => !policy.CanTake(c.item));
            if (remaining.Count == 0) return null;

            IEnumerable<(T item, PfsPoint feat, int idx)> choicePool = remaining;
            if (flow.SlideEvery > 0 && (phase + 1) % flow.SlideEvery == 0)
            {
                // The gate skips items without data because they have no point to measure. If
                // nothing reaches SlideReach the full pool stays.
                var gated = choicePool.Where(c => c.feat.HasData && Dist(c.feat, prev) >= flow.SlideReach).ToList();
                if (gated.Count > 0) choicePool = gated;
            }

            if (flow.PreferKeyCompatible)
            {
                var ranked = choicePool.Where(c => c.feat.HasData)
                                       .Select(c => (cand: c, dist: BlendDistance(c.feat, prev, target, flow)))
                                       .OrderBy(x => x.dist).ToList();
                if (ranked.Count > KeyChoiceBand)
                {
                    // edge is the eighth-nearest distance. Candidates tied with it join the band,
                    // so the band can hold more than KeyChoiceBand items. Items without data are
                    // kept because they have no distance.
                    double edge = ranked[KeyChoiceBand - 1].dist;
                    var inBand = new HashSet<int>(ranked.Where(x => x.dist <= edge).Select(x => x.cand.idx));
                    choicePool = choicePool.Where(c => !c.feat.HasData || inBand.Contains(c.idx)).ToList();
                }
            }

            // Policy rank outranks distance only within a key tier, so a higher-ranked clashing
            // candidate still loses to an open one.
            var best = choicePool.OrderBy(c => flow.PreferKeyCompatible ? KeyTier(prev, c.feat) : 0)
                                 .ThenByDescending(c => policy?.RankWithinKey?.Invoke(c.item) ?? 0.0)
                                 .ThenBy(c => c.feat.HasData ? BlendDistance(c.feat, prev, target, flow) : 0.0)
                                 .ThenBy(c => c.idx).First();
            remaining.Remove(best);
            return best;
        }

        /// <summary>
        /// Select-and-order along a journey: 2-5 waypoints are pinned in
        /// route order and up to count items in total are filled from the
        /// interior pool toward the route points. The result is the
        /// OrderJourney ordering of picks plus waypoints, unless it has more
        /// key clashes than the pick order with waypoints at their pins.
        /// </summary>
        internal static List<T> SelectJourney<T>(IReadOnlyList<T> interiorPool, IReadOnlyList<T> waypoints, int count,
            Func<T, PfsPoint> featureOf, FlowState flow, PfsSelectionPolicy<T> policy = null, Func<T, PfsPoint> tailOf = null)
        {
            if (waypoints == null || waypoints.Count < 2 || waypoints.Count > 5)
                throw new ArgumentException("waypoints must contain 2-5 items", nameof(waypoints));
            // A count below the waypoint count returns empty instead of throwing.
            if (count < waypoints.Count) return new List<T>();
            flow ??= FlowState.Smooth();

            // idx is the index in the interior pool. Items without data are dropped here.
            var cands = interiorPool.Select((t, i) => (item: t, feat: featureOf(t), idx: i))
                                    .Where(c => c.feat.HasData).ToList();
            var wps = waypoints.Select(featureOf).ToList();
            var wpTails = tailOf == null ? wps : waypoints.Select(tailOf).ToList();

            var legs = new List<double>(); // VA-distance of each waypoint→waypoint leg
            for (int w = 0; w < wps.Count - 1; w++) legs.Add(VaDist(wps[w], wps[w + 1]));
            double total = legs.Sum();

            // count was checked, so slots is at least waypoints.Count, which is at least 2, and
            // the step fraction below never divides by zero.
            int slots = Math.Min(count, cands.Count + waypoints.Count);
            var pins = JourneyPins(wps.Count, slots - 1, legs, total);

            var picked = new List<(T item, PfsPoint feat, PfsPoint tail)>();
            PfsPoint prev = wpTails[0];
            for (int step = 0; step < slots; step++)
            {
                // Pin steps only move prev to the waypoint's tail; the waypoints join the chain
                // after the loop.
                if (pins.TryGetValue(step, out int wi)) { prev = wpTails[wi]; continue; }

                var target = RoutePoint(wps, legs, total, (double)step / (slots - 1));
                if (flow.Kind == FlowKind.Wave && flow.WavePeriod > 0)
                    target.Arousal = Clamp01(target.Arousal + flow.WaveDepth * Math.Sin(2 * Math.PI * step / flow.WavePeriod));

                var pick = SelectStep(cands, prev, target, flow, step, policy);
                if (pick == null) break;
                var tail = tailOf == null ? pick.Value.feat : tailOf(pick.Value.item);
                picked.Add((pick.Value.item, pick.Value.feat, tail));
                policy?.OnTake?.Invoke(pick.Value.item);
                prev = tail;
            }

            // Picks come first and the waypoints after them. waypointPositions records their
            // indices in combined for OrderJourney.
            var combined = new List<(T item, PfsPoint feat, PfsPoint tail)>(picked);
            var waypointPositions = new List<int>();
            for (int w = 0; w < waypoints.Count; w++)
            {
                waypointPositions.Add(combined.Count);
                combined.Add((waypoints[w], wps[w], wpTails[w]));
            }

            var ordered = OrderJourney(combined, t => t.feat, waypointPositions, flow, t => t.tail);

            // Pins are recomputed over the actual length because an early break can leave fewer
            // picks than slots planned. The baseline then puts each waypoint where OrderJourney
            // pins it.
            var finalPins = JourneyPins(wps.Count, combined.Count - 1, legs, total);
            var baseline = new List<(T item, PfsPoint feat, PfsPoint tail)>(combined.Count);
            int next = 0;
            for (int pos = 0; pos < combined.Count; pos++)
            {
                if (finalPins.TryGetValue(pos, out int wi))
                    baseline.Add((waypoints[wi], wps[wi], wpTails[wi]));
                else
                    baseline.Add(picked[next++]);
            }

            // No anchor is passed, so the first transition is not counted.
            return PreferFewerKeyClashes(baseline, ordered, flow.PreferKeyCompatible).Select(t => t.item).ToList();
        }

        /// <summary>
        /// Keeps the ordered chain unless key compatibility is preferred and
        /// it has more key clashes than the baseline; a tie keeps the
        /// ordered chain.
        /// </summary>
        private static List<(T item, PfsPoint feat, PfsPoint tail)> PreferFewerKeyClashes<T>(
            List<(T item, PfsPoint feat, PfsPoint tail)> baseline, List<(T item, PfsPoint feat, PfsPoint tail)> ordered, bool prefer, PfsPoint? anchor = null)
        {
            // A tie keeps the ordered chain.
            if (!prefer || KeyClashCount(ordered, anchor) <= KeyClashCount(baseline, anchor)) return ordered;
            return baseline;
        }

        /// <summary>
        /// Counts clashing key transitions along the chain, starting from
        /// previous when given; each item hands on its tail.
        /// </summary>
        private static int KeyClashCount<T>(IEnumerable<(T item, PfsPoint feat, PfsPoint tail)> chain, PfsPoint? previous)
        {
            int count = 0;
            foreach (var item in chain)
            {
                // Only tier 2 counts, so open, untrusted and keyless transitions never add.
                // Without previous, the first item only starts the chain.
                if (previous.HasValue && KeyTier(previous.Value, item.feat) == 2) count++;
                previous = item.tail;
            }
            return count;
        }

        // Continuity to prev blended with geometric distance to the flow target
        private static double BlendDistance(PfsPoint candidate, PfsPoint prev, PfsPoint target, FlowState flow)
        {
            double conn = ContinuityScorer.Distance(candidate, prev, flow.KeyWeight,
                flow.HarmonicTextureWeight, flow.DynamicsWeight, flow.LoudnessWeight, flow.BrightnessWeight, flow.TensionWeight,
                flow.RhythmWeight, flow.EraWeight, flow.LevelStepWeight);
            // GlideTightness 1 is pure continuity and 0 is pure distance to the target. Example:
            // tightness 0.7, continuity 0.2 and target distance 0.5 give 0.14 + 0.15 = 0.29.
            return flow.GlideTightness * conn + (1.0 - flow.GlideTightness) * Dist(candidate, target);
        }

        private static PfsPoint FlowTarget((double valence, double arousal) center, FlowState flow, int i, int rampTotal, int phaseOffset)
        {
            var t = new PfsPoint { Valence = center.valence, Arousal = center.arousal, BpmNorm = 0.5 };
            // A Curve of two or more points overrides the flow kind whenever rampTotal exceeds 1.
            if (flow.Curve != null && flow.Curve.Length >= 2 && rampTotal > 1)
            {
                // Example: a Curve of 5 with rampTotal 9 puts step 3 at pos 1.5, halfway between
                // Curve[1] and Curve[2]. Steps past rampTotal stay on the last point.
                double pos = Math.Min(1.0, (double)i / (rampTotal - 1)) * (flow.Curve.Length - 1);
                int a = (int)pos, b = Math.Min(a + 1, flow.Curve.Length - 1);
                t.Arousal = Clamp01(flow.Curve[a] + (flow.Curve[b] - flow.Curve[a]) * (pos - a));
            }
            else if (flow.Kind == FlowKind.Wave && flow.WavePeriod > 0)
                t.Arousal = Clamp01(center.arousal + flow.WaveDepth * Math.Sin(2 * Math.PI * (i + phaseOffset) / flow.WavePeriod));
            else if (flow.Kind == FlowKind.Build || flow.Kind == FlowKind.WindDown)
            {
                if (rampTotal > 1)
                {
                    double ramp = Math.Min(1.0, (double)i / (rampTotal - 1));
                    // delta runs from -WaveDepth at the first step to +WaveDepth at the last:
                    // depth 0.2 around 0.5 goes from 0.3 to 0.7. WindDown reverses this, and a
                    // rampTotal of 1 keeps the centre.
                    double delta = flow.WaveDepth * (2.0 * ramp - 1.0);
                    if (flow.Kind == FlowKind.WindDown) delta = -delta;
                    t.Arousal = Clamp01(center.arousal + delta);
                }
            }
            return t;
        }

        /// <summary>
        /// Waypoints pinned proportionally to VA-distance, strictly ordered;
        /// maps step index to waypoint index, first at 0 and last at last.
        /// </summary>
        private static Dictionary<int, int> JourneyPins(int count, int last, IReadOnlyList<double> legs, double total)
        {
            // Requires last >= count - 1; with fewer steps the clamp cannot keep pins distinct and
            // later entries overwrite earlier ones. Both callers pass at least count - 1.
            var pins = new Dictionary<int, int> { [0] = 0, [last] = count - 1 };
            double cum = 0;
            int prev = 0;
            for (int i = 1; i < count - 1; i++)
            {
                cum += legs[i - 1];
                // Math.Round uses banker's rounding, so a midpoint such as 2.5 pins at 2. With
                // zero total the waypoints spread evenly by index: last 8 and count 3 pin the
                // middle waypoint at 4.
                int pos = total > 0 ? (int)Math.Round(last * cum / total) : last * i / (count - 1);
                // The clamp keeps pins strictly increasing and leaves one free slot for each later
                // waypoint. Example: count 4, last 3 and legs 0, 0, 1 give raw positions 0 and 0,
                // which are lifted to 1 and 2.
                pos = Math.Max(prev + 1, Math.Min(last - (count - 1 - i), pos));
                pins[pos] = i;
                prev = pos;
            }
            return pins;
        }

        private static PfsPoint RoutePoint(IReadOnlyList<PfsPoint> wps, IReadOnlyList<double> legs, double total, double frac)
        {
            if (total <= 0)
            {
                double f0 = frac * (wps.Count - 1);
                // Capping i0 keeps frac 1 on the last leg with g 1 instead of reading past the
                // list. Example: 3 waypoints and frac 0.75 give f0 1.5, leg 1, g 0.5.
                int i0 = Math.Min(wps.Count - 2, (int)Math.Floor(f0));
                double g = f0 - i0;
                return new PfsPoint
                {
                    Valence = wps[i0].Valence + g * (wps[i0 + 1].Valence - wps[i0].Valence),
                    Arousal = wps[i0].Arousal + g * (wps[i0 + 1].Arousal - wps[i0].Arousal),
                    BpmNorm = wps[i0].BpmNorm + g * (wps[i0 + 1].BpmNorm - wps[i0].BpmNorm), HasData = true,
                };
            }
            // This walks by arc length. Example: legs 0.2 and 0.6 with frac 0.5 give s 0.4, which
            // is past leg 0, so it lands 0.2 into leg 1 with g 1/3.
            double s = frac * total;
            for (int i = 0; i < legs.Count; i++)
            {
                if (s <= legs[i] || i == legs.Count - 1)
                {
                    // A zero-length leg returns its end point. Min caps any overshoot on the last
                    // leg.
                    double g = legs[i] > 0 ? Math.Min(1.0, s / legs[i]) : 1.0;
                    return new PfsPoint
                    {
                        Valence = wps[i].Valence + g * (wps[i + 1].Valence - wps[i].Valence),
                        Arousal = wps[i].Arousal + g * (wps[i + 1].Arousal - wps[i].Arousal),
                        BpmNorm = wps[i].BpmNorm + g * (wps[i + 1].BpmNorm - wps[i].BpmNorm), HasData = true,
                    };
                }
                s -= legs[i];
            }
            return wps[wps.Count - 1];
        }

        private static double VaDist(PfsPoint a, PfsPoint b)
        {
            // Ignores BPM, so leg lengths and pin positions follow valence and arousal only.
            double dv = a.Valence - b.Valence, da = a.Arousal - b.Arousal;
            return Math.Sqrt(dv * dv + da * da);
        }

        // 0 = SAME, 1 = trusted-open, 2 = trusted-clash. An unknown/untrusted
        // key voice ranks as neither — it cannot make or break a transition.
        internal static int KeyTier(PfsPoint from, PfsPoint to)
        {
            var distance = TrustedKeyDistance(from, to);
            // Unknown or untrusted keys count as open, so they can never earn SAME or a clash.
            if (!distance.HasValue) return 1;
            // A distance of 0 or less is SAME, 1 or more is a clash, and anything in between is
            // open.
            if (distance.Value <= 0.0) return 0;
            return distance.Value >= 1.0 ? 2 : 1;
        }

        internal static double? TrustedKeyDistance(PfsPoint from, PfsPoint to)
        {
            if (from.CamelotCode == null || to.CamelotCode == null) return null;
            if (ContinuityScorer.HarmonicTrust(from.KeyAgreement, from.KeyVotesPresent) <= 0.0
                || ContinuityScorer.HarmonicTrust(to.KeyAgreement, to.KeyVotesPresent) <= 0.0) return null;
            return CamelotCode.Distance(from.CamelotCode, to.CamelotCode);
        }

        // Distance over valence, arousal and the half-weighted BPM-norm axis.
        private static double Dist(PfsPoint a, PfsPoint b)
        {
            double dv = a.Valence - b.Valence, da = a.Arousal - b.Arousal, db = a.BpmNorm - b.BpmNorm;
            // BPM counts half. Example: dv 0.3, da 0.4 and db 0.2 give sqrt(0.27), about 0.52.
            return Math.Sqrt(dv * dv + da * da + 0.5 * db * db);
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
