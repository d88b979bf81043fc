using System.IO;

namespace PRIVIVIK;

// The plugin reads ONE config file: the user's AppData copy, else the install-tree
// default.
public static class PluginConfigResolver
{
    public static string Resolve(string appDataRoot, string installTreeRoot)
    {
        string userCopy = Path.Combine(appDataRoot, "MusicBee", "ZalreRio", "zalrerio.json");
        string installDefault = Path.Combine(installTreeRoot, "AppData", "ZalreRio", "zalrerio.json");
        // The AppData path is returned whenever the install default is also missing, so the result
        // may name a file that does not exist.
        if (!File.Exists(userCopy) && File.Exists(installDefault)) return installDefault;
        return userCopy;
    }
}
