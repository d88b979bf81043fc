namespace ZalreRio.Core
{
    /// <summary>
    /// Auto-heart settings.
    /// </summary>
    public class AutoHeartSettings
    {
        /// <summary>Whether auto-heart evaluation is active.</summary>
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Enabled starts false, so auto-heart evaluation stays off until a caller sets it.
        /// </summary>
        public AutoHeartSettings() { }
    }
}
