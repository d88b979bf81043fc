using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalreRio.Shell;

/// <summary>
/// The processes that own an http.sys request queue registered on a port, read from
/// <c>netsh http show servicestate view=requestq</c>. Throws where there is no netsh (not
/// Windows); the caller then has no http.sys owners to name.
/// </summary>
public static class PortOwner
{
    public sealed record Registration(int Pid, string Image);

    public static IReadOnlyList<Registration> ForPort(int port)
    {
        var psi = new ProcessStartInfo("netsh", "http show servicestate view=requestq verbose=no")
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        string text;
        using (var p = Process.Start(psi) ?? throw new InvalidOperationException("netsh did not start"))
        {
            text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
        }

        var owners = new List<Registration>();
        var portPattern = new Regex(@"https?://[^\s/]+:" + port + @"/", RegexOptions.IgnoreCase);
        // One block per request queue: its process IDs, then its registered URLs.
        foreach (var block in Regex.Split(text, @"\r?\n\s*\r?\n(?=\s*Request queue name)", RegexOptions.IgnoreCase))
        {
            if (!portPattern.IsMatch(block)) continue;
            var pids = Regex.Match(block, @"Process IDs:\s*((?:\s*\d+\s*)+)", RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(pids.Groups[1].Value, @"\d+"))
            {
                var pid = int.Parse(m.Value);
                owners.Add(new Registration(pid, ImageOf(pid)));
            }
        }
        return owners;
    }

    private static string ImageOf(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            try { return p.MainModule?.FileName ?? p.ProcessName; }
            catch { return p.ProcessName; }
        }
        catch
        {
            return "";
        }
    }
}
