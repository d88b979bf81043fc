using System;
using Microsoft.Win32;

namespace PRIVIVIK
{
    // Whether the shell starts with Windows, read from the current user's Run
    // and StartupApproved registry keys.
    public static class ShellStartup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string StartupApprovedKey =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        const string RunValueName = "ZalreRio";

        public static bool IsEnabled(object runValue, object approvedValue)
        {
            // Without a Run value the shell is not enabled, whatever StartupApproved says.
            if (runValue == null) return false;

            // No StartupApproved entry means enabled; otherwise its first byte
            // is 0x02 when enabled.
            var approved = approvedValue as byte[];
            if (approved == null || approved.Length == 0) return true;
            // Any first byte other than 0x02 counts as disabled.
            return approved[0] == 0x02;
        }

        public static bool IsEnabled()
        {
            try
            {
                object run;
                object approved;
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    run = key != null ? key.GetValue(RunValueName) : null;
                using (var key = Registry.CurrentUser.OpenSubKey(StartupApprovedKey))
                    approved = key != null ? key.GetValue(RunValueName) : null;
                return IsEnabled(run, approved);
            }
            catch (Exception)
            {
                // An unreadable registry value counts as not enabled.
                return false;
            }
        }

        // Pure policy so the close branch is testable without Windows state.
        public static bool StopShellOnMusicBeeClose(bool startsWithWindows)
        {
            // The shell is stopped only when it does not start with Windows.
            return !startsWithWindows;
        }
    }
}
