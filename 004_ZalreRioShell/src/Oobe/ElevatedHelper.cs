using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreRio.Shell.Oobe;

internal sealed record HelperResult(bool Started, bool Completed, int? ExitCode, string? Error);

/// <summary>
/// Owns one elevated helper process from creation to final reap.
/// </summary>
internal static class ElevatedHelper
{
    private static readonly Logger Log = ShellLog.GetLogger(nameof(ElevatedHelper));

    /// <summary>
    /// Start <paramref name="psi"/> and report what happened.
    ///
    /// A helper still running when <paramref name="deadline"/> passes is left to finish
    /// and is reaped in the background; the result then reports it as not completed.
    /// </summary>
    internal static async Task<HelperResult> RunAsync(
        ProcessStartInfo psi,
        TimeSpan deadline,
        Func<ProcessStartInfo, Process?>? start = null)
    {
        start ??= Process.Start;

        Process? p;
        try
        {
            // Starting on the thread pool keeps a slow or blocking start off the caller's context.
            p = await Task.Run(() => start(psi)).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn("Helper did not start ({0} {1}): {2}", psi.FileName, psi.Arguments, e.Message);
            return new HelperResult(false, false, null, e.Message);
        }

        // Process.Start returns null when no new process is started.
        if (p is null)
        {
            Log.Warn("Helper did not start ({0} {1}): no process was returned", psi.FileName, psi.Arguments);
            return new HelperResult(false, false, null, "No process was started.");
        }

        // p only becomes disposable when either arm of the race below has finished with
        // it, so the Process stays in scope for its lifetime and is closed once.
        Task exited;
        try
        {
            exited = p.WaitForExitAsync();
        }
        catch (Exception e)
        {
            Log.Warn("Helper started but cannot be waited on: {0}", e.Message);
            p.Dispose();
            return new HelperResult(true, false, null, e.Message);
        }

        using var cts = new CancellationTokenSource();
        Task winner = await Task.WhenAny(exited, Task.Delay(deadline, cts.Token)).ConfigureAwait(false);
        // Stops the delay's timer once the exit has won; it does nothing if the delay already
        // fired.
        cts.Cancel();

        // The deadline won here, so p must not be disposed on this path: the continuation below
        // still reads ExitCode and is the only place that closes it.
        if (!ReferenceEquals(winner, exited))
        {
            int pid = SafeId(p);
            Log.Warn("Helper pid {0} still running after {1:0} s; leaving it to finish", pid, deadline.TotalSeconds);

            // Reap it in the background so it does not linger for the rest of the
            // process. Nothing waits on it.
            _ = exited.ContinueWith(t =>
            {
                try
                {
                    // Only a wait that ran to completion has a readable exit code; a faulted or
                    // cancelled wait goes straight to Dispose.
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        Log.Debug("Helper pid {0} finished after the deadline with exit code {1}", pid, p.ExitCode);
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("Helper pid {0} late exit unreadable: {1}", pid, e.Message);
                }
                finally
                {
                    p.Dispose();
                }
            }, TaskScheduler.Default);

            // Started but not completed with a null Error marks a timeout, as distinct from a wait
            // failure, which carries a message.
            return new HelperResult(true, false, null, null);
        }

        try
        {
            await exited.ConfigureAwait(false);
            int code = p.ExitCode;
            Log.Debug("Helper exited with code {0}", code);
            return new HelperResult(true, true, code, null);
        }
        catch (Exception e)
        {
            Log.Warn("Helper exit code unreadable: {0}", e.Message);
            return new HelperResult(true, false, null, e.Message);
        }
        finally
        {
            p.Dispose();
        }
    }

    /// <summary>Map a helper result to how the flow should continue.</summary>
    internal static HelperOutcome Classify(HelperResult r) =>
        !r.Started ? HelperOutcome.Cancelled
        : r.Completed ? HelperOutcome.Proceed
        : HelperOutcome.StillWaiting;

    /// <summary>
    /// Returns 0 when Id cannot be read; the value is only used for logging.
    /// </summary>
    private static int SafeId(Process p)
    {
        try
        {
            return p.Id;
        }
        catch
        {
            return 0;
        }
    }
}
