namespace ZalreRio.Core
{
    /// <summary>
    /// The queue-driver arbiter: precedence between AutoQ and TrueShuffle when
    /// MusicBee's next track runs dry.
    /// </summary>
    public static class QueueDriver
    {
        /// <summary>
        /// What drives top-up: AutoQ wins when both are on. PickMode.None
        /// counts as off.
        /// </summary>
        public static QueueDriverMode Effective(bool autoQEnabled, AutoQPickMode pickMode,
            bool shuffleEnabled)
        {
            // AutoQ with PickMode.None falls through, so shuffle can still drive.
            if (autoQEnabled && pickMode != AutoQPickMode.None) return QueueDriverMode.AutoQ;
            if (shuffleEnabled) return QueueDriverMode.TrueShuffle;
            return QueueDriverMode.Off;
        }

        public static bool Fills(QueueDriverMode mode)
        {
            // Both TrueShuffle and Off return false.
            return mode == QueueDriverMode.AutoQ;
        }

        public static string Describe(QueueDriverMode mode)
        {
            switch (mode)
            {
                case QueueDriverMode.AutoQ: return "AutoQ";
                case QueueDriverMode.TrueShuffle: return "TrueShuffle";
                default: return "Off";
            }
        }

        /// <summary>
        /// The driver label: AutoQ with the active station's name, else the
        /// active journey's name, else the pick mode.
        /// </summary>
        public static string DescribeFull(QueueDriverMode mode, AutoQPickMode pickMode,
            string activeStation, string activeJourney)
        {
            if (mode != QueueDriverMode.AutoQ) return Describe(mode);
            // The station wins when both names are set, and an empty name counts as unset.
            if (!string.IsNullOrEmpty(activeStation))
                return "AutoQ · Station: " + activeStation;
            if (!string.IsNullOrEmpty(activeJourney))
                return "AutoQ · Journey: " + activeJourney;
            // pickMode is appended as its enum name.
            return "AutoQ · " + pickMode;
        }
    }
}
