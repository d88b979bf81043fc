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
    }
}
