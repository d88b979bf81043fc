namespace ZalreRio.Core
{
    /// <summary>What redeeming a pairing code came to.</summary>
    public enum PairOutcome
    {
        Ok,
        /// <summary>No window is open (never armed, expired, spent or cancelled).</summary>
        Closed,
        /// <summary>A wrong code.</summary>
        Refused,
        /// <summary>The code was right but no secret could be minted.</summary>
        Unavailable
    }

    /// <summary>Why the last pairing window closed.</summary>
    public enum PairClosedReason
    {
        None,
        Replaced,
        Cancelled,
        Expired,
        AttemptsExhausted,
        Spent
    }
}
