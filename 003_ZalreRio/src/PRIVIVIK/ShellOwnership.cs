using System;
using System.Collections.Generic;
using System.IO;

namespace PRIVIVIK
{
    // Side-effect-free checks of whether a process image is our own shell.
    public static class ShellOwnership
    {
        public const string ShellImageName = "ZalreRio.exe";

        // True only if there is at least one holder and every holder is our
        // shell from our install.
        public static bool AllHoldersAreOurShell(
            IEnumerable<string> holderImages, string ourInstallId)
        {
            if (holderImages == null || string.IsNullOrWhiteSpace(ourInstallId))
                return false;
            // An empty sequence leaves `saw` false, so having no holders returns false.
            bool saw = false;
            foreach (var image in holderImages)
            {
                saw = true;
                if (!IsOurShell(image, ourInstallId)) return false;
            }
            return saw;
        }

        // The image must be our executable and must resolve to our install.
        public static bool IsOurShell(string holderImage, string ourInstallId)
        {
            if (string.IsNullOrWhiteSpace(holderImage) ||
                string.IsNullOrWhiteSpace(ourInstallId)) return false;
            string imageName;
            string installRoot;
            // A path the Path methods cannot parse counts as not ours.
            try
            {
                imageName = Path.GetFileName(holderImage);
                installRoot = Path.GetDirectoryName(holderImage);
            }
            catch
            {
                return false;
            }
            if (!string.Equals(imageName, ShellImageName,
                    StringComparison.OrdinalIgnoreCase)) return false;
            // A bare "ZalreRio.exe" with no directory has an empty install root and is refused.
            if (string.IsNullOrEmpty(installRoot)) return false;
            return string.Equals(
                InstallIdentity.ForInstallContaining(installRoot),
                ourInstallId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
