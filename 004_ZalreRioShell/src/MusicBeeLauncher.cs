/*
 * Finds MusicBee's executable, starts it or brings a running copy forward, and turns each attempt
 * into an outcome record. The install root is resolved from the Shell's own base directory first,
 * and MusicBeeDetector is tried only when that gives nothing. OpenOrFocus checks for running
 * processes before looking up any path, and starts the executable only when none is running.
 * MusicBeeLaunchFeedback logs an outcome and can show a failure in a message box.
 * MusicBeeRestarter closes the running MusicBee processes one by one, then reuses OpenOrFocus to
 * start it again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PRIVIVIK;

namespace ZalreRio.Shell;

/// <summary>
/// Report treats Launched and AlreadyRunning as success, logged at info; NotFound and Failed are
/// logged as warnings and may be shown to the user.
/// </summary>
public enum LaunchResult { Launched, AlreadyRunning, NotFound, Failed }

/// <summary>What one launch did; <see cref="PublicMessage"/> is the sentence a remote caller may see.</summary>
public sealed record MusicBeeLaunchOutcome(
    LaunchResult Status,
    string UserMessage,
    string PublicMessage,
    string? FailureReason = null,
    int? NativeErrorCode = null);

/// <summary>
/// Opens MusicBee on this machine or focuses the running one. The MusicBee found is the
/// install this Shell lives in, else the first PRIVIVIK.MusicBeeDetector finds.
/// </summary>
public static class MusicBeeLauncher
{
    private static readonly Logger _log = ShellLog.GetLogger("MusicBee");

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>MusicBee.exe, or null when this machine has none.</summary>
    public static string? ExePath()
    {
        // The root comes from the Shell's base directory; MusicBeeDetector is consulted only when
        // that gives null.
        var root = InstallIdentity.ResolveMusicBeeRoot(AppDomain.CurrentDomain.BaseDirectory);
        if (root == null)
        {
            // A detection error is logged at debug level and leaves root null, so ExePath returns
            // null rather than throwing.
            try { root = MusicBeeDetector.FindFirst()?.Path; }
            catch (Exception ex) { _log.Debug("MusicBee detection failed: {0}", ex.Message); }
        }
        var exe = root == null ? null : Path.Combine(root, "MusicBee.exe");
        // A root whose folder has no MusicBee.exe counts the same as no root at all.
        return exe != null && File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Each read repeats the whole lookup, detection included.
    /// </summary>
    public static bool IsInstalledLocally => ExePath() != null;

    /// <summary>
    /// The caller owns the returned Process objects and must dispose them; OpenOrFocus and
    /// ViaProcess both do.
    /// </summary>
    internal static Process[] Running() => Process.GetProcessesByName("MusicBee");

    /// <summary>MusicBee's icon as a PNG data URL, or null.</summary>
    public static string? TryGetIconDataUrl()
    {
        // Any failure, from the lookup to the PNG encoding, ends in null rather than an exception.
        try
        {
            var exe = ExePath();
            if (exe == null) return null;
            using var icon = Icon.ExtractAssociatedIcon(exe);
            if (icon == null) return null;
            using var bmp = icon.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The result is a data URL of the form data:image/png;base64,…;
            // OverlayWindow.AddAction decodes it by finding ";base64,".
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            _log.Debug("MusicBee icon unreadable: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Focuses a running MusicBee (unless <paramref name="noFocus"/>), else starts it,
    /// minimized when asked.
    /// </summary>
    public static MusicBeeLaunchOutcome OpenOrFocus(bool noFocus, bool minimized)
    {
        // Running processes are checked before ExePath, so a MusicBee started from anywhere counts
        // as AlreadyRunning, even on a machine where no install would be found.
        var running = Running();
        if (running.Length > 0)
        {
            // Only the first process is focused, but every one is disposed. With noFocus the
            // result is still AlreadyRunning.
            if (!noFocus) Focus(running[0]);
            foreach (var p in running) p.Dispose();
            return new(LaunchResult.AlreadyRunning, "MusicBee is already running.", "MusicBee is already running.");
        }

        var exe = ExePath();
        if (exe == null)
            return new(LaunchResult.NotFound, "MusicBee was not found on this computer.", "no MusicBee installation was found", "not-found");

        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
            };
            // Process.Start may return null. Disposing p releases only this handle; MusicBee keeps
            // running.
            using var p = Process.Start(psi);
            if (p == null)
                return new(LaunchResult.Failed, "MusicBee did not start.", "MusicBee did not start", "no-process");
            _log.Info("Started MusicBee ({0}), pid {1}", exe, p.Id);
            return new(LaunchResult.Launched, "MusicBee is starting.", "MusicBee is starting");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The Win32 error code is kept so that Report can log it next to the message.
            return new(LaunchResult.Failed, "MusicBee could not be started: " + ex.Message, "MusicBee could not be started", "start-failed", ex.NativeErrorCode);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // These exception types give the same Failed outcome without a native code; other
            // exception types propagate to the caller.
            return new(LaunchResult.Failed, "MusicBee could not be started: " + ex.Message, "MusicBee could not be started", "start-failed");
        }
    }

    /// <summary>
    /// A process with no main window, for instance one still starting, has a zero handle and is
    /// left as it is.
    /// </summary>
    private static void Focus(Process p)
    {
        try
        {
            var hwnd = p.MainWindowHandle;
            if (hwnd == IntPtr.Zero) return;
            ShowWindow(hwnd, 9); // SW_RESTORE
            SetForegroundWindow(hwnd);
        }
        catch (Exception ex)
        {
            _log.Debug("MusicBee window not focused: {0}", ex.Message);
        }
    }
}

/// <summary>
/// Turns a launch outcome into a log line, and into a warning box when asked.
/// </summary>
public static class MusicBeeLaunchFeedback
{
    private static readonly Logger _log = ShellLog.GetLogger("MusicBee");

    /// <summary>Logs the outcome; a failure is also shown to the user when <paramref name="showUser"/>.</summary>
    public static void Report(MusicBeeLaunchOutcome outcome, bool showUser)
    {
        // Success is only logged and never shown.
        if (outcome.Status is LaunchResult.Launched or LaunchResult.AlreadyRunning)
        {
            _log.Info("MusicBee: {0}", outcome.UserMessage);
            return;
        }
        _log.Warn("MusicBee launch {0}: {1} (native {2})", outcome.Status, outcome.UserMessage, outcome.NativeErrorCode);
        if (showUser)
            MessageBox.Show(outcome.UserMessage, "ZalreRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

/// <summary>
/// Restarts MusicBee by closing each running process and then starting it fresh.
/// </summary>
public static class MusicBeeRestarter
{
    private static readonly Logger _log = ShellLog.GetLogger("MusicBee");

    /// <summary>Asks the running MusicBee to close, waits up to <paramref name="timeoutMs"/>, then starts it again.</summary>
    internal static MusicBeeRestartOutcome ViaProcess(int timeoutMs)
    {
        // The processes are closed one after another. The first failure returns at once, so later
        // processes stay running and nothing is started.
        foreach (var p in MusicBeeLauncher.Running())
        {
            using (p)
            {
                try
                {
                    // CloseMainWindow returns false when the process has no main window to send
                    // the close message to.
                    if (!p.CloseMainWindow())
                        return new(false, "MusicBee has no window to close; close it yourself, then start it again.");
                    // Integer division: a timeout of 2500 ms is reported as "2 s".
                    if (!p.WaitForExit(timeoutMs))
                        return new(false, $"MusicBee did not close within {timeoutMs / 1000} s.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    _log.Warn("MusicBee close failed: {0}", ex.Message);
                    return new(false, "MusicBee could not be closed: " + ex.Message);
                }
            }
        }
        // When nothing was running, the loop does nothing and this simply starts MusicBee. It
        // passes noFocus true and minimized false.
        return MusicBeeRestartOutcome.FromLaunch(MusicBeeLauncher.OpenOrFocus(true, false));
    }
}
