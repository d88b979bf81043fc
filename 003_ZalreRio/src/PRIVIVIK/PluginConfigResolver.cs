using System.IO;

namespace PRIVIVIK
{
    public static class PluginConfigResolver
    {
        /// <summary>
        /// <c>&lt;appDataRoot&gt;\MusicBee\ZalreRio\zalrerio.json</c> wins when it exists;
        /// <c>&lt;installTreeRoot&gt;\AppData\ZalreRio\zalrerio.json</c> is the fallback.
        /// When neither exists the first path is returned.
        /// </summary>
        public static string Resolve(string appDataRoot, string installTreeRoot)
        {
            // Path.Combine throws on a null root.
            string roaming = Path.Combine(appDataRoot, "MusicBee", "ZalreRio", "zalrerio.json");
            string sibling = Path.Combine(installTreeRoot, "AppData", "ZalreRio", "zalrerio.json");
            // Only existence is tested. When both files exist the roaming file wins, so the
            // sibling path is returned only when it alone exists.
            if (!File.Exists(roaming))
                return File.Exists(sibling) ? sibling : roaming;
            return roaming;
        }
    }
}
