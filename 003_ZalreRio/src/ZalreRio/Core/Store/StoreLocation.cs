using System;
using System.IO;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// Where a hub looks for the store truedat wrote: the one file truedat computes for a given
    /// catalog, resolved without any machine-global discovery map. A hub acts on the store of its
    /// own library and never guesses which store is someone else's.
    /// </summary>
    internal static class StoreLocation
    {
        internal const string FileName = "truedat.db";

        /// <summary>
        /// This library's own id: FNV-1a 64 over the UTF-16 code units of the normalized folder path
        /// (lower-cased, \ for /, no trailing separator), 16 lowercase-hex characters, wrap arithmetic.
        /// </summary>
        internal static string LibraryId(string catalogDir)
        {
            // Normalised so spellings of one folder hash alike: "C:/Music/" and "c:\Music" both
            // become "c:\music".
            string n = catalogDir.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
            // This and the multiplier below are the FNV-1a 64-bit offset basis and prime. Changing
            // either changes every library id, and no store under the old id is found.
            ulong hash = 14695981039346656037UL;
            foreach (char ch in n)
            {
                // Each UTF-16 code unit is folded in whole, not byte by byte. The multiply wraps
                // modulo 2^64 in the default unchecked context.
                hash ^= ch;
                hash *= 1099511628211UL;
            }
            // "x16" pads to exactly 16 lowercase hex digits, leading zeros kept.
            return hash.ToString("x16");
        }

        /// <summary>
        /// Whether a path is on a network volume — a UNC path or a network-mapped drive. A mapped
        /// drive answers <see cref="DriveType.Network"/>; anything that cannot be asked is not.
        /// </summary>
        internal static bool IsNetworkPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string full;
            try { full = Path.GetFullPath(path); }
            catch { return false; }
            // A UNC path is network by its form alone; no drive query is needed.
            if (full.StartsWith(@"\\", StringComparison.Ordinal))
                return true;
            string root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
                return false;
            // A drive query that fails counts as local, so an odd root falls back to the store
            // beside the catalog.
            try { return new DriveInfo(root).DriveType == DriveType.Network; }
            catch { return false; }
        }

        /// <summary>
        /// Ordinary library: truedat writes <c>truedat.db</c> into the catalog's own folder. Network
        /// catalog: truedat keeps the store under <c>%LOCALAPPDATA%\truedat\&lt;lib&gt;\</c> on the
        /// machine truedat runs on, keyed by that library's own id, never guessed.
        /// </summary>
        internal static string Resolve(string catalogPath, out string reason, string localAppData = null)
        {
            if (string.IsNullOrWhiteSpace(catalogPath))
            {
                reason = "no catalog path, so no store location";
                return null;
            }
            string dir;
            try { dir = Path.GetDirectoryName(Path.GetFullPath(catalogPath)); }
            catch (Exception ex)
            {
                reason = "catalog path " + catalogPath + " is not a usable path (" + ex.Message + ")";
                return null;
            }
            // A catalog given as a bare root such as C:\ has no parent folder.
            if (string.IsNullOrEmpty(dir))
            {
                reason = "catalog path " + catalogPath + " has no folder";
                return null;
            }

            if (IsNetworkPath(dir))
            {
                string id = LibraryId(dir);
                // Injectable for tests. Otherwise this is the process's own per-user folder, so
                // the store is found only for the same user on the same machine.
                string local = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local))
                {
                    reason = "catalog folder is a network location and this process has no local application data folder (library id " + id + ")";
                    return null;
                }
                reason = "catalog folder is a network location; truedat keeps the store local (library id " + id + "); found only when truedat ran on this machine as this user without --store or --store-dir";
                return Path.Combine(local, "truedat", id, FileName);
            }

            reason = "beside the catalog";
            return Path.Combine(dir, FileName);
        }
    }
}
