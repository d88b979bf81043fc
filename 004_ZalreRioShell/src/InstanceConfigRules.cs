using System;
using System.Linq;

namespace ZalreRio.Shell
{
  // What to do with Settings.xml when an instance starts. Pure, so the rule
  // that decides it can be checked outright, without a user.
  //
  // When an instance without its own configuration starts, it may take the
  // configuration that another instance already has, and then asks: inherit
  // the other set-up, or start clean.
  //
  // The shared Settings.xml is only offered when there is nothing to inherit.

  public sealed class InstanceConfigDecision
  {
    public InstanceConfigAction Action { get; init; }

    // The file to inherit from.
    public string               InheritFromPath     { get; init; }
    /// <summary>
    /// Set only for AskInheritOrClean; null otherwise.
    /// </summary>
    public InstanceRecord       InheritFromInstance { get; init; }
  }

  public static class InstanceConfigRules
  {
    public static InstanceConfigDecision Decide (bool ownConfigExists,
                                                 bool sharedConfigExists,
                                                 string sharedConfigPath,
                                                 InstanceRecord mostRecentlyUsedOther)
    {
      // An own configuration wins outright and no path is set, whatever the other arguments hold.
      if(ownConfigExists)
        return new InstanceConfigDecision { Action = InstanceConfigAction.UseOwn };

      // Checked before the shared file, so another instance's set-up wins over Settings.xml even
      // when both exist; the user then chooses inherit or clean.
      if(mostRecentlyUsedOther != null)
        return new InstanceConfigDecision
        {
          Action              = InstanceConfigAction.AskInheritOrClean,
          InheritFromInstance = mostRecentlyUsedOther,
          InheritFromPath     = InstanceIdentity.ConfigFileName(mostRecentlyUsedOther.Id)
        };

      if(sharedConfigExists)
        return new InstanceConfigDecision
        {
          Action          = InstanceConfigAction.AdoptShared,
          InheritFromPath = sharedConfigPath
        };

      // Reached only when nothing exists to take or inherit.
      return new InstanceConfigDecision { Action = InstanceConfigAction.StartClean };
    }

    // The default answer when there is nobody at the prompt (headless, unattended).
    public static bool InheritWhenNobodyAnswers => true;
  }
}
