/*
 * Maps the remote-access flag and the stored access profile to a setup mode and its label, and
 * turns a mode change into a SetupPlan of the steps to apply.
 */
using System.Linq;
namespace PRIVIVIK;

public static class SetupModes
{
    public const int ProfilePrivateLan = 0;
    public const int ProfileSharedLan = 1;

    public static SetupMode From(bool allowRemote, int? accessProfile)
    {
        if (!allowRemote) return SetupMode.LocalOnly;
        // Any profile other than 0, including unknown values, means shared; a missing profile
        // means private.
        return accessProfile.HasValue && accessProfile.Value != ProfilePrivateLan ? SetupMode.SharedNetwork : SetupMode.PrivateNetwork;
    }

    public static string Label(SetupMode mode) => mode switch
    {
        SetupMode.PrivateNetwork => "My private network",
        SetupMode.SharedNetwork => "A shared network",
        _ => "This computer only",
    };
}

public sealed class SetupPlan
{
    public bool? AllowRemote { get; set; }
    public bool WriteProfile { get; set; }
    public int? Profile { get; set; }
    public bool ElevatedAdd { get; set; }
    public bool RestartHub { get; set; }

    public bool IsNoOp => AllowRemote == null && !WriteProfile && !ElevatedAdd;
}

public static class SetupTransition
{
    public static SetupPlan Plan(SetupMode from, SetupMode to, bool reservationsPresent)
    {
        var plan = new SetupPlan();
        bool remote = to != SetupMode.LocalOnly;
        bool fromRemote = from != SetupMode.LocalOnly;
        // AllowRemote stays null when the remote flag does not change, for example from
        // PrivateNetwork to SharedNetwork.
        if (remote != fromRemote) plan.AllowRemote = remote;
        int? profile = to == SetupMode.SharedNetwork ? ProfileOf(SetupMode.SharedNetwork)
            : to == SetupMode.PrivateNetwork ? (int?)ProfileOf(SetupMode.PrivateNetwork) : null;
        // Shared to LocalOnly writes Profile null; Private to Shared writes 1, with AllowRemote
        // null and RestartHub true.
        if (from != to) { plan.WriteProfile = true; plan.Profile = profile; }
        // add only while some entry or the rule is still missing
        plan.ElevatedAdd = remote && !reservationsPresent;
        // ElevatedAdd alone never restarts the hub, so an unchanged remote mode with missing
        // reservations gives a plan that is not a no-op but has RestartHub false.
        plan.RestartHub = plan.AllowRemote != null || plan.WriteProfile;
        return plan;
    }

    private static int ProfileOf(SetupMode mode)
        => mode == SetupMode.SharedNetwork ? SetupModes.ProfileSharedLan : SetupModes.ProfilePrivateLan;
}
