using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>The AutoQ section of the hub's settings (HubSettings.AutoQ).</summary>
    [SettingsSection]
    public class AutoQSettings
    {
        public bool Enabled { get; set; }

        /// <summary>File name of the mood model in use (MoodModelSelection).</summary>
        public string Model { get; set; }

        public bool UseTrainedModel { get; set; }

        public bool ClearQueueOnMoodRefresh { get; set; }

        /// <summary>Write the estimated mood into a MusicBee tag.</summary>
        public bool WriteMoodTags { get; set; }

        /// <summary>The MetaDataType name of that tag: "Mood" or "Custom1".."Custom16".</summary>
        public string MoodTagField { get; set; }

        /// <summary>The display name MusicBee shows for MoodTagField.</summary>
        public string MoodTagFieldName { get; set; }

        public bool MoodTagIncludeEmojis { get; set; }

        public bool MoodTagMultiValue { get; set; }

        public EstimationSettings Estimation { get; set; } = new EstimationSettings();

        // ---- Picking (GET/PUT /autoq/settings) ----
        /// <summary>How picks are made (the settings window's list; Weighted is its default).</summary>
        public AutoQPickMode PickMode { get; set; } = AutoQPickMode.Weighted;
        public bool FreshStrict { get; set; }
        public AutoHeartSettings AutoHeart { get; set; } = new AutoHeartSettings();
        public int QueueThreshold { get; set; } = 3;
        public int BatchSize { get; set; } = 5;
        public int VibeListSize { get; set; }
        public int GenreQuota { get; set; }
        public int ArtistQuota { get; set; }
        public int MaxTrackLengthSeconds { get; set; }
        public int SlideEvery { get; set; } = 10;
        public int MinReplayMinutes { get; set; }
        public int DiversityWindowSize { get; set; }
        public int SendWaypointCap { get; set; }
        public int SendQueueCap { get; set; }
        public int SendMaxSeeds { get; set; }
        public double FunnelReach01 { get; set; }
        public double GlideTightness { get; set; } = 0.6;
        public double ContinuityKeyWeight { get; set; } = 0.25;
        public double ContinuityHarmonicTextureWeight { get; set; }
        public double ContinuityDynamicsWeight { get; set; }
        public double ContinuityLevelStepWeight { get; set; }
        public double SlideReach { get; set; } = 0.35;
        public double MoodMatchWeight { get; set; }
        public double RecencyDecayLambda { get; set; }
        public double RecencyPenaltyDecay { get; set; }
        public double MinSessionEntropy { get; set; }
        public double SendRefreshWeight { get; set; }
        public double SendBoostStrength { get; set; }
        public bool ExcludeSpeechTracks { get; set; }
        public bool ServeRatedTracks { get; set; }
        public bool DisableEdgeTransitions { get; set; }
        public bool ContinuityPreferKeyCompatible { get; set; } = true;
        public bool ContinuityHarmonicTextureAuto { get; set; } = true;
        public bool ContinuityDynamicsAuto { get; set; } = true;

        /// <summary>"strict" or "blended" (EdgePoint.ParseMode).</summary>
        public string EdgeKeyMode { get; set; }

        /// <summary>Player filter (DSL) every pick must pass; empty = none.</summary>
        public string Filter { get; set; }

        // Send behaviour; each holds one of the words PUT /autoq/settings accepts.
        public string SendMode { get; set; }
        public string SendIdleStart { get; set; }
        public string SendMagnetPolicy { get; set; }
        public string SendWaypointOverflow { get; set; }
        public string SendQueuePlacement { get; set; }
        public string SendRefill { get; set; }

        public ScoringWeights ScoringWeights { get; set; } = new ScoringWeights();
        public ReactionScores ReactionScores { get; set; } = new ReactionScores();
        public InfluenceScores InfluenceScores { get; set; } = new InfluenceScores();

        /// <summary>The user's mood channels; null = the defaults.</summary>
        public List<MoodChannel> MoodChannels { get; set; }

        // The dice (POST /autoq/dice) defaults; null = library, play, album.
        public string DiceScope { get; set; }
        public string DiceOnPress { get; set; }
        public string DiceRolls { get; set; }

        /// <summary>Brings every knob back into the range the settings routes accept, sections included.</summary>
        public void Validate()
        {
            QueueThreshold = System.Math.Max(1, System.Math.Min(50, QueueThreshold));
            BatchSize = System.Math.Max(1, System.Math.Min(50, BatchSize));
            GenreQuota = System.Math.Max(0, GenreQuota);
            ArtistQuota = System.Math.Max(0, ArtistQuota);
            MaxTrackLengthSeconds = System.Math.Max(0, MaxTrackLengthSeconds);
            SlideEvery = System.Math.Max(0, System.Math.Min(50, SlideEvery));
            MinReplayMinutes = System.Math.Max(0, System.Math.Min(1440, MinReplayMinutes));
            DiversityWindowSize = System.Math.Max(0, System.Math.Min(100, DiversityWindowSize));
            FunnelReach01 = System.Math.Max(0, System.Math.Min(1, FunnelReach01));
            GlideTightness = System.Math.Max(0, System.Math.Min(1, GlideTightness));
            SlideReach = System.Math.Max(0, System.Math.Min(1, SlideReach));
            Estimation?.Validate();
            ScoringWeights?.Validate();
            ReactionScores?.Validate();
            InfluenceScores?.Validate();
        }

        public List<MoodChannel> GetMoodChannels() => MoodChannels != null && MoodChannels.Count > 0 ? MoodChannels : MoodChannel.DefaultChannels;
    }
}
