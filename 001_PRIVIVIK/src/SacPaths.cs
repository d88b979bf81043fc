using System;
using System.IO;
using System.Text;

namespace PRIVIVIK
{
    public static class SacPaths
    {
        /// <summary>Folder name under `%LOCALAPPDATA%\MBXHub`.</summary>
        public const string FolderName = "sac";

        /// <summary>Root for tests and callers with a known base (`%LOCALAPPDATA%`-shaped).</summary>
        public static bool TryRootFrom(string localAppData, out string root)
        {
            root = null;
            if (string.IsNullOrEmpty(localAppData)) return false;
            // A base of "C:\Data" gives "C:\Data\ZalreRio\sac".
            root = Path.Combine(localAppData, "ZalreRio", FolderName);
            return true;
        }

        /// <summary>
        /// The per-user SAC root. Overridable for tests (see <see cref="LocalAppDataResolver"/>).
        /// Returns false rather than guessing when the per-user data directory cannot be resolved.
        /// </summary>
        public static bool TryDefaultRoot(out string root)
        {
            // The resolver is read on every call, so a replacement takes effect at once.
            return TryRootFrom(LocalAppDataResolver(), out root);
        }

        /// <summary>
        /// The default root, or the relative `ZalreRio\sac` when the per-user data directory
        /// cannot be resolved. Prefer <see cref="TryDefaultRoot"/> where the path is then used.
        /// </summary>
        public static string DefaultRoot
        {
            get
            {
                string root;
                // The fallback is relative, so it resolves against the process's current
                // directory.
                return TryDefaultRoot(out root) ? root : Path.Combine("ZalreRio", FolderName);
            }
        }

        /// <summary>The Hub's secret file for one Hub.</summary>
        public static string HubKey(string root, string hubId)
        {
            // A null root falls back to DefaultRoot, which may be relative.
            return Path.Combine(root ?? DefaultRoot, "hub-" + Sanitize(hubId) + ".key");
        }

        /// <summary>
        /// The Hub's peer record for one Hub: `{ hubId, host, port, mode, pairedUtc }`
        /// (`hub-<id>.peer.json`).
        /// </summary>
        public static string HubPeer(string root, string hubId)
        {
            return Path.Combine(root ?? DefaultRoot, "hub-" + Sanitize(hubId) + ".peer.json");
        }

        /// <summary>The shell's secret file for one Hub.</summary>
        public static string ShellKey(string root, string hubId)
        {
            return Path.Combine(root ?? DefaultRoot, "shell-" + Sanitize(hubId) + ".key");
        }

        /// <summary>The shell's peer record (`{ hubId, host, port, mode, pairedUtc }`).</summary>
        public static string ShellPeer(string root)
        {
            return Path.Combine(root ?? DefaultRoot, "shell.peer.json");
        }

        public static string Sanitize(string s)
        {
            // Null or empty becomes "unknown", so every Hub id yields a file name.
            if (string.IsNullOrEmpty(s)) return "unknown";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Every other character, path separators included, becomes '-'. For example, "a/b
                // c" becomes "a-b-c".
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.')
                    sb.Append(c);
                else
                    sb.Append('-');
                // At most 64 characters are kept; the rest of the input is ignored.
                if (sb.Length >= 64) break;
            }
            // Edge dots are trimmed: "..hub." becomes "hub", and ".." becomes "" and then
            // "unknown".
            string clean = sb.ToString().Trim('.');
            return clean.Length == 0 ? "unknown" : clean;
        }

        /// <summary>
        /// The per-user data directory's source, exposed so tests can prove an unresolved
        /// directory is reported rather than replaced.
        /// </summary>
        public static Func<string> LocalAppDataResolver { get; set; } =
            () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
