// Discovers MusicBee installations on Windows.
//
// Detection order:
//   1. Process.GetProcessesByName("MusicBee") - if running, return its folder.
//   2. Store package folder under LocalApplicationData\Packages.
//   3. Registry check: HKLM and HKCU uninstall keys.
//   4. Known paths for portable installations.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PRIVIVIK
{
    /// <summary>
    /// Each finder catches its own exceptions and returns null or an empty list, so a failing
    /// source only drops its candidates and never stops FindAll from trying the next one.
    /// </summary>
    public static class MusicBeeDetector
    {
        /// <summary>
        /// One discovered folder; every finder here stores Path only after passing it through
        /// PathHelper.NormalizeSeparators.
        /// </summary>
        public sealed class Installation
        {
            public Installation(string path, InstallationType type)
            {
                Path = path;
                Type = type;
            }

            public string Path { get; }
            public InstallationType Type { get; }
        }
        /// <summary>
        /// A running process is reported as Installed, so no value marks the running case; Store
        /// means a package folder under LocalApplicationData\Packages.
        /// </summary>
        public enum InstallationType
        {
            Store,
            Installed,
            Portable
        }

        /// <summary>
        /// Finds all candidate MusicBee installations. Deduplicates paths.
        /// </summary>
        public static List<Installation> FindAll()
        {
            var results = new List<Installation>();
            // Paths compare case-insensitively, so C:\MusicBee from the running process and
            // c:\musicbee from the portable list count once, and the earlier source's type wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Running process (highest confidence)
            var running = FindRunningInstance();
            // seen.Add returns false for a repeat, which both skips the duplicate and keeps the
            // first source's entry; the sources run in fixed priority order.
            if (running != null && seen.Add(running.Path))
                results.Add(running);

            // 2. Store install
            var store = FindStoreInstallation();
            if (store != null && seen.Add(store.Path))
                results.Add(store);

            // 3. Registry
            var reg = FindRegistryInstallation();
            if (reg != null && seen.Add(reg.Path))
                results.Add(reg);

            // 4. Portable / known paths
            foreach (var portable in FindPortableInstallations())
                if (seen.Add(portable.Path))
                    results.Add(portable);

            // Holds at most one entry each from the running, store and registry checks, plus up to
            // five portable hits, in that order; it is empty when nothing is found.
            return results;
        }

        /// <summary>
        /// Returns the first-found installation, preferring running > store > installed > portable.
        /// </summary>
        public static Installation FindFirst()
            => FindAll().FirstOrDefault();

        /// <summary>
        /// Returns the folder of the first MusicBee process whose executable path can be read and
        /// still exists on disk; reading MainModule can throw, for example when access is denied,
        /// so each process has its own catch and the next one is tried.
        /// </summary>
        private static Installation FindRunningInstance()
        {
            try
            {
                foreach (var proc in Process.GetProcessesByName("MusicBee"))
                {
                    using (proc)
                    {
                        try
                        {
                            var exe = proc.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                            {
                                var dir = System.IO.Path.GetDirectoryName(exe);
                                if (!string.IsNullOrEmpty(dir))
                                    return new Installation(PathHelper.NormalizeSeparators(dir), InstallationType.Installed);
                            }
                        }
                        catch { /* MainModule may be inaccessible */ }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null when LocalApplicationData has no Packages folder or no entry there matches
        /// the pattern.
        /// </summary>
        private static Installation FindStoreInstallation()
        {
            try
            {
                var appx = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages");

                if (!Directory.Exists(appx))
                    return null;

                // Takes the first package folder matching the pattern and reports that folder
                // itself; unlike the other finders, it makes no MusicBee.exe check.
                var dirs = Directory.GetDirectories(appx, "SamplePublisher.MusicBee*");
                if (dirs.Length == 0)
                    return null;

                return new Installation(PathHelper.NormalizeSeparators(dirs[0]), InstallationType.Store);
            }
            catch { }
            return null;
        }

        private static Installation FindRegistryInstallation()
        {
            try
            {
                // Both the native and WOW6432Node uninstall roots are scanned, HKLM first and then
                // HKCU, and the first accepted entry returns.
                var roots = new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };

                foreach (var root in roots)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null) continue;
                        foreach (var name in key.GetSubKeyNames())
                        {
                            using (var sub = key.OpenSubKey(name))
                            {
                                var display = sub?.GetValue("DisplayName") as string;
                                // Matches any DisplayName containing MusicBee in any case; subkeys
                                // without a string DisplayName are skipped.
                                if (display == null || !display.AsSpan().Contains("MusicBee".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                    continue;
                                var loc = sub?.GetValue("InstallLocation") as string;
                                // A matching entry is accepted only when InstallLocation holds
                                // MusicBee.exe; otherwise scanning continues with the next subkey.
                                if (!string.IsNullOrEmpty(loc) && File.Exists(System.IO.Path.Combine(loc, "MusicBee.exe")))
                                    return new Installation(PathHelper.NormalizeSeparators(loc), InstallationType.Installed);
                            }
                        }
                    }
                }

                // Also check HKCU
                foreach (var root in roots)
                {
                    // Runs the same scan as the HKLM loop, against the current user hive; an
                    // exception anywhere, including in the HKLM pass, ends the whole search with
                    // null.
                    using (var key = Registry.CurrentUser.OpenSubKey(root))
                    {
                        if (key == null) continue;
                        foreach (var name in key.GetSubKeyNames())
                        {
                            using (var sub = key.OpenSubKey(name))
                            {
                                var display = sub?.GetValue("DisplayName") as string;
                                if (display == null || !display.AsSpan().Contains("MusicBee".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                    continue;
                                var loc = sub?.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(loc) && File.Exists(System.IO.Path.Combine(loc, "MusicBee.exe")))
                                    return new Installation(PathHelper.NormalizeSeparators(loc), InstallationType.Installed);
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static List<Installation> FindPortableInstallations()
        {
            var results = new List<Installation>();
            // Fixed candidate folders, all tagged Portable even when under Program Files; each
            // needs MusicBee.exe directly inside it, and several can match.
            var candidates = new[]
            {
                @"D:\MusicBee",
                @"C:\MusicBee",
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MusicBee"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "MusicBee"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MusicBee")
            };

            foreach (var dir in candidates)
            {
                if (File.Exists(System.IO.Path.Combine(dir, "MusicBee.exe")))
                    results.Add(new Installation(PathHelper.NormalizeSeparators(dir), InstallationType.Portable));
            }
            return results;
        }
    }
}
