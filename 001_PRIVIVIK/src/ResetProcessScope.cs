using System;
using System.IO;

namespace PRIVIVIK;

/// <summary>
/// Pure scoping decision for the reset task's process stop: only MusicBee.exe
/// and Plugins\ZalreRio.exe under the resolved install root count as owned.
/// </summary>
public static class ResetProcessScope
{
    public const string MusicBeeExe = "MusicBee.exe";
    public const string PluginsDir = "Plugins";
    public const string ShellExe = "ZalreRio.exe";

    /// <summary>
    /// OWN when the candidate's resolved image path is one of the two allow-
    /// listed singles under the resolved install root; OTHER when its path
    /// resolved to something else (MusicBee launched from elsewhere on disk);
    /// UNPROVEN when a path is missing or cannot be normalized - no guess from
    /// the name.
    /// </summary>
    public static ResetProcessVerdict Classify(string installRoot, string processImagePath)
    {
        if (string.IsNullOrEmpty(processImagePath) || string.IsNullOrEmpty(installRoot))
            return ResetProcessVerdict.Unproven;
        try
        {
            // Normalising both sides makes forms like "C:\MB\..\MB\MusicBee.exe" compare equal to
            // the allow-listed path.
            string root = Path.GetFullPath(installRoot);
            string image = Path.GetFullPath(processImagePath);
            string mb = Path.GetFullPath(Path.Combine(root, MusicBeeExe));
            string shell = Path.GetFullPath(Path.Combine(root, PluginsDir, ShellExe));
            // Only an exact image match is owned. A same-named exe in another folder, or any other
            // file under the root, is Other.
            bool own = string.Equals(image, mb, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(image, shell, StringComparison.OrdinalIgnoreCase);
            return own ? ResetProcessVerdict.Own : ResetProcessVerdict.Other;
        }
        catch (Exception)
        {
            // Any normalisation failure is Unproven, which Decide blocks just like Other.
            return ResetProcessVerdict.Unproven;
        }
    }

    /// <summary>
    /// The stop decision. Only an OWNED candidate may be stopped, and MusicBee
    /// itself only when <paramref name="stop"/> is requested; everything else is
    /// blocked. A non-owned candidate is never closed.
    /// </summary>
    public static ResetProcessAction Decide(ResetProcessVerdict verdict, bool isMusicBee, bool stop)
    {
        // Unproven and Other both block; only Own can ever lead to Stop.
        if (verdict != ResetProcessVerdict.Own) return ResetProcessAction.Block;
        if (isMusicBee && !stop) return ResetProcessAction.Block;
        return ResetProcessAction.Stop;
    }
}
