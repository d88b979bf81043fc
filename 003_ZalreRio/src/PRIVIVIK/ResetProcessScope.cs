using System;
using System.IO;

namespace PRIVIVIK
{
    /// <summary>
    /// Ownership verdict for one live process, decided from its image path rather
    /// than from its name.
    /// </summary>
    public enum ResetProcessVerdict
    {
        /// <summary>Image path is this install's player or Shell <c>.exe</c>. Terminable.</summary>
        OwnExe = 0,
        /// <summary>Image path is something else — left untouched.</summary>
        NotOurExe = 1,
        /// <summary>No image path or install root was available, or it could not be resolved.</summary>
        Unproven = 2,
    }

    /// <summary>What the reset sweep does with one process.</summary>
    public enum ResetProcessAction
    {
        /// <summary>Terminate.</summary>
        Stop,
        /// <summary>Leave running and count as blocked.</summary>
        Block,
    }

    /// <summary>
    /// Pure policy for a trust reset: what to do with a live player or Shell
    /// process, decided from its full image path rather than from a process name.
    /// </summary>
    public static class ResetProcessScope
    {
        /// <summary>Image filename of the player.</summary>
        public const string MusicBeeExe = "MusicBee.exe";

        /// <summary>Plugin subfolder under the install root.</summary>
        public const string PluginsDir = "Plugins";

        /// <summary>Image filename of the Shell host.</summary>
        public const string ShellExe = "ZalreRio.exe";

        /// <summary>
        /// Whether one live process is this install's player or Shell, compared by fully
        /// qualified path identity. Never matches on name alone.
        /// <para>
        /// Both inputs are normalised through <c>Path.GetFullPath</c> before comparison.
        /// </para>
        /// </summary>
        /// <remarks>
        /// The comparison is an exact full path, never a prefix, so it cannot confuse
        /// <c>C:\Games\MusicBee</c> with <c>C:\Games\MusicBee old</c>.
        /// </remarks>
        public static ResetProcessVerdict Classify(string installRoot, string processImagePath)
        {
            // A missing path or root yields Unproven, which Decide always turns into Block.
            if (string.IsNullOrEmpty(processImagePath) || string.IsNullOrEmpty(installRoot))
                return ResetProcessVerdict.Unproven;
            try
            {
                // GetFullPath resolves "." and "..", forward slashes and relative parts, so
                // "C:\MB\.\MusicBee.exe" equals "C:\MB\MusicBee.exe". Relative inputs resolve
                // against the current directory.
                string root = Path.GetFullPath(installRoot);
                string image = Path.GetFullPath(processImagePath);
                // Combine copes with a root that has or lacks a trailing separator; GetFullPath
                // then canonicalises the result the same way as the image.
                string ownMusicBee = Path.GetFullPath(Path.Combine(root, MusicBeeExe));
                string ownShell = Path.GetFullPath(
                    Path.Combine(root, PluginsDir, ShellExe));
                // This is whole-path equality ignoring case. The same file name anywhere else is
                // NotOurExe.
                bool own = string.Equals(image, ownMusicBee, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(image, ownShell, StringComparison.OrdinalIgnoreCase);
                return own ? ResetProcessVerdict.OwnExe : ResetProcessVerdict.NotOurExe;
            }
            catch (Exception)
            {
                // Any failure to resolve either path counts as unproven, never as ours.
                return ResetProcessVerdict.Unproven;
            }
        }

        /// <summary>
        /// What the sweep does with one process. Anything not proven ours is blocked,
        /// as is the player when the caller did not decide to stop it.
        /// </summary>
        /// <param name="verdict">From <see cref="Classify"/>.</param>
        /// <param name="isMusicBee">True for the player; false for the Shell host.</param>
        /// <param name="stop">The caller's terminate decision for this process.</param>
        public static ResetProcessAction Decide(
            ResetProcessVerdict verdict, bool isMusicBee, bool stop)
        {
            // Both Unproven and NotOurExe block.
            if (verdict != ResetProcessVerdict.OwnExe) return ResetProcessAction.Block;
            // The stop flag is consulted only for the player; a proven Shell host is always
            // stopped.
            if (isMusicBee && !stop) return ResetProcessAction.Block;
            return ResetProcessAction.Stop;
        }
    }
}
