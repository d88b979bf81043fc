using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PRIVIVIK
{
    /// <summary>
    /// Drains a child process's redirected stdout and stderr so it never blocks
    /// on a full pipe, optionally capturing either stream and forwarding each
    /// line to a callback.
    /// <para>
    /// Usage is fixed: <see cref="Attach"/> before the process starts, then
    /// <see cref="Begin"/> once it has started.
    /// </para>
    /// </summary>
    public sealed class PipeDrain
    {
        // Each stream signals its own EOF (the null line). ManualResetEventSlim so
        // the same event can be waited on more than once.
        private readonly ManualResetEventSlim _stdoutEof =
            new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _stderrEof =
            new ManualResetEventSlim(false);

        // Guards the capture builders.
        private readonly object _captureLock = new object();

        // The capture builders, or null. Not readonly: FinishCapture drops them so
        // any later line is ignored rather than appended.
        private StringBuilder _stdout;
        private StringBuilder _stderr;
        private readonly Process _proc;
        private readonly Action<string> _onLine;

        private PipeDrain(
            Process proc,
            bool keepStdout,
            bool keepStderr,
            Action<string> onLine)
        {
            _proc = proc;
            // A stream not kept is still read and its lines still reach onLine; only storage is
            // skipped.
            _stdout = keepStdout ? new StringBuilder() : null;
            _stderr = keepStderr ? new StringBuilder() : null;
            _onLine = onLine;
        }

        /// <summary>
        /// Configures <paramref name="p"/> for redirection of both streams and wires
        /// its stream events. The process need not have started; call
        /// <see cref="Begin"/> after it has.
        /// </summary>
        public static PipeDrain Attach(
            Process p,
            bool keepStdout,
            bool keepStderr,
            Action<string> onLine = null)
        {
            if (p == null) throw new ArgumentNullException("p");

            // Both streams are always redirected, whatever the keep flags, so neither pipe is left
            // for the child to fill. Redirection requires UseShellExecute to be false.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            var drain = new PipeDrain(p, keepStdout, keepStderr, onLine);
            // Handlers are wired before Start. A null Data value marks that stream's EOF.
            p.OutputDataReceived += (_, e) =>
                drain.OnData(e.Data, true, drain._stdoutEof);
            p.ErrorDataReceived += (_, e) =>
                drain.OnData(e.Data, false, drain._stderrEof);
            return drain;
        }

        /// <summary>Begins reading both streams, which is what starts the drain.</summary>
        public void Begin()
        {
            // Throws if the process has not started; call it once only.
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
        }

        /// <summary>
        /// Waits for both streams' EOF within one shared budget. Returns false when
        /// the budget runs out first. <c>Timeout.InfiniteTimeSpan</c> waits without bound.
        /// </summary>
        public bool WaitForEof(TimeSpan remaining)
        {
            if (remaining == Timeout.InfiniteTimeSpan)
            {
                _stdoutEof.Wait();
                _stderrEof.Wait();
                return true;
            }

            // A negative budget is clamped so a spent budget polls once. TimeSpan -1 ms equals
            // InfiniteTimeSpan and was already handled above.
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            var started = Stopwatch.StartNew();
            if (!_stdoutEof.Wait(remaining)) return false;
            // Charge the second wait to the same budget rather than granting a
            // fresh one.
            var rest = remaining - started.Elapsed;
            // Example: with a 500 ms budget and stdout EOF at 320 ms, stderr gets the remaining
            // 180 ms.
            return _stderrEof.Wait(rest > TimeSpan.Zero ? rest : TimeSpan.Zero);
        }

        /// <summary>
        /// The captured stdout, or null when not retained or already finished.
        /// </summary>
        public string StdOut
        {
            get
            {
                // ToString runs under the lock so a concurrent AppendLine cannot interleave.
                lock (_captureLock)
                    return _stdout?.ToString();
            }
        }

        /// <summary>The captured stderr, or null when not retained. See <see cref="StdOut"/>.</summary>
        public string StdErr
        {
            get
            {
                lock (_captureLock)
                    return _stderr?.ToString();
            }
        }

        /// <summary>
        /// Takes both captured streams under one lock and releases the builders;
        /// lines arriving afterwards are no longer captured.
        /// </summary>
        public void FinishCapture(out string stdout, out string stderr)
        {
            lock (_captureLock)
            {
                stdout = _stdout?.ToString();
                stderr = _stderr?.ToString();
                // Null, not Clear(): a line waiting on the lock sees null and
                // ignores itself.
                _stdout = null;
                _stderr = null;
            }
        }

        // One code path for both streams, raised on the drain thread.
        private void OnData(string line, bool stdout, ManualResetEventSlim eof)
        {
            // null is the end-of-stream marker.
            if (line == null)
            {
                // EOF is signalled without taking the lock, and no line is stored for it.
                eof.Set();
                return;
            }

            lock (_captureLock)
            {
                var sb = stdout ? _stdout : _stderr;
                // Read under the lock: FinishCapture nulls the builder, so a line
                // that acquires after that finds null and drops.
                if (sb != null) sb.AppendLine(line);
            }
            // Invoked outside the lock so a slow callback cannot hold up FinishCapture. It still
            // fires after FinishCapture, and for streams that are not kept.
            _onLine?.Invoke(line);
        }
    }
}
