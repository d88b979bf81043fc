using System.Collections.Generic;

namespace ZalreRio.Core;

/// <summary>
/// The registry's revoked and banned lists. A banned refusal wins over a revoked one when both
/// are in force.
/// </summary>
internal sealed class CharmLists
{
    /// <summary>
    /// Readonly fixes the references only; entries stay mutable.
    /// </summary>
    public readonly List<CharmListEntry> Revoked = new List<CharmListEntry>();
    public readonly List<CharmListEntry> Banned = new List<CharmListEntry>();

    // A banned refusal beats the revoked one; busy follows whichever stream decides the refusal.
    public string Refusal => BannedRefusal ?? RevokedRefusal;
    public bool Busy => BannedRefusal == null ? RevokedBusy : BannedBusy;

    /// <summary>
    /// Null means this list gives no refusal, so Refusal is null only when both are.
    /// </summary>
    public string RevokedRefusal;
    public bool RevokedBusy;
    public string BannedRefusal;
    public bool BannedBusy;
}
