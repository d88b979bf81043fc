namespace ZalreRio.REST;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using ZalreRio.Core;
using ZalreRio.REST.ARiA;

/// <summary>
/// Restarts MusicBee. MusicBee offers no restart API, so the relaunch is a one-shot scheduled task,
/// registered before MusicBee is asked to close.
///
/// 1. schtasks /create /xml registers a task with a TIME trigger delaySec from now that runs
///    explorer.exe &lt;MusicBee.exe&gt;. The trigger lives in the task itself, so MusicBee's exit cannot abort it.
/// 2. Task.Run: 500ms, then SendMessage(WM_CLOSE) to the MusicBee main window so MusicBee closes through its
///    own shutdown path. Never Process.Kill.
/// </summary>
public static class MusicBeeRestart
{
    public const string TaskName = "ZalreRio-Restart";
    private static readonly Logger _log = HubLogger.GetLogger("Restart");

    /// <summary>
    /// Delete a scheduled task by name. Silent on failure (e.g. the task does not exist).
    /// </summary>
    private static void TryDeleteTask(string taskName)
    {
        try
        {
            // The task name is quoted so /tn receives it as one argument.
            var psi = new ProcessStartInfo("schtasks", $"/delete /tn \"{taskName}\" /f")
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(5000);
        }
        catch { /* no task, or access denied — nothing to clean up */ }
    }

    /// <summary>
    /// Build the schtasks task-definition XML: one TIME trigger at startLocal, runs explorer.exe &lt;MusicBee path&gt;.
    /// Pure string build, no I/O. The start boundary is local time without an offset.
    /// </summary>
    public static string BuildRelaunchTaskXml(string musicBeePath, DateTime startLocal)
    {
        if (string.IsNullOrEmpty(musicBeePath))
            throw new ArgumentException("MusicBee path is required", nameof(musicBeePath));
        // No offset is written, so Task Scheduler reads the boundary as local time. A delaySec of
        // 10 at 14:03:55 gives …T14:04:05.
        var boundary = startLocal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // Falls back to "" when the path has no directory part.
        var workDir = Path.GetDirectoryName(musicBeePath) ?? "";
        // Task is interactive at least privilege. StartWhenAvailable runs a missed trigger late,
        // IgnoreNew blocks a second instance, PT0S sets no time limit, and the quoted path
        // survives spaces and is XML-escaped.
        return
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
            "  <RegistrationInfo>\r\n" +
            "    <Description>ZalreRio: start MusicBee again after it was closed for a restart.</Description>\r\n" +
            "  </RegistrationInfo>\r\n" +
            "  <Triggers>\r\n" +
            "    <TimeTrigger>\r\n" +
            $"      <StartBoundary>{boundary}</StartBoundary>\r\n" +
            "      <Enabled>true</Enabled>\r\n" +
            "    </TimeTrigger>\r\n" +
            "  </Triggers>\r\n" +
            "  <Principals>\r\n" +
            "    <Principal id=\"Author\">\r\n" +
            "      <LogonType>InteractiveToken</LogonType>\r\n" +
            "      <RunLevel>LeastPrivilege</RunLevel>\r\n" +
            "    </Principal>\r\n" +
            "  </Principals>\r\n" +
            "  <Settings>\r\n" +
            "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
            "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
            "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
            "    <StartWhenAvailable>true</StartWhenAvailable>\r\n" +
            "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n" +
            "    <Enabled>true</Enabled>\r\n" +
            "  </Settings>\r\n" +
            "  <Actions Context=\"Author\">\r\n" +
            "    <Exec>\r\n" +
            $"      <Command>{SecurityElement.Escape(explorer)}</Command>\r\n" +
            $"      <Arguments>{SecurityElement.Escape("\"" + musicBeePath + "\"")}</Arguments>\r\n" +
            $"      <WorkingDirectory>{SecurityElement.Escape(workDir)}</WorkingDirectory>\r\n" +
            "    </Exec>\r\n" +
            "  </Actions>\r\n" +
            "</Task>\r\n";
    }

    /// <summary>
    /// Register the one-shot relaunch task (a delaySec TIME trigger baked in) via schtasks /create /xml.
    /// Must complete before MusicBee exits.
    /// </summary>
    public static bool ScheduleRelauncher(string musicBeePath, int delaySec)
    {
        string tempXml = null;
        try
        {
            // Local clock time to match the offset-free StartBoundary.
            var startLocal = DateTime.Now.AddSeconds(delaySec);
            var xml = BuildRelaunchTaskXml(musicBeePath, startLocal);
            tempXml = Path.Combine(Path.GetTempPath(), $"ZalreRio-Restart-{Guid.NewGuid():N}.xml");
            // Encoding.Unicode writes UTF-16 with a byte order mark, matching the encoding
            // declared in the XML header.
            File.WriteAllText(tempXml, xml, Encoding.Unicode); // /xml wants UTF-16

            // Runs before /create. /f would also overwrite, but this clears a leftover task even
            // if creation then fails.
            TryDeleteTask(TaskName); // clear a stale task from an earlier restart
            var args = $"/create /tn \"{TaskName}\" /xml \"{tempXml}\" /f";
            _log.Info("Creating scheduled task: schtasks {Args} (starts {Path} at {Start:HH:mm:ss})",
                args, musicBeePath, startLocal);
            var psi = new ProcessStartInfo("schtasks", args)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p == null) { _log.Error("schtasks /create did not start"); return false; }
            if (!p.WaitForExit(5000))
            {
                _log.Error("schtasks /create timed out");
                return false;
            }
            if (p.ExitCode != 0)
            {
                // Stderr is read only after exit and only on a nonzero exit code, for the log
                // line.
                var err = p.StandardError.ReadToEnd();
                _log.Error("schtasks /create failed (exit {ExitCode}): {Error}", p.ExitCode, err);
                return false;
            }
            _log.Info("Restart scheduled: {Path} in {Delay}s", musicBeePath, delaySec);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to schedule restart");
            return false;
        }
        finally
        {
            if (tempXml != null)
            {
                // Runs on every path, including failures, so no task XML is left in the temp
                // folder.
                try { File.Delete(tempXml); } catch { /* temp file, best effort */ }
            }
        }
    }

    /// <summary>
    /// Schedule the relaunch, then on a pool thread wait so the response can flush and ask the
    /// main window to close. The scheduled task is the relaunch. Never Process.Kill.
    /// </summary>
    public static bool ExitAndRestart(nint mainWindowHandle, int delaySec)
    {
        // Checked before scheduling so no relaunch task is registered when MusicBee cannot be
        // asked to close.
        if (mainWindowHandle == IntPtr.Zero)
        {
            _log.Error("ExitAndRestart: no MusicBee window handle");
            return false;
        }
        string exePath;
        try { exePath = Process.GetCurrentProcess().MainModule!.FileName; }
        catch (Exception ex) { _log.Error(ex, "ExitAndRestart: cannot resolve MusicBee path"); return false; }
        // If scheduling fails, MusicBee is left running and no close is sent.
        if (!ScheduleRelauncher(exePath, delaySec))
            return false;

        _ = Task.Run(async () =>
        {
            try
            {
                // Gives the caller's response time to flush before shutdown starts.
                await Task.Delay(500).ConfigureAwait(false);
                // SendMessage is synchronous. This pool thread waits until the main window has
                // handled WM_CLOSE.
                AriaNativeMethods.SendMessage(mainWindowHandle, AriaNativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ExitAndRestart: WM_CLOSE failed");
            }
        });
        // True means the task is registered and the close is pending, not that MusicBee has
        // exited.
        return true;
    }
}
