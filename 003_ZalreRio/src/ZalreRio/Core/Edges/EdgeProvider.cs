using System.Security.Cryptography;
using ZalreRio.Core;

namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// There are no explicit values, so Head is 0 and a default TrackEdge is Head.
    /// </summary>
    public enum TrackEdge
    {
        Head,
        Tail
    }

    /// <summary>Which feature space a cached edge was computed under.</summary>
    public enum EdgeKeyMode
    {
        /// <summary>One feature family only.</summary>
        Strict,

        /// <summary>The slot the configured blend currently occupies.</summary>
        Blended
    }

    /// <summary>Why a lookup did not come back Ready.</summary>
    public enum EdgeLookup
    {
        /// <summary>
        /// NoFile is 0, so a default EdgeLookup reads as NoFile, not Ready.
        /// </summary>
        NoFile,
        Building,
        Ready,
        Mismatch
    }

    /// <summary>Why an acceptance probe did not take the transition.</summary>
    public enum EdgeProbe
    {
        /// <summary>
        /// Off is 0 and is the default of a fresh EdgeProbe.
        /// </summary>
        Off,
        NoData,
        Building,
        Present,
        Applied
    }

    /// <summary>Outcome of an exact-key store lookup.</summary>
    internal enum EdgeStoreLookup
    {
        /// <summary>
        /// NoSelection is 0 and is the default of a fresh EdgeStoreLookup.
        /// </summary>
        NoSelection,
        NoRow,
        Malformed,
        Found,
        Unreadable,
        /// <summary>The store carries no edge stamp: read the companion file instead.</summary>
        Unstamped
    }

}
