/*
 * Turns raw port-owner facts, a TCP table pid and name plus a list of HTTP.sys owners, into one
 * PortOwnerInfo saying who holds the port and whether it looks like this application. Resolve
 * tries the sources in a fixed priority and returns at the first that fits; ShortName and
 * LooksLikeOurs derive the name and ownership flag from whichever name or image was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PRIVIVIK
{
    /// <summary>
    /// A default instance has Source None, so IsHeld is false; results built with any other Source
    /// read as held.
    /// </summary>
    public struct PortOwnerInfo
    {
        public int Pid;
        public string Name;
        public string ImagePath;
        public PortOwnerSource Source;
        public bool IsOurs;

        public bool IsHeld => Source != PortOwnerSource.None;
    }

    public static class PortOwnerResolution
    {
        /// <summary>
        /// Attributes a port's owner: a non-kernel TCP owner wins, then the first
        /// HTTP.sys owner with an image path; an HTTP.sys owner without one, or the
        /// kernel itself, is reported as kernel-unattributed.
        /// </summary>
        public static PortOwnerInfo Resolve(
            int? tcpPid, string tcpName, IReadOnlyList<HttpSysOwner> httpSysOwners)
        {
            // A pid of 4 or the name "System" counts as kernel, so that owner is skipped here and
            // the HTTP.sys list is consulted instead.
            bool kernel = IsKernel(tcpPid, tcpName);

            // TCP results carry no image path, so IsOurs is decided from the process name alone.
            if (tcpPid.HasValue && !kernel)
            {
                return new PortOwnerInfo
                {
                    Pid = tcpPid.Value,
                    Name = ShortName(tcpName),
                    ImagePath = null,
                    Source = PortOwnerSource.Process,
                    IsOurs = LooksLikeOurs(tcpName),
                };
            }

            if (httpSysOwners != null)
            {
                foreach (var owner in httpSysOwners)
                {
                    // Entries without an image are skipped, so a later entry with one wins over an
                    // earlier one without.
                    if (!string.IsNullOrEmpty(owner.Image))
                    {
                        return new PortOwnerInfo
                        {
                            Pid = owner.Pid,
                            Name = ShortName(owner.Image),
                            ImagePath = owner.Image,
                            Source = PortOwnerSource.HttpSys,
                            IsOurs = LooksLikeOurs(owner.Image),
                        };
                    }
                }
            }

            // Reached when no entry had an image: the first entry's pid is reported, with name
            // unknown and IsOurs false.
            if (httpSysOwners != null && httpSysOwners.Count > 0)
            {
                return new PortOwnerInfo
                {
                    Pid = httpSysOwners[0].Pid,
                    Name = null,
                    ImagePath = null,
                    Source = PortOwnerSource.KernelUnattributed,
                    IsOurs = false,
                };
            }

            // With tcpPid null and the name "System", the reported pid is 0.
            if (kernel)
            {
                return new PortOwnerInfo
                {
                    Pid = tcpPid.GetValueOrDefault(),
                    Name = null,
                    ImagePath = null,
                    Source = PortOwnerSource.KernelUnattributed,
                    IsOurs = false,
                };
            }

            return new PortOwnerInfo { Source = PortOwnerSource.None };
        }

        private static bool IsKernel(int? pid, string name)
        {
            return (pid.HasValue && pid.Value == 4)
                   || string.Equals(name, "System", StringComparison.OrdinalIgnoreCase);
        }

        private static string ShortName(string imageOrName)
        {
            if (string.IsNullOrEmpty(imageOrName)) return null;
            try
            {
                string fileName = Path.GetFileName(imageOrName);
                // E.g. "C:\Apps\MusicBee\MusicBee.exe" shortens to "MusicBee.exe"; input ending in
                // a separator has an empty file name and is returned whole.
                return string.IsNullOrEmpty(fileName) ? imageOrName : fileName;
            }
            catch
            {
                return imageOrName;
            }
        }

        private static bool LooksLikeOurs(string imageOrName)
        {
            if (string.IsNullOrEmpty(imageOrName)) return false;
            // A case-insensitive substring test, so any name or path containing either word counts
            // as ours.
            return imageOrName.IndexOf("musicbee", StringComparison.OrdinalIgnoreCase) >= 0
                   || imageOrName.IndexOf("zalrerio", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
