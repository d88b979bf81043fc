namespace PRIVIVIK.Cast
{
    /// <summary>A Cast device found on the network.</summary>
    public sealed class CastReceiver
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Defaults to 8009, the standard Cast device port, unless set otherwise.
        /// </summary>
        public int Port { get; set; } = 8009;
        public string Model { get; set; }
        public string CastBuild { get; set; }
        /// <summary>
        /// Whether the device lists the multizone service.
        /// </summary>
        public bool MultizoneSupported { get; set; }
    }
}
