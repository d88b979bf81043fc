namespace ZalreRio.Shell
{
  // What to do with an instance's Settings.xml when it starts (see InstanceConfigRules).
  public enum InstanceConfigAction
  {
    UseOwn,
    AskInheritOrClean,
    AdoptShared,
    StartClean,
  }

  // One MusicBee instance this machine has seen.
  public sealed class InstanceRecord
  {
    public string Id { get; init; }
  }

  /// <summary>
  /// The id goes into the file name verbatim, so id "a" gives Settings.a.xml.
  /// </summary>
  public static class InstanceIdentity
  {
    // The instance's own settings file, beside the shared Settings.xml.
    public static string ConfigFileName (string id) => "Settings." + id + ".xml";
  }
}
