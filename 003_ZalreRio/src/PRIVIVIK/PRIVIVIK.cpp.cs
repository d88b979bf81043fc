using System;
using System.Diagnostics;

namespace PRIVIVIK
{
    /// <summary>Outcome of a capture that owns its subprocess.</summary>
    /// <remarks>
    /// Start, exit, and captured output are kept separate so that "did not
    /// start", "did not exit in time", and "exited with this code" stay distinct.
    /// </remarks>
    public sealed class CaptureResult
    {
        /// <summary><c>false</c> when the process could not be started.</summary>
        public bool Started { get; set; }

        /// <summary>
        /// Zero when the process did not start or its Id could not be read.
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>Captured stdout.</summary>
        public string StdOut { get; set; } = "";

        /// <summary>Captured stderr.</summary>
        public string StdErr { get; set; } = "";

        /// <summary>
        /// Set only when starting failed; null otherwise.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Whether the process exited within the timeout.
        /// </summary>
        public bool Exited { get; set; }

        /// <summary>
        /// Valid only when <see cref="Exited"/> is true; -1 otherwise or when the
        /// exit code could not be read.
        /// </summary>
        public int ExitCode { get; set; } = -1;
    }

    /// <summary>
    /// Runs a process with both streams drained and captured, bounded by one timeout.
    /// </summary>
    public static class ProcessCapture
    {
        /// <summary>
        /// Starts <paramref name="psi"/>, drains and captures both streams, and waits
        /// up to <paramref name="timeoutMs"/> (-1 for no bound) for exit and for the
        /// streams' EOF. When the process has not exited in time,
        /// <paramref name="onTimeout"/> is called with it. Never kills on its own.
        /// </summary>
        public static CaptureResult Run(
            ProcessStartInfo psi,
            int timeoutMs,
            Action<Process> onTimeout = null)
        {
            if (psi == null) throw new ArgumentNullException("psi");

            var result = new CaptureResult();

            // Started before Process.Start, so startup time is charged to the one timeout.
            var stopwatch = Stopwatch.StartNew();
            var process = new Process { StartInfo = psi };

            // Must run before Start. It also sets UseShellExecute to false and turns on both
            // redirect flags on the caller's psi object.
            var drain = PipeDrain.Attach(process, true, true);

            try
            {
                try
                {
                    // Both failure returns leave Started false; the finally block still collects
                    // output and disposes the process.
                    if (!process.Start())
                    {
                        result.Error = "Process.Start returned false";
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    return result;
                }

                result.Started = true;
                // If Id throws, ProcessId stays zero.
                try { result.ProcessId = process.Id; } catch { }

                // Reading can begin only once the process has started.
                drain.Begin();

                // -1 waits without bound; a spent budget of 0 only polls.
                result.Exited = process.WaitForExit(Remaining(timeoutMs, stopwatch));
                if (result.Exited)
                {
                    // Output events can still arrive after exit. An int -1 becomes TimeSpan -1 ms,
                    // which equals Timeout.InfiniteTimeSpan, so an unbounded run also waits for
                    // EOF without bound.
                    drain.WaitForEof(TimeSpan.FromMilliseconds(
                        Remaining(timeoutMs, stopwatch)));

                    try
                    {
                        result.ExitCode = process.ExitCode;
                    }
                    catch
                    {
                        result.ExitCode = -1;
                    }
                }
                else if (onTimeout != null)
                {
                    // The process may still be running when onTimeout returns; nothing here kills
                    // it.
                    onTimeout(process);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                string drainedStdout;
                string drainedStderr;
                // Runs on every path, including the early returns. Both builders exist because
                // Attach was passed true, true, so these strings are never null. A process that
                // never started yields empty strings.
                drain.FinishCapture(out drainedStdout, out drainedStderr);
                result.StdOut = drainedStdout;
                result.StdErr = drainedStderr;

                try { process.Dispose(); } catch { }
            }

            return result;
        }

        /// <summary>
        /// Milliseconds left against the caller's single timeout anchor.
        /// <para>Never negative, except that an indefinite (-1) budget stays
        /// indefinite.</para>
        /// </summary>
        private static int Remaining(int timeoutMs, Stopwatch stopwatch)
        {
            // An indefinite caller budget stays indefinite.
            if (timeoutMs == -1) return -1;
            // Example: a 5000 ms budget with 1200 ms elapsed leaves 3800; with 6000 ms elapsed it
            // leaves 0. Only -1 is unbounded; any other negative budget yields 0. The cast cannot
            // overflow because left never exceeds timeoutMs.
            long left = timeoutMs - stopwatch.ElapsedMilliseconds;
            return left < 0 ? 0 : (int)left;
        }
    }

}
