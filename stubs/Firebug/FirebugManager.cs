// Stand-in for the Firebug library (not served by any registry): http.sys URL ACLs and
// Windows Firewall rules, the members ZalreRio's Shell calls. On Windows it does the work
// through netsh; elsewhere there are no URL ACLs and no Windows Firewall, and each
// operation says so instead of pretending.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Firebug
{
    public sealed class FirebugManager
    {
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        const string NotHere = "this machine is not Windows: it has no http.sys URL ACLs and no Windows Firewall; ports above 1024 bind without a reservation";

        /// <summary>Whether http.sys holds a reservation for http://+:port/. Always false where there is no http.sys.</summary>
        public bool HasUrlAcl(int port)
        {
            if (!IsWindows) return false;
            var (code, output) = Netsh($"http show urlacl url=http://+:{port}/");
            return code == 0 && output.IndexOf($":{port}/", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Reserves <paramref name="url"/> for everyone; null on success, else why not.</summary>
        public string AddUrlAcl(string url)
        {
            if (!IsWindows) return NotHere;
            Netsh($"http delete urlacl url={url}");
            return Check(Netsh($"http add urlacl url={url} sddl=D:(A;;GX;;;WD)"), "add urlacl " + url);
        }

        public string DeleteUrlAcl(string url)
        {
            if (!IsWindows) return NotHere;
            var r = Netsh($"http delete urlacl url={url}");
            return r.Code == 0 || r.Output.IndexOf("cannot find", StringComparison.OrdinalIgnoreCase) >= 0 ? null : Check(r, "delete urlacl " + url);
        }

        /// <summary>The local ports of the inbound rule <paramref name="name"/> for a protocol, or null when there is none.</summary>
        public string RulePorts(string name, string protocol)
        {
            if (!IsWindows) return null;
            var (code, output) = Netsh($"advfirewall firewall show rule name=\"{name}\"");
            if (code != 0) return null;
            foreach (var block in Regex.Split(output, @"\r?\n\s*\r?\n"))
                if (Regex.IsMatch(block, @"Protocol:\s*" + protocol, RegexOptions.IgnoreCase))
                {
                    var m = Regex.Match(block, @"LocalPort:\s*(\S+)", RegexOptions.IgnoreCase);
                    if (m.Success) return m.Groups[1].Value;
                }
            return null;
        }

        /// <summary>Replaces the inbound allow rule <paramref name="name"/> for one protocol with these ports.</summary>
        public string SetRule(string name, string protocol, string ports)
        {
            if (!IsWindows) return NotHere;
            Netsh($"advfirewall firewall delete rule name=\"{name}\" protocol={protocol}");
            return Check(Netsh($"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={ports}"), "add rule " + name);
        }

        public string DeleteRule(string name)
        {
            if (!IsWindows) return NotHere;
            var r = Netsh($"advfirewall firewall delete rule name=\"{name}\"");
            return r.Code == 0 || r.Output.IndexOf("No rules match", StringComparison.OrdinalIgnoreCase) >= 0 ? null : Check(r, "delete rule " + name);
        }

        /// <summary>The ports of <paramref name="existing"/> followed by those of <paramref name="wanted"/> it lacks (comma lists).</summary>
        public static string MergePorts(string existing, string wanted)
        {
            var ports = new List<string>();
            foreach (var p in (existing + "," + wanted).Split(',').Select(s => s.Trim()))
                if (p.Length > 0 && !string.Equals(p, "Any", StringComparison.OrdinalIgnoreCase) && !ports.Contains(p))
                    ports.Add(p);
            return string.Join(",", ports);
        }

        static string Check((int Code, string Output) r, string what)
            => r.Code == 0 ? null : $"netsh {what} failed ({r.Code}): {r.Output.Trim()}";

        static (int Code, string Output) Netsh(string args)
        {
            var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }
    }
}
