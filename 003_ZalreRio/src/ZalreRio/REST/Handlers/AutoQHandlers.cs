/*
 * Serves the AutoQ, radio, dice and mood-cache features over HTTP. Each public method takes an
 * HttpListener request and response, runs its gates, reads a JSON body or query string, calls
 * AutoQEngine or the MusicBee API, and answers through ResponseHelper's success or error envelope.
 * Mutating handlers usually check read-only mode first, then native queue access, then host-only
 * access while a party is active; radio start, generate, connect, send and dice seeding also need
 * AutoQ enabled in settings. Each gate writes its own error, so a handler returns as soon as one
 * fails. Shared state is the hub settings object, which several handlers change and save, and the
 * last dice album and track, kept across calls so a roll avoids repeating itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ZalreRio.Core;
using static ZalreRio.REST.Handlers.ResponseHelper;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// HTTP handlers for AutoQ - intelligent music queuing system.
    /// Implements endpoints for mood-aware track selection, scoring, and queuing.
    /// </summary>
    public class AutoQHandlers
    {
        /// <summary>
        /// One static logger named "AutoQ", shared by every handler instance, so log lines from all
        /// endpoints here carry the same source name.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ");
        /// <summary>
        /// The engine does the scoring, queuing, radio and mood work; the constructor rejects null,
        /// so every handler can call it without a null check.
        /// </summary>
        private readonly AutoQEngine _engine;
        /// <summary>
        /// The MusicBee host API, used for tags, play state, the now-playing list and the storage
        /// path; the constructor also rejects null here.
        /// </summary>
        private readonly IMusicBeeApi _mbApi;
        /// <summary>
        /// Optional hub settings. When null, the AutoQ-enabled checks read as false, so radio
        /// start, generate, connect, send and dice seeding refuse with AUTOQ_DISABLED, and
        /// read-only settings fall back to built-in defaults.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Optional access checker. The party-mode host and guest checks run only when this is set
        /// and a party is active; with no checker those checks are skipped.
        /// </summary>
        private readonly AccessControl _access;
        /// <summary>
        /// Optional party state. Its IsActive flag decides whether party access checks run, whether
        /// Start sets solo mode, and whether nicknames appear in reaction and stats responses.
        /// </summary>
        private readonly PartyModeState _partyState;
        /// <summary>
        /// Source of albums for dice rolls when the DiceAlbums test seam is not set; when both are
        /// null the roll receives a null album list.
        /// </summary>
        private readonly AlbumIndex _albumIndex;
        /// <summary>
        /// Last album the dice picked, kept between calls and passed by reference to the roll so
        /// the next album roll can avoid it. Only album rolls read or write it.
        /// </summary>
        private string _lastDiceAlbum;
        /// <summary>
        /// Last track the dice picked, the track-roll counterpart of _lastDiceAlbum; album and
        /// track rolls keep separate memories, so switching modes does not reset either.
        /// </summary>
        private string _lastDiceTrack;
        /// <summary>
        /// Optional event sink; React broadcasts a "Reaction" event through it when present and
        /// skips the broadcast when it is null.
        /// </summary>
        private readonly IEventBroadcaster _broadcaster;
        /// <summary>
        /// Optional per-client limiter consulted only by React, before the body is read; with no
        /// limiter, reactions are not rate limited here.
        /// </summary>
        private readonly RateLimiter _rateLimiter;

        /// <summary>
        /// Test seam: when non-null, <see cref="GetMoodCacheStatus"/> invokes this after the
        /// load diagnostic is built and before the store block is composed. Null in production.
        /// </summary>
        internal Action AfterLoadBlockForTest;

        /// <summary>
        /// Only engine and mbApi are mandatory and throw ArgumentNullException when null; every
        /// other dependency may be omitted, and the handlers then treat the matching feature as
        /// absent or off.
        /// </summary>
        public AutoQHandlers(AutoQEngine engine, IMusicBeeApi mbApi, HubSettings settings = null, AccessControl access = null, PartyModeState partyState = null, IEventBroadcaster broadcaster = null, RateLimiter rateLimiter = null, TuneSourceDuelStore sourceDuels = null, AlbumIndex albumIndex = null)
        {
            _albumIndex = albumIndex;
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _mbApi = mbApi ?? throw new ArgumentNullException(nameof(mbApi));
            _settings = settings;
            _access = access;
            _partyState = partyState;
            _broadcaster = broadcaster;
            _rateLimiter = rateLimiter;
        }

        /// <summary>Fold rounded effective mood coordinates into a /api/track-mood or /mood/by-hash payload.</summary>
        private void AddEffectiveVa(Dictionary<string, object> data)
        {
            // Null payloads are left alone; otherwise both effective keys are always written,
            // because AsDouble supplies 0.5 for a missing or unconvertible coordinate.
            if (data == null) return;
            // Example: arousal 0.612345 and no valence key give effectiveArousal 0.6123 and
            // effectiveValence 0.5.
            double a = AsDouble(data, "arousal"), v = AsDouble(data, "valence");
            data["effectiveArousal"] = Math.Round(a, 4);
            data["effectiveValence"] = Math.Round(v, 4);
        }

        private static double AsDouble(Dictionary<string, object> d, string key)
        {
            if (d != null && d.TryGetValue(key, out var val) && val != null)
            {
                // The empty catch turns a conversion exception into the 0.5 fallback below, so one
                // odd field never fails the whole track-mood response.
                try { return Convert.ToDouble(val); } catch { }
            }
            return 0.5;
        }

        /// <summary>
        /// Sends the 403 FORBIDDEN response itself when the API is read-only for this request and
        /// returns false, so a caller must return at once without writing a second response.
        /// </summary>
        private bool IsWritable(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (AccessControl.IsReadOnlyFor(_settings, request))
            {
                ResponseHelper.SendError(response, 403, "FORBIDDEN", "API is in read-only mode");
                return false;
            }
            return true;
        }

        /// <summary>
        /// GET /api/autoq/status - Returns current AutoQ status and eligible track count.
        /// </summary>
        public void GetStatus(HttpListenerResponse response)
        {
            // no-store keeps clients and proxies from caching the status, so polling always sees
            // the live mode and list.
            response.Headers["Cache-Control"] = "no-store";
            // The result of a zero count is used as the full eligible list here: its Count becomes
            // eligibleCount and its first ten entries become the upcoming preview.
            var eligible = _engine.GetVibeList(0);
            var upcoming = eligible.Take(10).ToList();

            // enabled comes from the engine's runtime mode and hubEnabled from saved settings, so
            // the two can differ, for example after Stop while the setting stays on.
            ResponseHelper.SendSuccess(response, new
            {
                enabled = _engine.Mode != AutoQMode.Off,
                hubEnabled = _settings?.AutoQ?.Enabled ?? false,
                mode = _engine.Mode.ToString().ToLowerInvariant(),
                solo = _engine.SoloMode,
                eligibleCount = eligible.Count,
                upcoming = upcoming.Select(t => new { title = t.Title, artist = t.Artist, score = Math.Round(t.Score, 2) })
            });
        }

        /// <summary>
        /// POST /api/autoq/start - Enables AutoQ.
        /// Body: { "mode": "autopilot" | "djassist" }
        /// </summary>
        public void Start(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Read-only is checked before native queue access; each check sends its own error, so
            // the first failing gate decides the status code the client sees.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            // Party mode: only host can control AutoQ
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // Any exception from reading the body or applying the mode is answered as 400
            // INVALID_REQUEST with the exception message, so a malformed body never reaches the
            // engine.
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A missing body or missing "mode" key defaults to "autopilot"; a "mode" present
                // with a JSON null gives a null string, which the switch below also maps to
                // AutoPilot.
                var modeStr = body?.ContainsKey("mode") == true ? body["mode"]?.ToString()?.ToLowerInvariant() : "autopilot";

                // Unknown names do not fail the request: "dj", "assist" and "djassist" select
                // DjAssist, and anything else, such as "party", falls to AutoPilot.
                var mode = modeStr switch
                {
                    "djassist" or "dj" or "assist" => AutoQMode.DjAssist,
                    _ => AutoQMode.AutoPilot // default to autopilot
                };

                // The mode is set before SoloMode below, so for a short moment the engine runs the
                // new mode with the previous solo flag.
                _engine.Mode = mode;

                // Solo mode: skip guest track filtering when party mode is not active.
                // During party mode, AutoQ fills the queue but yields to guest requests.
                _engine.SoloMode = _partyState?.IsActive != true;

                // The logged mode and solo flag are the values just written to the engine, not the
                // raw request text.
                _logger.Info("AutoQ started: mode={Mode}, solo={Solo}", mode, _engine.SoloMode);

                // The reply echoes the resolved mode in lower case, for example "djassist", so the
                // caller can see how an unknown name was mapped.
                ResponseHelper.SendSuccess(response, new { message = "AutoQ started", mode = mode.ToString().ToLowerInvariant() });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Start failed");
                // Logged as a warning with the exception and answered with its message, so callers
                // see why the body could not be used.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// POST /api/autoq/stop - Disables AutoQ.
        /// </summary>
        public void Stop(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Stop passes through the same three gates as Start, so a guest in party mode or a
            // read-only client cannot turn AutoQ off.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            // Party mode: only host can control AutoQ
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // Only the mode is switched off; SoloMode and the saved settings are left as they are
            // for the next Start.
            _engine.Mode = AutoQMode.Off;

            _logger.Info("AutoQ stopped");
            ResponseHelper.SendSuccess(response, new { message = "AutoQ stopped" });
        }

        /// <summary>The combined station state the web station renders from.</summary>
        public void GetRadio(HttpListenerResponse response)
        {
            // no-store keeps the station view from showing cached run state.
            response.Headers["Cache-Control"] = "no-store";
            // Reads the engine's Radio once into a local so all the run fields below come from the
            // same object.
            var r = _engine.Radio;
            // pickMode falls back to Mix and refill to 0 when settings are missing; started is an
            // ISO 8601 round-trip string, or null when the run has no start time.
            ResponseHelper.SendSuccess(response, new
            {
                active = _engine.IsRadioActive,
                pickMode = (_settings?.AutoQ?.PickMode ?? AutoQPickMode.Mix).ToString().ToLowerInvariant(),
                source = r.Source.ToString().ToLowerInvariant(),
                mood = _engine.TargetMood?.Name,
                seedCount = r.SeedUrls.Count,
                flow = r.Flow.Name,
                started = r.StartedUtc?.ToString("o"),
                genreQuotaExempt = r.GenreQuotaExempt,
                tightness = r.Tightness,
                refill = _settings?.AutoQ?.QueueThreshold ?? 0,
                budgetMinutes = r.RunBudgetMinutes, // null = open-ended
                runMinutes = r.RunMinutes,
                // Available flows and recently-played tracks for the station view.
                flows = _engine.GetFlowNames(),
                recent = _engine.SessionRecentlyPlayed
            });
        }

        /// <summary>Set (and persist) the ONE flow shared by request and station.</summary>
        public void RadioFlow(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The flow setter uses the same three gates as the other station controls.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A missing body, missing key, JSON null or blank string all end in the 400 below,
                // so the engine never receives an empty flow name.
                var name = body != null && body.ContainsKey("flow") ? body["flow"]?.ToString() : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "flow is required");
                    return;
                }
                // The response echoes the engine's flow name after the set, which shows the name
                // the engine actually applied rather than the raw request text.
                _engine.SetRunFlow(name);
                ResponseHelper.SendSuccess(response, new { flow = _engine.Radio.Flow.Name });
            }
            catch (Exception ex)
            {
                // Failures here answer 500 INTERNAL_ERROR with a fixed message, unlike Start,
                // which answers 400 with the exception text.
                _logger.Error(ex, "Radio flow set failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Flow set failed");
            }
        }

        /// <summary>Set the active run's cohesion, 0 = explorer (the radio's natural reach),
        /// 1 = filled in (the pool stays tight to trusted taste) - the counterpart of
        /// <see cref="RadioFlow"/>.</summary>
        public void RadioTightness(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Same gate chain as RadioFlow, so both run knobs have the same access rules.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            try
            {
                // The body is read inside the try, so a broken body also lands in the 500 handler
                // below.
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                double t;
                // The value is turned back into text so numbers, numeric strings and JsonElements
                // all pass through the same invariant-culture parse.
                var raw = body != null && body.ContainsKey("tightness") ? body["tightness"]?.ToString() : null;
                // Invariant culture makes "0.75" parse the same on any server locale. NaN is
                // tested on its own because every comparison with NaN is false: "NaN" parses, and
                // t < 0 and t > 1 would both pass it. "1.5" and a missing key both get the 400
                // below.
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t)
                    || double.IsNaN(t) || t < 0 || t > 1)
                {
                    // The error text names the accepted range, so a client can correct the value
                    // without reading this code.
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "tightness must be a number in [0,1]");
                    return;
                }
                // Only validated values in [0,1] reach the engine.
                _engine.SetRunTightness(t);
                // Echoes the engine's stored tightness after the set, so a client sees what the
                // run now holds.
                ResponseHelper.SendSuccess(response, new { tightness = _engine.Radio.Tightness });
            }
            catch (Exception ex)
            {
                // Engine faults are logged as errors and answered with a fixed 500 message rather
                // than the exception text.
                _logger.Error(ex, "Radio tightness set failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Tightness set failed");
            }
        }

        /// <summary>
        /// Parses the optional <c>seedUrls</c> an agent can pass on a station start:
        /// an ordered list of track URLs. <c>null</c> when the field is absent, unparseable
        /// or empty. Tolerates both the raw-parsed Dictionary shape (a JSON array decodes
        /// to <c>object[]</c>) and a JsonElement.
        /// </summary>
        internal static List<string> ParseSeedUrls(Dictionary<string, object> body)
        {
            // Absent key and JSON null both return null, the same as an empty list, so callers
            // need only one null check to skip staging.
            if (body == null || !body.TryGetValue("seedUrls", out var raw) || raw == null) return null;

            // Collects only the usable entries; blank strings are dropped in both branches below.
            var urls = new List<string>();
            // JsonElement is the shape System.Text.Json gives for an untyped property; anything
            // but an array is refused as a whole rather than read as a single URL.
            if (raw is System.Text.Json.JsonElement el)
            {
                // A JSON string or object in seedUrls returns null rather than throwing.
                if (el.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
                // Non-string items such as numbers are skipped one by one, so ["a", 3, ""] keeps
                // only "a".
                foreach (var item in el.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(item.GetString()))
                        urls.Add(item.GetString());
                }
            }
            else if (raw is IEnumerable<object> seq)
            {
                // Covers object[] and other sequences of objects. A plain string is not an
                // IEnumerable<object>, so a bare string value falls to the else branch and returns
                // null.
                foreach (var item in seq)
                    if (item is string s && !string.IsNullOrWhiteSpace(s)) urls.Add(s);
            }
            else
            {
                // Any other value type, such as a number or bool, returns null.
                return null;
            }

            // A list emptied by filtering returns null, so a body of only blank seeds behaves the
            // same as one with no seedUrls at all.
            return urls.Count > 0 ? urls : null;
        }

        /// <summary>Outcome of a dice roll. Empty = nothing could be rolled (empty index
        /// or library unavailable). Played = whether the start callback succeeded (always
        /// true when no start callback is given).</summary>
        internal struct DiceOutcome
        {
            /// <summary>
            /// The rolled album; Dice reads it with ?. because a track roll can come back without
            /// one.
            /// </summary>
            public AlbumIndex.AlbumEntry Album;
            /// <summary>
            /// The files that were rolled, in the order the roll returned them; an empty or null
            /// array is what Dice answers with NO_ALBUMS or NO_TRACKS.
            /// </summary>
            public string[] Urls;
            /// <summary>
            /// Copied from the roll result; Dice answers 409 PLAY_REFUSED when this is false.
            /// </summary>
            public bool Played;
        }

        /// <summary>
        /// Rolls an album from the unified <see cref="AlbumIndex"/> and hands its files to
        /// <paramref name="start"/>. The previous roll is avoided. <paramref name="heard"/>
        /// narrows every pick to albums with at least one track never played.
        /// </summary>
        internal static DiceOutcome RollDice(IReadOnlyList<AlbumIndex.AlbumEntry> albums, IMusicBeeApi api,
            ref string lastAlbum, ISet<string> heard = null,
            Func<string[], bool> start = null, Random rng = null)
        {
            // Delegates to DiceRoll.RollAlbum and copies its result into this class's own struct;
            // lastAlbum is passed through by reference, so the caller's memory is updated by the
            // roll itself.
            var o = DiceRoll.RollAlbum(albums, api, ref lastAlbum, heard, start, rng);
            return new DiceOutcome { Album = o.Album, Urls = o.Urls, Played = o.Played };
        }

        /// <summary>Track roll: picks a single track, avoiding an immediate repeat of
        /// <paramref name="lastTrack"/>.</summary>
        internal static DiceOutcome RollDiceTrack(IReadOnlyList<AlbumIndex.AlbumEntry> albums, IMusicBeeApi api, ref string lastTrack,
            ISet<string> heard = null, Func<string[], bool> start = null, Random rng = null)
        {
            // Same wrapper for a single-track roll; lastTrack is kept separately from the album
            // memory.
            var o = DiceRoll.RollTrack(albums, api, ref lastTrack, heard, start, rng);
            return new DiceOutcome { Album = o.Album, Urls = o.Urls, Played = o.Played };
        }

        /// <summary>Test seam: album picker instead of mbApi album enumeration.</summary>
        internal Func<IReadOnlyList<AlbumIndex.AlbumEntry>> DiceAlbums { get; set; }

        /// <summary>Test seam: Random source (lets a test force the avoid-repeat branch).</summary>
        internal Func<Random> DiceRandom { get; set; }

        /// <summary>
        /// Reads the unified Dice request. The body is { scope, onPress, rolls } where each
        /// knob is 'default' OR an explicit value; absent values fall back to the sticky
        /// Dice settings, which fall back to the built-ins: scope library|unheard,
        /// onPress play|seed, rolls album|track. A present-but-unrecognized value rejects
        /// the request (400 INVALID_REQUEST) — it never defaults.
        /// </summary>
        internal static bool TryReadDiceRequest(Dictionary<string, object> body,
            out bool unheard, out bool seed, out string error)
            => TryReadDiceRequest(body, null, out unheard, out seed, out error);

        /// <summary>
        /// This overload discards rollTrack, but the rolls knob is still validated, so an invalid
        /// rolls value still fails the request.
        /// </summary>
        internal static bool TryReadDiceRequest(Dictionary<string, object> body, AutoQSettings hub,
            out bool unheard, out bool seed, out string error)
            => TryReadDiceRequest(body, hub, out unheard, out seed, out _, out error);

        /// <summary>
        /// Resolves each of the three knobs in turn: the body value, or on empty or "default" the
        /// sticky hub value, or with neither present the built-in. Matching is case-insensitive,
        /// and any other value sets error and returns false.
        /// </summary>
        internal static bool TryReadDiceRequest(Dictionary<string, object> body, AutoQSettings hub,
            out bool unheard, out bool seed, out bool rollTrack, out string error)
        {
            // All outputs are assigned before any return, so a false result still leaves
            // well-defined values, with error as the only meaningful one.
            unheard = false;
            seed = false;
            rollTrack = false;
            error = null;

            // Example: body {scope:"default"} with hub DiceScope "unheard" turns scope into
            // "unheard"; with hub null or its DiceScope null, scope stays null and unheard stays
            // false, the library built-in.
            var scope = BodyText(body, "scope");
            if (string.IsNullOrEmpty(scope) || string.Equals(scope, "default", StringComparison.OrdinalIgnoreCase)) scope = hub?.DiceScope; // null/default = library
            // onPress resolves the same way; a null result leaves seed false, the play built-in.
            var onPress = BodyText(body, "onPress");
            if (string.IsNullOrEmpty(onPress) || string.Equals(onPress, "default", StringComparison.OrdinalIgnoreCase)) onPress = hub?.DiceOnPress; // null/default = play
            // The sticky hub value is validated exactly like a body value, so a stored scope that
            // is neither library nor unheard also returns this error.
            if (!string.IsNullOrEmpty(scope))
            {
                // "UNHEARD" and "Unheard" match as well, since the comparison ignores case.
                if (string.Equals(scope, "unheard", StringComparison.OrdinalIgnoreCase)) unheard = true;
                else if (!string.Equals(scope, "library", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"scope must be library or unheard, not '{scope}'";
                    return false;
                }
            }
            // Checked only after scope has passed, so when several knobs are wrong only the first
            // one's message is reported.
            if (!string.IsNullOrEmpty(onPress))
            {
                // seed true means queue the album and start a station from it instead of plain
                // play.
                if (string.Equals(onPress, "seed", StringComparison.OrdinalIgnoreCase)) seed = true;
                else if (!string.Equals(onPress, "play", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"onPress must be play or seed, not '{onPress}'";
                    return false;
                }
            }
            // rolls is read and resolved only after scope and onPress have both passed.
            var rolls = BodyText(body, "rolls");
            if (string.IsNullOrEmpty(rolls) || string.Equals(rolls, "default", StringComparison.OrdinalIgnoreCase)) rolls = hub?.DiceRolls; // null/default = album
            // Example: body {onPress:"seed", rolls:"TRACK"} with no hub settings gives unheard
            // false, seed true, rollTrack true.
            if (!string.IsNullOrEmpty(rolls))
            {
                if (string.Equals(rolls, "track", StringComparison.OrdinalIgnoreCase)) rollTrack = true;
                else if (!string.Equals(rolls, "album", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"rolls must be album or track, not '{rolls}'";
                    return false;
                }
            }
            // Reached only when every present knob matched one of its two accepted words.
            return true;
        }

        /// <summary>A body knob as trimmed text; absent or null read as absent.</summary>
        private static string BodyText(Dictionary<string, object> body, string key)
        {
            // A missing body, a missing key or a null value all read as absent, which the caller
            // then replaces with the sticky setting.
            if (body == null || !body.TryGetValue(key, out var raw) || raw == null) return null;
            // JSON strings are trimmed, a JSON null reads as absent, and any other kind is
            // returned as raw JSON text, so true becomes "true" and then fails validation as an
            // unknown value.
            if (raw is System.Text.Json.JsonElement el)
                return el.ValueKind == System.Text.Json.JsonValueKind.String
                    ? el.GetString()?.Trim()
                    : (el.ValueKind == System.Text.Json.JsonValueKind.Null ? null : el.GetRawText());
            // Non-JsonElement values use ToString and Trim; whitespace-only text becomes "", which
            // the caller treats as absent through IsNullOrEmpty.
            return raw.ToString().Trim();
        }

        /// <summary>Dice seed-on-press: queue the album's files next, seed a Station from the
        /// SAME files and persist settings. When nothing is playing, playback then moves on to
        /// the queued album; otherwise the album follows the current song. Returns false
        /// without seeding when MusicBee refuses to queue the files.</summary>
        private bool SeedFromAlbum(string[] urls)
        {
            // Starts as not idle, so if the play-state query fails below the player is left alone
            // instead of being skipped forward.
            var idle = false;
            // Any state other than Playing counts as idle; a failed query is swallowed and keeps
            // idle false.
            try { idle = _mbApi.Player_GetPlayState() != PlayState.Playing; } catch { }

            // Seed nothing unless the files were actually queued.
            if (!_mbApi.NowPlayingList_QueueFilesNext(urls)) return false;
            // The station seeds from the SAME files the player queued.
            _engine.StageSeedUrls(urls);
            // The station starts in Continue mode with Seed as its source, after the seed files
            // were staged just above, so the new run is built from them; exceptions from
            // StartRadio are not caught in this method.
            var queued = _engine.StartRadio(RadioStartMode.Continue, RadioSource.Seed);
            // Saved after the radio starts, so the saved settings reflect the new run's state.
            PersistSettings();

            // Only when idle does playback jump ahead to the queued album; while a song plays, the
            // album simply follows it.
            if (idle)
            {
                // A failed skip is logged and ignored; the method still returns true because the
                // files were queued and the station was seeded.
                try { _mbApi.Player_PlayNextTrack(); }
                catch (Exception ex) { _logger.Warn("Dice seed skip-to-album failed: {Message}", ex.Message); }
            }
            // The log records seed count and the number the station queued; that count is not
            // returned to the caller.
            _logger.Info("Dice seeded a station: {Seeds} seeds, {Queued} queued", urls.Length, queued);
            return true;
        }

        /// <summary>The unified Dice: reads the scope / onPress / rolls choices from the request
        /// body, falling back to the sticky Dice settings. Album rolls play the whole album (or,
        /// with seed, queue it and seed a Station from its files); track rolls play the one track.
        /// Select-only rolls report the pick without starting playback.</summary>
        public void Dice(HttpListenerRequest request, HttpListenerResponse response, bool selectOnly = false)
        {
            // Read-only mode is refused even for select-only, since a roll still updates the
            // remembered last album or track.
            if (!IsWritable(request, response)) return;
            // Select-only never starts playback, so it skips the native queue gate.
            if (!selectOnly && !AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            // Party mode: only host can control AutoQ
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // Declared outside the try so the values resolved there are usable after it.
            bool unheard, seed, rollTrack;
            try
            {
                // The sticky fallback is the hub's AutoQ block; with no settings the built-ins
                // apply, which are library scope, play and album.
                if (!TryReadDiceRequest(ResponseHelper.ReadJson<Dictionary<string, object>>(request), _settings?.AutoQ,
                    out unheard, out seed, out rollTrack, out var bodyError))
                {
                    // The error names the bad knob and the value received, for example "rolls must
                    // be album or track, not 'disc'".
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", bodyError);
                    return;
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", $"The dice body is {{ scope, onPress, rolls }}: {ex.Message}");
                return;
            }
            // The select-only and seed check runs before the AutoQ-enabled check, so this request
            // gets 409 DICE_STATION_NEEDS_MUSICBEE even when AutoQ is also off.
            if (selectOnly && seed)
            {
                // Starting a station needs MusicBee to own the queue, which Select Only
                // does not initiate. The choice is refused, never coerced.
                ResponseHelper.SendError(response, 409, "DICE_STATION_NEEDS_MUSICBEE",
                    "Start a station needs MusicBee to own the queue. Choose Play in Dice settings for this shared Cast.");
                return;
            }
            // Plain play and select-only rolls do not need AutoQ to be enabled; only seeding a
            // station does.
            if (seed)
            {
                // Like POST /api/autoq/start, the explicit seed-on-press IS the
                // start action: require AutoQ enabled or refuse rather than flip
                // the setting as a side effect.
                if (!(_settings?.AutoQ?.Enabled ?? false))
                {
                    ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before seeding a station from the dice");
                    return;
                }
            }

            try
            {
                // Stays null for library scope, which lets the roll consider every album or track.
                ISet<string> heard = null;
                if (unheard)
                {
                    // Computed on every unheard request from MusicBee's play counts; null means
                    // the query failed, which is answered with 503 below rather than rolling
                    // blind.
                    heard = ZalreRio.Core.DiceRoll.HeardFiles(_mbApi);
                    if (heard == null)
                    {
                        ResponseHelper.SendError(response, 503, "PLAY_COUNTS_UNAVAILABLE", "MusicBee did not answer the play-count query, so there is no telling what is unheard");
                        return;
                    }
                }
                // The test seam takes priority over the real index; with neither present, albums
                // is null and is passed to the roll as it is.
                var albums = DiceAlbums != null ? DiceAlbums() : _albumIndex?.GetAlbums();

                // Select-only passes a callback that always returns true and starts nothing, so
                // Played is true and the files go back in the response. Seed passes SeedFromAlbum.
                // A null callback leaves playing the pick to DiceRoll.
                Func<string[], bool> start = selectOnly ? _ => true // the chooser's eyes-only half: show, don't play
                    : seed ? (Func<string[], bool>)SeedFromAlbum : null;

                DiceOutcome outcome;
                if (rollTrack)
                {
                    // Copied to a local and written back after the call, so the remembered track
                    // changes only when the roll returns normally and is left as it was if the
                    // roll throws.
                    var lastTrack = _lastDiceTrack;
                    outcome = RollDiceTrack(albums, _mbApi, ref lastTrack, heard, start, DiceRandom?.Invoke());
                    _lastDiceTrack = lastTrack;
                }
                else
                {
                    // Same copy and write-back for the album memory, kept apart from the track
                    // memory.
                    var lastAlbum = _lastDiceAlbum;
                    outcome = RollDice(albums, _mbApi, ref lastAlbum, heard, start, DiceRandom?.Invoke());
                    _lastDiceAlbum = lastAlbum;
                }
                // Covers both a null and an empty result. The code depends on the roll kind and
                // the message on the scope, so an unheard scope says that everything may already
                // have been played.
                if (outcome.Urls == null || outcome.Urls.Length == 0)
                {
                    ResponseHelper.SendError(response, 409, rollTrack ? "NO_TRACKS" : "NO_ALBUMS", rollTrack
                        ? (unheard
                            ? "Nothing unheard to roll - every track has been played, or the album index is still building"
                            : "Nothing to roll - the album index is empty or still building")
                        : (unheard
                            ? "Nothing unheard to roll - every album has a played track, or the album index is still building"
                            : "Nothing to roll - the album index is empty or still building"));
                    return;
                }

                // A track roll carries no album entry, so derive its display names from the
                // one track that was rolled.
                var name = outcome.Album?.Name;
                // For an album roll the album artist is used; a track roll may replace it below.
                var artist = outcome.Album?.AlbumArtist;
                // Example: a track with no album tag at "C:\Music\song.flac" gets the name "song";
                // with an album tag, that tag becomes the name.
                if (rollTrack)
                {
                    // TrackLabel is asked for the first, and for a track roll only, rolled file
                    // and returns the artist and album tags.
                    var (artistTag, albumTag) = _engine.TrackLabel(outcome.Urls[0]);
                    name = albumTag ?? System.IO.Path.GetFileNameWithoutExtension(outcome.Urls[0]);
                    // The track's artist tag wins, and the album artist, possibly null, is kept
                    // only when the tag is missing.
                    artist = artistTag ?? artist;
                }

                // Checked after the names are derived so the refusal message can name what
                // MusicBee declined.
                if (!outcome.Played)
                {
                    // The player refused the pick: a typed failure, not a success.
                    ResponseHelper.SendError(response, 409, "PLAY_REFUSED", (seed ? "MusicBee declined to queue " : "MusicBee declined to play ") + name);
                    return;
                }
                // The remote address falls back to "?" when the request has no endpoint; the log
                // records the resolved knobs rather than the raw body.
                _logger.Info("Dice: {Rolls} {Name} by {Artist} ({Count} tracks) from {Who}, scope={Scope}, onPress={OnPress}, selectionOnly={SelectionOnly}",
                    rollTrack ? "track" : "album", name, artist, outcome.Urls.Length, request.RemoteEndPoint?.Address?.ToString() ?? "?",
                    unheard ? "unheard" : "library", seed ? "seed" : "play", selectOnly);

                // Only the select-only reply carries the file URIs, and playback "play" tells the
                // caller to play them itself.
                if (selectOnly)
                {
                    // Select-only hands the rolled files back to the caller to play.
                    ResponseHelper.SendSuccess(response, new
                    {
                        rolls = rollTrack ? "track" : "album",
                        trackTitle = rollTrack ? name : null,
                        album = outcome.Album?.Name,
                        artist,
                        tracks = outcome.Urls.Length,
                        uris = outcome.Urls,
                        playback = "play"
                    });
                }
                else
                {
                    // A normal roll returns only the summary, since playback or seeding already
                    // happened inside the roll.
                    ResponseHelper.SendSuccess(response, new
                    {
                        rolls = rollTrack ? "track" : "album",
                        trackTitle = rollTrack ? name : null,
                        album = outcome.Album?.Name,
                        artist,
                        tracks = outcome.Urls.Length
                    });
                }
            }
            catch (AutoQPlaybackException ex)
            {
                // Playback refusals keep the engine's own error code and message under a 409,
                // separate from the generic 500 below.
                _logger.Warn(ex, "Dice seed playback refused: {Code}", ex.Code);
                ResponseHelper.SendError(response, 409, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error and answered with a fixed message.
                _logger.Error(ex, "Dice roll failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Dice roll failed");
            }
        }

        /// <summary>POST body {mode, source, flow, seedUrls}: starts the radio and queues the buffer-ahead, optionally switching source.</summary>
        public void RadioStart(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Same gates as the other station controls, followed by the AutoQ-enabled check.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            // Starting the station requires AutoQ enabled, rather than flipping the
            // enabled setting as a side effect.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                // 409 tells the caller that the request was valid but the hub is in the wrong
                // state.
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before starting the radio");
                return;
            }
            try
            {
                // The body may be null; each read below checks for that before using a key.
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // Only "fresh", in any case, picks Fresh; an absent key, null, or any other word
                // gives Continue.
                var mode = string.Equals(body != null && body.ContainsKey("mode") ? body["mode"]?.ToString() : "continue", "fresh", StringComparison.OrdinalIgnoreCase) ? RadioStartMode.Fresh : RadioStartMode.Continue;
                // Stays null unless the body names "seed" or "mood"; any other source text also
                // leaves it null for StartRadio.
                RadioSource? src = null;
                if (body != null && body.ContainsKey("source"))
                {
                    var s = body["source"]?.ToString();
                    if (string.Equals(s, "seed", StringComparison.OrdinalIgnoreCase)) src = RadioSource.Seed;
                    else if (string.Equals(s, "mood", StringComparison.OrdinalIgnoreCase)) src = RadioSource.Mood;
                }
                // The flow is set on the run before it starts, so the first queued tracks already
                // use it.
                if (body != null && body.ContainsKey("flow")) _engine.Radio.SetFlow(FlowState.Parse(body["flow"]?.ToString()));
                // Seeds are staged before StartRadio so the start can see them; with no valid
                // seeds nothing is staged.
                var seedUrls = ParseSeedUrls(body);
                if (seedUrls != null) _engine.StageSeedUrls(seedUrls);
                // queued is the count the engine returns for this start and is echoed in the
                // reply.
                var queued = _engine.StartRadio(mode, src);
                // Saved after the start so settings changed by the start are written to disk.
                PersistSettings();
                // Every field except mode and queued is read back from the engine after the start,
                // so the reply shows the run as it actually began.
                ResponseHelper.SendSuccess(response, new { message = "Radio started", mode = mode.ToString().ToLowerInvariant(), source = _engine.Radio.Source.ToString().ToLowerInvariant(), flow = _engine.Radio.Flow.Name, pickMode = (_settings?.AutoQ?.PickMode ?? AutoQPickMode.Mix).ToString().ToLowerInvariant(), seedCount = _engine.Radio.SeedUrls.Count, queued });
            }
            catch (AutoQPlaybackException ex)
            {
                // A playback refusal keeps the engine's error code under a 409.
                _logger.Warn(ex, "Radio start playback refused: {Code}", ex.Code);
                ResponseHelper.SendError(response, 409, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, including a bad body, is answered with 400 and the exception
                // message.
                _logger.Warn(ex, "Radio start failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>Stops the radio and persists settings.</summary>
        public void RadioStop(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            try
            {
                // The radio is stopped before the save, so the saved settings reflect the stopped
                // run.
                _engine.StopRadio();
                PersistSettings();
                ResponseHelper.SendSuccess(response, new { message = "Radio stopped" });
            }
            catch (Exception ex)
            {
                // Failures here are logged as errors and answered with a fixed 500 message.
                _logger.Error(ex, "Radio stop failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Radio stop failed");
            }
        }

        /// <summary>Generates tracks from 1-3 seed track URLs.</summary>
        public void RadioGenerate(HttpListenerRequest request, HttpListenerResponse response)
        {
            // This handler does not call CheckNativeQueueAccess, unlike RadioStart; it answers
            // with the generated list.
            if (!IsWritable(request, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            // 'Generate' is a start action: AutoQ must be enabled, rather than the
            // setting being flipped as a side effect.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                // The gate matches RadioConnect and Send, so generation is refused outright while
                // AutoQ is disabled.
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before generating");
                return;
            }
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // seedUrls: 1-3 ordered track URLs — one seed pulls its neighbors, more
                // form a journey through their mood coordinates.
                var seedUrls = new List<string>();
                // Only the JsonElement form is read here; an item that is not a JSON string makes
                // GetString throw, which the catch below answers as 400.
                if (body != null && body.TryGetValue("seedUrls", out var rawSeeds) && rawSeeds is System.Text.Json.JsonElement seedsEl)
                {
                    if (seedsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in seedsEl.EnumerateArray())
                        {
                            var val = item.GetString();
                            if (!string.IsNullOrEmpty(val)) seedUrls.Add(val);
                        }
                    }
                }
                // Reached for an absent key, a non-array value or an array of only empty strings.
                if (seedUrls.Count == 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "seedUrls is required: 1-3 track URLs to generate from");
                    return;
                }
                // body is non-null here, since a null body leaves seedUrls empty and returns
                // above.
                var generateFlow = FlowState.Parse(body.ContainsKey("flow") ? body["flow"]?.ToString() : null);
                // Defaults to 25 tracks when count is absent.
                var generateCount = 25;
                // Clamped to 1..100, and an unparseable count silently keeps 25: 250 gives 100, 0
                // gives 1, "abc" gives 25.
                if (body.ContainsKey("count")) { try { generateCount = Math.Max(1, Math.Min(100, Convert.ToInt32(body["count"]?.ToString()))); } catch { } }
                // The two trailing null arguments are passed on as they are; this endpoint
                // supplies nothing for them.
                var mixed = _engine.GenerateFromSeeds(seedUrls, generateFlow, generateCount, null, null);
                // Scores are rounded to two decimals for the reply; count is the number of tracks
                // the engine actually produced, which can be below the requested count.
                ResponseHelper.SendSuccess(response, new { count = mixed.Count, flow = generateFlow.Name, tracks = mixed.Select(t => new { url = t.Url, title = t.Title, artist = t.Artist, genre = t.Genre, score = Math.Round(t.Score, 2) }) });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Radio generate failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        public void RadioConnect(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Like RadioGenerate, this handler skips the native queue access check.
            if (!IsWritable(request, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            // Same as RadioGenerate: 'Generate' is a start action,
            // so the request must find AutoQ enabled or refuse — no setting flip.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before generating");
                return;
            }
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                var waypoints = new List<string>();
                // Waypoints are read only from the JsonElement form; non-string items throw in
                // GetString and end in the 400 below.
                if (body != null && body.TryGetValue("waypoints", out var rawWp) && rawWp is System.Text.Json.JsonElement wpEl)
                {
                    if (wpEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in wpEl.EnumerateArray())
                        {
                            var val = item.GetString();
                            if (!string.IsNullOrEmpty(val)) waypoints.Add(val);
                        }
                    }
                }
                // After blank entries are dropped, exactly 2 or 3 must remain: start, an optional
                // midpoint, and end.
                if (waypoints.Count < 2 || waypoints.Count > 3)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "waypoints is required: 2-3 track URLs in route order (start, optional midpoint, end)");
                    return;
                }
                // targetMinutes and count are mutually exclusive.
                int? targetMinutes = null;
                // targetMinutes appearing together with count is refused before either is parsed.
                if (body.ContainsKey("targetMinutes"))
                {
                    if (body.ContainsKey("count"))
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "count and targetMinutes are mutually exclusive");
                        return;
                    }
                    // Clamped to 5..600 minutes, so 2 becomes 5 and 900 becomes 600; unlike count,
                    // a value that will not parse is a 400 rather than a fallback.
                    try { targetMinutes = Math.Max(5, Math.Min(600, Convert.ToInt32(body["targetMinutes"]?.ToString()))); }
                    catch { ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "targetMinutes must be a number (5-600)"); return; }
                }
                // Mood coordinates for each waypoint, in route order; they are used only for the
                // validation below and for sizing the count.
                var anchors = new List<(double V, double A)>();
                foreach (var wp in waypoints)
                {
                    // The first waypoint without analyzed mood data stops the request with a 400
                    // naming that URL.
                    var va = _engine.GetScannedVa(wp);
                    if (va == null) { ResponseHelper.SendError(response, 400, "WAYPOINT_NOT_SCANNED", "Waypoint has no analyzed mood data (unknown or unscanned track): " + wp); return; }
                    anchors.Add(va.Value);
                }
                // The flow is parsed only after every waypoint has been checked.
                var connectFlow = FlowState.Parse(body.ContainsKey("flow") ? body["flow"]?.ToString() : null);
                int connectCount;
                // With a time budget, 50 is only a cap on the pool; GenerateJourney sizes the real
                // length from targetMinutes.
                if (targetMinutes.HasValue) connectCount = 50; // pool cap; GenerateJourney sizes the real budget from targetMinutes itself
                else if (body.ContainsKey("count")) { try { connectCount = Math.Max(5, Math.Min(50, Convert.ToInt32(body["count"]?.ToString()))); } catch { connectCount = 15; } }
                else
                {
                    var dist = 0.0;
                    for (var i = 0; i < anchors.Count - 1; i++)
                    {
                        var dv = anchors[i + 1].V - anchors[i].V;
                        var da = anchors[i + 1].A - anchors[i].A;
                        dist += Math.Sqrt(dv * dv + da * da);
                    }
                    // With no count, length follows the route: the sum of straight-line
                    // valence-arousal distances between waypoints, divided by 0.06 and clamped to
                    // 15..30. Example: (0.2,0.3) to (0.8,0.7) is about 0.721, giving 12 and then
                    // 15; a total of 1.2 gives 20; 2.414 gives 40 and then 30.
                    connectCount = Math.Max(15, Math.Min(30, (int)Math.Round(dist / 0.06)));
                }
                // The engine receives the waypoint URLs, not the anchors; the anchors served only
                // for validation and sizing.
                var mixed = _engine.GenerateJourney(waypoints, connectFlow, connectCount, targetMinutes);
                // Same track shape and score rounding as RadioGenerate.
                ResponseHelper.SendSuccess(response, new { count = mixed.Count, flow = connectFlow.Name, tracks = mixed.Select(t => new { url = t.Url, title = t.Title, artist = t.Artist, genre = t.Genre, score = Math.Round(t.Score, 2) }) });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Radio connect failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>One-button journey assist: fills between the picks already queued,
        /// no body required. Optional body: { flow, count | targetMinutes }. An engine
        /// refusal is returned as a 400 with the engine's error code.</summary>
        public void RadioConnectQueue(HttpListenerRequest request, HttpListenerResponse response)
        {
            // This handler changes the queue, so unlike RadioConnect it also checks native queue
            // access.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            // Same as Generate: a start action, so AutoQ must already be enabled.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before generating");
                return;
            }
            try
            {
                // The body is optional: a request with no body still fills the journey with
                // default flow and length.
                Dictionary<string, object> body = null;
                // Body errors of type RequestBodyException are rethrown into the outer catch and
                // answered as 400; any other parse failure is swallowed and leaves body null.
                try { body = ResponseHelper.ReadJson<Dictionary<string, object>>(request); }
                catch (RequestBodyException) { throw; }
                catch { }
                // With no body or no flow key, FlowState.Parse receives null.
                var flow = FlowState.Parse(body != null && body.ContainsKey("flow") ? body["flow"]?.ToString() : null);
                // Both stay null unless given; the engine receives them as they are.
                int? count = null, targetMinutes = null;
                // count is not clamped here, and an unparseable count stays null, as if absent.
                if (body != null && body.ContainsKey("count"))
                    try { count = Convert.ToInt32(body["count"]?.ToString()); } catch { }
                // Exclusivity is tested on a parsed count, so {count:"x", targetMinutes:30}
                // passes: count is null and 30 minutes is used.
                if (body != null && body.ContainsKey("targetMinutes"))
                {
                    if (count.HasValue)
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "count and targetMinutes are mutually exclusive");
                        return;
                    }
                    // Same 5..600 clamp and 400 on a bad value as RadioConnect.
                    try { targetMinutes = Math.Max(5, Math.Min(600, Convert.ToInt32(body["targetMinutes"]?.ToString()))); }
                    catch { ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "targetMinutes must be a number (5-600)"); return; }
                }
                // The engine reports refusals in the outcome rather than by throwing.
                var outcome = _engine.ConnectFromQueue(flow, count, targetMinutes);
                // Every engine refusal maps to 400 with the engine's own code and message.
                if (outcome.ErrorCode != null)
                {
                    ResponseHelper.SendError(response, 400, outcome.ErrorCode, outcome.ErrorMessage);
                    return;
                }
                // replaced is the number of queued picks the journey was filled between, as
                // reported by the engine.
                ResponseHelper.SendSuccess(response, new
                {
                    message = $"Journey filled in: {outcome.Tracks.Count} tracks between your {outcome.Replaced} queued",
                    count = outcome.Tracks.Count,
                    flow = outcome.FlowName,
                    replaced = outcome.Replaced,
                    tracks = outcome.Tracks.Select(t => new { url = t.Url, title = t.Title, artist = t.Artist, genre = t.Genre })
                });
            }
            catch (Exception ex)
            {
                // Failures, including a rethrown body error, are logged and answered with 400 and
                // the exception message.
                _logger.Warn(ex, "Radio connect-queue failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// POST /api/radio/send — sends tracks to AutoQ. Body:
        /// { files: string[] (non-empty), as?: auto|seed|journey }. Engine refusals
        /// return 400, except NO_JOURNEY which returns 409.
        /// </summary>
        public void Send(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Send changes the queue, so it runs the full gate chain before the AutoQ-enabled
            // check.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;
            // Same as RadioGenerate/RadioConnect: a start action — the request must find
            // AutoQ enabled or refuse, never flip AutoQ.enabled as a side effect.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                // Refused outright, never turning AutoQ on as a side effect.
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED", "Enable AutoQ before sending");
                return;
            }
            try
            {
                // The try also covers the body read, so a malformed body ends in the 400 below.
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                var files = new List<string>();
                // Only the JsonElement array form is read; items that are not JSON strings throw
                // and become a 400.
                if (body != null && body.TryGetValue("files", out var rawFiles) && rawFiles is System.Text.Json.JsonElement el)
                {
                    if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
                        foreach (var item in el.EnumerateArray())
                        {
                            var val = item.GetString();
                            if (!string.IsNullOrEmpty(val)) files.Add(val);
                        }
                }
                // Reached for an absent key, a non-array value or an array of only empty strings.
                if (files.Count == 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "files is required: at least one track URL");
                    return;
                }
                // A missing "as" defaults to auto; body is non-null here because an empty file
                // list already returned.
                var sendAs = body.ContainsKey("as") ? body["as"]?.ToString() : "auto";
                // Blank text, whitespace or the literal text "null" also fall back to auto; any
                // other value goes to the engine unchecked.
                if (string.IsNullOrWhiteSpace(sendAs) || sendAs == "null") sendAs = "auto";
                // The engine decides the action and reports failures in the outcome's ErrorCode.
                var outcome = _engine.SendToAutoQ(files, sendAs);
                if (outcome.ErrorCode != null)
                {
                    // NO_JOURNEY is the only refusal answered with 409; every other engine code
                    // gets 400.
                    var status = outcome.ErrorCode == "NO_JOURNEY" ? 409 : 400;
                    ResponseHelper.SendError(response, status, outcome.ErrorCode, outcome.ErrorMessage);
                    return;
                }
                // Settings are saved only when the send started a new run; other actions leave the
                // saved settings untouched.
                if (outcome.Action == "started") PersistSettings();
                // The reply shape comes from SendResponseShape so the contract test and this
                // endpoint use the same fields.
                ResponseHelper.SendSuccess(response, SendResponseShape(outcome));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Send to AutoQ failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>Response shape for /api/radio/send: action, the effective mode,
        /// queued / filled / seeds / waypoints. Public so a contract test can pin the
        /// shape without HTTP.</summary>
        public static object SendResponseShape(AutoQEngine.SendOutcome outcome) => new
        {
            action = outcome.Action,
            mode = outcome.Mode,
            queued = outcome.Queued,
            filled = outcome.Filled,
            seeds = outcome.Seeds,
            waypoints = outcome.Waypoints
        };

        /// <summary>Persists settings (e.g. PickMode); track-level station state is NOT persisted.</summary>
        private void PersistSettings()
        {
            // A missing settings object skips the save; a refused save only logs a warning, and
            // the handler still answers success.
            if (_settings != null && !_settings.Save(_settings.SettingsPath))
                _logger.Warn("Radio PickMode save refused — persisting skipped, in-memory state unaffected");
        }

        /// <summary>
        /// POST /api/autoq/react - Applies a reaction to the currently playing track.
        /// Body: { "emoji": "🔥" | "❤️" | "👍" | "👎" | "🚫" | "fire" | "heart" | "like" | "dislike" | "ban" }
        /// </summary>
        public void React(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Snapshotted before the body is read, to be compared afterwards and detect a party
            // that started, ended or renewed its session during the read.
            var activityVersionBefore = _partyState?.RequestSessionVersion;
            var activeBefore = _partyState?.IsActive;

            // The read-only check comes before the rate limit, so a read-only refusal does not use
            // up the client's reaction allowance.
            if (!IsWritable(request, response)) return;

            // Per-guest rate limit.
            if (_rateLimiter != null)
            {
                // The limit is per client IP and is checked before the body is read, so a flood is
                // refused cheaply.
                var ip = _rateLimiter.GetClientIp(request);
                if (!_rateLimiter.AllowReaction(ip))
                {
                    ResponseHelper.SendError(response, 429, "RATE_LIMITED", "Too many reactions. Slow down a bit.");
                    return;
                }
            }

            // Checked once here and again after the body read, since the setting can change in
            // between.
            if (_settings != null && _settings.ApiDisableReactions)
            {
                ResponseHelper.SendError(response, 403, "FEATURE_DISABLED", "Reactions are disabled");
                return;
            }

            // Guests pass with the PartyGuest category, not the host-only Shuffle category used by
            // the station controls.
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.PartyGuest, request, response))
                return;

            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A body without "emoji" is refused before the rechecks below.
                if (body == null || !body.ContainsKey("emoji"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'emoji' parameter");
                    return;
                }

                // Re-verify writability after the body read (ApiReadOnly can flip during the wait)
                if (!IsWritable(request, response)) return;

                // Reactions may have been disabled while the body was read.
                if (_settings?.ApiDisableReactions ?? false)
                {
                    ResponseHelper.SendError(response, 403, "FEATURE_DISABLED", "Reactions are disabled");
                    return;
                }

                // The party changed while the body read held this request: the reaction
                // belongs to a forgotten session. Refuse so the sender submits again.
                if (_partyState?.RequestSessionVersion != activityVersionBefore ||
                    _partyState?.IsActive != activeBefore)
                {
                    ResponseHelper.SendError(response, 409, "PARTY_CHANGED", "The party changed; submit again");
                    return;
                }

                // Re-check party access after the body read.
                if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.PartyGuest, request, response))
                    return;

                // Read with limits of 32 characters for the emoji and 20 for the nickname; a
                // missing nickname becomes "Guest".
                var emojiArg = PartyGuestFields.Read(body, "emoji", max: 32);
                var nickArg = PartyGuestFields.Read(body, "nickname", max: 20, fallback: "Guest");

                // Accepts either the emoji characters or their word names; null means neither
                // matched.
                var reactionType = ReactionEntry.ParseType(emojiArg);
                if (reactionType == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_EMOJI", "Invalid emoji. Use: 🔥 ❤️ 👍 👎 🚫 or fire/heart/like/dislike/ban");
                    return;
                }

                // The reaction always applies to the track playing at this moment, not to a URL
                // from the body.
                var filePath = _mbApi.NowPlaying_GetFileUrl();
                if (string.IsNullOrEmpty(filePath))
                {
                    ResponseHelper.SendError(response, 400, "NO_TRACK", "No track currently playing");
                    return;
                }

                // Apply reaction via engine (which handles mood tag updates)
                _engine.OnReaction(filePath, reactionType.Value, nickArg);

                // Get track info for response and broadcast
                var title = _mbApi.NowPlaying_GetFileTag(MetaDataType.TrackTitle) ?? "";
                // Missing tags become empty strings, so the party feed and the influence update
                // never receive null.
                var artist = _mbApi.NowPlaying_GetFileTag(MetaDataType.Artist) ?? "";
                var genre = _mbApi.NowPlaying_GetFileTag(MetaDataType.Genre) ?? "";

                // Record in party mode recent reactions feed (only during active party)
                _partyState?.RecordReaction(nickArg, emojiArg, title, artist);
                // Links the nickname to the client's address; a request without a remote endpoint
                // passes null.
                _partyState?.NoteNickname(request.RemoteEndPoint?.Address, nickArg);

                // Push the reaction's artist/genre influence to the engine.
                _engine.AddReactionInfluence(reactionType.Value, artist, genre);

                // Display shaping happens after the party feed and the engine have received the
                // raw tags, so only the log, the broadcast and the reply carry the shaped text.
                title = PartyGuestFields.Display(title);
                artist = PartyGuestFields.Display(artist);

                // The log line uses the shaped title together with the nickname as read.
                _logger.Info("Reaction {Emoji} on '{Title}' by {Nick}", emojiArg, title, nickArg);

                // Broadcast reaction to SSE clients
                _broadcaster?.BroadcastEvent("Reaction", new
                {
                    emoji = emojiArg,
                    type = reactionType.Value.ToString().ToLowerInvariant(),
                    nickname = nickArg,
                    title,
                    artist
                });

                // The reply includes the URL the reaction was applied to, so a client can tell
                // when the track changed while it was sending.
                ResponseHelper.SendSuccess(response, new { success = true, emoji = emojiArg, trackUrl = filePath, title, artist, nickname = nickArg });
            }
            catch (RequestBodyException) { throw; } // → hub returns 400 INVALID_REQUEST
            catch (Exception ex)
            {
                // Other failures are logged and answered with 400 and the exception message.
                _logger.Warn(ex, "React failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// GET /api/autoq/list - Returns the current vibe list of ranked tracks.
        /// </summary>
        public void GetVibeList(HttpListenerRequest request, HttpListenerResponse response)
        {
            // no-store keeps the ranked list from being cached between refreshes.
            response.Headers["Cache-Control"] = "no-store";
            // Defaults to 50 tracks when the query has no usable count.
            var count = 50;
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            // Clamped to 1..100; a non-numeric count keeps 50, and 500 becomes 100.
            if (int.TryParse(query["count"], out var c)) count = Math.Max(1, Math.Min(100, c));

            // The reply count is the number the engine returned, which can be below the requested
            // count.
            var tracks = _engine.GetVibeList(count);
            ResponseHelper.SendSuccess(response, new
            {
                count = tracks.Count,
                tracks = tracks.Select(t => new { url = t.Url, title = t.Title, artist = t.Artist, genre = t.Genre, score = Math.Round(t.Score, 2) })
            });
        }

        /// <summary>GET /api/autoq/taste?limit=N&amp;groupBy=auto|artist|genre|none - the taste-visibility contract.</summary>
        public void GetTasteExplorer(HttpListenerRequest request, HttpListenerResponse response)
        {
            // All options come from the query string; this handler has no body.
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            // Defaults to 100 when limit is absent or not an integer.
            int limit = 100;
            // Clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
            if (int.TryParse(query["limit"], out var l)) limit = Math.Max(1, Math.Min(500, l));
            // groupBy is not validated here; the engine receives it as given and the reply echoes
            // it.
            var groupBy = query["groupBy"] ?? "auto";

            // The engine returns the summary, the groups and a group count in one call, so all
            // three describe the same pass.
            var (summary, groups, groupCount) = _engine.GetTasteExplorer(limit, groupBy);

            // Track scores and reasons are passed through unrounded, unlike the vibe list.
            ResponseHelper.SendSuccess(response, new
            {
                taste = new
                {
                    topGenres = summary.TopGenres.Select(g => new { name = g.Name, weight = g.Weight }),
                    topArtists = summary.TopArtists.Select(a => new { name = a.Name, weight = a.Weight }),
                    bpmRange = summary.BpmRange,
                    mood = summary.Mood,
                    moodConfidence = summary.MoodConfidence,
                    influenceCount = summary.InfluenceCount,
                    reactionCount = summary.ReactionCount
                },
                groupBy,
                groups = groups.Select(g => new
                {
                    label = g.Label,
                    reason = g.Reason,
                    count = g.Count,
                    tracks = g.Tracks.Select(t => new
                    {
                        url = t.Url,
                        title = t.Title,
                        artist = t.Artist,
                        genre = t.Genre,
                        score = t.Score,
                        reasons = t.Reasons
                    })
                }),
                groupCount
            });
        }

        /// <summary>GET /api/autoq/similar?url=...&amp;limit=N&amp;radius=N.</summary>
        public void GetSimilar(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Source URL, limit and radius all come from the query string.
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            var url = query["url"];
            // A missing url is refused with the lowercase code "bad_request", unlike the uppercase
            // codes used elsewhere in this class.
            if (string.IsNullOrEmpty(url))
            {
                ResponseHelper.SendError(response, 400, "bad_request", "Missing required 'url' parameter");
                return;
            }
            // Defaults to 20 results when limit is absent or not an integer.
            int limit = 20;
            // Clamped to 1..100.
            if (int.TryParse(query["limit"], out var l)) limit = Math.Max(1, Math.Min(100, l));
            // null lets the engine use its own radius when none is given or the value does not
            // parse.
            double? radius = null;
            // Invariant-culture parse clamped to 0.1..100, so "0.05" becomes 0.1 and "250" becomes
            // 100.
            if (double.TryParse(query["radius"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r))
                radius = Math.Max(0.1, Math.Min(100, r));

            // The engine returns both the source track's details and its neighbours.
            var (source, similar) = _engine.GetSimilarTracks(url, limit, radius);
            ResponseHelper.SendSuccess(response, new
            {
                source = new { url = source.Url, title = source.Title, artist = source.Artist, genre = source.Genre },
                items = similar.Select(t => new
                {
                    url = t.Url,
                    title = t.Title,
                    artist = t.Artist,
                    genre = t.Genre,
                    similarity = t.Similarity,
                    distance = t.Distance,
                    reasons = t.Reasons
                })
            });
        }

        /// <summary>
        /// POST /api/autoq/refresh - Forces a rebuild of the vibe list.
        /// </summary>
        public void RefreshVibeList(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Refreshing is refused in read-only mode; the native queue check is not applied,
            // since only the ranking is rebuilt.
            if (!IsWritable(request, response)) return;

            // Party mode: only host can refresh
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // The list is rebuilt before the count is read, so the reply reports the new size.
            _engine.RefreshVibeList();
            // A zero count yields the whole list, so count is the size of the rebuilt list.
            ResponseHelper.SendSuccess(response, new { message = "Vibe list refreshed", count = _engine.GetVibeList(0).Count });
        }

        /// <summary>
        /// POST /api/autoq/refresh-and-queue - rebuilds the vibe list at the CURRENT target
        /// mood and queues the new top picks, so the next tracks serve the current mood.
        /// </summary>
        public void RefreshAndQueueAction(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Queuing tracks needs native queue access, unlike the plain refresh above.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            // Party mode: only host can refresh
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // Optional: clear MusicBee's NowPlaying queue BEFORE queuing new tracks
            // so the swap is a true change rather than a buffer adjustment alongside
            // the existing queue. Off by default.
            bool cleared = false;
            // Clearing is opt-in through ClearQueueOnMoodRefresh; with settings missing it is off.
            if (_settings?.AutoQ?.ClearQueueOnMoodRefresh == true)
            {
                // Noted before the clear is attempted, and still noted if the clear then throws.
                _engine.QueueUndo.NoteAutomaticClear();
                // cleared becomes true only when the clear call returns without an exception; a
                // failure is logged and the refresh goes on with the existing queue.
                try { _mbApi.NowPlayingList_Clear(); cleared = true; }
                catch (Exception ex) { _logger.Warn("NowPlayingList_Clear failed: {Msg}", ex.Message); }
            }

            // Refreshes at the current target mood and returns how many tracks were queued.
            var queued = _engine.RefreshAndQueue();
            // The message chooses its wording by whether anything was queued; listSize is read
            // after the refresh.
            ResponseHelper.SendSuccess(response, new
            {
                message = queued > 0 ? $"{queued} tracks queued" : "Nothing queued (no eligible tracks)",
                queued,
                queueCleared = cleared,
                listSize = _engine.GetVibeList(0).Count
            });
        }

        /// <summary>
        /// GET /api/autoq/next - Gets the next recommended track.
        /// </summary>
        public void PickNextTrack(HttpListenerResponse response)
        {
            // Asks the engine for one recommendation; no gates run because nothing is queued or
            // played here.
            var url = _engine.PickNextTrack();
            // Both null and empty mean no eligible track, answered with 404.
            if (string.IsNullOrEmpty(url))
            {
                ResponseHelper.SendError(response, 404, "NO_TRACKS", "No eligible tracks available");
                return;
            }

            // Missing tags become empty strings in the reply.
            var title = _mbApi.Library_GetFileTag(url, MetaDataType.TrackTitle) ?? "";
            var artist = _mbApi.Library_GetFileTag(url, MetaDataType.Artist) ?? "";

            ResponseHelper.SendSuccess(response, new { url, title, artist });
        }

        /// <summary>
        /// POST /api/autoq/unban - Unban a track by URL.
        /// Body: { "url": "file://..." }
        /// </summary>
        public void Unban(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Only the read-only gate applies; unbanning is not limited to the host during a
            // party.
            if (!IsWritable(request, response)) return;

            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A missing body or "url" key is a 400; a "url" with a JSON null still passes, as
                // a null URL.
                if (body == null || !body.ContainsKey("url"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'url' parameter");
                    return;
                }

                // The value goes to the engine without checking its format.
                var url = body["url"]?.ToString();
                // result is whatever the engine reports for this URL and is echoed as unbanned.
                var result = _engine.UnbanTrack(url);

                ResponseHelper.SendSuccess(response, new { unbanned = result, url });
            }
            catch (Exception ex)
            {
                // Failures are logged and answered with 400 and the exception message.
                _logger.Warn(ex, "Unban failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// GET /api/autoq/isbanned - Check if the currently playing track is banned.
        /// </summary>
        public void IsBanned(HttpListenerResponse response)
        {
            // Always checks the track playing now; there is no URL parameter.
            var url = _mbApi.NowPlaying_GetFileUrl();
            // With nothing playing the engine is not asked and banned is false.
            var banned = !string.IsNullOrEmpty(url) && _engine.IsTrackBanned(url);

            // A null URL is sent as "" so clients always get a string.
            ResponseHelper.SendSuccess(response, new { url = url ?? "", banned });
        }

        /// <summary>
        /// POST /api/autoq/reset - Resets AutoQ session state.
        /// </summary>
        public void Reset(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Reset uses the full gate chain, since it changes the running session.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            // Party mode: only host can reset
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // Only the engine session is reset; settings are neither changed nor saved.
            _engine.ResetSession();
            ResponseHelper.SendSuccess(response, new { message = "AutoQ session reset" });
        }

        // ============================================================
        // Mood Cache Management
        // ============================================================

        /// <summary>
        /// GET /api/autoq/mood/status - Returns the mood cache state plus diagnostics: the load
        /// diagnostic, fingerprint coverage, store and result blocks, the active model and the
        /// catalog files on disk.
        /// </summary>
        public void GetMoodCacheStatus(HttpListenerResponse response)
        {
            // no-store keeps diagnostics from being cached while the cache reloads.
            response.Headers["Cache-Control"] = "no-store";

            // Cache counts are read from the engine apart from the published status below, so they
            // can reflect a slightly different moment.
            var (total, full, fallback) = _engine.GetCacheStats();
            // The number of entries reachable through the hash index, reported as hashIndexed.
            var indexed = _engine.HashIndexedCount;
            // May be null; every block below reads it with null checks.
            var mc = _engine.MoodCache;

            // The published status is sampled once (MoodCache reloads on a background thread).
            var published = mc?.GetPublishedStatus() ?? (false, (string)null, (long?)null, (string)null, (long?)null, (long?)null, (bool?)null, (long?)null);

            // The load block uses items 1 to 3 of the single sample, and the store block below
            // uses items 4 to 8, so both describe one published state even when a reload publishes
            // in between.
            object loadDiag = BuildLoadDiagnostic(published.Item1, published.Item2, published.Item3);

            // The seam runs between the two blocks so a test can publish a new status there and
            // check that the store block still uses the earlier sample.
            AfterLoadBlockForTest?.Invoke();

            // The store block receives the served source, generation, latest generation, stale
            // flag and export generation from that same sample.
            object storeDiag = BuildStoreBlock(published.Item4, published.Item5, published.Item6, published.Item7, published.Item8);

            // moodsFileLoaded is always false and moodsFilePath always null in this reply; load
            // details are in loadDiagnostic and catalogFile instead.
            ResponseHelper.SendSuccess(response, new
            {
                cacheSize = total,
                fullMoodData = full,
                fallbackData = fallback,
                hashIndexed = indexed,
                moodsFileLoaded = false,
                moodsFilePath = (object)null,
                loadDiagnostic = loadDiag,
                // Fingerprint-coverage signals (0.0..1.0).
                fingerprintCoverage = new
                {
                    hpcp12Coverage = Math.Round(_engine.Hpcp12Coverage, 4),
                    dynamicComplexityCoverage = Math.Round(_engine.DynamicComplexityCoverage, 4),
                    averageLoudnessCoverage = Math.Round(_engine.AverageLoudnessCoverage, 4)
                },
                storeDiagnostic = storeDiag,
                result = BuildResultBlock(),
                // Effective continuity weights the loader actually applies.
                effectiveContinuityWeights = new
                {
                    effectiveContinuityHarmonicTextureWeight = Math.Round(_engine.EffectiveHarmonicTextureWeight, 4),
                    effectiveContinuityDynamicsWeight = Math.Round(_engine.EffectiveDynamicsWeight, 4)
                },
                modelDiagnostic = BuildModelDiagnostic(),
                catalogFile = BuildCatalogFileDiagnostic()
            });
        }

        /// <summary>
        /// GET /api/autoq/edge-coverage - the edge coverage panel: the engine's edge coverage
        /// plus whether edge transitions are active and the configured key mode.
        /// </summary>
        public void GetEdgeCoverage(HttpListenerResponse response)
        {
            // no-store keeps the coverage panel current.
            response.Headers["Cache-Control"] = "no-store";
            // Coverage is computed by the engine on each request.
            var coverage = _engine.EdgeCoverage();
            // Built-in defaults are used when settings are missing, so the key mode is always
            // present.
            var settings = _settings?.AutoQ ?? new AutoQSettings();
            // The last argument is the inverse of DisableEdgeTransitions, telling the panel
            // whether edges are enabled in settings, apart from whether the engine has them
            // active.
            ResponseHelper.SendSuccess(response, Core.Edges.EdgeCoverageResponse.From(coverage, _engine.EdgeTransitionsActive, settings.EdgeKeyMode, !settings.DisableEdgeTransitions));
        }

        /// <summary>Store diagnostic block: the generic block from StoreStatusView.Store plus
        /// the store path.</summary>
        private object BuildStoreBlock(string served, long? generation, long? latestGeneration, bool? stale, long? exportGeneration)
        {
            // Read once; each property access below is null-safe, so a missing cache yields a
            // block of nulls.
            var mc = _engine.MoodCache;
            // The cache's last store state comes first, followed by the published values from the
            // single status sample taken in GetMoodCacheStatus.
            var store = Core.Store.StoreStatusView.Store(
                mc?.LastStoreState, mc?.LastStoreVersion, mc?.LastStoreReason, mc?.LastStoreNotice, mc?.LastStoreProbeFailure,
                served, generation, latestGeneration, stale, exportGeneration);
            // The path is added on top of the generic block; it is null when no cache or store
            // path is known.
            store["path"] = mc?.LastStorePath;
            // Returned as object so the caller can embed it as-is in the anonymous reply.
            return store;
        }

        /// <summary>Result block: StoreStatusView.Result over the cache's last store result.</summary>
        private object BuildResultBlock()
        {
            // May be null; each field below is read null-safely.
            var mc = _engine.MoodCache;
            // With no cache, the record, knowledge and reason are null and the process state is
            // Unknown.
            return Core.Store.StoreStatusView.Result(mc?.LastStoreResult?.Record, mc?.LastStoreResultKnowledge, mc?.LastStoreResultWhy,
                mc?.LastStoreResultProcessState ?? Core.Store.StoreProcessState.Unknown);
        }

        /// <summary>
        /// Load diagnostic: JSON / sidecar / store load timings and counts, the sidecar-vs-JSON
        /// speedup when comparable, the advisory sidecar verdict, and a plain-English headline
        /// plus an "advice" line.
        /// </summary>
        private object BuildLoadDiagnostic(bool ready, string source, long? oversizeBytes)
        {
            // Timings and counts of the most recent load by each path; each may be null when that
            // path has not run.
            var jsonMs = _engine.LastJsonLoadMs;
            var sidecarMs = _engine.LastSidecarLoadMs;
            var storeMs = _engine.LastStoreLoadMs;
            var jsonCount = _engine.LastJsonLoadCount;
            var sidecarCount = _engine.LastSidecarLoadCount;
            var storeCount = _engine.LastStoreLoadCount;

            // Speedup and drift are only reported when both a JSON and a sidecar load were
            // recorded and their track counts agree within 10%.
            double? speedup = null;
            long? driftMs = null;
            // Comparisons on nullable counts are false when the count is null, so a missing count
            // also skips the comparison.
            if (jsonMs != null && sidecarMs != null && jsonCount > 0 && sidecarCount > 0)
            {
                // Example: JSON 1000 tracks in 2400 ms and sidecar 980 tracks in 300 ms give a
                // ratio of 0.98, a drift of 2100 ms and a speedup of 8.0. With 850 sidecar tracks
                // the ratio is 0.85, so both stay null.
                var countRatio = (double)sidecarCount.Value / jsonCount.Value;
                if (countRatio >= 0.9 && countRatio <= 1.1)
                {
                    // Drift is the plain difference in milliseconds and is negative when the
                    // sidecar loaded more slowly.
                    driftMs = jsonMs.Value - sidecarMs.Value;
                    // A sidecar time of 0 still reports drift but leaves speedup null, which
                    // avoids dividing by zero.
                    speedup = sidecarMs.Value > 0 ? Math.Round((double)jsonMs.Value / sidecarMs.Value, 1) : (double?)null;
                }
            }

            // The engine supplies the verdict and status as one pair, so the headline and advice
            // below both use the same pair.
            var (headlineSidecarVerdict, headlineSidecarStatus) = _engine.SidecarVerdict;
            // Picks the timing that belongs to the source the cache was actually loaded from.
            var sourceMs = MoodToolsStatus.SourceMs(source, jsonMs, sidecarMs, storeMs);
            // Speedup and drift stay null unless the JSON and sidecar counts are comparable.
            return new
            {
                cacheReady = ready,
                loadSource = source,
                jsonLoadMs = jsonMs,
                jsonLoadCount = jsonCount,
                sidecarLoadMs = sidecarMs,
                sidecarLoadCount = sidecarCount,
                storeLoadMs = storeMs,
                storeLoadCount = storeCount,
                speedup,
                driftMs,
                oversizeSkipBytes = oversizeBytes,
                sidecarVerdict = headlineSidecarVerdict,
                sidecarStatus = headlineSidecarStatus,
                headline = MoodToolsStatus.ComposeLoadHeadline(source, sourceMs, headlineSidecarVerdict, headlineSidecarStatus),
                advice = MoodToolsStatus.ComposeLoadAdvice(headlineSidecarStatus, headlineSidecarVerdict, source)
            };
        }

        /// <summary>Active trained-model summary; null when the trained model is switched off
        /// or cannot predict.</summary>
        private object BuildModelDiagnostic()
        {
            // Read before the checks; when the checks pass, the code below uses it without a null
            // test.
            var model = MoodModelLoader.Model;
            // Only an explicit UseTrainedModel of false turns the block off; with settings
            // missing, the CanPredict result alone decides.
            if (_settings?.AutoQ?.UseTrainedModel == false || !MoodModelLoader.CanPredict(_settings))
                return null;

            // When the EssentiaOnly head exists, its axes are reported; otherwise each axis falls
            // back to the full model.
            var head = model.EssentiaOnly;
            var valence = head?.Valence ?? model.Valence;
            // Both axes come from the same choice, so valence and arousal always describe the same
            // head.
            var arousal = head?.Arousal ?? model.Arousal;
            // LOOCV R values are rounded to three decimals; target defaults to "labels" when
            // unset, and the held-out pair accuracy stays null when absent.
            return new
            {
                name = MoodModelLoader.ActiveName,
                version = model.Version,
                head = head != null ? "essentiaOnly" : "full",
                source = MoodModelLoader.Source,
                trainedAt = model.TrainedAt,
                anchorsUsed = model.AnchorsUsed,
                valenceLoocvR = Math.Round(valence.LoocvR, 3),
                arousalLoocvR = Math.Round(arousal.LoocvR, 3),
                target = valence.Target ?? "labels",
                heldOutPairAccuracy = valence.HeldOutPairAccuracy.HasValue ? Math.Round(valence.HeldOutPairAccuracy.Value, 3) : (double?)null
            };
        }

        /// <summary>On-disk facts for the moods file, its .mbxs sidecar and the store file;
        /// null when no moods path is resolved or anything fails.</summary>
        private object BuildCatalogFileDiagnostic()
        {
            // Any exception while building the block makes the whole block null rather than
            // failing the status request.
            try
            {
                // Without a resolved moods path there is nothing on disk to describe, so the block
                // is null.
                var moodsPath = _settings?.ResolvedMoodsFilePath;
                if (string.IsNullOrEmpty(moodsPath)) return null;
                // The sidecar lives beside the moods file with its extension swapped, so
                // "mbxmoods.json" maps to "mbxmoods.mbxs".
                var sidecarPath = System.IO.Path.ChangeExtension(moodsPath, ".mbxs");
                // Each file is described by StatFile; the store entry is null when the cache has
                // no store path.
                return new
                {
                    moods = StatFile(moodsPath),
                    sidecar = StatFile(sidecarPath),
                    store = string.IsNullOrEmpty(_engine.MoodCache?.LastStorePath) ? null : StatFile(_engine.MoodCache.LastStorePath)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the same four fields whether or not the file exists, so clients can read them
        /// without checking the shape.
        /// </summary>
        private static object StatFile(string path)
        {
            try
            {
                // FileInfo does not throw for a missing file; Exists is checked below.
                var info = new System.IO.FileInfo(path);
                // A missing file gives exists false with null size and time.
                if (!info.Exists)
                    return new { path, exists = false, bytes = (long?)null, lastWriteUtc = (string)null };
                // The write time is an invariant ISO 8601 round-trip string in UTC.
                return new { path, exists = true, bytes = (long?)info.Length, lastWriteUtc = info.LastWriteTimeUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture) };
            }
            catch
            {
                // Errors such as a malformed path give the same answer as a missing file.
                return new { path, exists = false, bytes = (long?)null, lastWriteUtc = (string)null };
            }
        }

        /// <summary>
        /// GET /api/autoq/moods - Returns available mood channels.
        /// </summary>
        public void GetMoods(HttpListenerResponse response)
        {
            // Channels come from the engine rather than straight from settings, so the reply shows
            // the channels the engine is using.
            var channels = _engine.GetMoodChannels();
            ResponseHelper.SendSuccess(response, new
            {
                currentMood = _engine.TargetMood?.Name,
                channels = channels.Select(c => new
                {
                    name = c.Name,
                    emoji = c.Emoji,
                    arousal = Math.Round(c.Arousal, 2),
                    valence = Math.Round(c.Valence, 2),
                    genreQuotaExempt = c.GenreQuotaExempt
                })
            });
        }

        /// <summary>
        /// GET /api/autoq/mood-map - Returns mood data for track map visualization.
        /// </summary>
        public void GetMoodMap(HttpListenerResponse response)
        {
            // The map data is built by the engine; ready tells the client whether it is complete.
            var data = _engine.GetMoodMap();
            // Points are sent as positional arrays in the order url, valence, arousal, genre
            // index, mood index, which keeps large libraries compact.
            ResponseHelper.SendSuccess(response, new
            {
                ready = data.Ready,
                libraryCount = data.LibraryCount,
                count = data.Count,
                genres = data.Genres,
                genreCounts = data.GenreCounts,
                moods = data.Moods.Select(m => new { name = m.Name, emoji = m.Emoji }),
                moodCounts = data.MoodCounts,
                points = data.Points.Select(p => new object[] { p.Url, p.Valence, p.Arousal, p.GenreIndex, p.MoodIndex })
            });
        }

        /// <summary>
        /// GET /api/autoq/mood/channel?channel=Euphoria&amp;limit=200 - Returns tracks sorted by mood proximity.
        /// </summary>
        public void BrowseMoodChannel(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The channel name and limit come from the query string.
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            var channelName = query["channel"];
            // A missing channel is a 400 before any lookup.
            if (string.IsNullOrEmpty(channelName))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'channel' query parameter");
                return;
            }

            // Defaults to 200 tracks.
            int limit = 200;
            // Clamped to 1..500.
            if (int.TryParse(query["limit"], out var l)) limit = Math.Max(1, Math.Min(500, l));

            // The name is matched ignoring case, so "euphoria" finds "Euphoria"; the reply uses
            // the channel's own spelling.
            var channels = _engine.GetMoodChannels();
            var channel = channels.Find(c => c.Name.Equals(channelName, StringComparison.OrdinalIgnoreCase));
            // An unknown channel is a 404, unlike a known channel with no tracks, which succeeds
            // with count 0.
            if (channel == null)
            {
                ResponseHelper.SendError(response, 404, "CHANNEL_NOT_FOUND", $"Mood channel '{channelName}' not found");
                return;
            }

            // The engine's cached ranking for this channel.
            var ranked = _engine.GetTracksForChannel(channelName, limit);
            // An empty ranking still succeeds, with an empty track array.
            if (ranked == null || ranked.Count == 0)
            {
                // The reply keeps the same shape as the normal case so clients need no special
                // handling.
                ResponseHelper.SendSuccess(response, new { channel = channel.Name, emoji = channel.Emoji, count = 0, tracks = Array.Empty<object>() });
                return;
            }

            // Enrich with track metadata
            var tracks = ranked
                .Select(r => new { Url = r.Item1, Score = r.Item2, Title = _mbApi.Library_GetFileTag(r.Item1, MetaDataType.TrackTitle) })
                .Where(t => t.Title != null)
                .Select(t => new
                {
                    url = t.Url,
                    title = t.Title,
                    artist = _mbApi.Library_GetFileTag(t.Url, MetaDataType.Artist) ?? "",
                    album = _mbApi.Library_GetFileTag(t.Url, MetaDataType.Album) ?? "",
                    trackNum = _mbApi.Library_GetFileTag(t.Url, MetaDataType.TrackNo) ?? "",
                    score = Math.Round(t.Score, 3)
                })
                .ToList();

            // count is the number after tracks without a title were dropped, so it can be below
            // the ranked count.
            ResponseHelper.SendSuccess(response, new { channel = channel.Name, emoji = channel.Emoji, count = tracks.Count, tracks });
        }

        /// <summary>GET /api/autoq/mood/track?url=X - returns scored mood data for one track, with
        /// metadata, the effective coordinates, a per-feature "contributions" decomposition of each
        /// predicted axis when the trained model can explain it, and the track's edge segments.</summary>
        public void GetTrackMood(HttpListenerRequest request, HttpListenerResponse response)
        {
            // no-store, because the playing track and its mood data change from call to call.
            response.Headers["Cache-Control"] = "no-store";
            // Only url is read from the query.
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            // An absent url falls back to the playing track below.
            var url = query["url"];

            // Default to currently playing if no URL provided
            if (string.IsNullOrEmpty(url))
                url = _mbApi.NowPlaying_GetFileUrl();

            // Still empty means neither a url nor a playing track, answered with 404 NO_TRACK.
            if (string.IsNullOrEmpty(url))
            {
                ResponseHelper.SendError(response, 404, "NO_TRACK", "No track playing");
                return;
            }

            // The engine returns a mutable dictionary, which the steps below extend in place
            // before it is sent.
            var data = _engine.GetTrackMoodData(url);
            if (data == null)
            {
                ResponseHelper.SendError(response, 404, "NO_DATA", "No mood data available for this track");
                return;
            }

            // What the active scoring would give this track; omitted when it refuses.
            var vibeScore = _engine.ScoreTrack(url);
            // double.MinValue marks a refusal, so vibeScore is added only for a real score,
            // rounded to one decimal.
            if (vibeScore > double.MinValue)
                data["vibeScore"] = Math.Round(vibeScore, 1);

            // The resolved URL is always included, which matters when the track was taken from
            // now-playing.
            data["file"] = url;

            // Add metadata
            var album = _mbApi.Library_GetFileTag(url, MetaDataType.Album);
            // Tags are added only when non-empty, so missing tags are left out rather than sent as
            // empty strings.
            if (!string.IsNullOrEmpty(album))
                data["album"] = album;

            // The title follows the same rule as the album: present only when tagged.
            var title = _mbApi.Library_GetFileTag(url, MetaDataType.TrackTitle);
            if (!string.IsNullOrEmpty(title))
                data["title"] = title;

            // The artist follows the same rule.
            var artist = _mbApi.Library_GetFileTag(url, MetaDataType.Artist);
            if (!string.IsNullOrEmpty(artist))
                data["artist"] = artist;

            // MusicBee's genre value, verbatim.
            var genre = _mbApi.Library_GetFileTag(url, MetaDataType.Genre);
            // The genre follows the same rule.
            if (!string.IsNullOrEmpty(genre))
                data["genre"] = genre;

            // Runs after the tags so the effective coordinates are added to the same payload;
            // missing coordinates become 0.5 there.
            AddEffectiveVa(data);

            // Additive: absent for unscanned/unknown tracks or when the model refuses.
            AddContributions(data, url);

            // Edge segments are best-effort; a failure leaves them out.
            try { data["edges"] = Core.Edges.EdgeSegments.ToPayload(_engine.EdgeSegmentsFor(url)); }
            catch (Exception e) { _logger.Debug("track-mood edges unavailable: {Message}", e.Message); }

            // The payload is whatever the steps above built; only the core mood data from the
            // engine is guaranteed to be present.
            ResponseHelper.SendSuccess(response, data);
        }

        /// <summary>Fold the predicted-basis per-feature decomposition of both axes into a
        /// /api/track-mood payload as a "contributions" key. Best-effort: any failure
        /// (no cache entry, model fault, refusal) leaves the payload untouched.</summary>
        private void AddContributions(Dictionary<string, object> data, string trackUrl)
        {
            // Quietly does nothing without a payload or a URL.
            if (data == null || string.IsNullOrEmpty(trackUrl)) return;

            // Defaults to using the trained model when settings are missing.
            var useTrained = _settings?.AutoQ?.UseTrainedModel ?? true;
            // No contributions when the model is off or cannot predict.
            if (!useTrained || !MoodModelLoader.CanPredict(_settings)) return;

            try
            {
                // May be null, in which case there is nothing to explain.
                var cache = _engine.MoodCache;
                if (cache == null) return;
                // Lookup by URL; null means the track was never scanned or is gone.
                var entry = cache.LookupMoodCacheWithFingerprint(trackUrl);
                if (entry == null) return; // never scanned / vanished
                // Runs on the entry before Explain, so Explain receives the entry as that call
                // left it.
                cache.EnsureWideFeatures(entry);

                // null here means the model refused to explain this entry.
                var explanation = MoodModelLoader.Explain(entry);
                if (explanation == null) return; // verdict refused

                // Both axes go under one "contributions" key; an axis with no explanation is null.
                data["contributions"] = new Dictionary<string, object>
                {
                    ["valence"] = AxisContribution(explanation.Valence),
                    ["arousal"] = AxisContribution(explanation.Arousal)
                };
            }
            catch (Exception ex)
            {
                // Failures are logged per URL, and the payload keeps everything added before this
                // call.
                _logger.Warn("track-mood contributions failed for {Url}: {Error}", trackUrl, ex.Message);
            }
        }

        private static Dictionary<string, object> AxisContribution(MoodModelLoader.AxisExplanation ax)
        {
            // A missing axis explanation yields null rather than an empty object.
            if (ax == null) return null;
            // Numbers are rounded to six decimals; a feature value that is null stays null instead
            // of being rounded.
            return new Dictionary<string, object>
            {
                ["head"] = ax.Head,
                ["intercept"] = Math.Round(ax.Intercept, 6),
                ["raw"] = Math.Round(ax.Raw, 6),
                ["center"] = Math.Round(ax.Center, 6),
                ["stretch"] = Math.Round(ax.Stretch, 6),
                ["map"] = ax.Map,
                ["zBound"] = ax.ZBound,
                ["output"] = Math.Round(ax.Output, 6),
                ["audioPush"] = Math.Round(ax.AudioPush, 6),
                ["smfmPush"] = Math.Round(ax.SmfmPush, 6),
                ["features"] = ax.Features.Select(f => new Dictionary<string, object>
                {
                    ["name"] = f.Name,
                    ["value"] = f.Value.HasValue ? (object)Math.Round(f.Value.Value, 6) : null,
                    ["imputed"] = f.Imputed,
                    ["used"] = Math.Round(f.Used, 6),
                    ["z"] = Math.Round(f.Z, 6),
                    ["coef"] = Math.Round(f.Coef, 6),
                    ["push"] = Math.Round(f.Push, 6)
                }).ToList()
            };
        }

        /// <summary>
        /// GET /api/autoq/mood/by-hash/{hash} - raw per-track mood read keyed by the audio
        /// stream SHA-256. Missing hash → 400; unknown hash → 404.
        /// </summary>
        public void GetTrackMoodByHash(string hash, HttpListenerRequest request, HttpListenerResponse response)
        {
            // An empty path segment is a 400.
            if (string.IsNullOrEmpty(hash))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing hash");
                return;
            }

            // The lookup is by audio stream hash, not by URL.
            var data = _engine.GetTrackMoodDataByHash(hash);
            // An unknown hash is a 404 NO_DATA.
            if (data == null)
            {
                ResponseHelper.SendError(response, 404, "NO_DATA", "No mood entry indexed by that hash (audioStreamSha256)");
                return;
            }

            // Sent as the engine returns it, without the tag and coordinate enrichment
            // GetTrackMood adds.
            ResponseHelper.SendSuccess(response, data);
        }

        /// <summary>
        /// POST /api/autoq/mood - Sets the target mood channel.
        /// Body: { "channel": "Euphoria" }
        /// </summary>
        public void SetMood(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Setting the mood affects the queue, so the full gate chain runs.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            // Party mode: only host can set mood
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A missing body, missing key or JSON null all give a null name.
                var channelName = body?.ContainsKey("channel") == true ? body["channel"]?.ToString() : null;

                // An empty name turns mood mode off rather than being refused.
                if (string.IsNullOrEmpty(channelName))
                {
                    // SetMood(null) clears the target mood; the reply reports the engine mode
                    // afterwards.
                    _engine.SetMood(null);
                    ResponseHelper.SendSuccess(response, new
                    {
                        message = "Mood mode disabled",
                        mode = _engine.Mode.ToString().ToLowerInvariant()
                    });
                    return;
                }

                // The lookup happens inside SetMood; the result is read back from TargetMood
                // below.
                _engine.SetMood(channelName);

                // A null TargetMood after the set means the name matched no channel.
                if (_engine.TargetMood != null)
                {
                    _logger.Info("Mood set to: {Mood}", _engine.TargetMood.Name);
                    ResponseHelper.SendSuccess(response, new
                    {
                        message = $"Mood set to {_engine.TargetMood.Name}",
                        mode = _engine.Mode.ToString().ToLowerInvariant(),
                        targetMood = new
                        {
                            name = _engine.TargetMood.Name,
                            emoji = _engine.TargetMood.Emoji,
                            arousal = _engine.TargetMood.Arousal,
                            valence = _engine.TargetMood.Valence
                        }
                    });
                }
                else
                {
                    // Unknown names answer 404 MOOD_NOT_FOUND.
                    ResponseHelper.SendError(response, 404, "MOOD_NOT_FOUND", $"Mood channel '{channelName}' not found");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and answered with 400 and the exception message.
                _logger.Warn(ex, "SetMood failed");
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// GET /api/autoq/reactions - Returns recent reaction history.
        /// Nickname is omitted when party mode is not active.
        /// </summary>
        public void GetReactions(HttpListenerRequest request, HttpListenerResponse response)
        {
            // no-store keeps the reaction feed live.
            response.Headers["Cache-Control"] = "no-store";
            // Read once so every entry in this reply follows the same nickname rule.
            var partyActive = _partyState?.IsActive == true;
            var qs = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            // Optional; null asks the engine for reactions across all tracks.
            var trackUrl = qs["trackUrl"];
            // Defaults to 100 entries.
            int limit = 100;
            // Clamped to 1..500.
            if (int.TryParse(qs["limit"], out var l)) limit = Math.Max(1, Math.Min(500, l));

            // Returns an array, so count uses Length.
            var reactions = _engine.GetReactions(trackUrl, limit);
            // Each reaction triggers two tag lookups; missing tags become empty strings, and
            // nicknames are null outside a party.
            ResponseHelper.SendSuccess(response, new
            {
                count = reactions.Length,
                trackUrl,
                reactions = reactions.Select(r => new
                {
                    emoji = r.Emoji,
                    type = r.Type.ToString().ToLowerInvariant(),
                    trackUrl = r.TrackUrl,
                    title = _mbApi.Library_GetFileTag(r.TrackUrl, MetaDataType.TrackTitle) ?? "",
                    artist = _mbApi.Library_GetFileTag(r.TrackUrl, MetaDataType.Artist) ?? "",
                    nickname = partyActive ? r.Nickname : null,
                    timestamp = r.Timestamp.ToString("o")
                })
            });
        }

        /// <summary>POST /api/autoq/mood/retag - writes mood tags across the library.
        /// Replies with the number of tags written and the duration; a run already in
        /// progress is answered with code "in-progress", and a run the engine declined
        /// carries its note.</summary>
        public void RetagMoods(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Retagging writes library tags, so read-only API mode is refused first.
            if (!IsWritable(request, response)) return;
            // A separate switch blocks tag writes even when the API itself is writable.
            if (_settings?.IsLibraryTagsReadOnly == true)
            {
                ResponseHelper.SendError(response, 403, "READ_ONLY", "Library tag writes are disabled by access control settings");
                return;
            }
            // During a party only the host may retag.
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            try
            {
                // -1 is the engine's sign that a run is already in progress; otherwise rc is the
                // number of tags written.
                var rc = _engine.RetagAllMoods("REST", out var durationMs, out var rejectNote);
                // A busy run answers success with code "in-progress" rather than an error, so
                // clients can simply poll.
                if (rc == -1)
                {
                    // A run is already in flight; nothing was written.
                    ResponseHelper.SendSuccess(response, new { tagsWritten = 0, durationMs = 0L, code = "in-progress" });
                    return;
                }
                // A declined run still succeeds and carries the engine's note next to the count.
                if (rejectNote != null)
                {
                    ResponseHelper.SendSuccess(response, new { tagsWritten = rc, durationMs, note = rejectNote });
                    return;
                }
                ResponseHelper.SendSuccess(response, new { tagsWritten = rc, durationMs });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RetagMoods failed");
                // Failures answer 500 RETAG_FAILED, and the exception is passed on to SendError.
                ResponseHelper.SendError(response, 500, "RETAG_FAILED", ex.Message, ex);
            }
        }

        /// <summary>POST /api/autoq/mood/clear-tags - removes the ZalreRio.* mood tag block.
        /// Replies with the number of tags cleared and the duration; a run already in
        /// progress is answered with code "in-progress".</summary>
        public void ClearMoodTags(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Clearing also writes library tags, so it uses the same two write checks as retag.
            if (!IsWritable(request, response)) return;
            if (_settings?.IsLibraryTagsReadOnly == true)
            {
                ResponseHelper.SendError(response, 403, "READ_ONLY", "Library tag writes are disabled by access control settings");
                return;
            }
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            try
            {
                // -1 again means a run is already in progress.
                var rc = _engine.ClearAllMoodTags("REST", out var durationMs);
                if (rc == -1)
                {
                    // A run is already in flight; nothing was cleared.
                    ResponseHelper.SendSuccess(response, new { tagsCleared = 0, durationMs = 0L, code = "in-progress" });
                    return;
                }
                // rc is the number of tags cleared.
                ResponseHelper.SendSuccess(response, new { tagsCleared = rc, durationMs });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ClearMoodTags failed");
                // Failures answer 500 CLEAR_FAILED with the exception passed on.
                ResponseHelper.SendError(response, 500, "CLEAR_FAILED", ex.Message, ex);
            }
        }

        /// <summary>GET /api/autoq/mood/bulk-progress - progress of a running retag/clear.</summary>
        public void MoodTagProgress(HttpListenerRequest request, HttpListenerResponse response)
        {
            // One tuple read gives a consistent snapshot of the running operation.
            var (active, currentOp, progressCount, totalCount, ticksApplied) = _engine.GetMoodBulkProgress();
            ResponseHelper.SendSuccess(response, new
            {
                active,
                op = currentOp,
                progress = progressCount,
                total = totalCount,
                ticksApplied
            });
        }

        /// <summary>POST /api/autoq/mood/reload - force-reload the shared moods file.</summary>
        public void ReloadMoods(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Reload changes the engine's cache, so read-only mode is refused.
            if (!IsWritable(request, response)) return;

            // During a party only the host may reload.
            if (_partyState?.IsActive == true && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            try
            {
                // Re-resolve the path in case the data dir moved.
                var newPath = _mbApi.Setting_GetPersistentStoragePath();
                // An empty path leaves the previously resolved moods path as it is.
                if (!string.IsNullOrEmpty(newPath))
                    _settings.ResolveMoodsPath(newPath);

                // The path is re-resolved before the cache is invalidated, so the path and
                // existence check below describe the location resolved in this same call.
                _engine.InvalidateMoodCache();

                // May still be null when no moods file is configured.
                var resolvedPath = _settings.ResolvedMoodsFilePath;
                // Whether a file exists at the resolved path, not whether anything was loaded.
                var fileExists = !string.IsNullOrEmpty(resolvedPath) && System.IO.File.Exists(resolvedPath);

                // Counts are read after the invalidation, so they show the state after the reload.
                var (total, full, fallback) = _engine.GetCacheStats();

                // fileExists is about the resolved path, not about whether anything was
                // loaded: after a reload the cache reflects what's at that path — empty
                // when the file is missing.
                ResponseHelper.SendSuccess(response, new
                {
                    reloaded = true,
                    moodsFilePath = resolvedPath,
                    moodsFileExists = fileExists,
                    cacheSize = total,
                    fullMoodData = full,
                    fallbackData = fallback,
                    message = fileExists
                        ? $"Mood cache reloaded: {total} tracks ({full} Essentia, {fallback} fallback)"
                        : $"Mood cache cleared — moods file not found at {resolvedPath ?? "(not configured)"}"
                });
            }
            catch (Exception ex)
            {
                // Failures answer 500 RELOAD_FAILED with the exception passed on.
                _logger.Warn(ex, "ReloadMoods failed");
                ResponseHelper.SendError(response, 500, "RELOAD_FAILED", ex.Message, ex);
            }
        }

        /// <summary>GET /api/autoq/mood/file - download the current moods JSON for backup.</summary>
        public void GetMoodsFile(HttpListenerRequest request, HttpListenerResponse response)
        {
            // With export disabled or no settings, the reply is a generic 404.
            if (_settings == null || _settings.MoodExportDisabled)
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "Resource not found.");
                return;
            }
            // IOException is caught apart from other errors below, so a locked or vanished file is
            // answered as busy.
            try
            {
                // Same fresh-resolve as /api/autoq/mood/reload — export should always reflect current location.
                var newPath = _mbApi.Setting_GetPersistentStoragePath();
                // An empty storage path keeps the earlier resolved path.
                if (!string.IsNullOrEmpty(newPath))
                    _settings.ResolveMoodsPath(newPath);

                // The path is checked for existence before the file is opened.
                var path = _settings.ResolvedMoodsFilePath;
                // A missing path or file answers 404 MOODS_FILE_NOT_FOUND with the path it looked
                // at.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    ResponseHelper.SendError(response, 404, "MOODS_FILE_NOT_FOUND", $"No mbxmoods.json resolved at {path ?? "(not configured)"}");
                    return;
                }

                // ReadWrite sharing: the file may be rewritten while it is being served.
                using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 81920, false);
                // Size and write time come from the file system after the stream is opened.
                var fileInfo = new System.IO.FileInfo(path);
                // A weak ETag built from length and write ticks, such as W/"52431-N" where N is
                // the tick count, so any rewrite that changes size or time changes the tag.
                var etag = "W/\"" + fileInfo.Length + "-" + fileInfo.LastWriteTimeUtc.Ticks + "\"";

                // The export generation comes from the head of the same stream about to be
                // served; a torn head serves the bytes with no export generation claim.
                var head = MoodCache.TryReadCatalogHead(stream, path);
                // Rewound after the head read so the full file is served from its first byte.
                stream.Position = 0;
                // A head with no origin gives no export generation, and the export header is then
                // left out.
                long? exportGeneration = head.HasOrigin ? head.Generation : (long?)null;
                // Item6 is the same published field passed as latestGeneration to the store block
                // in GetMoodCacheStatus.
                long? storeGeneration = _engine.MoodCache?.GetPublishedStatus().Item6;
                // Written before the conditional check, so a 304 reply also carries the generation
                // headers.
                WriteExportHeaders(response, exportGeneration, storeGeneration);
                // Logs both generations for troubleshooting stale exports.
                _logger.Debug("GetMoodsFile: export generation {Export}, store generation {Store}", exportGeneration, storeGeneration);

                // Only an exact ordinal match of the whole header counts; a list of tags or "*"
                // does not match.
                var ifNoneMatch = request.Headers["If-None-Match"];
                if (!string.IsNullOrEmpty(ifNoneMatch) &&
                    string.Equals(ifNoneMatch, etag, StringComparison.Ordinal))
                {
                    // 304 without a body; the stream is disposed when the method returns.
                    response.StatusCode = 304;
                    return;
                }

                // Sent as a JSON attachment named mbxmoods.json so browsers save it as a file.
                response.ContentType = "application/json; charset=utf-8";
                // The length comes from the open stream, which is the size actually served.
                response.ContentLength64 = stream.Length;
                response.Headers["Content-Disposition"] = "attachment; filename=\"mbxmoods.json\"";
                response.Headers["Last-Modified"] = fileInfo.LastWriteTimeUtc.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                response.Headers["ETag"] = etag;
                // no-cache lets clients keep a copy but revalidate each time using the ETag.
                response.Headers["Cache-Control"] = "no-cache";

                // Copies the file to the response in 81920-byte blocks.
                ClientRequestActivity.CopyTo(stream, response, 81920);
            }
            catch (System.IO.IOException ioEx)
            {
                // IOException also covers a file that disappears after the existence check, since
                // FileNotFoundException derives from it; both answer 503 MOODS_FILE_BUSY.
                _logger.Warn(ioEx, "GetMoodsFile busy");
                ResponseHelper.SendError(response, 503, "MOODS_FILE_BUSY", ioEx.Message, ioEx);
            }
            catch (Exception ex)
            {
                // Any other failure answers 500 MOODS_FILE_FAILED.
                _logger.Warn(ex, "GetMoodsFile failed");
                ResponseHelper.SendError(response, 500, "MOODS_FILE_FAILED", ex.Message, ex);
            }
        }

        /// <summary>Export response header pair.
        /// X-ZalreRio-Export-Generation: the generation in the served file's own head.
        /// X-ZalreRio-Store-Generation: the published store generation.
        /// X-ZalreRio-Export-Stale: export &lt; store, only when both are known.
        /// A missing or torn head omits the export header rather than guessing.</summary>
        internal static void WriteExportHeaders(HttpListenerResponse response, long? exportGeneration, long? storeGeneration)
        {
            // Each header is written only when its value is known, in invariant digits.
            if (exportGeneration != null)
                response.Headers["X-ZalreRio-Export-Generation"] = exportGeneration.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (storeGeneration != null)
                response.Headers["X-ZalreRio-Store-Generation"] = storeGeneration.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: export 7 and store 9 give Export-Stale "true", and 9 and 9 give "false";
            // with either value unknown, no stale header is written.
            if (exportGeneration != null && storeGeneration != null)
                response.Headers["X-ZalreRio-Export-Stale"] = exportGeneration.Value < storeGeneration.Value ? "true" : "false";
        }

        /// <summary>
        /// GET /api/autoq/stats - Get reaction statistics.
        /// Guest names are omitted when party mode is not active.
        /// </summary>
        public void GetStats(HttpListenerRequest request, HttpListenerResponse response)
        {
            // no-store keeps the stats current.
            response.Headers["Cache-Control"] = "no-store";
            // Read once so every guest in this reply follows the same nickname rule.
            bool partyActive = _partyState?.IsActive == true;
            // Guest stats are held in a dictionary; only its values are used.
            var guestStats = _engine.GetGuestStats();
            // At most ten top tracks.
            var topTracks = _engine.GetTopTracks(10);

            // Each top track costs two tag lookups; guests are sorted by total reactions, highest
            // first.
            ResponseHelper.SendSuccess(response, new
            {
                totalReactions = _engine.TotalReactionCount,
                topTracks = topTracks.Select(t =>
                {
                    var title = _mbApi.Library_GetFileTag(t.Url, MetaDataType.TrackTitle) ?? "";
                    var artist = _mbApi.Library_GetFileTag(t.Url, MetaDataType.Artist) ?? "";
                    return new
                    {
                        url = t.Url,
                        title,
                        artist,
                        reactionCount = t.Count
                    };
                }).ToList(),
                guests = guestStats.Values
                    .OrderByDescending(g => g.TotalReactions)
                    .Select(g => new
                    {
                        nickname = partyActive ? g.Nickname : null,
                        totalReactions = g.TotalReactions,
                        fire = g.FireCount,
                        heart = g.HeartCount,
                        like = g.LikeCount,
                        dislike = g.DislikeCount,
                        ban = g.BanCount
                    })
            });
        }

        /// <summary>GET /api/autoq/settings - Get current AutoQ configuration.</summary>
        public void GetAutoQSettings(HttpListenerResponse response)
        {
            // Missing settings or blocks are replaced by new default objects, so the reply always
            // has every field.
            var autoQ = _settings?.AutoQ ?? new AutoQSettings();
            // Defaults are used only for this reply and are not stored.
            var weights = autoQ.ScoringWeights ?? new ScoringWeights();
            var reactions = autoQ.ReactionScores ?? new ReactionScores();
            var influence = autoQ.InfluenceScores ?? new InfluenceScores();
            // The estimation block is echoed in full so a client can round-trip it through the
            // update endpoint.
            var estimation = autoQ.Estimation ?? new EstimationSettings();

            // The effective continuity weights come from the engine; all other values are the
            // stored settings.
            ResponseHelper.SendSuccess(response, new
            {
                autoQEnabled = autoQ.Enabled,
                writeMoodTags = autoQ.WriteMoodTags,
                moodTagField = autoQ.MoodTagField,
                moodTagFieldName = autoQ.MoodTagFieldName,
                moodTagMultiValue = autoQ.MoodTagMultiValue,
                moodTagIncludeEmojis = autoQ.MoodTagIncludeEmojis,
                queueThreshold = autoQ.QueueThreshold,
                batchSize = autoQ.BatchSize,
                maxTrackLengthSeconds = autoQ.MaxTrackLengthSeconds,
                excludeSpeechTracks = autoQ.ExcludeSpeechTracks,
                serveRatedTracks = autoQ.ServeRatedTracks,
                disableEdgeTransitions = autoQ.DisableEdgeTransitions,
                edgeKeyMode = autoQ.EdgeKeyMode,
                useTrainedModel = autoQ.UseTrainedModel,
                filter = autoQ.Filter ?? "",
                vibeListSize = autoQ.VibeListSize,
                genreQuota = autoQ.GenreQuota,
                artistQuota = autoQ.ArtistQuota,
                funnelReach01 = autoQ.FunnelReach01,
                glideTightness = autoQ.GlideTightness,
                continuityKeyWeight = autoQ.ContinuityKeyWeight,
                continuityPreferKeyCompatible = autoQ.ContinuityPreferKeyCompatible,
                continuityHarmonicTextureWeight = autoQ.ContinuityHarmonicTextureWeight,
                continuityDynamicsWeight = autoQ.ContinuityDynamicsWeight,
                continuityLevelStepWeight = autoQ.ContinuityLevelStepWeight,
                continuityHarmonicTextureAuto = autoQ.ContinuityHarmonicTextureAuto,
                continuityDynamicsAuto = autoQ.ContinuityDynamicsAuto,
                effectiveContinuityHarmonicTextureWeight = Math.Round(_engine.EffectiveHarmonicTextureWeight, 4),
                effectiveContinuityDynamicsWeight = Math.Round(_engine.EffectiveDynamicsWeight, 4),
                slideEvery = autoQ.SlideEvery,
                slideReach = autoQ.SlideReach,
                moodMatchWeight = autoQ.MoodMatchWeight,
                recencyDecayLambda = autoQ.RecencyDecayLambda,
                recencyPenaltyDecay = autoQ.RecencyPenaltyDecay,
                minReplayMinutes = autoQ.MinReplayMinutes,
                minSessionEntropy = autoQ.MinSessionEntropy,
                diversityWindowSize = autoQ.DiversityWindowSize,
                sendMode = autoQ.SendMode,
                sendRefreshWeight = autoQ.SendRefreshWeight,
                sendWaypointCap = autoQ.SendWaypointCap,
                sendQueueCap = autoQ.SendQueueCap,
                sendBoostStrength = autoQ.SendBoostStrength,
                sendIdleStart = autoQ.SendIdleStart,
                sendMaxSeeds = autoQ.SendMaxSeeds,
                sendMagnetPolicy = autoQ.SendMagnetPolicy,
                sendWaypointOverflow = autoQ.SendWaypointOverflow,
                sendQueuePlacement = autoQ.SendQueuePlacement,
                sendRefill = autoQ.SendRefill,
                scoringWeights = new
                {
                    featureSimilarity = weights.FeatureSimilarity,
                    trackSentiment = weights.TrackSentiment,
                    artistSentiment = weights.ArtistSentiment,
                    recencyPenalty = weights.RecencyPenalty,
                    diversityPenalty = weights.DiversityPenalty,
                    explorationBonus = weights.ExplorationBonus,
                    influenceWeight = weights.InfluenceWeight
                },
                reactionScores = new
                {
                    fire = reactions.Fire,
                    heart = reactions.Heart,
                    like = reactions.Like,
                    dislike = reactions.Dislike,
                    ban = reactions.Ban
                },
                influenceScores = new
                {
                    positiveArtist = influence.PositiveArtist,
                    positiveGenre = influence.PositiveGenre,
                    negativeArtist = influence.NegativeArtist,
                    negativeGenre = influence.NegativeGenre
                },
                moodChannels = autoQ.GetMoodChannels().Select(c => new { name = c.Name, emoji = c.Emoji, arousal = Math.Round(c.Arousal, 2), valence = Math.Round(c.Valence, 2), genreQuotaExempt = c.GenreQuotaExempt }),
                // Echo ALL estimation fields; every key below is one UpdateAutoQSettings writes.
                estimation = new
                {
                    usePercentileNormalization = estimation.UsePercentileNormalization,
                    moodMatchMinSimilarity = estimation.MoodMatchMinSimilarity,
                    moodComboMaxResults = estimation.MoodComboMaxResults,
                    moodComboMinScore = estimation.MoodComboMinScore,
                    bpmMin = estimation.BpmMin,
                    bpmMax = estimation.BpmMax,
                    ratingScale = estimation.RatingScale,
                    yearMin = estimation.YearMin,
                    yearMax = estimation.YearMax,
                    playCountLogDivisor = estimation.PlayCountLogDivisor,
                    useGenreAdjustment = estimation.UseGenreAdjustment,
                    confidenceEssentiaBase = estimation.ConfidenceEssentiaBase,
                    confidenceFallbackGenre = estimation.ConfidenceFallbackGenre,
                    confidenceFallbackNone = estimation.ConfidenceFallbackNone,
                    confidenceMinForTag = estimation.ConfidenceMinForTag,
                    valenceWeightMode = estimation.ValenceWeightMode,
                    valenceWeightCentroid = estimation.ValenceWeightCentroid,
                    valenceWeightDance = estimation.ValenceWeightDance,
                    valenceWeightFlatness = estimation.ValenceWeightFlatness,
                    valenceWeightDissonance = estimation.ValenceWeightDissonance,
                    valenceWeightPitchSalience = estimation.ValenceWeightPitchSalience,
                    valenceWeightChords = estimation.ValenceWeightChords,
                    valenceWeightMfcc = estimation.ValenceWeightMfcc,
                    valenceWeightSpectralSkewness = estimation.ValenceWeightSpectralSkewness,
                    valenceWeightChordsStrength = estimation.ValenceWeightChordsStrength,
                    valenceWeightHpcpEntropy = estimation.ValenceWeightHpcpEntropy,
                    valenceWeightHpcpCrest = estimation.ValenceWeightHpcpCrest,
                    valenceWeightHfc = estimation.ValenceWeightHfc,
                    valenceWeightSpectralEntropy = estimation.ValenceWeightSpectralEntropy,
                    arousalWeightBpm = estimation.ArousalWeightBpm,
                    arousalWeightLoudness = estimation.ArousalWeightLoudness,
                    arousalWeightFlux = estimation.ArousalWeightFlux,
                    arousalWeightCentroid = estimation.ArousalWeightCentroid,
                    arousalWeightDance = estimation.ArousalWeightDance,
                    arousalWeightOnsetRate = estimation.ArousalWeightOnsetRate,
                    arousalWeightZcr = estimation.ArousalWeightZcr,
                    arousalWeightRms = estimation.ArousalWeightRms,
                    arousalWeightDynamicRange = estimation.ArousalWeightDynamicRange,
                    arousalWeightComplexity = estimation.ArousalWeightComplexity,
                    arousalWeightHfc = estimation.ArousalWeightHfc,
                    arousalWeightBeatsLoudness = estimation.ArousalWeightBeatsLoudness,
                    centroidMin = estimation.CentroidMin,
                    centroidMax = estimation.CentroidMax,
                    loudnessMin = estimation.LoudnessMin,
                    loudnessMax = estimation.LoudnessMax,
                    onsetRateMax = estimation.OnsetRateMax,
                    zcrMax = estimation.ZcrMax,
                    rmsMax = estimation.RmsMax,
                    chordsRateMax = estimation.ChordsRateMax,
                    mfccMin = estimation.MfccMin,
                    mfccMax = estimation.MfccMax,
                    modeScoreMajor = estimation.ModeScoreMajor,
                    modeScoreMinor = estimation.ModeScoreMinor,
                    valenceIntercept = estimation.ValenceIntercept,
                    arousalIntercept = estimation.ArousalIntercept
                },
                genreProfiles = estimation.GenreProfiles != null
                    ? (object)estimation.GenreProfiles
                    : new { isDefaults = true, count = AutoQEngine.GetDefaultGenreProfiles().Count }
            });
        }

        /// <summary>POST /api/autoq/settings - Update AutoQ configuration.</summary>
        public void UpdateAutoQSettings(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Settings changes need a writable API.
            if (!IsWritable(request, response)) return;
            // Native queue access is also required, though the party-host check is not.
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;

            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A missing body is a 400; an empty object passes and results in "No changes
                // made."
                if (body == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body");
                    return;
                }

                // edgeKeyMode is checked before any change, so an invalid value rejects the whole
                // request with nothing applied.
                string edgeKeyMode = null;
                if (body.ContainsKey("edgeKeyMode"))
                {
                    // Trimmed and lower-cased, so " Strict " is accepted as "strict".
                    edgeKeyMode = (body["edgeKeyMode"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    if (edgeKeyMode != "strict" && edgeKeyMode != "blended")
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "edgeKeyMode must be strict or blended");
                        return;
                    }
                }

                // Passed to Mutate along with the edit callback.
                var storagePath = _mbApi.Setting_GetPersistentStoragePath();
                // Captured before the change so a changed resolved path can be detected
                // afterwards.
                var oldMoodsPath = _settings.ResolvedMoodsFilePath;
                // Records the names of the applied fields; the retag, invalidation and reply logic
                // below all work from this list.
                var updated = new List<string>();
                // Every edit below runs inside this one callback on the settings object passed to
                // it as _s.
                _settings.Mutate(storagePath, _s =>
                {
                    // A missing AutoQ block is created so the edits below have somewhere to go.
                    var aq = _s.AutoQ ?? (_s.AutoQ = new AutoQSettings());

                    // Booleans are applied with no range check.
                    if (body.ContainsKey("enabled")) { aq.Enabled = ToBool(body["enabled"]); updated.Add("enabled"); }
                    // Numeric fields are checked against a range; a value outside it is skipped
                    // silently and left out of updated, so queueThreshold 60 leaves the old value.
                    if (body.ContainsKey("queueThreshold"))
                    {
                        var val = ToInt32(body["queueThreshold"]);
                        // Accepted range is 1..50.
                        if (val >= 1 && val <= 50) { aq.QueueThreshold = val; updated.Add("queueThreshold"); }
                    }
                    if (body.ContainsKey("batchSize"))
                    {
                        var val = ToInt32(body["batchSize"]);
                        // Accepted range is 1..50.
                        if (val >= 1 && val <= 50) { aq.BatchSize = val; updated.Add("batchSize"); }
                    }
                    if (body.ContainsKey("vibeListSize"))
                    {
                        var val = ToInt32(body["vibeListSize"]);
                        // Accepted range is 10..1000.
                        if (val >= 10 && val <= 1000) { aq.VibeListSize = val; updated.Add("vibeListSize"); }
                    }
                    if (body.ContainsKey("genreQuota"))
                    {
                        var val = ToInt32(body["genreQuota"]);
                        // 0..20 is accepted.
                        if (val >= 0 && val <= 20) { aq.GenreQuota = val; updated.Add("genreQuota"); }
                    }
                    if (body.ContainsKey("artistQuota"))
                    {
                        var val = ToInt32(body["artistQuota"]);
                        // 0..50 is accepted.
                        if (val >= 0 && val <= 50) { aq.ArtistQuota = val; updated.Add("artistQuota"); }
                    }
                    if (body.ContainsKey("excludeSpeechTracks")) { aq.ExcludeSpeechTracks = ToBool(body["excludeSpeechTracks"]); updated.Add("excludeSpeechTracks"); }
                    if (body.ContainsKey("serveRatedTracks")) { aq.ServeRatedTracks = ToBool(body["serveRatedTracks"]); updated.Add("serveRatedTracks"); }
                    if (body.ContainsKey("disableEdgeTransitions")) { aq.DisableEdgeTransitions = ToBool(body["disableEdgeTransitions"]); updated.Add("disableEdgeTransitions"); }
                    // Uses the value checked before Mutate.
                    if (edgeKeyMode != null) { aq.EdgeKeyMode = edgeKeyMode; updated.Add("edgeKeyMode"); }
                    if (body.ContainsKey("useTrainedModel")) { aq.UseTrainedModel = ToBool(body["useTrainedModel"]); updated.Add("useTrainedModel"); }
                    if (body.ContainsKey("maxTrackLengthSeconds"))
                    {
                        var val = ToInt32(body["maxTrackLengthSeconds"]);
                        // Any value of zero or more is accepted; there is no upper bound here.
                        if (val >= 0) { aq.MaxTrackLengthSeconds = val; updated.Add("maxTrackLengthSeconds"); }
                    }
                    if (body.ContainsKey("funnelReach01"))
                    {
                        var v = ToDouble(body["funnelReach01"]);
                        // Reach is accepted only in [0,1].
                        if (v >= 0 && v <= 1)
                        {
                            aq.FunnelReach01 = v;
                            updated.Add("funnelReach01");
                        }
                    }
                    if (body.ContainsKey("glideTightness"))
                    {
                        var v = ToDouble(body["glideTightness"]);
                        // Glide is accepted only in [0,1].
                        if (v >= 0 && v <= 1)
                        {
                            aq.GlideTightness = v;
                            updated.Add("glideTightness");
                        }
                    }
                    if (body.ContainsKey("continuityPreferKeyCompatible"))
                    {
                        aq.ContinuityPreferKeyCompatible = ToBool(body["continuityPreferKeyCompatible"]);
                        updated.Add("continuityPreferKeyCompatible");
                    }
                    if (body.ContainsKey("continuityHarmonicTextureAuto"))
                    {
                        aq.ContinuityHarmonicTextureAuto = ToBool(body["continuityHarmonicTextureAuto"]);
                        updated.Add("continuityHarmonicTextureAuto");
                    }
                    if (body.ContainsKey("continuityDynamicsAuto"))
                    {
                        aq.ContinuityDynamicsAuto = ToBool(body["continuityDynamicsAuto"]);
                        updated.Add("continuityDynamicsAuto");
                    }
                    if (body.ContainsKey("continuityKeyWeight"))
                    {
                        // The continuity weights below all use [0,1].
                        var v = ToDouble(body["continuityKeyWeight"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.ContinuityKeyWeight = v;
                            updated.Add("continuityKeyWeight");
                        }
                    }
                    if (body.ContainsKey("continuityHarmonicTextureWeight"))
                    {
                        var v = ToDouble(body["continuityHarmonicTextureWeight"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.ContinuityHarmonicTextureWeight = v;
                            updated.Add("continuityHarmonicTextureWeight");
                        }
                    }
                    if (body.ContainsKey("continuityDynamicsWeight"))
                    {
                        var v = ToDouble(body["continuityDynamicsWeight"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.ContinuityDynamicsWeight = v;
                            updated.Add("continuityDynamicsWeight");
                        }
                    }
                    if (body.ContainsKey("continuityLevelStepWeight"))
                    {
                        var v = ToDouble(body["continuityLevelStepWeight"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.ContinuityLevelStepWeight = v;
                            updated.Add("continuityLevelStepWeight");
                        }
                    }
                    if (body.ContainsKey("slideEvery"))
                    {
                        // slideEvery is an integer in 0..50.
                        var v = ToInt32(body["slideEvery"]);
                        if (v >= 0 && v <= 50) { aq.SlideEvery = v; updated.Add("slideEvery"); }
                    }
                    if (body.ContainsKey("slideReach"))
                    {
                        var v = ToDouble(body["slideReach"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.SlideReach = v;
                            updated.Add("slideReach");
                        }
                    }
                    if (body.ContainsKey("moodMatchWeight"))
                    {
                        var v = ToDouble(body["moodMatchWeight"]);
                        if (v >= 0 && v <= 1)
                        {
                            aq.MoodMatchWeight = v;
                            updated.Add("moodMatchWeight");
                        }
                    }
                    if (body.ContainsKey("recencyDecayLambda"))
                    {
                        var v = ToDouble(body["recencyDecayLambda"]);
                        // Both decay rates accept 0.001..1.0, so zero is refused.
                        if (v >= 0.001 && v <= 1.0) { aq.RecencyDecayLambda = v; updated.Add("recencyDecayLambda"); }
                    }
                    if (body.ContainsKey("recencyPenaltyDecay"))
                    {
                        var v = ToDouble(body["recencyPenaltyDecay"]);
                        if (v >= 0.001 && v <= 1.0) { aq.RecencyPenaltyDecay = v; updated.Add("recencyPenaltyDecay"); }
                    }
                    if (body.ContainsKey("minReplayMinutes"))
                    {
                        var v = ToInt32(body["minReplayMinutes"]);
                        // Up to 1440 minutes.
                        if (v >= 0 && v <= 1440) { aq.MinReplayMinutes = v; updated.Add("minReplayMinutes"); }
                    }
                    if (body.ContainsKey("minSessionEntropy"))
                    {
                        var v = ToDouble(body["minSessionEntropy"]);
                        // Entropy accepts 0..5.
                        if (v >= 0 && v <= 5.0) { aq.MinSessionEntropy = v; updated.Add("minSessionEntropy"); }
                    }
                    if (body.ContainsKey("diversityWindowSize"))
                    {
                        var v = ToInt32(body["diversityWindowSize"]);
                        // The window accepts 1..100.
                        if (v >= 1 && v <= 100) { aq.DiversityWindowSize = v; updated.Add("diversityWindowSize"); }
                    }
                    // The Send blend settings.
                    if (body.ContainsKey("sendMode"))
                    {
                        // Trimmed and lower-cased, then matched against "reuse", "refresh" and
                        // "restart"; anything else is ignored.
                        var v = ((body["sendMode"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        if (v == "reuse" || v == "refresh" || v == "restart") { aq.SendMode = v; updated.Add("sendMode"); }
                    }
                    if (body.ContainsKey("sendRefreshWeight"))
                    {
                        var v = ToDouble(body["sendRefreshWeight"]);
                        if (v >= 0 && v <= 1) { aq.SendRefreshWeight = v; updated.Add("sendRefreshWeight"); }
                    }
                    if (body.ContainsKey("sendWaypointCap"))
                    {
                        var v = ToInt32(body["sendWaypointCap"]);
                        // Waypoint cap 1..4.
                        if (v >= 1 && v <= 4) { aq.SendWaypointCap = v; updated.Add("sendWaypointCap"); }
                    }
                    if (body.ContainsKey("sendQueueCap"))
                    {
                        var v = ToInt32(body["sendQueueCap"]);
                        // Any value of zero or more.
                        if (v >= 0) { aq.SendQueueCap = v; updated.Add("sendQueueCap"); }
                    }
                    if (body.ContainsKey("sendBoostStrength"))
                    {
                        var v = ToDouble(body["sendBoostStrength"]);
                        if (v >= 0 && v <= 1) { aq.SendBoostStrength = v; updated.Add("sendBoostStrength"); }
                    }
                    if (body.ContainsKey("sendIdleStart"))
                    {
                        var v = ((body["sendIdleStart"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        // Only "station" or "tray".
                        if (v == "station" || v == "tray") { aq.SendIdleStart = v; updated.Add("sendIdleStart"); }
                    }
                    // Journey-fill settings.
                    if (body.ContainsKey("sendMaxSeeds"))
                    {
                        // Seeds 3..50.
                        var v = ToInt32(body["sendMaxSeeds"]);
                        if (v >= 3 && v <= 50) { aq.SendMaxSeeds = v; updated.Add("sendMaxSeeds"); }
                    }
                    if (body.ContainsKey("sendMagnetPolicy"))
                    {
                        var v = ((body["sendMagnetPolicy"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        // Each word-valued setting below accepts exactly two lower-cased words;
                        // anything else is ignored.
                        if (v == "keep" || v == "clear") { aq.SendMagnetPolicy = v; updated.Add("sendMagnetPolicy"); }
                    }
                    if (body.ContainsKey("sendWaypointOverflow"))
                    {
                        var v = ((body["sendWaypointOverflow"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        if (v == "queue" || v == "drop") { aq.SendWaypointOverflow = v; updated.Add("sendWaypointOverflow"); }
                    }
                    if (body.ContainsKey("sendQueuePlacement"))
                    {
                        var v = ((body["sendQueuePlacement"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        if (v == "next" || v == "end") { aq.SendQueuePlacement = v; updated.Add("sendQueuePlacement"); }
                    }
                    if (body.ContainsKey("sendRefill"))
                    {
                        var v = ((body["sendRefill"]?.ToString() ?? "") ?? "").Trim().ToLowerInvariant();
                        if (v == "keep" || v == "replace") { aq.SendRefill = v; updated.Add("sendRefill"); }
                    }

                    if (body.ContainsKey("moodChannels"))
                    {
                        // Authoritative replace: send null to restore built-ins, or an array to define.
                        var raw = body["moodChannels"];
                        // An explicit null restores the built-in channels.
                        if (raw == null)
                        {
                            aq.MoodChannels = null;
                            updated.Add("moodChannels (reset to defaults)");
                        }
                        else if (raw is System.Text.Json.JsonElement mEl && mEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            // Only entries that are JSON objects with a non-blank name are kept.
                            var parsed = new List<MoodChannel>();
                            foreach (var item in mEl.EnumerateArray())
                            {
                                if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                                    var emoji = item.TryGetProperty("emoji", out var e) ? (e.GetString() ?? "") : "";
                                    // Missing arousal or valence defaults to 0.5.
                                    var ar = item.TryGetProperty("arousal", out var a) ? a.GetDouble() : 0.5;
                                    var vl = item.TryGetProperty("valence", out var v) ? v.GetDouble() : 0.5;
                                    // Only a JSON true sets the exemption; a string "true" or a
                                    // number leaves it false.
                                    var exempt = item.TryGetProperty("genreQuotaExempt", out var ex)
                                        && (ex.ValueKind == System.Text.Json.JsonValueKind.True
                                            || ex.ValueKind == System.Text.Json.JsonValueKind.False)
                                        && ex.GetBoolean();
                                    if (!string.IsNullOrWhiteSpace(name))
                                    {
                                        // Example: {name:" Calm ", arousal:1.4} becomes the
                                        // channel "Calm" with arousal 1.0 and valence 0.5.
                                        ar = Math.Max(0, Math.Min(1, ar));
                                        vl = Math.Max(0, Math.Min(1, vl));
                                        parsed.Add(new MoodChannel(name.Trim(), emoji.Trim(), ar, vl) { GenreQuotaExempt = exempt });
                                    }
                                }
                            }
                            // An array that yields no valid channels changes nothing and is not
                            // recorded.
                            if (parsed.Count > 0)
                            {
                                aq.MoodChannels = parsed;
                                updated.Add($"moodChannels ({parsed.Count} channels)");
                            }
                        }
                    }

                    if (body.ContainsKey("scoringWeights"))
                    {
                        // Created if missing, even when the value is not an object.
                        var w = aq.ScoringWeights ?? (aq.ScoringWeights = new ScoringWeights());
                        // Accepts either the dictionary or the JsonElement object shape.
                        var wObj = ToDict(body["scoringWeights"]);
                        if (wObj != null)
                        {
                            // Scoring weights need only be zero or more; there is no upper bound.
                            if (wObj.ContainsKey("featureSimilarity")) { var v = ToDouble(wObj["featureSimilarity"]); if (v >= 0) { w.FeatureSimilarity = v; updated.Add("scoringWeights.featureSimilarity"); } }
                            if (wObj.ContainsKey("trackSentiment")) { var v = ToDouble(wObj["trackSentiment"]); if (v >= 0) { w.TrackSentiment = v; updated.Add("scoringWeights.trackSentiment"); } }
                            if (wObj.ContainsKey("artistSentiment")) { var v = ToDouble(wObj["artistSentiment"]); if (v >= 0) { w.ArtistSentiment = v; updated.Add("scoringWeights.artistSentiment"); } }
                            if (wObj.ContainsKey("recencyPenalty")) { var v = ToDouble(wObj["recencyPenalty"]); if (v >= 0) { w.RecencyPenalty = v; updated.Add("scoringWeights.recencyPenalty"); } }
                            if (wObj.ContainsKey("diversityPenalty")) { var v = ToDouble(wObj["diversityPenalty"]); if (v >= 0) { w.DiversityPenalty = v; updated.Add("scoringWeights.diversityPenalty"); } }
                            if (wObj.ContainsKey("explorationBonus")) { var v = ToDouble(wObj["explorationBonus"]); if (v >= 0) { w.ExplorationBonus = v; updated.Add("scoringWeights.explorationBonus"); } }
                            if (wObj.ContainsKey("influenceWeight")) { var v = ToDouble(wObj["influenceWeight"]); if (v >= 0) { w.InfluenceWeight = v; updated.Add("scoringWeights.influenceWeight"); } }
                        }
                    }

                    if (body.ContainsKey("reactionScores"))
                    {
                        var rs = aq.ReactionScores ?? (aq.ReactionScores = new ReactionScores());
                        var rObj = ToDict(body["reactionScores"]);
                        if (rObj != null)
                        {
                            // Reaction scores accept -1000..1000.
                            if (rObj.ContainsKey("fire")) { var v = ToInt32(rObj["fire"]); if (v >= -1000 && v <= 1000) { rs.Fire = v; updated.Add("reactionScores.fire"); } }
                            if (rObj.ContainsKey("heart")) { var v = ToInt32(rObj["heart"]); if (v >= -1000 && v <= 1000) { rs.Heart = v; updated.Add("reactionScores.heart"); } }
                            if (rObj.ContainsKey("like")) { var v = ToInt32(rObj["like"]); if (v >= -1000 && v <= 1000) { rs.Like = v; updated.Add("reactionScores.like"); } }
                            if (rObj.ContainsKey("dislike")) { var v = ToInt32(rObj["dislike"]); if (v >= -1000 && v <= 1000) { rs.Dislike = v; updated.Add("reactionScores.dislike"); } }
                            // Ban accepts -1000..0, so a ban can never add score.
                            if (rObj.ContainsKey("ban")) { var v = ToInt32(rObj["ban"]); if (v >= -1000 && v <= 0) { rs.Ban = v; updated.Add("reactionScores.ban"); } }
                        }
                    }

                    if (body.ContainsKey("influenceScores"))
                    {
                        var iss = aq.InfluenceScores ?? (aq.InfluenceScores = new InfluenceScores());
                        var iObj = ToDict(body["influenceScores"]);
                        if (iObj != null)
                        {
                            // Positive influences accept 0..100 and negative ones -100..0.
                            if (iObj.ContainsKey("positiveArtist")) { var v = ToInt32(iObj["positiveArtist"]); if (v >= 0 && v <= 100) { iss.PositiveArtist = v; updated.Add("influenceScores.positiveArtist"); } }
                            if (iObj.ContainsKey("positiveGenre")) { var v = ToInt32(iObj["positiveGenre"]); if (v >= 0 && v <= 100) { iss.PositiveGenre = v; updated.Add("influenceScores.positiveGenre"); } }
                            if (iObj.ContainsKey("negativeArtist")) { var v = ToInt32(iObj["negativeArtist"]); if (v >= -100 && v <= 0) { iss.NegativeArtist = v; updated.Add("influenceScores.negativeArtist"); } }
                            if (iObj.ContainsKey("negativeGenre")) { var v = ToInt32(iObj["negativeGenre"]); if (v >= -100 && v <= 0) { iss.NegativeGenre = v; updated.Add("influenceScores.negativeGenre"); } }
                        }
                    }

                    if (body.ContainsKey("estimation"))
                    {
                        var est = aq.Estimation ?? (aq.Estimation = new EstimationSettings());
                        // The estimation object accepts the same two shapes as the other nested
                        // blocks.
                        var eObj = ToDict(body["estimation"]);
                        if (eObj != null)
                        {
                            // Every weight accepts -5..5.
                            if (eObj.ContainsKey("valenceWeightMode")) { var v = ToDouble(eObj["valenceWeightMode"]); if (v >= -5 && v <= 5) { est.ValenceWeightMode = v; updated.Add("estimation.valenceWeightMode"); } }
                            if (eObj.ContainsKey("valenceWeightCentroid")) { var v = ToDouble(eObj["valenceWeightCentroid"]); if (v >= -5 && v <= 5) { est.ValenceWeightCentroid = v; updated.Add("estimation.valenceWeightCentroid"); } }
                            if (eObj.ContainsKey("valenceWeightDance")) { var v = ToDouble(eObj["valenceWeightDance"]); if (v >= -5 && v <= 5) { est.ValenceWeightDance = v; updated.Add("estimation.valenceWeightDance"); } }
                            if (eObj.ContainsKey("valenceWeightFlatness")) { var v = ToDouble(eObj["valenceWeightFlatness"]); if (v >= -5 && v <= 5) { est.ValenceWeightFlatness = v; updated.Add("estimation.valenceWeightFlatness"); } }
                            if (eObj.ContainsKey("valenceWeightDissonance")) { var v = ToDouble(eObj["valenceWeightDissonance"]); if (v >= -5 && v <= 5) { est.ValenceWeightDissonance = v; updated.Add("estimation.valenceWeightDissonance"); } }
                            if (eObj.ContainsKey("valenceWeightPitchSalience")) { var v = ToDouble(eObj["valenceWeightPitchSalience"]); if (v >= -5 && v <= 5) { est.ValenceWeightPitchSalience = v; updated.Add("estimation.valenceWeightPitchSalience"); } }
                            if (eObj.ContainsKey("valenceWeightChords")) { var v = ToDouble(eObj["valenceWeightChords"]); if (v >= -5 && v <= 5) { est.ValenceWeightChords = v; updated.Add("estimation.valenceWeightChords"); } }
                            if (eObj.ContainsKey("valenceWeightMfcc")) { var v = ToDouble(eObj["valenceWeightMfcc"]); if (v >= -5 && v <= 5) { est.ValenceWeightMfcc = v; updated.Add("estimation.valenceWeightMfcc"); } }
                            if (eObj.ContainsKey("valenceWeightSpectralSkewness")) { var v = ToDouble(eObj["valenceWeightSpectralSkewness"]); if (v >= -5 && v <= 5) { est.ValenceWeightSpectralSkewness = v; updated.Add("estimation.valenceWeightSpectralSkewness"); } }
                            if (eObj.ContainsKey("valenceWeightChordsStrength")) { var v = ToDouble(eObj["valenceWeightChordsStrength"]); if (v >= -5 && v <= 5) { est.ValenceWeightChordsStrength = v; updated.Add("estimation.valenceWeightChordsStrength"); } }
                            if (eObj.ContainsKey("valenceWeightHpcpEntropy")) { var v = ToDouble(eObj["valenceWeightHpcpEntropy"]); if (v >= -5 && v <= 5) { est.ValenceWeightHpcpEntropy = v; updated.Add("estimation.valenceWeightHpcpEntropy"); } }
                            if (eObj.ContainsKey("valenceWeightHpcpCrest")) { var v = ToDouble(eObj["valenceWeightHpcpCrest"]); if (v >= -5 && v <= 5) { est.ValenceWeightHpcpCrest = v; updated.Add("estimation.valenceWeightHpcpCrest"); } }
                            if (eObj.ContainsKey("valenceWeightHfc")) { var v = ToDouble(eObj["valenceWeightHfc"]); if (v >= -5 && v <= 5) { est.ValenceWeightHfc = v; updated.Add("estimation.valenceWeightHfc"); } }
                            if (eObj.ContainsKey("valenceWeightSpectralEntropy")) { var v = ToDouble(eObj["valenceWeightSpectralEntropy"]); if (v >= -5 && v <= 5) { est.ValenceWeightSpectralEntropy = v; updated.Add("estimation.valenceWeightSpectralEntropy"); } }
                            if (eObj.ContainsKey("arousalWeightBpm")) { var v = ToDouble(eObj["arousalWeightBpm"]); if (v >= -5 && v <= 5) { est.ArousalWeightBpm = v; updated.Add("estimation.arousalWeightBpm"); } }
                            if (eObj.ContainsKey("arousalWeightLoudness")) { var v = ToDouble(eObj["arousalWeightLoudness"]); if (v >= -5 && v <= 5) { est.ArousalWeightLoudness = v; updated.Add("estimation.arousalWeightLoudness"); } }
                            if (eObj.ContainsKey("arousalWeightFlux")) { var v = ToDouble(eObj["arousalWeightFlux"]); if (v >= -5 && v <= 5) { est.ArousalWeightFlux = v; updated.Add("estimation.arousalWeightFlux"); } }
                            if (eObj.ContainsKey("arousalWeightCentroid")) { var v = ToDouble(eObj["arousalWeightCentroid"]); if (v >= -5 && v <= 5) { est.ArousalWeightCentroid = v; updated.Add("estimation.arousalWeightCentroid"); } }
                            if (eObj.ContainsKey("arousalWeightDance")) { var v = ToDouble(eObj["arousalWeightDance"]); if (v >= -5 && v <= 5) { est.ArousalWeightDance = v; updated.Add("estimation.arousalWeightDance"); } }
                            if (eObj.ContainsKey("arousalWeightOnsetRate")) { var v = ToDouble(eObj["arousalWeightOnsetRate"]); if (v >= -5 && v <= 5) { est.ArousalWeightOnsetRate = v; updated.Add("estimation.arousalWeightOnsetRate"); } }
                            if (eObj.ContainsKey("arousalWeightZcr")) { var v = ToDouble(eObj["arousalWeightZcr"]); if (v >= -5 && v <= 5) { est.ArousalWeightZcr = v; updated.Add("estimation.arousalWeightZcr"); } }
                            if (eObj.ContainsKey("arousalWeightRms")) { var v = ToDouble(eObj["arousalWeightRms"]); if (v >= -5 && v <= 5) { est.ArousalWeightRms = v; updated.Add("estimation.arousalWeightRms"); } }
                            if (eObj.ContainsKey("arousalWeightDynamicRange")) { var v = ToDouble(eObj["arousalWeightDynamicRange"]); if (v >= -5 && v <= 5) { est.ArousalWeightDynamicRange = v; updated.Add("estimation.arousalWeightDynamicRange"); } }
                            if (eObj.ContainsKey("arousalWeightComplexity")) { var v = ToDouble(eObj["arousalWeightComplexity"]); if (v >= -5 && v <= 5) { est.ArousalWeightComplexity = v; updated.Add("estimation.arousalWeightComplexity"); } }
                            if (eObj.ContainsKey("arousalWeightHfc")) { var v = ToDouble(eObj["arousalWeightHfc"]); if (v >= -5 && v <= 5) { est.ArousalWeightHfc = v; updated.Add("estimation.arousalWeightHfc"); } }
                            if (eObj.ContainsKey("arousalWeightBeatsLoudness")) { var v = ToDouble(eObj["arousalWeightBeatsLoudness"]); if (v >= -5 && v <= 5) { est.ArousalWeightBeatsLoudness = v; updated.Add("estimation.arousalWeightBeatsLoudness"); } }
                            // Intercepts take the same (-5,5) clamp as every weight above.
                            if (eObj.ContainsKey("valenceIntercept")) { var v = ToDouble(eObj["valenceIntercept"]); if (v >= -5 && v <= 5) { est.ValenceIntercept = v; updated.Add("estimation.valenceIntercept"); } }
                            // The arousal intercept uses the same -5..5 range.
                            if (eObj.ContainsKey("arousalIntercept")) { var v = ToDouble(eObj["arousalIntercept"]); if (v >= -5 && v <= 5) { est.ArousalIntercept = v; updated.Add("estimation.arousalIntercept"); } }
                            // Bounds and scales from here on are taken as given; aq.Validate runs
                            // after all edits.
                            if (eObj.ContainsKey("bpmMin")) { est.BpmMin = ToInt32(eObj["bpmMin"]); updated.Add("estimation.bpmMin"); }
                            if (eObj.ContainsKey("bpmMax")) { est.BpmMax = ToInt32(eObj["bpmMax"]); updated.Add("estimation.bpmMax"); }
                            if (eObj.ContainsKey("centroidMin")) { est.CentroidMin = ToDouble(eObj["centroidMin"]); updated.Add("estimation.centroidMin"); }
                            if (eObj.ContainsKey("centroidMax")) { est.CentroidMax = ToDouble(eObj["centroidMax"]); updated.Add("estimation.centroidMax"); }
                            if (eObj.ContainsKey("loudnessMin")) { est.LoudnessMin = ToDouble(eObj["loudnessMin"]); updated.Add("estimation.loudnessMin"); }
                            if (eObj.ContainsKey("loudnessMax")) { est.LoudnessMax = ToDouble(eObj["loudnessMax"]); updated.Add("estimation.loudnessMax"); }
                            if (eObj.ContainsKey("onsetRateMax")) { est.OnsetRateMax = ToDouble(eObj["onsetRateMax"]); updated.Add("estimation.onsetRateMax"); }
                            if (eObj.ContainsKey("zcrMax")) { est.ZcrMax = ToDouble(eObj["zcrMax"]); updated.Add("estimation.zcrMax"); }
                            if (eObj.ContainsKey("rmsMax")) { est.RmsMax = ToDouble(eObj["rmsMax"]); updated.Add("estimation.rmsMax"); }
                            if (eObj.ContainsKey("chordsRateMax")) { est.ChordsRateMax = ToDouble(eObj["chordsRateMax"]); updated.Add("estimation.chordsRateMax"); }
                            if (eObj.ContainsKey("mfccMin")) { est.MfccMin = ToDouble(eObj["mfccMin"]); updated.Add("estimation.mfccMin"); }
                            if (eObj.ContainsKey("mfccMax")) { est.MfccMax = ToDouble(eObj["mfccMax"]); updated.Add("estimation.mfccMax"); }
                            if (eObj.ContainsKey("modeScoreMajor")) { est.ModeScoreMajor = ToDouble(eObj["modeScoreMajor"]); updated.Add("estimation.modeScoreMajor"); }
                            if (eObj.ContainsKey("modeScoreMinor")) { est.ModeScoreMinor = ToDouble(eObj["modeScoreMinor"]); updated.Add("estimation.modeScoreMinor"); }
                            // The similarity floor accepts 0..1.
                            if (eObj.ContainsKey("moodMatchMinSimilarity")) { var v = ToDouble(eObj["moodMatchMinSimilarity"]); if (v >= 0 && v <= 1) { est.MoodMatchMinSimilarity = v; updated.Add("estimation.moodMatchMinSimilarity"); } }
                            if (eObj.ContainsKey("ratingScale")) { est.RatingScale = ToDouble(eObj["ratingScale"]); updated.Add("estimation.ratingScale"); }
                            if (eObj.ContainsKey("yearMin")) { est.YearMin = ToInt32(eObj["yearMin"]); updated.Add("estimation.yearMin"); }
                            if (eObj.ContainsKey("yearMax")) { est.YearMax = ToInt32(eObj["yearMax"]); updated.Add("estimation.yearMax"); }
                            if (eObj.ContainsKey("playCountLogDivisor")) { est.PlayCountLogDivisor = ToDouble(eObj["playCountLogDivisor"]); updated.Add("estimation.playCountLogDivisor"); }
                            if (eObj.ContainsKey("usePercentileNormalization")) { est.UsePercentileNormalization = ToBool(eObj["usePercentileNormalization"]); updated.Add("estimation.usePercentileNormalization"); }
                            // Combo results accept 1..5.
                            if (eObj.ContainsKey("moodComboMaxResults")) { var v = ToInt32(eObj["moodComboMaxResults"]); if (v >= 1 && v <= 5) { est.MoodComboMaxResults = v; updated.Add("estimation.moodComboMaxResults"); } }
                            if (eObj.ContainsKey("moodComboMinScore")) { var v = ToDouble(eObj["moodComboMinScore"]); if (v >= 0 && v <= 1) { est.MoodComboMinScore = v; updated.Add("estimation.moodComboMinScore"); } }
                            if (eObj.ContainsKey("useGenreAdjustment")) { est.UseGenreAdjustment = ToBool(eObj["useGenreAdjustment"]); updated.Add("estimation.useGenreAdjustment"); }
                            // The confidence values all accept 0..1.
                            if (eObj.ContainsKey("confidenceEssentiaBase")) { var v = ToDouble(eObj["confidenceEssentiaBase"]); if (v >= 0 && v <= 1) { est.ConfidenceEssentiaBase = v; updated.Add("estimation.confidenceEssentiaBase"); } }
                            if (eObj.ContainsKey("confidenceFallbackGenre")) { var v = ToDouble(eObj["confidenceFallbackGenre"]); if (v >= 0 && v <= 1) { est.ConfidenceFallbackGenre = v; updated.Add("estimation.confidenceFallbackGenre"); } }
                            if (eObj.ContainsKey("confidenceFallbackNone")) { var v = ToDouble(eObj["confidenceFallbackNone"]); if (v >= 0 && v <= 1) { est.ConfidenceFallbackNone = v; updated.Add("estimation.confidenceFallbackNone"); } }
                            if (eObj.ContainsKey("confidenceMinForTag")) { var v = ToDouble(eObj["confidenceMinForTag"]); if (v >= 0 && v <= 1) { est.ConfidenceMinForTag = v; updated.Add("estimation.confidenceMinForTag"); } }
                        }
                    }

                    if (body.ContainsKey("genreProfiles"))
                    {
                        // null restores the built-in genre profiles.
                        var curr = body["genreProfiles"];
                        if (curr == null)
                        {
                            aq.Estimation.GenreProfiles = null;
                            updated.Add("genreProfiles (reset to built-in)");
                        }
                        else if (curr is System.Text.Json.JsonElement prEl && prEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            // Profile names are matched ignoring case.
                            var parsed = new Dictionary<string, GenreWeightProfile>(StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in prEl.EnumerateObject())
                            {
                                // Non-object entries are skipped.
                                if (kv.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                                // Each profile is deserialized separately with the shared read
                                // options and validated before it is kept.
                                var p = System.Text.Json.JsonSerializer.Deserialize<GenreWeightProfile>(kv.Value.GetRawText(), JsonOptions.Read);
                                if (p == null) continue;
                                p.Validate();
                                parsed[kv.Name] = p;
                            }
                            // An empty result is stored as null, which means built-ins, yet it is
                            // still recorded as "(0 profiles)".
                            aq.Estimation.GenreProfiles = parsed.Count > 0 ? parsed : null;
                            updated.Add($"genreProfiles ({parsed.Count} profiles)");
                        }
                    }

                    // Validation runs once after every edit, still inside the callback.
                    aq.Validate();
                });

                // Drop the cached moods when the resolved path changed (e.g. user edited MoodsFilePath).
                if (!string.Equals(oldMoodsPath, _settings.ResolvedMoodsFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info("MoodsFilePath changed during settings reload — invalidating mood cache");
                    _engine.InvalidateMoodCache();
                }

                // Estimation changes are recognised by the "estimation." prefix in updated.
                var estimationChanged = updated.Any(u => u.StartsWith("estimation.", StringComparison.Ordinal));
                // Both a channel reset and a channel definition start with "moodChannels".
                var channelsChanged = updated.Any(u => u.StartsWith("moodChannels", StringComparison.Ordinal));
                // AutoQRetagRules decides from the updated list whether tags must be rewritten.
                var retag = AutoQRetagRules.NeedsRetag(updated);
                // Cache and channel refreshes happen only when a retag is due.
                if (retag)
                {
                    // An estimation change invalidates the whole cache, which makes a separate
                    // channel refresh unnecessary.
                    if (estimationChanged) _engine.InvalidateMoodCache();
                    // OnChannelsChanged runs only for a channel-only change.
                    if (channelsChanged && !estimationChanged)
                        _engine.OnChannelsChanged();
                    // The retag runs on the thread pool; the reply does not wait for it, and its
                    // failures are only logged.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { _engine.RetagAllMoods("settings-change"); }
                        catch (Exception ex) { _logger.Warn(ex, "Background retag failed"); }
                    });
                }

                // Reach/Glide changes propagate to an active run.
                if (updated.Contains("funnelReach01") || updated.Contains("glideTightness"))
                    _engine.ApplyTuningToActiveRun();

                // Logs the list of applied fields.
                _logger.Info("AutoQ settings updated: {Updated}", string.Join(", ", updated));
                // The message reflects whether anything changed and whether a retag started.
                var message = updated.Count > 0
                    ? (retag ? "AutoQ settings updated. Mood retag started in background." : "AutoQ settings updated. Changes take effect on next scoring pass.")
                    : "No changes made.";

                // Returns updated so the client can see which fields were accepted.
                ResponseHelper.SendSuccess(response, new { success = true, updated, retagStarted = retag, message });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "UpdateAutoQSettings failed");
                // Failures are answered with 400 and the exception message.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>Coerce a JSON-deserialized value to Dictionary&lt;string, object&gt;.</summary>
        private static Dictionary<string, object> ToDict(object obj)
        {
            // An existing dictionary is returned as it is.
            if (obj is Dictionary<string, object> d) return d;
            // A JsonElement object is copied into a new dictionary.
            if (obj is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Each value is cloned so it stays valid after the parsed JSON document is
                // disposed.
                var dict = new Dictionary<string, object>();
                foreach (var prop in je.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
                return dict;
            }
            // Any other shape gives null, and the caller then skips that block.
            return null;
        }

        /// <summary>
        /// GET /api/autoq/mood/calibration-candidates?vMin=&amp;vMax=&amp;aMin=&amp;aMax=&amp;source=autoq|smfm&amp;limit=
        /// Calibration candidate pool for a user-drawn VA box: scanned tracks whose coordinates
        /// fall inside the box. Tracks without a title are skipped; at most limit items are returned.
        /// </summary>
        public void GetAutoCalCandidates(HttpListenerRequest request, HttpListenerResponse response)
        {
            // All options come from the query string.
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            // An absent or unparseable bound falls back to the full unit square.
            var vMin = ParseD(query["vMin"], 0);
            var vMax = ParseD(query["vMax"], 1);
            var aMin = ParseD(query["aMin"], 0);
            var aMax = ParseD(query["aMax"], 1);
            // Lower-cased, so "SMFM" selects the smfm coordinates; any other source uses AutoQ's
            // own.
            var source = (query["source"] ?? "autoq").ToLowerInvariant();
            // Parsed as a double and cast, so "7.9" becomes 7.
            var limit = (int)ParseD(query["limit"], 50);
            // The reply echoes the lower-cased source.
            var useSmfm = source == "smfm";

            // Anonymous items collected up to the limit.
            var items = new List<object>();
            var entries = _engine.SnapshotMoodEntries(); // copy under the cache lock
            foreach (var kv in entries)
            {
                var entry = kv.Value;
                double? v, a;
                // SMFM needs both coordinates; AutoQ mode skips empty entries.
                if (useSmfm) { v = entry.SmfmValence; a = entry.SmfmArousal; if (v == null) continue; if (a == null) continue; }
                else { if (entry.IsEmpty) continue; v = entry.Valence; a = entry.Arousal; }

                // The box test is done by AutoCalCandidates.InBox.
                if (!AutoCalCandidates.InBox(v.Value, a.Value, vMin, vMax, aMin, aMax)) continue;
                var url = kv.Key;
                var title = _mbApi.Library_GetFileTag(url, MetaDataType.TrackTitle);
                // Tracks without a title are skipped and do not count toward the limit.
                if (string.IsNullOrEmpty(title)) continue;
                // A missing artist becomes an empty string.
                var artist = _mbApi.Library_GetFileTag(url, MetaDataType.Artist) ?? "";
                items.Add(new
                {
                    url,
                    artist,
                    title,
                    v = Math.Round(v.Value, 4),
                    a = Math.Round(a.Value, 4),
                });
                // Iteration stops once the limit is reached, so later entries are never looked up.
                if (items.Count >= limit) break;
            }

            // The box is echoed with defaults filled in.
            ResponseHelper.SendSuccess(response, new
            {
                source,
                box = new { vMin, vMax, aMin, aMax },
                count = items.Count,
                items
            });
        }

        /// <summary>Parses a numeric value with a default (invariant culture, no throw).</summary>
        private static double ParseD(string s, double dflt)
        {
            // Parsed in invariant culture; any failure returns the default instead of throwing.
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : dflt;
        }
    }
}
