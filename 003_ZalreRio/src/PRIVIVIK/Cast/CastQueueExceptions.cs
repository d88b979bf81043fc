namespace PRIVIVIK.Cast
{
    /// <summary>A queue mutation that MusicBee must not apply after its awaited send failed.</summary>
    public sealed class CastQueueCommandException : System.InvalidOperationException
    {
        /// <summary>Stable error code for the failure.</summary>
        public string Code { get; }
        /// <summary>
        /// Callers branch on Code, so keep existing codes unchanged.
        /// </summary>
        public CastQueueCommandException(string code, string message)
            : base(message) { Code = code; }
    }
    /// <summary>
    /// Carries no code; only the message describes the change.
    /// </summary>
    public sealed class CastQueueChangedException : System.InvalidOperationException
    { public CastQueueChangedException(string message) : base(message) { } }
}
