using System;

namespace PRIVIVIK
{
    /// <summary>
    /// A complete switch answer: which pair to listen on, and the ports whose
    /// reservations must exist before it does. `AclPortsToAdd` is both ports of the pair.
    /// </summary>
    public readonly struct SwitchPlan
    {
        /// <summary>
        /// The empty array, not null, lets callers iterate AclPortsToAdd without a check.
        /// </summary>
        public static readonly SwitchPlan None = new SwitchPlan(
            false, 0, 0, Array.Empty<int>());

        private SwitchPlan(bool canSwitch, int newRestPort, int newSmtcPort, int[] aclPortsToAdd)
        {
            CanSwitch = canSwitch;
            NewRestPort = newRestPort;
            NewSmtcPort = newSmtcPort;
            AclPortsToAdd = aclPortsToAdd;
        }

        public bool CanSwitch { get; }
        public int NewRestPort { get; }
        public int NewSmtcPort { get; }
        public int[] AclPortsToAdd { get; }

        /// <summary>The SMTC port is the REST port + 1.</summary>
        internal static SwitchPlan For(int newRestPort) =>
            new SwitchPlan(true, newRestPort, newRestPort + 1, new[] { newRestPort, newRestPort + 1 });
    }

    /// <summary>
    /// The one algorithm by which this plugin relocates. Pure, so the choice is
    /// tested without a machine.
    /// </summary>
    public static class SwitchPortPlan
    {
        /// <summary>
        /// The first free pair above the current REST port on the ladder, else the first
        /// free pair, else `SwitchPlan.None`. `isFree` is asked about both ports of a candidate.
        /// </summary>
        public static SwitchPlan Compute(int currentRestPort, Func<int, bool> isFree)
        {
            if (isFree == null) throw new ArgumentNullException(nameof(isFree));
            int firstFreeAnywhere = -1;
            // Pairs are tried in ladder order. The first match above the current port wins.
            foreach ((int restPort, int smtcPort) in PortLadder.CandidatePairs())
            {
                // Both ports must be free; half a pair is never used.
                if (!isFree(restPort) || !isFree(smtcPort)) continue;
                if (restPort > currentRestPort) return SwitchPlan.For(restPort);
                // A pair at or below the current port, including the current pair if reported
                // free, is only a fallback.
                if (firstFreeAnywhere < 0) firstFreeAnywhere = restPort;
            }
            // If nothing is free above, the plan wraps to the first free pair in ladder order.
            return firstFreeAnywhere < 0 ? SwitchPlan.None : SwitchPlan.For(firstFreeAnywhere);
        }
    }
}
