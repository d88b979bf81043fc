/*
 * Turns the MusicBee library into queued tracks and keeps the state of a radio run. Candidates
 * lists the library, removes tracks through the gates in a fixed order and scores each one by its
 * distance to the run's centre. Pick then narrows that pool around the centre, applies the artist
 * and genre quota, and orders the result by the flow or by the pick mode. FillNow queues the picks
 * and records their provenance, which ReplaceFillsAroundSends later uses to find its own rows.
 * CountPlayed spends the run's budget and program dwell, then saves the run so RestoreRun can
 * resume it. Reactions feed the influence weights that Score adds to every later score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRIVIVIK;
using ZalreRio.Core.Edges;
using ZalreRio.Core.Observability;
using ZalreRio.Core.Stations;

namespace ZalreRio.Core
{
    /// <summary>Whether AutoQ fills the queue on its own (AutoPilot) or only suggests (DjAssist).</summary>
    public enum AutoQMode { Off, AutoPilot, DjAssist }

    /// <summary>A radio start keeps the queued tracks (Continue) or replaces what is queued ahead (Fresh).</summary>
    public enum RadioStartMode { Continue, Fresh }

    /// <summary>A playback step MusicBee refused; Code names it for the caller's reply.</summary>
    public sealed class AutoQPlaybackException : Exception
    {
        /// <summary>
        /// The code is a short tag for the caller's reply, such as PLAYBACK_REFUSED from
        /// StartPlayback; the message is the readable text.
        /// </summary>
        public AutoQPlaybackException(string code, string message) : base(message) { Code = code; }
        public string Code { get; }
    }

    /// <summary>
    /// The AutoQ engine: scores the library against the run's centre (a mood or seed tracks),
    /// drops what the gates refuse (bans, recent plays, the queue, station exclusions, length,
    /// speech), keeps the artist/genre quota, orders the picks along the run's flow and queues
    /// them in MusicBee through IMusicBeeApi. Radio runs, sends and journeys ride on it.
    /// </summary>
    public sealed class AutoQEngine : ISendEngine
    {
        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ");
        /// <summary>
        /// These are the names GetFlowNames offers; each one reaches FlowState.Parse through
        /// SetRunFlow.
        /// </summary>
        private static readonly string[] FlowNames = { "smooth", "wave", "build", "winddown" };

        private readonly IMusicBeeApi _api;
        private readonly HubSettings _hub;
        /// <summary>
        /// Records which driver queued each url (AutoQ, Radio or Send). ReplaceFillsAroundSends
        /// removes only AutoQ and Radio rows, so tracks that were sent in survive a refill.
        /// </summary>
        private readonly QueueProvenance _provenance = new QueueProvenance();
        /// <summary>
        /// Every url NotePlaying has seen start, in order. It is locked on every use, and its tail
        /// feeds the "recent" gate in Candidates.
        /// </summary>
        private readonly List<string> _session = new List<string>();
        /// <summary>
        /// Drives the Random pick order and the weighted draw; passing in a seeded Random makes
        /// those orders repeatable.
        /// </summary>
        private readonly Random _rng;
        /// <summary>
        /// Staged once and used once: StartRadio takes these seeds and clears the field, so a later
        /// start does not reuse them.
        /// </summary>
        private List<string> _stagedSeeds;
        /// <summary>
        /// The last now-playing url that was noted. It keeps repeated refreshes during one track
        /// from adding that track to the session again.
        /// </summary>
        private string _lastNowPlaying;
        private readonly StationStore _stations;
        private readonly MoodTagger _tagger;
        /// <summary>
        /// Built with delegates so it reads the catalog path and generation when it is asked, and
        /// therefore follows InvalidateMoodCache without being rebuilt.
        /// </summary>
        private readonly EdgeStore _edges;
        /// <summary>
        /// Kept in memory only and locked on every read and write.
        /// </summary>
        private readonly List<ReactionEntry> _reactions = new List<ReactionEntry>();
        /// <summary>
        /// Keys take the form "artist:&lt;name&gt;" or "genre:&lt;name&gt;" and are matched without
        /// regard to case. Score adds the value of the track's artist key and genre key to its
        /// score.
        /// </summary>
        private readonly Dictionary<string, double> _influence = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What a /send came to (SendDispatcher); ErrorCode set means refused.</summary>
        public sealed class SendOutcome
        {
            public string Action;
            public int Seeds;
            public int Queued;
            public int Filled;
            public string Mode;
            public int Waypoints;
            /// <summary>
            /// A null ErrorCode means success. SpliceQueueAhead sets JOURNEY_EMPTY or
            /// QUEUE_REFUSED.
            /// </summary>
            public string ErrorCode;
            public string ErrorMessage;
        }

        /// <summary>
        /// The order matters here: the mood cache is loaded before the edge store and tagger that
        /// read it, and tuning is applied last so the run's first flow carries the continuity
        /// settings. A null api throws, and null settings are replaced by defaults.
        /// </summary>
        public AutoQEngine(IMusicBeeApi api, HubSettings settings, string dataFolder, string moodsPath = null, Random rng = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _hub = settings ?? new HubSettings();
            DataFolder = dataFolder;
            _rng = rng ?? new Random();
            Bans = new BanList(dataFolder);
            _stations = new StationStore(dataFolder);
            // An explicit moodsPath wins; otherwise the hub settings resolve the path from the
            // data folder.
            MoodCache = new MoodCache(moodsPath ?? _hub.ResolveMoodsPath(dataFolder));
            MoodCache.Load();
            _edges = new EdgeStore(() => MoodCache.CatalogPath, () => MoodCache.CatalogGeneration);
            // TopMatches is handed to the tagger as the callback that picks a track's matching
            // channels.
            _tagger = new MoodTagger(api, Settings, _hub, MoodCache, new MoodComputer(), TopMatches);
            ApplyTuningToActiveRun();
        }

        public string DataFolder { get; }
        public BanList Bans { get; }
        /// <summary>Attributes each queue change (the hub observes them); AutoQ's own writes are announced to it first.</summary>
        public QueueUndoObserver QueueUndo { get; } = new QueueUndoObserver();
        internal MoodCache MoodCache { get; }
        /// <summary>
        /// When the hub has no AutoQ settings, the first read creates them and stores them on the
        /// hub. Every later read then sees the same object, and edits land in the hub settings.
        /// </summary>
        public AutoQSettings Settings => _hub.AutoQ ?? (_hub.AutoQ = new AutoQSettings());
        public RadioRuntime Radio { get; } = new RadioRuntime();
        private AutoQMode _mode;

        /// <summary>Turning AutoPilot on tops the queue up at once.</summary>
        public AutoQMode Mode
        {
            get => _mode;
            // Only AutoPilot triggers a refresh, which may queue tracks at once. StartRadio,
            // PlayStation and RestoreRun write _mode directly, so no extra fill runs before their
            // own queue edits.
            set { _mode = value; if (value == AutoQMode.AutoPilot) RefreshAndQueue(); }
        }

        public bool SoloMode { get; set; } = true;
        public MoodChannel TargetMood { get; private set; }
        public bool HasTargetMood => TargetMood != null;
        /// <summary>
        /// A run counts as active while Radio holds a start time, which MarkStarted sets.
        /// </summary>
        public bool IsRadioActive => Radio.StartedUtc.HasValue;
        public bool HasStationInfluences => Radio.StationId != null;
        public bool IsPlaying => _api.Player_GetPlayState() == PlayState.Playing;
        public double? RunBudgetMinutes => Radio.RunBudgetMinutes;

        /// <summary>The tracks heard this session, newest last.</summary>
        public List<string> SessionRecentlyPlayed { get { lock (_session) return new List<string>(_session); } }

        public List<MoodChannel> GetMoodChannels() => Settings.GetMoodChannels();
        public List<string> GetFlowNames() => FlowNames.ToList();
        public ProvenanceEntry? ProvenanceFor(string url) => _provenance.Lookup(url);
        public bool IsTrackBanned(string url) => Bans.IsBanned(url);
        /// <summary>
        /// A null or empty url returns false and never reaches the ban list.
        /// </summary>
        public bool UnbanTrack(string url) => !string.IsNullOrEmpty(url) && Bans.Unban(url);
        public string NowPlayingUrl() => _api.NowPlaying_GetFileUrl();

        /// <summary>Aims the run at a mood channel by name (any case); null or unknown clears it.</summary>
        public void SetMood(string name)
        {
            // The name is trimmed and matched without regard to case. An unknown name clears the
            // target just as null does.
            TargetMood = string.IsNullOrWhiteSpace(name) ? null
                : GetMoodChannels().FirstOrDefault(c => string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            // Only a mood-sourced run that is running is re-aimed. A seeded run keeps the centroid
            // of its seeds, and clearing the mood leaves Radio's centre where it was.
            if (TargetMood != null && IsRadioActive && Radio.Source == RadioSource.Mood)
                Radio.AimAt((TargetMood.Valence, TargetMood.Arousal));
        }

        /// <summary>
        /// Clears only the target; Radio's centre is left as it is.
        /// </summary>
        public void ClearTargetMood() => TargetMood = null;

        public void ResetSession()
        {
            // The session list and the last-seen url are cleared together, so the track playing
            // now is noted again on the next refresh and re-enters the recent window.
            lock (_session) _session.Clear();
            _lastNowPlaying = null;
        }

        /// <summary>Reads the mood catalog again, from where the settings now resolve it.</summary>
        public void InvalidateMoodCache()
        {
            // When the settings resolve no path, the current path is kept and simply read again.
            MoodCache.CatalogPath = _hub.ResolvedMoodsFilePath ?? MoodCache.CatalogPath;
            MoodCache.Load();
        }

        /// <summary>The last catalog read: how long it took and how many tracks it gave.</summary>
        public long? LastJsonLoadMs => MoodCache.LastJsonLoadMs;
        public int? LastJsonLoadCount => MoodCache.LastJsonLoadCount;

        /// <summary>(entries, with measured features, with a mood point only).</summary>
        public (int total, int full, int fallback) GetCacheStats()
        {
            // A track counts as full when it carries measured features; every other entry counts
            // as fallback. For example, 100 entries with 70 full give (100, 70, 30).
            var all = MoodCache.GetSnapshot();
            int full = all.Values.Count(e => e.HasRawFeatures);
            return (all.Count, full, all.Count - full);
        }

        public (double Valence, double Arousal)? ScannedVaOrNull(string url)
        {
            var e = MoodCache.LookupMoodCache(url);
            // A track with no cache entry gives null rather than a zero point.
            return e == null ? ((double, double)?)null : (e.Valence, e.Arousal);
        }

        public (double Valence, double Arousal)? GetScannedVa(string url) => ScannedVaOrNull(url);

        /// <summary>The mean mood point of the scanned tracks among urls; null when none is scanned.</summary>
        public (double, double)? ComputeCentroid(IReadOnlyList<string> urls)
        {
            // A null list counts as empty, and unscanned tracks are skipped rather than counted as
            // zero. For example, scanned points (0.2, 0.6) and (0.4, 0.8) plus one unscanned url
            // give (0.3, 0.7).
            var points = (urls ?? new List<string>()).Select(ScannedVaOrNull).Where(p => p.HasValue).Select(p => p.Value).ToList();
            if (points.Count == 0) return null;
            return (points.Average(p => p.Valence), points.Average(p => p.Arousal));
        }

        // ---- the run ----

        public void SetRunFlow(string name)
        {
            // FlowState.Parse yields the flow object that SetFlow installs, and the tuning is
            // applied again right after so the new flow carries the current continuity and slide
            // settings.
            Radio.SetFlow(FlowState.Parse(name));
            ApplyTuningToActiveRun();
        }

        public void SetRunTightness(double tightness) => Radio.SetTightness(tightness);
        public void SetRunBudgetMinutes(double? minutes) => Radio.SetRunBudget(minutes);

        /// <summary>Carries the continuity and slide settings onto the run's flow.</summary>
        public void ApplyTuningToActiveRun()
        {
            var s = Settings;
            var f = Radio.Flow;
            f.KeyWeight = s.ContinuityKeyWeight;
            f.PreferKeyCompatible = s.ContinuityPreferKeyCompatible;
            f.HarmonicTextureWeight = s.ContinuityHarmonicTextureWeight;
            f.DynamicsWeight = s.ContinuityDynamicsWeight;
            f.LevelStepWeight = s.ContinuityLevelStepWeight;
            // Glide is set only when the setting is positive, and the run's GlideOverride then
            // wins over the setting. SlideEvery is copied even when it is zero, while SlideReach
            // is copied only when it is positive.
            if (s.GlideTightness > 0) f.GlideTightness = Radio.GlideOverride ?? s.GlideTightness;
            f.SlideEvery = s.SlideEvery;
            if (s.SlideReach > 0) f.SlideReach = s.SlideReach;
        }

        public void StageSeedUrls(IReadOnlyList<string> urls)
        {
            // A null list stays null, and empty urls are dropped.
            _stagedSeeds = urls?.Where(u => !string.IsNullOrEmpty(u)).ToList();
        }

        /// <summary>
        /// Starts a radio run from the staged seeds (Seed) or the target mood (Mood) and queues a
        /// batch; Fresh first removes what is queued ahead. Returns the number queued.
        /// </summary>
        public int StartRadio(RadioStartMode mode, RadioSource? source = null)
        {
            var seeds = _stagedSeeds;
            _stagedSeeds = null;
            // An explicit source wins. Otherwise staged seeds choose Seed, a target mood chooses
            // Mood, and failing both the run's last source is used again.
            var src = source ?? (seeds != null && seeds.Count > 0 ? RadioSource.Seed : HasTargetMood ? RadioSource.Mood : Radio.LastSource);
            if (src == RadioSource.Seed && (seeds == null || seeds.Count == 0))
            {
                string now = NowPlayingUrl();
                // A seeded start with no staged seeds uses the playing track, or, when nothing
                // plays, up to QueueThreshold (at least 1) tracks from the queue ahead.
                seeds = !string.IsNullOrEmpty(now) ? new List<string> { now } : GetQueueAheadUrls(Math.Max(1, Settings.QueueThreshold));
            }
            (double, double)? center = src == RadioSource.Mood && TargetMood != null
                ? (TargetMood.Valence, TargetMood.Arousal) : ComputeCentroid(seeds);
            // Only a Seed run keeps seeds. A Mood run without a target mood takes the centroid of
            // seeds that are usually null, so its centre becomes null and picks fall back to the
            // pick-mode order.
            Radio.ConfigureRun(src == RadioSource.Seed ? seeds : new List<string>(), center);
            // Seeded runs skip the genre quota; every other source keeps it.
            Radio.SetGenreQuotaExempt(src == RadioSource.Seed);
            Radio.MarkStarted(src, DateTime.UtcNow);
            ApplyTuningToActiveRun();
            // Writing the field directly skips the Mode setter's refresh, so the Fresh removal
            // below happens before any fill.
            if (_mode == AutoQMode.Off) _mode = AutoQMode.AutoPilot;
            // Fresh removes every upcoming row, up to the 500 that RemoveAhead reads, before the
            // batch is queued.
            if (mode == RadioStartMode.Fresh) RemoveAhead(i => true);
            // A count of 0 makes FillNow queue a batch of BatchSize tracks.
            int queued = FillNow(0);
            _logger.Info("Radio started: source={Source} seeds={Seeds} queued={Queued}", src, Radio.SeedUrls.Count, queued);
            return queued;
        }

        /// <summary>Starts a seeded run (the sends' start) and plays when the player is idle.</summary>
        public int StartRadioSeed()
        {
            int queued = StartRadio(RadioStartMode.Continue, RadioSource.Seed);
            // Playback starts only after the batch is queued. If MusicBee refuses, the exception
            // comes after the run has already been configured and filled.
            StartPlayback();
            return queued;
        }

        public void StopRadio()
        {
            // The run is stopped with the current pick mode passed to Radio. The mode is switched
            // off directly, bypassing the setter.
            Radio.MarkStopped(Settings.PickMode);
            _mode = AutoQMode.Off;
            // The saved run is deleted so that RestoreRun at the next start does not bring a
            // stopped run back.
            RadioRunStateStore.Delete(DataFolder);
            _logger.Info("Radio stopped");
        }

        public void StartPlayback()
        {
            // PlayPause toggles, so it is called only when the player is not already playing. A
            // false return from it throws.
            if (!IsPlaying && !_api.Player_PlayPause())
                throw new AutoQPlaybackException("PLAYBACK_REFUSED", "MusicBee did not start playback");
        }

        /// <summary>
        /// Plays a station: its seeds (or its mood), flow, tightness, quota exemption and budget
        /// become the run, what was queued ahead goes, and a batch is queued; a journey station
        /// queues its arc through the waypoints instead. Returns the number queued.
        /// </summary>
        public int PlayStation(Station station)
        {
            // A null station returns 0 and changes no state.
            if (station == null) return 0;
            var seeds = station.SeedUrls ?? new List<string>();
            // When the station names no mood, the earlier target mood stays set and can still
            // decide the source below.
            if (!string.IsNullOrEmpty(station.Mood)) SetMood(station.Mood);
            // Seeds win. Mood is chosen only when the station has no seeds and a target mood
            // exists; with neither, the run is Seed with no centre.
            var source = seeds.Count > 0 || TargetMood == null ? RadioSource.Seed : RadioSource.Mood;
            Radio.SetFlow(FlowState.Parse(station.Flow));
            Radio.ConfigureRun(seeds, source == RadioSource.Mood ? (TargetMood.Valence, TargetMood.Arousal) : ComputeCentroid(seeds));
            // A new station run starts from an empty set and a set of the station's seeds, both
            // compared with PathComparer, so earlier station reactions do not carry over.
            Radio.SetStationRun(station.Id, new HashSet<string>(PathComparer.Instance), new HashSet<string>(seeds, PathComparer.Instance));
            Radio.SetGenreQuotaExempt(station.GenreQuotaExempt);
            Radio.SetTightness(station.Tightness);
            Radio.SetRunBudget(station.TargetMinutes);
            Radio.MarkStarted(source, DateTime.UtcNow);
            ApplyTuningToActiveRun();
            if (_mode == AutoQMode.Off) _mode = AutoQMode.AutoPilot;
            var journey = station.Journey;
            // A journey needs at least two waypoints; with fewer, the station plays as a normal
            // fill.
            if (journey != null && journey.Waypoints.Count >= 2)
            {
                // Without Fresh, the arc is spliced right after the playing track, ahead of
                // whatever was already queued.
                if (journey.Fresh) RemoveAhead(u => true);
                // Journey minutes win over the station's minutes, and 0 means neither is set.
                int minutes = journey.TargetMinutes ?? station.TargetMinutes ?? 0;
                // The arc length is max(waypoints, minutes / 4) with integer division, or 20
                // without minutes. For example, 60 minutes and 3 waypoints give 15 tracks, and 8
                // minutes and 3 waypoints give 3.
                var arc = GenerateJourney(journey.Waypoints, Radio.Flow, minutes > 0 ? Math.Max(journey.Waypoints.Count, minutes / 4) : 20);
                // An empty arc (an unscanned waypoint, or more than five waypoints) or a refused
                // splice returns 0, yet the run stays configured and marked started.
                if (arc.Count == 0 || SpliceQueueAhead(arc.Select(t => t.Url).ToList(), false).ErrorCode != null) return 0;
                // The last waypoint becomes the run's journey destination.
                Radio.SetJourney(journey.Waypoints[journey.Waypoints.Count - 1]);
                return arc.Count;
            }
            // Non-journey stations always clear the queue ahead before filling.
            RemoveAhead(u => true);
            return FillNow(0);
        }

        /// <summary>Plays the first entry (from <paramref name="from"/> on) of a program whose station exists; -1 when none does.</summary>
        public int PlayProgram(Program program, int from = 0)
        {
            // A null program, or a from index past the end, finds nothing and returns -1.
            var entries = program?.Entries ?? new List<ProgramEntry>();
            for (int i = from; i < entries.Count; i++)
            {
                // Entries with a blank station id or a station the store does not have are
                // skipped.
                var station = string.IsNullOrWhiteSpace(entries[i].StationId) ? null : _stations.Get(entries[i].StationId);
                if (station == null) continue;
                int queued = PlayStation(station);
                // The program position is recorded after PlayStation has configured the run, and
                // it points at the entry actually played, which may lie after from.
                Radio.SetProgramRun(program.Id, i);
                return queued;
            }
            return -1;
        }

        /// <summary>
        /// Debits a track heard for <paramref name="minutes"/> against the run: a spent "Stop after" budget stops
        /// the radio and playback, a program entry that has played its tracks or minutes hands on to the next
        /// (the first again when the program loops); the run is saved for the next start.
        /// </summary>
        public void CountPlayed(double minutes)
        {
            // Without an active radio run nothing is counted and nothing is saved.
            if (!IsRadioActive) return;
            Radio.CountRunPlay(minutes);
            Radio.CountProgramPlay(minutes);
            // A spent budget stops the run and the player and returns before the save. StopRadio
            // has just deleted the saved run, so nothing resumes.
            if (Radio.BudgetExhausted)
            {
                _logger.Info("Radio budget of {Minutes} minutes spent", Radio.RunBudgetMinutes);
                StopRadio();
                _api.Player_Stop();
                return;
            }
            // The program is read from the store again on every counted play.
            var program = Radio.ProgramId == null ? null : new ProgramStore(DataFolder).Get(Radio.ProgramId);
            var entry = program?.Entries.ElementAtOrDefault(Radio.ProgramEntryIndex);
            // The entry hands on when either its track or minute dwell is reached. If no later
            // entry has a station (-1) and the program loops, it restarts from entry 0; a
            // successful hand-on skips the loop check. For example, with DwellTracks 5 the fifth
            // counted track under the entry triggers the move.
            if (entry != null && (Radio.ProgramTracksUnderEntry >= entry.DwellTracks || Radio.ProgramMinutesUnderEntry >= entry.DwellMinutes)
                && PlayProgram(program, Radio.ProgramEntryIndex + 1) < 0 && program.Loop)
                PlayProgram(program);
            // The run is saved after every counted play, including the counters under the current
            // entry, so a restart resumes mid-entry.
            RadioRunStateStore.Save(DataFolder, new RadioRunState
            {
                Source = Radio.Source.ToString(), Mood = TargetMood?.Name, SeedUrls = Radio.SeedUrls.ToList(), Flow = Radio.Flow.Name,
                Tightness = Radio.Tightness, CenterValence = Radio.Center?.Item1, CenterArousal = Radio.Center?.Item2,
                JourneyDestinationUrl = Radio.JourneyDestinationUrl, ProgramId = Radio.ProgramId, EntryIndex = Radio.ProgramEntryIndex,
                TracksUnderEntry = Radio.ProgramTracksUnderEntry, MinutesUnderEntry = Radio.ProgramMinutesUnderEntry,
                GenreQuotaExempt = Radio.GenreQuotaExempt, StationId = Radio.StationId, RunBudgetMinutes = Radio.RunBudgetMinutes, RunMinutes = Radio.RunMinutes
            });
        }

        /// <summary>Takes up the run saved by the last start, where it was.</summary>
        public void RestoreRun()
        {
            // With no saved run, nothing changes.
            var s = RadioRunStateStore.Load(DataFolder);
            if (s == null) return;
            // A saved mood name that no channel has any more clears the target mood.
            SetMood(s.Mood);
            Radio.SetFlow(FlowState.Parse(s.Flow));
            Radio.ConfigureRun(s.SeedUrls, s.CenterValence.HasValue && s.CenterArousal.HasValue ? (s.CenterValence.Value, s.CenterArousal.Value) : ((double, double)?)null);
            // The station run is restored with a null first set and the saved seeds.
            if (s.StationId != null) Radio.SetStationRun(s.StationId, null, new HashSet<string>(s.SeedUrls, PathComparer.Instance));
            Radio.SetGenreQuotaExempt(s.GenreQuotaExempt);
            Radio.SetTightness(s.Tightness);
            Radio.SetJourney(s.JourneyDestinationUrl);
            Radio.SetProgramRun(s.ProgramId, s.EntryIndex, s.TracksUnderEntry, s.MinutesUnderEntry);
            Radio.RestoreRunBudget(s.RunBudgetMinutes, s.RunMinutes);
            // A source that cannot be parsed falls back to Mood. The start time is reset to now,
            // while the budget minutes already played come from the saved state.
            Radio.MarkStarted(Enum.TryParse(s.Source, true, out RadioSource source) ? source : RadioSource.Mood, DateTime.UtcNow);
            // This sets the field directly, like StartRadio, so restoring queues nothing by
            // itself.
            if (_mode == AutoQMode.Off) _mode = AutoQMode.AutoPilot;
            _logger.Info("Radio run restored: {Minutes} minutes played", s.RunMinutes);
        }

        /// <summary>The running radio as a station recipe over the given seeds.</summary>
        public StationRecipe RecipeFromRun(List<string> seeds)
        {
            // The budget is rounded to whole minutes with Math.Round's default rounding to even:
            // 12.6 becomes 13 and 12.5 becomes 12. No budget stays null.
            return new StationRecipe(Radio.Flow.Name, seeds, Radio.GenreQuotaExempt, Radio.Tightness, null,
                Radio.RunBudgetMinutes.HasValue ? (int)Math.Round(Radio.RunBudgetMinutes.Value) : (int?)null, TargetMood?.Name);
        }

        /// <summary>A track's title (its file name when untagged) and artist.</summary>
        public (string title, string artist) GetTrackDisplay(string url)
        {
            string title = _api.Library_GetFileTag(url, MetaDataType.TrackTitle);
            // An untagged title falls back to the file name without its extension, and a null url
            // gives an empty name.
            if (string.IsNullOrEmpty(title)) title = Path.GetFileNameWithoutExtension(url ?? "");
            // A missing artist tag becomes an empty string.
            return (title, _api.Library_GetFileTag(url, MetaDataType.Artist) ?? "");
        }

        // ---- picking ----

        /// <summary>Every candidate that passes the gates, best score first (count 0 = all).</summary>
        public List<ScoredTrack> GetVibeList(int count)
        {
            // Candidates runs without a pick record, so no gate counts reach the journal. A count
            // of 0 or less returns the whole ranked list.
            var ranked = Candidates(null).OrderByDescending(t => t.Score).ToList();
            return count > 0 ? ranked.Take(count).ToList() : ranked;
        }

        /// <summary>
        /// Refreshing the list only reloads the mood catalog; the list is rebuilt on its next read.
        /// </summary>
        public void RefreshVibeList() => InvalidateMoodCache();

        /// <summary>The one track AutoQ would queue next, or null.</summary>
        public string PickNextTrack() => Pick(1, "next").Select(t => t.Url).FirstOrDefault();

        /// <summary>The score the active run would give a track; double.MinValue when it has no mood data.</summary>
        public double ScoreTrack(string url)
        {
            // A scanned track is scored against the current run centre, including the station
            // boost and influences.
            var e = MoodCache.LookupMoodCache(url);
            return e == null ? double.MinValue : Score(e, url, RunCenter());
        }

        /// <summary>Notes what is playing, then tops the queue up when fewer than the threshold are ahead.</summary>
        public int RefreshAndQueue()
        {
            // The playing track is noted first, so it enters the recent window even when nothing
            // is queued.
            NotePlaying();
            // Filling needs AutoPilot or an active radio run.
            if (Mode != AutoQMode.AutoPilot && !IsRadioActive) return 0;
            // Pick mode Off stops AutoPilot fills only; a radio run still fills.
            if (Settings.PickMode == AutoQPickMode.Off && !IsRadioActive) return 0;
            // The queue is topped up when fewer than QueueThreshold (at least 1) rows are ahead.
            // For example, with a threshold of 3 and 2 rows ahead, a full batch is queued.
            if (GetQueueAheadUrls(Math.Max(1, Settings.QueueThreshold)).Count >= Math.Max(1, Settings.QueueThreshold)) return 0;
            return FillNow(0);
        }

        /// <summary>Queues count picks (0 = the batch size) at the end; returns how many were queued.</summary>
        public int FillNow(int count)
        {
            // This is noted again because FillNow is also called directly, not only through
            // RefreshAndQueue.
            NotePlaying();
            // A count of 0 means BatchSize, at least 1.
            var picks = Pick(count > 0 ? count : Math.Max(1, Settings.BatchSize), "fill");
            if (picks.Count == 0) return 0;
            var urls = picks.Select(t => t.Url).ToArray();
            // The adds are announced to the undo observer before the queue edit, so the observer
            // can attribute them when they show up.
            QueueUndo.NoteAutomaticAdds(urls);
            // A refused queue edit returns 0, records no provenance and does not advance the
            // ordered count.
            if (!_api.NowPlayingList_QueueFilesLast(urls)) return 0;
            // Fills made during a radio run are marked Radio, other fills AutoQ;
            // ReplaceFillsAroundSends treats both as its own.
            var driver = IsRadioActive ? ProvenanceDriver.Radio : ProvenanceDriver.AutoQ;
            foreach (var u in urls) _provenance.Record(u, driver, "fill", DateTime.UtcNow);
            // The ordered count advances by what was queued, and Pick passes it to the flow
            // orderer as the run's position.
            Radio.CountOrdered(urls.Length);
            return urls.Length;
        }

        internal List<ScoredTrack> Pick(int count, string trigger)
        {
            // The record gathers the pool size, each gate's drops, quota drops and the picks, and
            // it is journalled once at the end.
            var rec = new PickRecord { Trigger = trigger, Mode = Settings.PickMode.ToString(), Flow = Radio.Flow.Name };
            var center = RunCenter();
            var pool = Candidates(rec);
            rec.Pool = pool.Count;
            if (center.HasValue)
            {
                // The funnel keeps about max(count × 4, 20) tracks around the centre: a count of 5
                // keeps 20, and a count of 10 keeps 40. The reach is the run's override, else
                // FunnelReach01 when positive, else 0.2. Unscanned tracks are passed with no
                // point, and boosted urls are handed to the selector.
                var funnel = FunnelPoolSelector.Select(pool.Select(t => (t.Url, t.Point.HasData ? (t.Point.Valence, t.Point.Arousal) : ((double, double)?)null)).ToList(),
                    center.Value, Radio.ReachOverride ?? (Settings.FunnelReach01 > 0 ? Settings.FunnelReach01 : 0.2), Math.Max(count * 4, 20), Radio.BoostedUrls);
                var keep = new HashSet<string>(funnel.Selected, PathComparer.Instance);
                int before = pool.Count;
                pool = pool.Where(t => keep.Contains(t.Url)).ToList();
                // The funnel is journalled as a gate, with what it dropped and what was left.
                rec.Gates.Add(new GateDrop { Name = "funnel", Dropped = before - pool.Count, Left = pool.Count });
            }
            // The artists and genres of the queue ahead seed the quota, so tracks already queued
            // count against the caps.
            var ahead = GetQueueAheadUrls(Math.Max(1, Settings.QueueThreshold))
                .Select(u => (_api.Library_GetFileTag(u, MetaDataType.Artist), _api.Library_GetFileTag(u, MetaDataType.Genre)));
            // An exempt run passes a genre quota of 0. Each refusal is written to the record with
            // its cap, key and counts.
            var quota = new SelectionQuotaState(Settings.ArtistQuota, Radio.GenreQuotaExempt ? 0 : Settings.GenreQuota, ahead,
                (t, cap, key, n, q) => rec.QuotaDrops.Add(new QuotaDrop { Url = t.Url, Cap = cap, Key = key, Count = n, Quota = q }));
            List<ScoredTrack> picks;
            // Flow ordering needs a centre and at least one scanned track in the pool; otherwise
            // the pick mode's order is used.
            if (center.HasValue && pool.Any(t => t.Point.HasData))
            {
                var policy = new PfsSelectionPolicy<ScoredTrack> { CanTake = quota.Allows, OnTake = quota.Take, RankWithinKey = t => t.Score };
                // The ordered count and the point of the last queued track let the flow carry on
                // from the end of the queue rather than restart.
                picks = PfsOrderer.Select(pool, count, t => t.Point, center.Value, Radio.Flow, Radio.OrderedCount, LastPoint(), policy);
            }
            else
            {
                picks = new List<ScoredTrack>();
                // This takes tracks greedily in ranked order, skipping any the quota refuses,
                // until count are taken.
                foreach (var t in Ranked(pool))
                {
                    if (picks.Count >= count) break;
                    if (!quota.Allows(t)) continue;
                    quota.Take(t);
                    picks.Add(t);
                }
            }
            // Mix mode reorders the picks into a chain by Camelot code and BPM; the orderer
            // returns indices into picks.
            if (Settings.PickMode == AutoQPickMode.Mix && picks.Count > 1)
                picks = MixChainOrderer.Order(picks.Select(t => new MixChainOrderer.MixItem(t.Point.CamelotCode, t.Point.RawBpm)).ToList())
                    .Select(i => picks[i]).ToList();
            foreach (var t in picks)
                rec.Queued.Add(new QueuedEntry { Url = t.Url, Artist = t.Artist, Title = t.Title, Score = t.Score, Driver = IsRadioActive ? "radio" : "autoq" });
            // The record is journalled even when nothing was picked.
            PickJournal.Record(rec);
            return picks;
        }

        // The pick mode's order over the pool (no flow ordering: no centre or no mood data).
        private IEnumerable<ScoredTrack> Ranked(List<ScoredTrack> pool)
        {
            // Radio decides which pick mode applies to this start, given the settings' mode.
            switch (Radio.ResolveStartPickMode(Settings.PickMode))
            {
                case AutoQPickMode.Favorites:
                    return pool.OrderByDescending(t => t.Score);
                case AutoQPickMode.Random:
                    // OrderBy computes each key once, so every track gets a single random key and
                    // the order is a shuffle.
                    return pool.OrderBy(t => _rng.Next());
                case AutoQPickMode.Fresh:
                    var now = DateTime.UtcNow;
                    // The tracks played longest ago come first.
                    return pool.OrderByDescending(t => FreshnessScore.DaysSincePlayed(_api.Library_GetFileProperty(t.Url, FilePropertyType.LastPlayed), now));
                default:
                    // Score-proportional: each draw's key is u^(1/score), the largest keys win.
                    return pool.OrderByDescending(t => Math.Pow(_rng.NextDouble(), 1.0 / Math.Max(0.01, t.Score)));
            }
        }

        // The library through the gates, each track scored.
        private List<ScoredTrack> Candidates(PickRecord rec)
        {
            // If the library query fails, the list is empty and no candidates come out.
            if (!CursorLock.QueryFilesEx(_api, "", out var all) || all == null) all = new string[0];
            // Empty urls are dropped, and duplicates are matched with PathComparer.
            var list = all.Where(u => !string.IsNullOrEmpty(u)).Distinct(PathComparer.Instance).ToList();
            // Up to 500 upcoming rows, plus the playing track, count as already queued.
            var ahead = new HashSet<string>(UpcomingUrlsRaw(500), PathComparer.Instance);
            string now = NowPlayingUrl();
            if (!string.IsNullOrEmpty(now)) ahead.Add(now);
            // The window is the last DiversityWindowSize urls of the session, or 50 when that
            // setting is 0 or less. For example, a session of 80 plays with a window of 50 skips
            // the first 30.
            var recent = new HashSet<string>(SessionRecentlyPlayed.Skip(Math.Max(0, _session.Count - Math.Max(1, Settings.DiversityWindowSize > 0 ? Settings.DiversityWindowSize : 50))), PathComparer.Instance);
            // The gates run in this order and remove tracks in place, so each gate's count covers
            // only what the earlier gates left.
            Gate(rec, "banned", list, u => Bans.IsBanned(u));
            Gate(rec, "queued", list, u => ahead.Contains(u));
            Gate(rec, "recent", list, u => recent.Contains(u));
            Gate(rec, "station", list, u => Radio.ExcludedUrls.Contains(u));
            if (Settings.MaxTrackLengthSeconds > 0)
                Gate(rec, "length", list, u => Seconds(_api.Library_GetFileProperty(u, FilePropertyType.Duration)) > Settings.MaxTrackLengthSeconds);
            if (Settings.ExcludeSpeechTracks)
                Gate(rec, "speech", list, u => MoodCacheEntry.IsSpeechExcluded(MoodCache.LookupMoodCache(u)?.SpeechLikely));
            // The player filter and the running station's filter: every pick passes both (a search over the library).
            foreach (string text in new[] { Settings.Filter, Radio.StationId == null ? null : _stations.Get(Radio.StationId)?.Filter })
                if (CandidateFilter.TryParse(text, out var filter, out _) && filter != null)
                {
                    // The raw text is evaluated as a saved search over the whole library, and
                    // tracks outside its matches are dropped. Parsing only decides whether the
                    // search runs; an empty or unparseable filter is skipped. Both filters record
                    // under the name "filter".
                    var passing = new HashSet<string>(new SavedSearch.SavedSearchEvaluator(new ZalreRio.REST.MbLibrarySource(_api), _hub.Search)
                        .Evaluate(new SavedSearch.SavedSearch { Query = text }).MatchedUrls, PathComparer.Instance);
                    Gate(rec, "filter", list, u => !passing.Contains(u));
                }
            // The centre is computed once and shared by every candidate's score.
            var center = RunCenter();
            return list.Select(u =>
            {
                // An unscanned track scores a neutral 50 and gets an empty point, with HasData
                // false.
                var e = MoodCache.LookupMoodCache(u);
                return new ScoredTrack
                {
                    Url = u,
                    Artist = _api.Library_GetFileTag(u, MetaDataType.Artist),
                    Title = _api.Library_GetFileTag(u, MetaDataType.TrackTitle),
                    Genre = e?.Genre ?? _api.Library_GetFileTag(u, MetaDataType.Genre),
                    Score = e == null ? 50 : Score(e, u, center),
                    Point = PointOf(e)
                };
            }).ToList();
        }

        private static void Gate(PickRecord rec, string name, List<string> list, Func<string, bool> drops)
        {
            // This removes in place and records the drop; a null record skips the journal.
            int dropped = list.RemoveAll(u => drops(u));
            rec?.Gates.Add(new GateDrop { Name = name, Dropped = dropped, Left = list.Count });
        }

        // 0..100: closeness to the run's centre (50 without one), plus the station's boost.
        private double Score(MoodCacheEntry e, string url, (double, double)? center)
        {
            double s = 50;
            if (center.HasValue)
            {
                // For example, a centre of (0.5, 0.5) and a track at (0.8, 0.9) give a distance of
                // 0.5. Divided by √2 that is 0.354, so s ≈ 64.6; a distance of √2 or more scores
                // 0.
                double dv = e.Valence - center.Value.Item1, da = e.Arousal - center.Value.Item2;
                s = 100 * (1 - Math.Min(1, Math.Sqrt(dv * dv + da * da) / Math.Sqrt(2)));
            }
            // The boost and influences are added on top, so a score may leave 0..100.
            if (Radio.BoostedUrls.Contains(url)) s += 25;
            // The genre comes from the cache entry, falling back to the file's tag.
            s += InfluenceOf("artist:" + _api.Library_GetFileTag(url, MetaDataType.Artist)) + InfluenceOf("genre:" + (e.Genre ?? _api.Library_GetFileTag(url, MetaDataType.Genre)));
            return s;
        }

        private (double valence, double arousal)? RunCenter()
        {
            // An active run's centre wins over the target mood; with neither, there is no centre.
            if (IsRadioActive && Radio.Center.HasValue) return Radio.Center.Value;
            if (TargetMood != null) return (TargetMood.Valence, TargetMood.Arousal);
            return null;
        }

        private PfsPoint? LastPoint()
        {
            // This is the last of up to 500 queued rows, or the playing track when the queue is
            // empty. If that track is unscanned, the result is null.
            var last = GetQueueAheadUrls(500).LastOrDefault() ?? NowPlayingUrl();
            var p = PointOf(MoodCache.LookupMoodCache(last));
            return p.HasData ? p : (PfsPoint?)null;
        }

        internal static PfsPoint PointOf(MoodCacheEntry e)
        {
            // No entry yields a default point with HasData false.
            if (e == null) return new PfsPoint();
            return new PfsPoint
            {
                Valence = e.Valence, Arousal = e.Arousal, HasData = true,
                BpmNorm = e.Bpm > 0 ? Math.Max(0, Math.Min(1, (e.Bpm - 60) / 140)) : 0.5,
                CamelotCode = e.CamelotCode, KeyAgreement = e.KeyAgreement, KeyVotesPresent = e.KeyVotesPresent,
                RawBpm = e.Bpm > 0 ? e.Bpm : (double?)null, BpmHistogram = e.BpmHistogram,
                SpectralCentroid = e.SpectralCentroid > 0 ? e.SpectralCentroid : (double?)null,
                Dissonance = e.Dissonance > 0 ? e.Dissonance : (double?)null
            };
        }

        private static double Seconds(string duration)
        {
            // An empty duration counts as 0 seconds, which never trips the length gate.
            if (string.IsNullOrEmpty(duration)) return 0;
            double total = 0;
            // Each colon-separated part shifts the total by 60, so "3:45" gives 225 and "1:02:03"
            // gives 3723. A part that cannot be parsed counts as 0.
            foreach (var part in duration.Split(':'))
                total = total * 60 + (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0);
            return total;
        }

        // A now-playing change goes into the session's recent plays.
        private void NotePlaying()
        {
            string now = NowPlayingUrl();
            // A repeat of the last-seen url, compared with PathComparer, adds nothing, so a track
            // is noted once per stretch of play.
            if (string.IsNullOrEmpty(now) || PathComparer.Instance.Equals(now, _lastNowPlaying)) return;
            _lastNowPlaying = now;
            lock (_session) _session.Add(now);
        }

        // ---- the queue ----

        public List<string> GetQueueAheadUrls(int max) => QueueAhead.Upcoming(_api, max).Select(x => x.Url).ToList();
        /// <summary>
        /// Same list as GetQueueAheadUrls, under the name Candidates reads.
        /// </summary>
        public IReadOnlyList<string> UpcomingUrlsRaw(int max) => GetQueueAheadUrls(max);
        /// <summary>
        /// Null or empty arrays make no call, and the API's result is not returned.
        /// </summary>
        public void QueueFilesNext(string[] urls) { if (urls != null && urls.Length > 0) _api.NowPlayingList_QueueFilesNext(urls); }
        public void QueueFilesLast(string[] urls) { if (urls != null && urls.Length > 0) _api.NowPlayingList_QueueFilesLast(urls); }

        // Removes upcoming rows the predicate names, last row first so indices hold; returns how many went.
        private int RemoveAhead(Func<string, bool> remove)
        {
            int removed = 0;
            // Rows are removed from the highest index down, so removing one never shifts the index
            // of a row still to be visited. At most the first 500 upcoming rows are considered.
            foreach (var (index, url) in QueueAhead.Upcoming(_api, 500).OrderByDescending(x => x.Index))
                if (remove(url) && _api.NowPlayingList_RemoveAt(index)) removed++;
            return removed;
        }

        /// <summary>Takes AutoQ's own fills out of the queue ahead and fills again behind the sent tracks.</summary>
        public int ReplaceFillsAroundSends(int sentCount, bool atEnd)
        {
            // Each AutoQ or Radio row is announced to the undo observer as an automatic removal
            // before it goes. Send rows and rows with no provenance stay.
            int removed = RemoveAhead(u =>
            {
                var p = _provenance.Lookup(u);
                bool fill = p.HasValue && (p.Value.Driver == ProvenanceDriver.AutoQ || p.Value.Driver == ProvenanceDriver.Radio);
                if (fill) QueueUndo.NoteAutomaticRemovals(new[] { u });
                return fill;
            });
            // The same number of tracks is refilled at the end of the queue; when nothing was
            // removed, nothing is queued.
            return removed > 0 ? FillNow(removed) : 0;
        }

        /// <summary>Puts urls right after the playing track; truncateFromCursor first clears what was ahead.</summary>
        public SendOutcome SpliceQueueAhead(List<string> urls, bool truncateFromCursor)
        {
            if (urls == null || urls.Count == 0)
                return new SendOutcome { ErrorCode = "JOURNEY_EMPTY", ErrorMessage = "Nothing to splice" };
            if (truncateFromCursor) RemoveAhead(u => true);
            // The urls go right after the playing track, ahead of the rest of the queue.
            if (!_api.NowPlayingList_QueueFilesNext(urls.ToArray()))
                return new SendOutcome { ErrorCode = "QUEUE_REFUSED", ErrorMessage = "MusicBee refused the queue edit" };
            // Spliced tracks are marked Send, so ReplaceFillsAroundSends never takes them out.
            foreach (var u in urls) _provenance.Record(u, ProvenanceDriver.Send, "journey", DateTime.UtcNow);
            return new SendOutcome { Action = "spliced", Queued = urls.Count };
        }

        public void RecordStationReaction(string stationId, string url, bool saved)
        {
            // Only reactions for the station that is running now count; others are ignored.
            if (stationId == null || stationId != Radio.StationId || string.IsNullOrEmpty(url)) return;
            // A saved track gets the boost in Score; any other reaction drops it through the
            // station gate.
            if (saved) Radio.BoostedUrls.Add(url); else Radio.ExcludedUrls.Add(url);
        }

        /// <summary>A flow-ordered arc through 2-5 waypoint tracks, filled from the scanned library to count tracks.</summary>
        public List<ScoredTrack> GenerateJourney(IReadOnlyList<string> path, FlowState flow, int count) => GenerateJourney(path, flow, count, null);

        /// <summary>The arc, cut where it passes targetMinutes of music when that is given.</summary>
        public List<ScoredTrack> GenerateJourney(IReadOnlyList<string> path, FlowState flow, int count, int? targetMinutes)
        {
            // Fewer than 2 or more than 5 waypoints give an empty arc.
            if (path == null || path.Count < 2 || path.Count > 5) return new List<ScoredTrack>();
            var wps = path.Select(u => new ScoredTrack { Url = u, Point = PointOf(MoodCache.LookupMoodCache(u)),
                Artist = _api.Library_GetFileTag(u, MetaDataType.Artist), Title = _api.Library_GetFileTag(u, MetaDataType.TrackTitle) }).ToList();
            // Every waypoint must have mood data; one unscanned waypoint gives an empty arc.
            if (wps.Any(w => !w.Point.HasData)) return new List<ScoredTrack>();
            var inPath = new HashSet<string>(path, PathComparer.Instance);
            // Interior tracks pass every candidate gate, must be scanned and must not be
            // waypoints.
            var interior = Candidates(null).Where(t => t.Point.HasData && !inPath.Contains(t.Url)).ToList();
            // Journeys keep the artist quota only; the genre quota is 0.
            var quota = new SelectionQuotaState(Settings.ArtistQuota, 0);
            var policy = new PfsSelectionPolicy<ScoredTrack> { CanTake = quota.Allows, OnTake = quota.Take };
            var arc = PfsOrderer.SelectJourney(interior, wps, count, t => t.Point, flow ?? Radio.Flow, policy);
            // A null targetMinutes compares false, so the full arc is returned. Otherwise tracks
            // are taken until their durations reach targetMinutes × 60 seconds.
            return targetMinutes > 0
                ? QueueConnect.TakeUntilBudget(arc, t => (int)Seconds(_api.Library_GetFileProperty(t.Url, FilePropertyType.Duration)), targetMinutes.Value * 60)
                : arc;
        }

        /// <summary>
        /// A new dispatcher is built for each send.
        /// </summary>
        public SendOutcome SendToAutoQ(IReadOnlyList<string> files, string intent) => new SendDispatcher(this).Dispatch(files, intent);

        // ---- mood views ----

        private double Coverage(Func<MoodCacheEntry, bool> has)
        {
            var all = MoodCache.GetSnapshot();
            // An empty cache gives 0 rather than dividing by zero.
            return all.Count == 0 ? 0 : (double)all.Values.Count(has) / all.Count;
        }

        /// <summary>Shares of the cached tracks carrying chroma (HPCP), dynamic complexity and average loudness.</summary>
        public double Hpcp12Coverage => Coverage(e => e.Hpcp12 != null && e.Hpcp12.Length == 12);
        public double DynamicComplexityCoverage => Coverage(e => e.DynamicComplexity.HasValue);
        public double AverageLoudnessCoverage => Coverage(e => e.AverageLoudness.HasValue);

        /// <summary>Cached tracks that carry an audio hash.</summary>
        public int HashIndexedCount => MoodCache.GetSnapshot().Values.Count(e => !string.IsNullOrEmpty(e.AudioStreamSha256));

        /// <summary>The weights in force: set by hand, or auto-tuned to the share of the library that carries the data.</summary>
        public double EffectiveHarmonicTextureWeight => Settings.ContinuityHarmonicTextureAuto ? 0.2 * Hpcp12Coverage : Settings.ContinuityHarmonicTextureWeight;
        /// <summary>
        /// With auto weights on, the weight scales with coverage: harmonic texture is 0.2 ×
        /// coverage, so half the cache carrying chroma gives 0.1, and dynamics is 0.1 × coverage.
        /// </summary>
        public double EffectiveDynamicsWeight => Settings.ContinuityDynamicsAuto ? 0.1 * DynamicComplexityCoverage : Settings.ContinuityDynamicsWeight;

        /// <summary>(artist, album) of a track, for the dice's announcement.</summary>
        public (string artist, string album) TrackLabel(string url) =>
            (_api.Library_GetFileTag(url, MetaDataType.Artist) ?? "", _api.Library_GetFileTag(url, MetaDataType.Album) ?? "");

        /// <summary>
        /// This is 1 minus the distance over √2, clamped at 0. For example, a point 0.5 from the
        /// channel gives about 0.65.
        /// </summary>
        private static double Similarity((double V, double A) p, MoodChannel c) =>
            1 - Math.Min(1, Math.Sqrt(Math.Pow(p.V - c.Valence, 2) + Math.Pow(p.A - c.Arousal, 2)) / Math.Sqrt(2));

        // The channels a track matches above the map's floor, closest first (at most three).
        internal List<(MoodChannel channel, double confidence)> TopMatches(string url)
        {
            var va = ScannedVaOrNull(url);
            if (!va.HasValue) return new List<(MoodChannel, double)>();
            // A confidence above 0.5 means a distance under about 0.707. At most three channels
            // are kept, closest first.
            return GetMoodChannels().Select(c => (channel: c, confidence: Similarity(va.Value, c)))
                .Where(m => m.confidence > 0.5).OrderByDescending(m => m.confidence).Take(3).ToList();
        }

        /// <summary>The cached tracks closest to a channel, (url, similarity 0..100), best first.</summary>
        public List<(string, double)> GetTracksForChannel(string channelName, int limit)
        {
            // The name is matched without regard to case but is not trimmed. An unknown name gives
            // an empty list.
            var channel = GetMoodChannels().FirstOrDefault(c => string.Equals(c.Name, channelName, StringComparison.OrdinalIgnoreCase));
            if (channel == null) return new List<(string, double)>();
            // Banned tracks are skipped, similarity is scaled to 0..100, and a limit of 0 or less
            // means 50.
            return MoodCache.GetSnapshot().Where(kv => !Bans.IsBanned(kv.Key))
                .Select(kv => (kv.Key, 100 * Similarity((kv.Value.Valence, kv.Value.Arousal), channel)))
                .OrderByDescending(x => x.Item2).Take(limit > 0 ? limit : 50).ToList();
        }

        /// <summary>
        /// These only forward to the tagger, which does the retagging, clearing and progress
        /// reporting.
        /// </summary>
        internal int RetagAllMoods(string trigger, out long elapsedMs, out string blockedReason) => _tagger.RetagAllMoods(trigger, out elapsedMs, out blockedReason);
        internal int RetagAllMoods(string trigger) => _tagger.RetagAllMoods(trigger);
        internal int ClearAllMoodTags(string trigger, out long elapsedMs) => _tagger.ClearAllMoodTags(trigger, out elapsedMs);
        internal (bool sweeping, string op, int processed, int total, int affected) GetMoodBulkProgress() => _tagger.GetBulkProgress();


        public MoodMapData GetMoodMap()
        {
            // If the library query fails, the map is built from no tracks.
            if (!CursorLock.QueryFilesEx(_api, "", out var all) || all == null) all = new string[0];
            return MoodMapBuilder.Build(all, u =>
            {
                var e = MoodCache.LookupMoodCache(u);
                // Unscanned tracks are passed as null points, and the builder decides how to show
                // them.
                return e == null ? ((double, double, string)?)null : (e.Valence, e.Arousal, e.Genre ?? _api.Library_GetFileTag(u, MetaDataType.Genre));
            }, GetMoodChannels(), Similarity);
        }

        /// <summary>The track's mood row for the mood routes; null when the cache has none.</summary>
        public Dictionary<string, object> GetTrackMoodData(string url)
        {
            // Null when the track has no cache entry. Valence and arousal are rounded to 4
            // decimals.
            var e = MoodCache.LookupMoodCache(url);
            if (e == null) return null;
            return new Dictionary<string, object>
            {
                ["valence"] = Math.Round(e.Valence, 4), ["arousal"] = Math.Round(e.Arousal, 4), ["genre"] = e.Genre,
                ["bpm"] = e.Bpm, ["key"] = e.Key, ["mode"] = e.Mode, ["camelot"] = e.CamelotCode, ["fullData"] = e.HasRawFeatures
            };
        }
    
        // ---- reactions ----

        private double InfluenceOf(string key) { lock (_influence) return _influence.TryGetValue(key, out var v) ? v : 0; }

        /// <summary>Records a guest's reaction to a track; a ban reaction bans the track.</summary>
        public void OnReaction(string url, ReactionType type, string nickname)
        {
            // Every reaction is kept, whatever its type, for the stats and top-track views.
            lock (_reactions) _reactions.Add(new ReactionEntry { TrackUrl = url, Type = type, Nickname = nickname, Timestamp = DateTime.UtcNow });
            // A ban reaction also puts the track on the ban list as a user ban, with the nickname
            // in the reason.
            if (type == ReactionType.Ban) Bans.Ban(url, BanSource.User, "reaction from " + nickname);
        }

        /// <summary>Moves the reacted track's artist and genre by the reaction's score, signed into the positive or negative influence weights.</summary>
        public void AddReactionInfluence(ReactionType type, string artist, string genre)
        {
            // Missing score tables fall back to the default tables.
            var r = Settings.ReactionScores ?? new ReactionScores();
            var inf = Settings.InfluenceScores ?? new InfluenceScores();
            // Any type not named here takes the Ban score.
            int score = type == ReactionType.Fire ? r.Fire : type == ReactionType.Heart ? r.Heart : type == ReactionType.Like ? r.Like : type == ReactionType.Dislike ? r.Dislike : r.Ban;
            lock (_influence)
            {
                // A score of 0 leaves the weight unchanged, and a positive score adds
                // PositiveArtist. InfluenceOf takes the same lock inside this one, which works
                // because Monitor locks are re-entrant.
                if (!string.IsNullOrEmpty(artist)) _influence["artist:" + artist] = InfluenceOf("artist:" + artist) + Math.Sign(score) * (score > 0 ? inf.PositiveArtist : -inf.NegativeArtist);
                if (!string.IsNullOrEmpty(genre)) _influence["genre:" + genre] = InfluenceOf("genre:" + genre) + Math.Sign(score) * (score > 0 ? inf.PositiveGenre : -inf.NegativeGenre);
            }
        }

        /// <summary>The newest reactions first, for one track when trackUrl is given.</summary>
        public ReactionEntry[] GetReactions(string trackUrl, int limit)
        {
            // An empty trackUrl returns reactions for all tracks, newest first and cut to limit.
            lock (_reactions)
                return _reactions.Where(r => string.IsNullOrEmpty(trackUrl) || PathComparer.Instance.Equals(r.TrackUrl, trackUrl))
                    .OrderByDescending(r => r.Timestamp).Take(limit).ToArray();
        }

        public int TotalReactionCount { get { lock (_reactions) return _reactions.Count; } }

        /// <summary>Per-nickname reaction counts.</summary>
        public Dictionary<string, GuestStats> GetGuestStats()
        {
            // Nicknames are grouped without regard to case, and a null nickname groups under the
            // empty key.
            var stats = new Dictionary<string, GuestStats>(StringComparer.OrdinalIgnoreCase);
            lock (_reactions)
                foreach (var r in _reactions)
                {
                    var key = r.Nickname ?? "";
                    if (!stats.TryGetValue(key, out var g)) stats[key] = g = new GuestStats { Nickname = r.Nickname };
                    g.TotalReactions++;
                    if (r.Type == ReactionType.Fire) g.FireCount++;
                    else if (r.Type == ReactionType.Heart) g.HeartCount++;
                    else if (r.Type == ReactionType.Like) g.LikeCount++;
                    else if (r.Type == ReactionType.Dislike) g.DislikeCount++;
                    else g.BanCount++;
                }
            return stats;
        }

        /// <summary>The most reacted-to tracks.</summary>
        public List<(string Url, int Count)> GetTopTracks(int limit)
        {
            // Reactions are grouped by url with PathComparer, the most frequent first.
            lock (_reactions)
                return _reactions.GroupBy(r => r.TrackUrl, PathComparer.Instance).Select(g => (Url: g.Key, Count: g.Count()))
                    .OrderByDescending(t => t.Count).Take(limit).ToList();
        }

        // ---- taste, similar, seeds, connect ----

        public sealed class TasteWeight { public string Name; public double Weight; }
        public sealed class TasteSummary
        {
            public List<TasteWeight> TopGenres, TopArtists;
            public string BpmRange, Mood;
            public double MoodConfidence;
            public int InfluenceCount, ReactionCount;
        }
        public sealed class TasteTrack { public string Url, Title, Artist, Genre; public double Score; public List<string> Reasons; }
        public sealed class TasteGroup { public string Label, Reason; public int Count; public List<TasteTrack> Tracks; }
        /// <summary>
        /// Distance and similarity are percents of the mood-and-tempo diagonal and add up to 100.
        /// </summary>
        public sealed class SimilarTrack { public string Url, Title, Artist, Genre; public double Similarity, Distance; public List<string> Reasons; }

        /// <summary>What AutoQ currently favours (influences, reactions, run mood) and its best candidates grouped by artist or genre.</summary>
        public (TasteSummary, List<TasteGroup>, int) GetTasteExplorer(int limit, string groupBy)
        {
            List<KeyValuePair<string, double>> inf;
            // Only positive influences are shown, strongest first.
            lock (_influence) inf = _influence.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ToList();
            // A limit of 0 or less takes every candidate.
            var top = GetVibeList(limit);
            var center = RunCenter();
            var bpms = top.Select(t => MoodCache.LookupMoodCache(t.Url)?.Bpm).Where(b => b > 0).Select(b => b.Value).ToList();
            // The channel closest to the run centre names the run's mood; without a centre, no
            // mood is named.
            var match = center.HasValue ? GetMoodChannels().OrderByDescending(c => Similarity(center.Value, c)).FirstOrDefault() : null;
            var summary = new TasteSummary
            {
                TopGenres = inf.Where(kv => kv.Key.StartsWith("genre:")).Take(5).Select(kv => new TasteWeight { Name = kv.Key.Substring(6), Weight = kv.Value }).ToList(),
                TopArtists = inf.Where(kv => kv.Key.StartsWith("artist:")).Take(5).Select(kv => new TasteWeight { Name = kv.Key.Substring(7), Weight = kv.Value }).ToList(),
                BpmRange = bpms.Count == 0 ? null : string.Format(CultureInfo.InvariantCulture, "{0:0}-{1:0}", bpms.Min(), bpms.Max()),
                Mood = match?.Name,
                MoodConfidence = match == null ? 0 : Math.Round(Similarity(center.Value, match), 2),
                InfluenceCount = inf.Count,
                ReactionCount = TotalReactionCount
            };
            // Auto groups by artist when distinct artists number fewer than half the tracks. For
            // example, 10 tracks by 4 artists group by artist, and 10 tracks by 6 artists group by
            // genre.
            if (groupBy == "auto") groupBy = top.Select(t => t.Artist).Distinct().Count() * 2 < top.Count ? "artist" : "genre";
            // "none" or any other value puts every track under a single empty key.
            Func<ScoredTrack, string> key = groupBy == "artist" ? t => t.Artist ?? "" : groupBy == "genre" ? (Func<ScoredTrack, string>)(t => t.Genre ?? "") : t => "";
            var groups = top.GroupBy(key).Select(g => new TasteGroup
            {
                Label = groupBy == "none" ? "all" : g.Key,
                Reason = groupBy == "none" ? "best candidates" : "same " + groupBy,
                Count = g.Count(),
                Tracks = g.Select(t => new TasteTrack { Url = t.Url, Title = t.Title, Artist = t.Artist, Genre = t.Genre, Score = Math.Round(t.Score, 2), Reasons = Reasons(t) }).ToList()
            }).ToList();
            // The third value is the number of groups.
            return (summary, groups, groups.Count);
        }

        private List<string> Reasons(ScoredTrack t)
        {
            var r = new List<string>();
            if (Radio.BoostedUrls.Contains(t.Url)) r.Add("station favourite");
            if (InfluenceOf("artist:" + t.Artist) > 0) r.Add("liked artist");
            if (InfluenceOf("genre:" + t.Genre) > 0) r.Add("liked genre");
            // Any scanned track gets this reason whenever there is a centre, however far it lies
            // from it.
            if (t.Point.HasData && RunCenter().HasValue) r.Add("near the run's mood");
            return r;
        }

        /// <summary>The cached tracks nearest a track on the mood plane (and BPM), within radius (percent of the plane's diagonal) when given.</summary>
        public (ScoredTrack, List<SimilarTrack>) GetSimilarTracks(string url, int limit, double? radius)
        {
            var src = new ScoredTrack { Url = url, Title = _api.Library_GetFileTag(url, MetaDataType.TrackTitle), Artist = _api.Library_GetFileTag(url, MetaDataType.Artist),
                Genre = _api.Library_GetFileTag(url, MetaDataType.Genre), Point = PointOf(MoodCache.LookupMoodCache(url)) };
            var list = new List<SimilarTrack>();
            // An unscanned source returns no neighbours.
            if (!src.Point.HasData) return (src, list);
            foreach (var kv in MoodCache.GetSnapshot())
            {
                if (PathComparer.Instance.Equals(kv.Key, url) || Bans.IsBanned(kv.Key)) continue;
                var p = PointOf(kv.Value);
                if (!p.HasData) continue;
                double dv = p.Valence - src.Point.Valence, da = p.Arousal - src.Point.Arousal, db = p.BpmNorm - src.Point.BpmNorm;
                // Distance covers valence, arousal and normalised BPM, scaled by √3 to 0..100. For
                // example, differences of 0.1, 0.1 and 0 give about 8.16.
                double dist = 100 * Math.Sqrt(dv * dv + da * da + db * db) / Math.Sqrt(3);
                if (radius.HasValue && dist > radius.Value) continue;
                var reasons = new List<string> { "close mood" };
                // 0.05 on the normalised scale is 7 BPM.
                if (Math.Abs(db) < 0.05) reasons.Add("similar tempo");
                if (p.CamelotCode != null && p.CamelotCode == src.Point.CamelotCode) reasons.Add("same key");
                if (string.Equals(kv.Value.Genre ?? _api.Library_GetFileTag(kv.Key, MetaDataType.Genre), src.Genre, StringComparison.OrdinalIgnoreCase)) reasons.Add("same genre");
                list.Add(new SimilarTrack { Url = kv.Key, Genre = kv.Value.Genre, Distance = Math.Round(dist, 2), Similarity = Math.Round(100 - dist, 2), Reasons = reasons });
            }
            // Tags are read only for the tracks that are kept.
            list = list.OrderBy(t => t.Distance).Take(limit).ToList();
            foreach (var t in list) { t.Title = _api.Library_GetFileTag(t.Url, MetaDataType.TrackTitle); t.Artist = _api.Library_GetFileTag(t.Url, MetaDataType.Artist); t.Genre = t.Genre ?? _api.Library_GetFileTag(t.Url, MetaDataType.Genre); }
            return (src, list);
        }

        /// <summary>A mix of count tracks around 1-3 seed tracks: the seeds' mood centre, ordered by the flow.</summary>
        public List<ScoredTrack> GenerateFromSeeds(List<string> seedUrls, FlowState flow, int count, int? targetMinutes, IReadOnlyCollection<string> exclude)
        {
            // An empty seed list or unscanned seeds give no centre, and the method returns empty
            // before Last is called.
            var centre = ComputeCentroid(seedUrls);
            var seeds = new HashSet<string>(seedUrls, PathComparer.Instance);
            var pool = Candidates(null).Where(t => t.Point.HasData && !seeds.Contains(t.Url) && (exclude == null || !exclude.Contains(t.Url))).ToList();
            if (!centre.HasValue || pool.Count == 0) return new List<ScoredTrack>();
            // Pool scores are redone against the seeds' centre instead of the run's centre.
            foreach (var t in pool) t.Score = Score(MoodCache.LookupMoodCache(t.Url), t.Url, centre);
            var quota = new SelectionQuotaState(Settings.ArtistQuota, Settings.GenreQuota);
            var policy = new PfsSelectionPolicy<ScoredTrack> { CanTake = quota.Allows, OnTake = quota.Take, RankWithinKey = t => t.Score };
            // The mix starts at ordered position 0 and continues from the last seed's point.
            var mix = PfsOrderer.Select(pool, count, t => t.Point, centre.Value, flow ?? Radio.Flow, 0, PointOf(MoodCache.LookupMoodCache(seedUrls.Last())), policy);
            return targetMinutes > 0
                ? QueueConnect.TakeUntilBudget(mix, t => (int)Seconds(_api.Library_GetFileProperty(t.Url, FilePropertyType.Duration)), targetMinutes.Value * 60)
                : mix;
        }

        public sealed class ConnectOutcome { public string ErrorCode, ErrorMessage, FlowName; public int Replaced; public List<ScoredTrack> Tracks = new List<ScoredTrack>(); }

        /// <summary>Queue Connect: the 2-3 tracks queued next become the journey's waypoints and the journey replaces them.</summary>
        public ConnectOutcome ConnectFromQueue(FlowState flow, int? count, int? targetMinutes)
        {
            // Up to four rows are read so that ShapeError can also refuse a queue holding more
            // than it accepts.
            var ahead = GetQueueAheadUrls(4);
            var shape = QueueConnect.ShapeError(ahead.Count);
            if (shape != null) return new ConnectOutcome { ErrorCode = "QUEUE_SHAPE", ErrorMessage = shape };
            // The journey defaults to 25 tracks.
            var journey = GenerateJourney(ahead, flow, count ?? 25, targetMinutes);
            if (journey.Count == 0) return new ConnectOutcome { ErrorCode = "NO_MOOD_DATA", ErrorMessage = "The queued tracks have no mood data to connect" };
            var outcome = SpliceQueueAhead(journey.Select(t => t.Url).ToList(), true); // the arc holds the waypoints
            if (outcome.ErrorCode != null) return new ConnectOutcome { ErrorCode = outcome.ErrorCode, ErrorMessage = outcome.ErrorMessage };
            // Replaced counts the waypoint rows that were read; the splice has cleared the rest of
            // the queue ahead too.
            return new ConnectOutcome { Tracks = journey, Replaced = ahead.Count, FlowName = (flow ?? Radio.Flow).Name };
        }

        /// <summary>The genre weight profiles used when the estimation settings give none: MoodComputer applies no per-genre profile by default.</summary>
        public static Dictionary<string, GenreWeightProfile> GetDefaultGenreProfiles() => new Dictionary<string, GenreWeightProfile>();

        /// <summary>The channel set changed: the mood target is looked up again by name.</summary>
        public void OnChannelsChanged()
        {
            // A channel that has gone clears the target; Radio's centre stays as it was.
            if (TargetMood != null) TargetMood = GetMoodChannels().FirstOrDefault(c => string.Equals(c.Name, TargetMood.Name, StringComparison.OrdinalIgnoreCase));
        }

        internal IReadOnlyDictionary<string, MoodCacheEntry> SnapshotMoodEntries() => MoodCache.GetSnapshot();

        /// <summary>The mood row of the cached track whose audio hash matches.</summary>
        public Dictionary<string, object> GetTrackMoodDataByHash(string hash)
        {
            // No match yields a default pair whose key is null, and so a null result. Hashes are
            // compared without regard to case.
            var hit = MoodCache.GetSnapshot().FirstOrDefault(kv => string.Equals(kv.Value.AudioStreamSha256, hash, StringComparison.OrdinalIgnoreCase));
            if (hit.Key == null) return null;
            var data = GetTrackMoodData(hit.Key);
            // The matching url is added to the row so the caller knows which file the hash named.
            data["url"] = hit.Key;
            return data;
        }

        // ---- edges and load diagnostics ----

        public EdgeCoverage EdgeCoverage() => _edges.Coverage();
        /// <summary>
        /// Edges serve only when they are not disabled and the store reports Ready.
        /// </summary>
        public bool EdgeTransitionsActive => !Settings.DisableEdgeTransitions && _edges.ServingState == EdgeLookup.Ready;

        public EdgeSegmentsView EdgeSegmentsFor(string url)
        {
            // An unscanned track looks up a null hash; the lookup's result and the active flag
            // decide the view.
            var lookup = _edges.TryGet(MoodCache.LookupMoodCache(url)?.AudioStreamSha256, out var row);
            return EdgeSegments.From(lookup, row, EdgeTransitionsActive);
        }

        // The cache reads only the JSON catalog: no sidecar or store load has been made, so these stay unknown.
        public long? LastSidecarLoadMs => null;
        public int? LastSidecarLoadCount => null;
        public long? LastStoreLoadMs => null;
        public int? LastStoreLoadCount => null;
        public (int? version, string status) SidecarVerdict => (null, null);
}
}
