namespace ZalreRio.Core
{
    /// <summary>
    /// The native client's own persisted queue-authority choice, carried inside the shared
    /// Cast configuration envelope. Mutable, hence never a shared default: the save/prepare
    /// handlers stamp the freshly allocated request id onto their parsed request.
    /// </summary>
    public sealed class NativeCastQueueConfigurationRequest
    {
        public string ConfigurationToken { get; set; }
        /// <summary>
        /// The save and prepare handlers set this after parsing, which is why each parsed request
        /// is its own instance.
        /// </summary>
        public string RequestId { get; set; }
        public string SessionId { get; set; }
        public PRIVIVIK.Cast.CastQueueMode Mode { get; set; }
        public PRIVIVIK.Cast.CastRemoteQueuePolicy RemotePolicy { get; set; }
    }

    /// <summary>
    /// What the settings API reports back after preparing a queue-authority configuration:
    /// the mode and remote policy, whether the choice is still in flight, and a status line.
    /// </summary>
    public sealed class NativeCastQueueConfigurationState
    {
        public PRIVIVIK.Cast.CastQueueMode Mode { get; set; }
        public PRIVIVIK.Cast.CastRemoteQueuePolicy RemotePolicy { get; set; }
        public bool Pending { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Marks Message as a failure rather than a status line. Message on its own does not say
        /// which it is.
        /// </summary>
        public bool MessageError { get; set; }
    }
}
