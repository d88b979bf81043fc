using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PRIVIVIK;

/// <summary>
/// Owns a child process's stdout/stderr pipes. Attaches pipe handlers BEFORE Start()
/// (the documented ordering), so lines emitted in the first millisecond after spawn
/// are not lost, and exposes per-stream EOF signals consumers can wait on.
///
/// Contract for consumers:
///
///   var p = new Process { StartInfo = psi };
///   var drain = PipeDrain.Attach(p, keepStdout: true, keepStderr: true, onLine: ...);
///   if (!p.Start()) throw ...;
///   drain.Begin();                              // begins async pipe reads
///   p.WaitForExit(timeoutMs);
///   drain.WaitForEof(TimeSpan.FromMilliseconds(timeoutMs));   // bounded wait
///   // StdOut/StdErr now hold the full capture (when requested).
/// </summary>
public sealed class PipeDrain
{
    /// <summary>
    /// Not readonly, because FinishCapture nulls both buffers to stop capture. Both are guarded by
    /// _captureLock.
    /// </summary>
    private StringBuilder _stdout;
    private StringBuilder _stderr;
    private readonly object _captureLock = new object();
    private readonly Process _proc;
    private readonly Action<string> _onLine;
    /// <summary>
    /// One event per stream. It is set when the reader delivers its null end-of-stream line and is
    /// never reset.
    /// </summary>
    private readonly ManualResetEventSlim _stdoutEof = new ManualResetEventSlim(false);
    private readonly ManualResetEventSlim _stderrEof = new ManualResetEventSlim(false);

    private PipeDrain(Process proc, bool keepStdout, bool keepStderr, Action<string> onLine)
    {
        _proc = proc;
        _stdout = keepStdout ? new StringBuilder() : null;
        _stderr = keepStderr ? new StringBuilder() : null;
        _onLine = onLine;
    }

    /// <summary>
    /// Attaches pipe handlers and keeps the capture buffers LIVE: every line is also
    /// appended to <see cref="StdOut"/>/<see cref="StdErr"/> as it arrives. Use this on a
    /// still-running process (reading a readiness marker) instead of accumulating lines
    /// in your own callback. A stream whose keep flag is false is not captured and its
    /// property reads as null.
    /// </summary>
    public static PipeDrain Attach(Process p, bool keepStdout, bool keepStderr, Action<string> onLine = null)
    {
        if (p == null) throw new ArgumentNullException("p");
        // Async line reads need redirected pipes, and redirection needs UseShellExecute false, so
        // these three are forced whatever the caller set.
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;

        var drain = new PipeDrain(p, keepStdout, keepStderr, onLine);
        // Each stream is routed to its own buffer and EOF event. Hooking the handlers here, before
        // Start, is what lets the first lines reach them.
        p.OutputDataReceived += (_, e) => drain.OnData(e.Data, true, drain._stdoutEof);
        p.ErrorDataReceived += (_, e) => drain.OnData(e.Data, false, drain._stderrEof);
        return drain;
    }

    /// <summary>Begins async reads on both pipes. Call AFTER Start().</summary>
    public void Begin()
    {
        // Process throws if either call comes before a successful Start.
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    /// <summary>
    /// WaitForExit() only proves the child exited; the async pipe readers may
    /// still be delivering the tail of the child's output after process
    /// completion, and may continue briefly into any surviving grandchildren
    /// that inherited the handles. This bounded wait gives both readers a
    /// chance to drain so captured StdOut/StdErr are complete THROUGH EOF.
    /// <para>
    /// When it returns <b>false</b> the two pipes could NOT be drained within
    /// the budget: StdOut/StdErr are incomplete.
    /// </para>
    /// <para>
    /// The wait covers BOTH pipes sequentially, deducting the time consumed on
    /// the stdout EOF wait from the remaining time on the stderr wait, so the
    /// combined cost cannot exceed <paramref name="remaining"/> + scheduling
    /// jitter. A negative remaining is treated as an already-expired budget:
    /// each wait becomes a zero-timeout check, so only pipes already at EOF
    /// count as drained.
    /// </para>
    /// <para>
    /// The ONE exception is <see cref="Timeout.InfiniteTimeSpan"/>, which keeps
    /// its meaning as an explicit unbounded "block until EOF": it waits without
    /// limit and the method returns true.
    /// </para>
    /// </summary>
    public bool WaitForEof(TimeSpan remaining)
    {
        // This check must come before the clamp: InfiniteTimeSpan is -1 ms and would otherwise
        // become a zero-timeout check.
        if (remaining == Timeout.InfiniteTimeSpan)
        {
            // Explicit unbounded wait for both readers. Returns true. A
            // crashed-and-torn-down child still reaches EOF because the pipe
            // closes on process-handle (and any inheriting grandchild) release.
            _stdoutEof.Wait();
            _stderrEof.Wait();
            return true;
        }

        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        Stopwatch sw = Stopwatch.StartNew();
        bool stdoutDrained = _stdoutEof.Wait(remaining);
        // stderr is not waited on once stdout has missed. The result is false anyway, so no more
        // budget is spent.
        if (!stdoutDrained)
            return false;
        // Example: a 500 ms budget with 320 ms spent on stdout leaves 180 ms for stderr; an
        // overrun clamps to zero.
        TimeSpan left = remaining - sw.Elapsed;
        bool stderrDrained = _stderrEof.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        return stderrDrained;
    }

    /// <summary>
    /// Captured stdout, read under the capture lock, so a read that races with an
    /// in-flight reader handler sees a consistent snapshot, never a half-written buffer.
    /// Null once <see cref="FinishCapture"/> has run or when the stream was not kept.
    /// </summary>
    public string StdOut { get { lock (_captureLock) return _stdout != null ? _stdout.ToString() : null; } }

    /// <summary>Captured stderr; same read stability as <see cref="StdOut"/>.</summary>
    public string StdErr { get { lock (_captureLock) return _stderr != null ? _stderr.ToString() : null; } }

    /// <summary>
    /// Publishes the final captured text and detaches the LIVE buffers, so consumers
    /// read immutable end-of-life strings and further reader lines (an inheriting
    /// grandchild outliving the WaitForEof timeout) are ignored. Call once. Null stays
    /// null when that stream was not kept.
    /// </summary>
    public void FinishCapture(out string stdout, out string stderr)
    {
        lock (_captureLock)
        {
            stdout = _stdout != null ? _stdout.ToString() : null;
            stderr = _stderr != null ? _stderr.ToString() : null;
            _stdout = null;
            _stderr = null;
        }
    }

    private void OnData(string line, bool stdout, ManualResetEventSlim eof)
    {
        // Process raises a null line when a stream closes; this is the only place the EOF events
        // get set.
        if (line == null)
        {
            eof.Set();
            return;
        }
        lock (_captureLock)
        {
            StringBuilder buf = stdout ? _stdout : _stderr;
            // A null buffer means the stream was not kept or FinishCapture already ran. The line
            // then goes only to the callback.
            if (buf != null)
                buf.AppendLine(line);
        }
        // Called outside the lock, so a slow callback does not hold up the other reader or a
        // StdOut/StdErr read.
        if (_onLine != null) _onLine(line);
    }
}
