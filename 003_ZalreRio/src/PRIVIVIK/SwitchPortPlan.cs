using System;

namespace PRIVIVIK
{
    // The result of a port switch decision: the new REST port and the port
    // above it, always as a pair.
    public readonly struct SwitchPlan
    {
        public bool CanSwitch { get; }
        public int NewRestPort { get; }
        public int NewSmtcPort { get; }

        // Both ports of the new pair.
        public int[] AclPortsToAdd { get; }

        SwitchPlan(bool canSwitch, int newRestPort, int newSmtcPort, int[] aclPortsToAdd)
        {
            CanSwitch = canSwitch;
            NewRestPort = newRestPort;
            NewSmtcPort = newSmtcPort;
            AclPortsToAdd = aclPortsToAdd;
        }

        internal static SwitchPlan For(int newRestPort)
        {
            // The second port is always REST + 1. For example, 8080 pairs with 8081.
            int port = newRestPort + 1;
            return new SwitchPlan(true, newRestPort, port, new[] { newRestPort, port });
        }

        /// <summary>
        /// None carries an empty ACL array, not null.
        /// </summary>
        public static readonly SwitchPlan None =
            new SwitchPlan(false, 0, 0, Array.Empty<int>());
    }

    public static class SwitchPortPlan
    {
        // Takes the first candidate pair, in ladder order, whose two ports are
        // both free and whose REST port is above the current one. Failing that,
        // the first free pair at or below the current one; failing that, None.
        // `isFree` is a delegate so the plan can be tested without binding.
        public static SwitchPlan Compute(int currentRestPort, Func<int, bool> isFree)
        {
            if (isFree == null) throw new ArgumentNullException("isFree");

            // -1 means that no free pair at or below the current port has been seen yet.
            int firstBelow = -1;
            foreach (var pair in PortLadder.CandidatePairs())
            {
                int rest = pair.Item1;
                int smtc = pair.Item2;
                // Both ports of the pair must be free, or the pair is skipped.
                if (!isFree(rest) || !isFree(smtc)) continue;

                // First pair strictly above us, in ladder order.
                if (rest > currentRestPort) return SwitchPlan.For(rest);

                // A free pair at or below ours, used only if no upper pair is free.
                if (firstBelow < 0) firstBelow = rest;
            }

            // Ladder order decides which pair is chosen, not the lowest port number.
            if (firstBelow < 0) return SwitchPlan.None;
            return SwitchPlan.For(firstBelow);
        }
    }
}
