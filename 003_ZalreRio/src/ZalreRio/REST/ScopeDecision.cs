/*
 * Holds the result of a scope check: whether the request may go on and, if not, the status, error
 * code and details to report.
 */
namespace ZalreRio.REST
{
    public sealed class ScopeDecision
    {
        /// <summary>
        /// Each read returns a new instance, so a caller that changes its fields does not affect
        /// later uses.
        /// </summary>
        public static ScopeDecision Allowed { get { return new ScopeDecision { Allow = true }; } }

        public bool Allow { get; set; }
        public int StatusCode { get; set; }
        public string ErrorCode { get; set; }
        public string State { get; set; }
        public string Capability { get; set; }
        public string Message { get; set; }
        public string CharmId { get; set; }
    }
}
