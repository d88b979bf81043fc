/*
 * Reduces recorded probes to one journal word. Any Applied or Present probe gives "on" or "off"
 * from the switch, otherwise any Building probe gives "building", and otherwise "none".
 */
using System.Collections.Generic;
using System.Linq;
using ZalreRio.Core;

namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// Settles the "edges" journal key from what the probes recorded.
    /// </summary>
    public static class EdgeJournal
    {
        public static string Word(bool switchOn, IEnumerable<EdgeProbe> probes)
        {
            bool any = false,
                building = false;
            // A null sequence counts as empty, so it yields "none".
            foreach (var p in probes ?? Enumerable.Empty<EdgeProbe>())
            {
                if (p == EdgeProbe.Applied || p == EdgeProbe.Present) any = true;
                else if (p == EdgeProbe.Building) building = true;
            }

            return any ? (switchOn ? "on" : "off") : (building ? "building" : "none");
        }
    }
}
