using System;
using Microsoft.Win32;

namespace PRIVIVIK
{
    /// <summary>
    /// Whether the shell starts with Windows, read from the current user's Run key and
    /// its StartupApproved state.
    /// </summary>
    public static class ShellStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupApprovedKey =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string RunValueName = "ZalreRio";

        /// <summary>
        /// Enabled when the Run value is present and StartupApproved is absent, empty,
        /// or starts with 0x02.
        /// </summary>
        public static bool IsEnabled(object runValue, object approvedValue)
        {
            if (runValue == null) return false;
            // A value of any other registry type reads as absent, so it counts as enabled.
            byte[] approved = approvedValue as byte[];
            if (approved == null || approved.Length == 0) return true;  // absent: enabled by default
            // Any first byte other than 0x02 counts as disabled.
            return approved[0] == 0x02;
        }

        /// <summary>Reads the live key; any failure is "not enabled", never an exception.</summary>
        public static bool IsEnabled()
        {
            try
            {
                object run;
                // A missing key gives a null value, which reads as not enabled.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    run = k != null ? k.GetValue(RunValueName) : null;
                object approved;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(StartupApprovedKey))
                    approved = k != null ? k.GetValue(RunValueName) : null;
                return IsEnabled(run, approved);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The shell is stopped when MusicBee closes only if it does not start with Windows.
        /// </summary>
        public static bool StopShellOnMusicBeeClose(bool startsWithWindows)
        {
            // A shell that starts with Windows outlives MusicBee. Otherwise it stops with
            // MusicBee.
            return !startsWithWindows;
        }
    }
}
