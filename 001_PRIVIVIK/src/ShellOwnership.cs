using System;
using System.Collections.Generic;
using System.IO;

namespace PRIVIVIK
{
    /// <summary>
    /// Decides whether process holders are this install's own shell: the image name must be
    /// the shell's and its folder must map to the same install id.
    /// </summary>
    public static class ShellOwnership
    {
        public const string ShellImageName = "ZalreRio.exe";

        /// <summary>
        /// True when every holder path is this install's shell. An empty holder set,
        /// a null set or a missing install id is false.
        /// </summary>
        public static bool AllHoldersAreOurShell(
            IEnumerable<string> holderImages, string ourInstallId)
        {
            if (holderImages == null || string.IsNullOrWhiteSpace(ourInstallId))
                return false;
            // Tracks whether any holder was seen, so an empty set is false rather than vacuously
            // true.
            bool any = false;
            foreach (string image in holderImages)
            {
                any = true;
                // The first holder that is not ours decides the answer.
                if (!IsOurShell(image, ourInstallId)) return false;
            }
            return any;
        }

        /// <summary>
        /// True when the file name is the shell's and the file's own folder maps to the install id.
        /// </summary>
        public static bool IsOurShell(string holderImage, string ourInstallId)
        {
            if (string.IsNullOrWhiteSpace(holderImage) || string.IsNullOrWhiteSpace(ourInstallId))
                return false;
            string fileName;
            string folder;
            // A path these calls cannot parse counts as not ours.
            try
            {
                fileName = Path.GetFileName(holderImage);
                folder = Path.GetDirectoryName(holderImage);
            }
            catch
            {
                return false;
            }
            if (!string.Equals(fileName, ShellImageName, StringComparison.OrdinalIgnoreCase))
                return false;
            // A bare file name has no folder to map to an install, so it is not ours.
            if (string.IsNullOrEmpty(folder)) return false;
            // Install ids are compared ignoring case.
            return string.Equals(
                InstallIdentity.ForInstallContaining(folder), ourInstallId,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
