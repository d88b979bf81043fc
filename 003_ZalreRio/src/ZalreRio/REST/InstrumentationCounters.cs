/*
 * Process-wide long counters kept as public static fields with no guard of their own, so every
 * writer has to go through Interlocked, as RequestBody does.
 */
namespace ZalreRio.REST
{
    /// <summary>Process-wide counters for /diag, bumped with Interlocked.</summary>
    public static class InstrumentationCounters
    {
        public static long HttpInFlightRequests;
        public static long HttpTotalRequests;
        public static long HttpTotalErrors;
        /// <summary>
        /// Grows by every chunk RequestBody.ReadUtf8 reads, including chunks of bodies it then
        /// refuses as too large.
        /// </summary>
        public static long HttpBytesIn;
        public static long HttpBytesOut;
        public static long WsEventsSent;
        public static long WsEventsDropped;
        public static long MetaOutboundRequests;
        public static long MetaBytesSent;
        public static long MetaBytesReceived;
        public static long MetaLastLatencyMs;
        public static long MetaLastErrorTicksUtc;
        public static long SettingsReloadCount;
        public static long SettingsLastReloadTicksUtc;
        public static long LogTotalLines;
    }
}
