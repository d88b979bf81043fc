namespace PRIVIVIK
{
    /// <summary>
    /// The SAC notification route. Hub and shell must agree on it exactly: the received
    /// path must equal <see cref="Path"/> and the method must be <see cref="Method"/>.
    /// </summary>
    public static class SacNotifyContract
    {
        /// `POST` only.
        public static readonly string Path = "/meta/notify";
        /// <summary>
        /// Hub and shell both read these values, so changing one changes the route on both sides.
        /// </summary>
        public static readonly string Method = "POST";
    }
}
