using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    // Everything about a started Radio that must not be persisted.
    // A fresh RadioRuntime is the defined stopped state.
    public class RadioRuntime
    {
        // The seed set, stored as a list.
        // The Prefer-diversity penalty counts with multiplicity.
        public IReadOnlyList<string> SeedUrls { get; private set; } = new List<string>();

        // The seed set as generations; SeedUrls is their flattened form.
        public IReadOnlyList<SeedGeneration> SeedGenerations { get; private set; } = new List<SeedGeneration>();

        public FlowState Flow { get; private set; } = FlowState.Smooth();

        // How literally the centre is kept, on a 0..1 scale.
        public double Tightness { get; private set; } = 0.38;

        // On the same 0..1 scale as Tightness; where null, the strength curves derived from Tightness apply.
        public double? ReachOverride { get; private set; }
        public double? GlideOverride { get; private set; }

        /// <summary>
        /// A new tightness drops any manual reach and glide readings.
        /// </summary>
        public void SetTightness(double t) { Tightness = Clamp01(t); ClearPullOverrides(); }

        // A manual dial reading pins both strengths until something else (a new tightness) clears it.
        public void SetPullOverrides(double reach, double glide)
        {
            ReachOverride = Clamp01(reach);
            GlideOverride = Clamp01(glide);
        }

        public void ClearPullOverrides() { ReachOverride = null; GlideOverride = null; }

        // How many tracks the run has ordered.
        public int OrderedCount { get; private set; }

        // The pick mode the last stopped run used; Automatic is never stored here.
        public AutoQPickMode LastPickMode { get; private set; } = AutoQPickMode.Weighted;

        /// <summary>
        /// The mode a started run samples with: the pinned setting when there is one, otherwise
        /// the system the last run used, otherwise weighted.
        /// </summary>
        public AutoQPickMode ResolveStartPickMode(AutoQPickMode configured)
        {
            // LastPickMode is never Automatic, so the result is never Automatic either.
            return configured == AutoQPickMode.Automatic ? LastPickMode : configured;
        }

        public RadioSource Source { get; private set; }

        public RadioSource LastSource { get; private set; }

        public DateTime? StartedUtc { get; private set; }

        // The active station boundary, or null off-station.
        public string StationId { get; private set; }

        // Tracks excluded from the station run. Always non-null.
        public ISet<string> ExcludedUrls { get; private set; } = new HashSet<string>();

        // Tracks boosted in the station run. Always non-null.
        public ISet<string> BoostedUrls { get; private set; } = new HashSet<string>();

        // Whether the run is exempt from the per-artist and per-genre quota.
        public bool GenreQuotaExempt { get; private set; }

        // The journey's destination track. Null outside a journey.
        public string JourneyDestinationUrl { get; private set; }

        public bool BudgetExhausted
        {
            get
            {
                // Never true without a budget. Otherwise true from the moment elapsed minutes
                // reach it.
                return RunBudgetMinutes.HasValue && RunMinutes >= RunBudgetMinutes.Value;
            }
        }

        // The run's centre as (valence, arousal), or null.
        public (double, double)? Center { get; private set; }

        // Starts a fresh run from a seed list; station, journey and program state are cleared.
        public void ConfigureRun(
            IReadOnlyList<string> seedUrls,
            (double, double)? center)
        {
            // Copied, so later changes to the caller's list do not alter the run's seeds.
            SeedUrls = seedUrls != null
                ? new List<string>(seedUrls)
                : new List<string>();
            // A fresh run starts with a single generation holding all seeds.
            SeedGenerations = new List<SeedGeneration> { new SeedGeneration(SeedUrls) };
            JourneyDestinationUrl = null;
            Center = center;
            OrderedCount = 0;
            ClearStationRun();
            GenreQuotaExempt = false;
            ClearProgramRun();
        }

        public void SetStationRun(string stationId, ISet<string> excluded, ISet<string> boosted)
        {
            StationId = stationId;
            // Null sets become empty ones, keeping both sets non-null.
            ExcludedUrls = excluded ?? new HashSet<string>();
            BoostedUrls = boosted ?? new HashSet<string>();
        }

        private void ClearStationRun()
        {
            StationId = null;
            ExcludedUrls = new HashSet<string>();
            BoostedUrls = new HashSet<string>();
        }

        public void SetGenreQuotaExempt(bool exempt)
        {
            GenreQuotaExempt = exempt;
        }

        public void SetJourney(string destinationUrl)
        {
            JourneyDestinationUrl = string.IsNullOrEmpty(destinationUrl) ? null : destinationUrl;
        }

        public string? ProgramId { get; private set; }
        public int ProgramEntryIndex { get; private set; }
        public int ProgramTracksUnderEntry { get; private set; }
        public double ProgramMinutesUnderEntry { get; private set; }
        public double RunMinutes { get; private set; }
        public double? RunBudgetMinutes { get; private set; }

        public void SetProgramRun(string? programId, int entryIndex,
                                  int tracksUnderEntry = 0, double minutesUnderEntry = 0)
        {
            ProgramId = string.IsNullOrEmpty(programId) ? null : programId;
            ProgramEntryIndex = entryIndex;
            ProgramTracksUnderEntry = tracksUnderEntry;
            ProgramMinutesUnderEntry = minutesUnderEntry;
            // Entering a program drops any run budget and its elapsed minutes.
            RunBudgetMinutes = null;
            RunMinutes = 0;
        }

        /// <summary>Debit one played track against the entry it played under. No-op outside a program.</summary>
        public void CountProgramPlay(double minutes)
        {
            if (ProgramId == null)
                return;
            ProgramTracksUnderEntry++;
            // Zero or negative minutes still count the track but add no time.
            if (minutes > 0)
                ProgramMinutesUnderEntry += minutes;
        }

        public void SetRunBudget(double? minutes)
        {
            // Null, zero or negative means no budget. Elapsed time restarts either way.
            RunBudgetMinutes = minutes is > 0 ? minutes : null;
            RunMinutes = 0;
        }

        public void CountRunPlay(double minutes)
        {
            if (minutes > 0)
                RunMinutes += minutes;
        }

        public void RestoreRunBudget(double? budgetMinutes, double elapsedMinutes)
        {
            RunBudgetMinutes = budgetMinutes is > 0 ? budgetMinutes : null;
            // Negative elapsed time is floored to zero.
            RunMinutes = elapsedMinutes > 0 ? elapsedMinutes : 0;
        }

        private void ClearProgramRun()
        {
            ProgramId = null;
            ProgramEntryIndex = 0;
            ProgramTracksUnderEntry = 0;
            ProgramMinutesUnderEntry = 0;
        }

        public void Reanchor(IReadOnlyList<SeedGeneration> generations, (double, double)? center)
        {
            // SeedUrls is rebuilt from the generations in order, so the two never disagree.
            SeedGenerations = generations != null
                ? new List<SeedGeneration>(generations)
                : new List<SeedGeneration>();
            var flat = new List<string>();
            foreach (var g in SeedGenerations)
                flat.AddRange(g.Urls);
            SeedUrls = flat;
            // A null center must not erase the run's only centre record.
            if (center.HasValue)
                Center = center;
        }

        public void AimAt((double, double) center)
        {
            Center = center;
        }

        /// <summary>
        /// Moves the centre a fraction of the way to or from a track. Example: centre (0.5, 0.5),
        /// track (0.9, 0.1), weight 0.25, toward → (0.6, 0.4); away → (0.4, 0.6). The result is
        /// clamped to 0..1. Without a centre, or with a non-positive weight, nothing moves.
        /// </summary>
        public void NudgeCenter((double, double) track, double weight, bool toward)
        {
            if (!Center.HasValue || weight <= 0)
                return;
            var (cv, ca) = Center.Value;
            var dv = track.Item1 - cv;
            var da = track.Item2 - ca;
            var sign = toward ? 1 : -1;
            Center = (Clamp01(cv + sign * weight * dv), Clamp01(ca + sign * weight * da));
        }

        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        public void SetFlow(FlowState flow)
        {
            // A null flow leaves the current flow in place.
            if (flow != null) Flow = flow;
        }

        public void CountOrdered(int n)
        {
            OrderedCount += n;
        }

        public void MarkStarted(RadioSource source, DateTime nowUtc)
        {
            Source = source;
            // LastSource is never cleared by MarkStopped, so it outlives the run.
            LastSource = source;
            StartedUtc = nowUtc;
        }

        public void MarkStopped(AutoQPickMode current)
        {
            // Automatic is never stored, which keeps ResolveStartPickMode from returning it.
            if (current != AutoQPickMode.Automatic)
                LastPickMode = current;
            // Stopping keeps seeds, centre, flow, tightness and OrderedCount. Only per-run
            // boundaries and budgets are cleared.
            StartedUtc = null;
            ClearStationRun();
            GenreQuotaExempt = false;
            JourneyDestinationUrl = null;
            ClearProgramRun();
            RunMinutes = 0;
            RunBudgetMinutes = null;
        }
    }
}
