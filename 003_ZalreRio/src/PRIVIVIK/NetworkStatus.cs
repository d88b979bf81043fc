namespace PRIVIVIK
{
    public static class NetworkStatus
    {
        /// <summary>
        /// Computes the display state from the two input signals — whether the URL
        /// ACL still binds the port, and whether the hub answers the ping probe.
        /// </summary>
        public static NetworkState Evaluate(bool hasAcl, bool hubAnswers)
        {
            // A reserved port whose hub is silent takes precedence over On.
            if (hasAcl && !hubAnswers)
                return NetworkState.ReservedButNotAnswering;
            if (hasAcl)
                return NetworkState.On;
            // Without an ACL the state is Off, even if the hub answers.
            return NetworkState.Off;
        }
    }
}
