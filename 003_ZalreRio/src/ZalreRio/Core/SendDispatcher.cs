/*
 * Decides what a /send does with a batch of track URLs: start the radio, steer an active one, or
 * route a mood arc through waypoints to a destination. Dispatch cleans the input and picks a
 * branch from the intent and the engine's state. Each branch drives the injected engine through
 * queueing, seed re-anchoring and playback calls, then returns a SendOutcome that holds either an
 * action with counts or an error code. The steer and waypoint branches finish in EnsureAudible, so
 * a stopped transport still ends up playing. The dispatcher keeps no state beyond the engine
 * reference and a shared logger.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>Positional tracks → the dispatch that /send needs: idle → start
    /// (or collect); engaged → steer (queue the tracks and re-anchor the mood seed
    /// generations); journey in flight or declared destination → waypoint routing.</summary>
    internal sealed class SendDispatcher
    {
        private readonly ISendEngine _e;
        internal SendDispatcher(ISendEngine engine) { _e = engine; }

        /// <summary>Order matters: in auto mode a journey in flight wins, so a send while the
        /// queue still leads to the destination becomes waypoints; otherwise an active radio is
        /// steered and an idle one is started.</summary>
        public AutoQEngine.SendOutcome Dispatch(IReadOnlyList<string> files, string intent)
        {
            // A null list becomes empty and null or empty entries are dropped, so later branches
            // can index sent freely; for example ["a", "", null] becomes ["a"].
            var sent = (files ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f)).ToList();
            if (sent.Count == 0) return new AutoQEngine.SendOutcome
            {
                ErrorCode = "INVALID_REQUEST", ErrorMessage = "files is required: at least one track URL",
            };
            // A null intent reads as auto, and case and surrounding whitespace are ignored, so "
            // Seed " selects the seed branch.
            switch ((intent ?? "auto").Trim().ToLowerInvariant())
            {
                case "auto":
                    if (JourneyInFlight()) return SendWaypoint(sent);
                    // Leaving the switch reaches the final engaged/idle rule, which is also the
                    // seed rule without the journey check.
                    break;   // fall to the engaged/idle rules below
                case "start":
                    return SendStart(sent);
                case "seed":
                    return _e.IsRadioActive ? SendSteer(sent) : SendStart(sent);
                case "waypoint":
                    if (JourneyInFlight()) return SendWaypoint(sent);
                    return new AutoQEngine.SendOutcome
                    {
                        ErrorCode = "NO_JOURNEY",
                        ErrorMessage = "No journey is in flight (send as=waypoint needs one; "
                            + "as=destination sets its own)",
                    };
                case "destination":
                    // The last sent URL becomes the destination and the earlier ones become
                    // waypoints. The index is safe because the empty case already returned. A
                    // single URL gives an empty waypoint list.
                    return SendWaypoint(sent.Take(sent.Count - 1).ToList(), sent[sent.Count - 1]);
                default:
                    return new AutoQEngine.SendOutcome
                    {
                        ErrorCode = "INVALID_REQUEST", ErrorMessage = "as must be auto|start|seed|waypoint|destination",
                    };
            }
            return _e.IsRadioActive ? SendSteer(sent) : SendStart(sent);
        }

        /// <summary>A journey is in flight when a destination is declared and it is still among
        /// the upcoming tracks.</summary>
        private bool JourneyInFlight()
        {
            var dest = _e.Radio.JourneyDestinationUrl;
            if (string.IsNullOrEmpty(dest)) return false;
            IReadOnlyList<string> upcoming;
            // If reading the queue throws, this counts as no journey. Only the first 500 upcoming
            // URLs are searched, and they are matched with PathComparer rather than plain string
            // equality.
            try { upcoming = _e.UpcomingUrlsRaw(500); } catch { return false; }
            foreach (var u in upcoming)
                if (PRIVIVIK.PathComparer.Instance.Equals(u, dest)) return true;
            return false;
        }

        private AutoQEngine.SendOutcome SendStart(IReadOnlyList<string> sent)
        {
            // When the radio is idle and SendIdleStart is "tray", nothing is queued or started;
            // only the seed count is reported. This also applies to the seed intent on an idle
            // radio.
            if (!_e.IsRadioActive && string.Equals(_e.Settings.SendIdleStart, "tray", System.StringComparison.OrdinalIgnoreCase))
                return new AutoQEngine.SendOutcome { Action = "collect", Seeds = sent.Count };
            // Queueing comes before StartRadioSeed so that the sent files are the first thing
            // played. The seed set is then replaced by this single generation.
            _e.QueueFilesNext(sent.ToArray());      // files beat the algorithm
            _e.StageSeedUrls(sent);                 // the START RADIO generation's seed_urls
            int filled = _e.StartRadioSeed();       // plays the first queued track
            _e.Radio.Reanchor(new List<SeedGeneration> { new SeedGeneration(sent) }, _e.ComputeCentroid(sent));
            _logger.Info("SendToAutoQ start: sent={Sent} filled={Filled}", sent.Count, filled);
            return new AutoQEngine.SendOutcome
            { Action = "started", Queued = sent.Count, Filled = filled, Seeds = _e.Radio.SeedUrls.Count };
        }

        private AutoQEngine.SendOutcome SendSteer(IReadOnlyList<string> sent)
        {
            var s = _e.Settings;
            // A negative cap reads as 0, which means no cap. For example, with a cap of 3 and 5
            // sent, only the first 3 are queued, but steering below still uses all 5.
            int cap = System.Math.Max(0, s.SendQueueCap);
            var queued = cap > 0 && sent.Count > cap ? sent.Take(cap).ToList() : new List<string>(sent);
            if (string.Equals(s.SendQueuePlacement, "end", System.StringComparison.OrdinalIgnoreCase)) _e.QueueFilesLast(queued.ToArray());
            else _e.QueueFilesNext(queued.ToArray());
            // Steering is applied to every sent URL, not just the queued ones. Max(1, …) keeps the
            // seed budget at one or more.
            var next = SendSteering.Apply(_e.Radio.SeedGenerations, sent,
                SendSteering.WeightFor(s.SendMode, s.SendRefreshWeight),
                System.Math.Max(1, s.SendMaxSeeds), _e.ScannedVaOrNull);
            _e.Radio.Reanchor(next.Generations, next.Center);
            // The target mood is cleared only under the "clear" policy and only if one is set.
            if (string.Equals(s.SendMagnetPolicy, "clear", System.StringComparison.OrdinalIgnoreCase) && _e.HasTargetMood) _e.ClearTargetMood();
            // Each sent URL is recorded as a saved reaction, but only when a station is active,
            // the boost strength is positive and station influences exist.
            if (_e.Radio.StationId != null && s.SendBoostStrength > 0 && _e.HasStationInfluences)
                foreach (var u in sent) _e.RecordStationReaction(_e.Radio.StationId, u, saved: true);
            int refilled = 0;
            // Under "replace", the queued count and the placement are passed so the engine can
            // rework the fills around the sent tracks.
            if (string.Equals(s.SendRefill, "replace", System.StringComparison.OrdinalIgnoreCase))
                refilled = _e.ReplaceFillsAroundSends(queued.Count, string.Equals(s.SendQueuePlacement, "end", System.StringComparison.OrdinalIgnoreCase));
            int rolled = EnsureAudible(queued.Count, "steer");
            _logger.Info("SendToAutoQ steer: sent={Sent} queued={Queued} mode={Mode} weight={Weight:F2} "
                + "station={Station} refilled={Refilled} rolled={Rolled}",
                sent.Count, queued.Count, s.SendMode,
                SendSteering.WeightFor(s.SendMode, s.SendRefreshWeight), _e.Radio.StationId ?? "-",
                refilled, rolled);
            // Filled reports the replaced fills plus any tracks rolled in to resume playback.
            return new AutoQEngine.SendOutcome
            {
                Action = "steered", Mode = s.SendMode, Queued = queued.Count,
                Filled = refilled + rolled, Seeds = _e.Radio.SeedUrls.Count,
            };
        }

        /// <summary>Sending while transport is stopped must produce audible music: fill once if
        /// the queue is short, then play.</summary>
        private int EnsureAudible(int sentCount, string branch)
        {
            // If transport is already playing, nothing is filled or started.
            if (_e.IsPlaying) return 0;
            int rolled = 0;
            // The threshold is at least 1. For example, with a threshold of 5 and 2 tracks ahead,
            // FillNow runs once. Playback is started even when the queue stays empty; that case is
            // only logged.
            int threshold = System.Math.Max(1, _e.Settings.QueueThreshold);
            int ahead = _e.GetQueueAheadUrls(threshold).Count;
            if (ahead < threshold) rolled = _e.FillNow(0);
            if (ahead == 0 && rolled == 0)
                _logger.Warn("SendToAutoQ {Branch}: transport was not playing and the fill queued 0 "
                    + "tracks - PlayPause sent to an empty queue", branch);
            _e.StartPlayback();
            _logger.Info("SendToAutoQ {Branch}: transport was not playing - filled {Filled} and "
                + "started playback (sent={Sent})", branch, rolled, sentCount);
            return rolled;
        }

        /// <summary>Sent tracks are WAYPOINTS: an arc through the scanned ones (up to the cap),
        /// ending at the destination; the rest are queued at the end unless overflow is dropped.
        /// <paramref name="destinationOverride"/> (as=destination) is the final stop when present;
        /// otherwise the journey's declared destination is used.</summary>
        private AutoQEngine.SendOutcome SendWaypoint(IReadOnlyList<string> sent, string destinationOverride = null)
        {
            var s = _e.Settings;
            // An explicit destination wins over the journey's declared one.
            string target = destinationOverride ?? _e.Radio.JourneyDestinationUrl;
            if (string.IsNullOrEmpty(target)) return new AutoQEngine.SendOutcome
            {
                ErrorCode = "NO_JOURNEY",
                ErrorMessage = "No journey is in flight; use as=destination to set one, or send without as for auto dispatch",
            };
            // The destination must have scanned valence/arousal, because the arc is computed in
            // that plane.
            if (_e.ScannedVaOrNull(target) == null) return new AutoQEngine.SendOutcome
            { ErrorCode = "WAYPOINT_NOT_SCANNED", ErrorMessage = "Destination has no analyzed mood data: " + target };
            // The waypoint cap is clamped to the range 1 to 4.
            int cap = System.Math.Max(1, System.Math.Min(4, s.SendWaypointCap));
            var scanned = sent.Where(u => _e.ScannedVaOrNull(u) != null).ToList();
            var used = scanned.Take(cap).ToList();
            // Overflow holds the unscanned URLs plus any scanned ones past the cap, compared with
            // PathComparer.
            var overflow = sent.Where(u => !used.Contains(u, PRIVIVIK.PathComparer.Instance)).ToList();
            // With an explicit destination, zero usable waypoints is allowed. The arc then starts
            // from a scanned starting point instead.
            if (used.Count == 0 && destinationOverride == null) return new AutoQEngine.SendOutcome
            { ErrorCode = "WAYPOINT_NOT_SCANNED", ErrorMessage = "None of the sent tracks have analyzed mood data" };
            // The arc: waypoints → destination; with no waypoint, start from the now-playing
            // track or the first scanned one ahead in the queue.
            var path = new List<string>(used) { target };
            // A path with only the target needs a start: the now-playing track if it is scanned,
            // otherwise the first scanned URL among the next 50 in the queue.
            if (path.Count < 2)
            {
                string start = null;
                string now = _e.NowPlayingUrl();
                if (!string.IsNullOrEmpty(now) && _e.ScannedVaOrNull(now) != null) start = now;
                if (start == null) start = _e.GetQueueAheadUrls(50)
                    .FirstOrDefault(u => _e.ScannedVaOrNull(u) != null);
                if (start == null) return new AutoQEngine.SendOutcome
                { ErrorCode = "JOURNEY_EMPTY", ErrorMessage = "No scanned starting point to route from" };
                path.Insert(0, start);
            }
            // Value is safe here because every URL in the path was checked for a score before it
            // was added.
            var va = path.Select(u => _e.ScannedVaOrNull(u).Value).ToList();
            double dist = 0;
            // The arc length is the sum of straight-line distances between consecutive stops in
            // the valence/arousal plane.
            for (int i = 0; i < va.Count - 1; i++)
            {
                double dv = va[i + 1].Arousal - va[i].Arousal, dt = va[i + 1].Valence - va[i].Valence;
                dist += System.Math.Sqrt(dv * dv + dt * dt);
            }
            // The track count is the distance divided by 0.06, rounded, then clamped to the range
            // 15 to 30. For example, 1.2 gives 20, and 0.3 gives 5, which is raised to 15.
            int count = System.Math.Max(15, System.Math.Min(30, (int)System.Math.Round(dist / 0.06)));
            var journey = _e.GenerateJourney(path, _e.Radio.Flow, count);
            if (journey == null || journey.Count == 0) return new AutoQEngine.SendOutcome
            { ErrorCode = "JOURNEY_EMPTY", ErrorMessage = "Could not generate an arc through the sent tracks" };
            var spliced = _e.SpliceQueueAhead(journey.Select(t => t.Url).ToList(), truncateFromCursor: false);
            // A splice error is passed through unchanged and the journey is not recorded, so an
            // earlier destination is left intact.
            if (spliced.ErrorCode != null) return new AutoQEngine.SendOutcome
            { ErrorCode = spliced.ErrorCode, ErrorMessage = spliced.ErrorMessage };
            _e.Radio.SetJourney(target);
            int over = 0;
            // Overflow is appended to the end of the queue unless the policy is "drop".
            if (overflow.Count > 0 && !string.Equals(s.SendWaypointOverflow, "drop", System.StringComparison.OrdinalIgnoreCase))
            {
                _e.QueueFilesLast(overflow.ToArray());
                over = overflow.Count;
            }
            int rolled = EnsureAudible(journey.Count, "waypoint");
            _logger.Info("SendToAutoQ waypoint: waypoints={Wp} arc={Arc} overflow={Ovf} rolled={Rolled} dest={Dest}",
                used.Count, journey.Count, over, rolled, target);
            // Queued counts the waypoints plus the destination when it came from the sent list.
            // Filled is the rest of the arc. For example, 2 waypoints plus a destination with a
            // 20-track arc gives queued 3 and filled 17, plus any rolled tracks.
            int queued = used.Count + (destinationOverride != null ? 1 : 0);
            return new AutoQEngine.SendOutcome
            {
                Action = "waypoint", Mode = s.SendMode, Queued = queued + over,
                Filled = System.Math.Max(0, journey.Count - queued) + rolled,
                Waypoints = used.Count,
            };
        }

        /// <summary>
        /// One logger under the "AutoQ" name is shared by every dispatcher instance.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ");
    }
}
