using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PRIVIVIK;

/// <summary>
/// How a holder was attributed, for diagnostics. <see cref="None"/> means the
/// port was not held.
/// </summary>
public enum PortOwnerSource
{
    /// <summary>
    /// The default value, so a default PortOwnerInfo reads as not held.
    /// </summary>
    None,
    Process,
    HttpSys,
    KernelUnattributed
}

/// <summary>One http.sys request-queue owner: Image is the resolved process
/// image path, or empty when it could not be resolved.</summary>
public struct HttpSysOwner
{
    public int Pid;
    public string Image;
}

/// <summary>
/// The resolved holder of a port, as attributed by
/// <see cref="PortOwnerResolution"/>.
/// </summary>
public struct PortOwnerInfo
{
    // Attribution source none (the default) means the port was not held.
    public bool IsHeld { get { return Source != PortOwnerSource.None; } }

    /// <summary>
    /// PID-as-number display only: 0 means none/unattributed and must never be
    /// rendered as an ordinary owner.
    /// </summary>
    public int Pid;

    /// <summary>Short executable name, no path. Null when the image could not be
    /// resolved.</summary>
    public string Name;

    /// <summary>
    /// Full image path when the resolving path could see it. DIAGNOSTIC TEXT
    /// ONLY: an owned-shell decision is never read from a name or path.
    /// </summary>
    public string ImagePath;

    public PortOwnerSource Source;

    /// <summary>True when the holder's name or image contains "musicbee" or
    /// "zalrerio". Informational for diagnostics only (MusicBee on the port is
    /// legitimate); NOT grounds to close it.</summary>
    public bool IsOurs;
}

public static class PortOwnerResolution
{
    /// <summary>
    /// Resolves the effective owner. The TCP-table owner (<paramref name="tcpPid"/>)
    /// is preferred unless it is KERNEL (PID 4 or the System process); then the
    /// http.sys request-queue owners (<paramref name="httpSysOwners"/>) are
    /// consulted, which is how a kernel-mode request queue on the port is seen.
    /// A holder without a path-bearing image is reported as
    /// <see cref="PortOwnerSource.KernelUnattributed"/> with its PID kept as
    /// evidence, NEVER as a shell owner.
    /// </summary>
    public static PortOwnerInfo Resolve(int? tcpPid, string tcpName, IReadOnlyList<HttpSysOwner> httpSysOwners)
    {
        // The name "System" marks kernel even with no PID; a later KernelUnattributed result then
        // carries Pid 0.
        bool tcpIsKernel = IsKernel(tcpPid, tcpName);
        // A null tcpPid with a non-kernel name skips this branch and falls through to the http.sys
        // owners.
        if (tcpPid.HasValue && !tcpIsKernel)
        {
            // TCP rows carry no image path here, so ImagePath is null and IsOurs rests on the name
            // alone.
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
            // The first owner with a resolved image wins.
            foreach (HttpSysOwner o in httpSysOwners)
            {
                // Owners without an image are skipped as long as a later owner has one.
                if (string.IsNullOrEmpty(o.Image))
                    continue;
                return new PortOwnerInfo
                {
                    Pid = o.Pid,
                    Name = ShortName(o.Image),
                    ImagePath = o.Image,
                    Source = PortOwnerSource.HttpSys,
                    IsOurs = LooksLikeOurs(o.Image),
                };
            }
        }

        // http.sys request-queue owners exist but none had a resolvable image.
        // The port is still held, so record it as kernel-unattributed with the
        // first owner's PID as evidence. Callers must never render that Pid as
        // an ordinary owner.
        if (httpSysOwners != null && httpSysOwners.Count > 0)
        {
            // Example: owners [(1200, ""), (1300, "")] give KernelUnattributed with Pid 1200.
            return new PortOwnerInfo
            {
                Pid = httpSysOwners[0].Pid,
                Name = null,
                ImagePath = null,
                Source = PortOwnerSource.KernelUnattributed,
                IsOurs = false,
            };
        }

        // No http.sys holder, but the TCP-table row named a kernel owner: the
        // port is held, so keep reporting it HELD.
        if (tcpIsKernel)
        {
            // Holds 4, or 0 when only the name "System" marked the owner as kernel.
            return new PortOwnerInfo
            {
                Pid = tcpPid.GetValueOrDefault(),
                Name = null,
                ImagePath = null,
                Source = PortOwnerSource.KernelUnattributed,
                IsOurs = false,
            };
        }

        // Reached only with no TCP PID, no kernel name, and a null or empty http.sys list.
        return new PortOwnerInfo { Source = PortOwnerSource.None };
    }

    static bool IsKernel(int? pid, string name)
    {
        // The name match is exact and ignores case: "system" matches, "SystemSettings" does not.
        return (pid.HasValue && pid.Value == 4) || string.Equals(name, "System", StringComparison.OrdinalIgnoreCase);
    }

    static string ShortName(string imageOrName)
    {
        if (string.IsNullOrEmpty(imageOrName))
            return null;
        try
        {
            string file = System.IO.Path.GetFileName(imageOrName);
            // GetFileName returns empty for a string ending in a separator; the input is then
            // returned unchanged.
            return string.IsNullOrEmpty(file) ? imageOrName : file;
        }
        catch
        {
            // Any throw from GetFileName keeps the raw text rather than losing the name.
            return imageOrName;
        }
    }

    static bool LooksLikeOurs(string imageOrName)
    {
        // MusicBee holding the port is legitimate; IsOurs is diagnostic
        // evidence only, never a close reason.
        if (string.IsNullOrEmpty(imageOrName))
            return false;
        // This is a substring match, so any image whose path merely contains either word, such as
        // a folder named MusicBee, counts.
        return imageOrName.IndexOf("musicbee", StringComparison.OrdinalIgnoreCase) >= 0
            || imageOrName.IndexOf("zalrerio", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// Snapshot capture result for ONE child process. After
/// <see cref="ProcessCapture.Run"/> returns, ExitCode/StdOut/StdErr are a
/// consistent snapshot: readers detached and the outputs either drained through
/// EOF or cut at the budget. Nothing later mutates them.
/// </summary>
public sealed class CaptureResult
{
    public bool Started { get; set; }                         // Process.Start returned true.
    public int ProcessId { get; set; }                        // 0 when never started / pid unreadable.
    public bool Exited { get; set; }                          // WaitForExit(timeout) observed exit.
    public int ExitCode { get; set; } = -1;                   // Valid ONLY when Exited; -1 on timeout/unstart.
    /// <summary>
    /// Run always overwrites both with the harvested text, which is never null because both streams
    /// are kept.
    /// </summary>
    public string StdOut { get; set; } = "";
    public string StdErr { get; set; } = "";
    public string Error { get; set; }                         // Non-null when the launcher threw.
}

/// <summary>
/// Runs one child and takes a bounded, CONSISTENT exit+output snapshot. A timeout
/// never reports exit code 0: ExitCode stays -1 unless the child exited.
/// </summary>
public static class ProcessCapture
{
    /// <summary>
    /// <paramref name="onTimeout"/> is a hook the caller uses to terminate the child
    /// BEFORE returning, never decided here. Returning with Exited=false keeps the
    /// timeout follow-up shape: the caller emits its own evidence.
    /// </summary>
    public static CaptureResult Run(ProcessStartInfo psi, int timeoutMs,
        Action<Process> onTimeout = null)
    {
        if (psi == null) throw new ArgumentNullException("psi");
        var cr = new CaptureResult();
        // Deadline budget policy: ONE monotonic clock from the launch attempt
        // is the sole consumer of the caller timeout - WaitForExit gets the
        // remainder, and the pipe EOF wait gets whatever that left.
        var budget = Stopwatch.StartNew();

        // The budget starts before the Process exists, so setup time also counts against
        // timeoutMs.
        Process p = new Process { StartInfo = psi };
        // Pipes attach BEFORE Start() (the documented ordering, so the first
        // lines of the child are not lost) and BOTH pipes are always consumed -
        // an un-drained pipe would backpressure the child into a spurious timeout.
        PipeDrain drain = PipeDrain.Attach(p, true, true);

        // Drain/capture finalisation sits in finally, so a throw from
        // onTimeout/WaitForExit never abandons the drain or leaves the
        // process attached across the call boundary.
        try
        {
            try
            {
                if (!p.Start())
                {
                    cr.Error = "Process.Start returned false";
                    // This return still runs the finally below: the drain is finished, the Process
                    // is disposed, and StdOut/StdErr become empty strings.
                    return cr;
                }
            }
            catch (Exception e)
            {
                cr.Error = e.Message;
                return cr;
            }

            cr.Started = true;
            try { cr.ProcessId = p.Id; }
            catch { /* pid unreadable in this process context; ProcessId stays 0 */ }

            // Attached BEFORE Start, so begin the async capture immediately.
            drain.Begin();

            // With the budget already spent, Remaining gives 0, so this is an immediate check
            // rather than a wait.
            cr.Exited = p.WaitForExit(Remaining(timeoutMs, budget));
            if (cr.Exited)
            {
                // Bounded drain by the budget the exit wait did not consume.
                // WaitForEof is negative-safe, so no guard is needed here; its
                // return value is not used.
                drain.WaitForEof(TimeSpan.FromMilliseconds(Remaining(timeoutMs, budget)));
                try
                {
                    // ExitCode is read only after a confirmed exit; on timeout it keeps its -1
                    // default.
                    cr.ExitCode = p.ExitCode;
                }
                catch
                {
                    // Defensive: keep the documented sentinel if ExitCode
                    // is somehow unreadable.
                    cr.ExitCode = -1;
                }
            }
            else if (onTimeout != null)
            {
                // Caller-owned termination. Exited stays false.
                onTimeout(p);
            }
        }
        catch (Exception)
        {
            // Non-fatal: keep what the snapshot has (Started/ProcessId may
            // already be set) and fall through to the finally.
        }
        finally
        {
            // Detach the live buffers and harvest EOF-or-as-is text in ONE
            // atomic step.
            string harvested_stdout, harvested_stderr;
            // From here on, late lines from a surviving grandchild are ignored, so the snapshot
            // cannot change.
            drain.FinishCapture(out harvested_stdout, out harvested_stderr);
            cr.StdOut = harvested_stdout;
            cr.StdErr = harvested_stderr;
            // Dispose releases the handle only; a child still running after a timeout is not
            // killed by it.
            try { p.Dispose(); } catch { }
        }
        return cr;
    }

    // WaitForExit/drain budget for the REMAINING deadline. Infinite keeps its
    // block-forever meaning; once the budget is exhausted this returns 0 (fire
    // the timeout branch now), never a negative value (which WaitForExit
    // treats as infinite).
    static int Remaining(int timeoutMs, Stopwatch budget)
    {
        if (timeoutMs == System.Threading.Timeout.Infinite) return System.Threading.Timeout.Infinite;
        long r = (long)timeoutMs - budget.ElapsedMilliseconds;
        // Example: timeoutMs 5000 with 5200 ms elapsed returns 0, not -200. The int cast cannot
        // overflow because r never exceeds timeoutMs.
        return r <= 0 ? 0 : (int)r;
    }
}
