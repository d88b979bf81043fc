using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// Starts, watches, and answers questions about tool processes: one owner for the
    /// "is it running?" truth.
    /// </summary>
    public class ToolRunner
    {
        private static readonly Logger _log = HubLogger.GetLogger("ToolRunner");

        /// <summary>How much stdout/stderr of a hidden process we keep for inspection.</summary>
        private const int OutputTailLines = 200;

        private class Entry
        {
            public Process Process;
            public string StartedBy;
            public DateTime StartedAtUtc;
        }

        /// <summary>
        /// Guards all three dictionaries and every read and write of them.
        /// </summary>
        private readonly object _lock = new object();

        // Keyed by tool name (case-insensitive).
        private readonly Dictionary<string, Entry> _running =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ToolRunInfo> _last =
            new Dictionary<string, ToolRunInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Output tail of the last hidden run per tool (in-memory only).</summary>
        private readonly Dictionary<string, Queue<string>> _outputTail =
            new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long exit handling waits for a hidden child's pipe EOF after its exit event before capturing the tail as-is.</summary>
        private const int OutputJoinMs = 5000;

        /// <summary>Raised (on a worker thread) when a tool starts or exits.</summary>
        public event Action<string> StateChanged;

        /// <summary>Raised (on a worker thread) for each output line of a hidden run.</summary>
        public event Action<string, string> OutputLine;

        /// <summary>
        /// Launch <paramref name="spec"/>. Refuses if a process with the same (case-insensitive) name is
        /// already running; the refused state is logged.
        /// </summary>
        /// <param name="reason">On failure, why (for the caller to surface).</param>
        public bool TryStart(ToolLaunchSpec spec, string startedBy, out string reason)
            => TryStart(spec, startedBy, out reason, out _);

        /// <summary>
        /// As <see cref="TryStart"/>, additionally reporting whether the refusal was
        /// "already running" (so the launch service can rendezvous on a process that won
        /// a concurrent start).
        /// </summary>
        internal bool TryStart(ToolLaunchSpec spec, string startedBy, out string reason,
                               out bool alreadyRunning)
        {
            alreadyRunning = false;
            reason = null;
            if (spec == null || string.IsNullOrWhiteSpace(spec.Name) || string.IsNullOrWhiteSpace(spec.ExePath))
            {
                reason = "invalid launch spec (name and exe path required)";
                return false;
            }

            string name = spec.Name;

            lock (_lock)
            {
                Entry existing;
                if (_running.TryGetValue(name, out existing))
                {
                    alreadyRunning = true;
                    reason = $"{name} is already running (started by {existing.StartedBy})";
                    _log.Warn($"Launch refused ({startedBy}): {reason}");
                    return false;
                }

                // Hidden runs read their output through pipes, which need UseShellExecute off;
                // CreateNoWindow has no effect when shell execute is on.
                var psi = new ProcessStartInfo
                {
                    FileName = spec.ExePath,
                    Arguments = spec.Args ?? "",
                    WorkingDirectory = spec.WorkingDirectory ?? "",
                    UseShellExecute = !spec.Hidden,
                    CreateNoWindow = spec.Hidden
                };

                // With PauseOnExit, run the tool through cmd.exe so its console pauses after it
                // exits, while the tool's exit code is still passed on.
                if (!spec.Hidden && spec.PauseOnExit)
                {
                    // /v:on lets !ERRORLEVEL! be read after the tool ends, not when the line is
                    // parsed. EC holds the tool's code across pause, and exit /b hands it back as
                    // cmd's own exit code. cmd /c strips the outer quotes, leaving the exe path
                    // quoted. A null Args concatenates as empty.
                    psi.Arguments = "/v:on /c \"\"" + spec.ExePath + "\" " + spec.Args +
                        " & set EC=!ERRORLEVEL! & pause & exit /b !EC!\"";
                    psi.FileName = "cmd.exe";
                }

                try
                {
                    var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

                    PipeDrain drain = null;
                    Queue<string> tail = null;
                    if (spec.Hidden)
                    {
                        // A fresh queue per run: OnOutput compares by reference, so lines from an
                        // earlier run under the same name cannot land in this tail.
                        tail = new Queue<string>();
                        drain = PipeDrain.Attach(process, false, false,
                            line => OnOutput(name, tail, line));
                    }

                    // Hooked before Start so a tool that exits at once still reaches OnExited. The
                    // closure holds this run's drain, which is null for a visible run.
                    process.Exited += (s, e) => OnExited(name, s as Process, drain);

                    if (!process.Start())
                    {
                        process.Dispose();   // never-started (e.g. ShellExecute failure): disposed, not leaked
                        reason = "process failed to start";
                        _log.Error($"Launch failed ({startedBy}/{name}): Process.Start returned false");
                        return false;
                    }

                    if (spec.Priority.HasValue)
                    {
                        // Priority can only be set on a started process. A failure here is logged
                        // and the launch still counts as successful.
                        try { process.PriorityClass = spec.Priority.Value; }
                        catch (Exception ex) { _log.Debug($"priority set failed for {name}: {ex.Message}"); }   // raced exit / no rights
                    }

                    if (spec.Hidden)
                    {
                        drain.Begin();   // pipes cannot be attached after Start
                        // Lines read between Begin and this assignment block on the lock in
                        // OnOutput until this runs, then match this queue, so no early output is
                        // dropped. A failed start never gets here and keeps the previous run's
                        // tail.
                        _outputTail[name] = tail;
                    }

                    // Written under the same lock that OnExited takes, so an exit that fires right
                    // after Start waits for this entry and then finds it, rather than leaving a
                    // stale slot behind.
                    _running[name] = new Entry
                    {
                        Process = process, StartedBy = startedBy, StartedAtUtc = DateTime.UtcNow
                    };
                }
                catch (Exception ex)
                {
                    reason = $"launch failed: {ex.Message}";
                    _log.Error(ex, $"Launch failed ({startedBy}/{name})");
                    return false;
                }
            }

            // Logging and StateChanged happen after the lock is released, so subscribers that call
            // back into this class do not run while it is held.
            _log.Info($"Launched {name} by {startedBy}: \"{spec.ExePath}\" {spec.Args} " +
                      $"(cwd={spec.WorkingDirectory}, hidden={spec.Hidden})");
            StateChanged?.Invoke(name);
            return true;
        }

        /// <summary>
        /// Launch <paramref name="spec"/> and block until it exits or <paramref name="timeoutMs"/>
        /// elapses (-1 = no timeout). On timeout the process is left running and this returns false.
        /// </summary>
        public bool RunToCompletion(ToolLaunchSpec spec, string startedBy,
                                    int timeoutMs, out int exitCode, out string reason)
            => RunToCompletion(spec, startedBy, timeoutMs, out exitCode, out _, out reason);

        /// <summary>
        /// As <see cref="RunToCompletion(ToolLaunchSpec, string, int, out int, out string)"/>, and
        /// when <paramref name="spec"/>'s <c>CaptureStdout</c> is set also returns the child's
        /// stdout.
        /// </summary>
        public bool RunToCompletion(ToolLaunchSpec spec, string startedBy, int timeoutMs,
                                    out int exitCode, out string stdout, out string reason)
        {
            exitCode = -1;
            reason = null;
            stdout = null;

            if (spec == null || string.IsNullOrWhiteSpace(spec.Name) || string.IsNullOrWhiteSpace(spec.ExePath))
            {
                reason = "invalid launch spec (name and exe path required)";
                return false;
            }

            string name = spec.Name;
            bool capture = spec.CaptureStdout;
            PipeDrain drain = null;

            try
            {
                Process process;
                // Lock-held critical section: is-running check + Process.Start + Priority set only
                // (same invariant as TryStart). The potentially-slow WaitForExit runs outside the lock.
                lock (_lock)
                {
                    Entry existing;
                    if (_running.TryGetValue(name, out existing))
                    {
                        reason = $"{name} is already running (started by {existing.StartedBy})";
                        return false;
                    }

                    var psi = new ProcessStartInfo
                    {
                        FileName = spec.ExePath,
                        Arguments = spec.Args ?? "",
                        WorkingDirectory = spec.WorkingDirectory ?? "",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = capture,
                        RedirectStandardError = capture
                    };

                    try
                    {
                        // EnableRaisingEvents is not set, so OnExited is not hooked; the slot is
                        // freed either by the code after WaitForExit or by HoldSlotUntilExit.
                        process = new Process { StartInfo = psi };
                        if (capture) drain = PipeDrain.Attach(process, true, false, null);
                        if (!process.Start())
                        {
                            process.Dispose();
                            reason = "process failed to start";
                            return false;
                        }
                        if (capture) drain.Begin();

                        if (spec.Priority.HasValue)
                        {
                            try { process.PriorityClass = spec.Priority.Value; } catch { /* raced exit etc. */ }
                        }

                        _running[name] = new Entry
                        {
                            Process = process, StartedBy = startedBy, StartedAtUtc = DateTime.UtcNow
                        };
                    }
                    catch (Exception ex)
                    {
                        reason = $"launch failed: {ex.Message}";
                        return false;
                    }
                }

                _log.Info($"RunToCompletion {name} by {startedBy}: \"{spec.ExePath}\" {spec.Args}");
                StateChanged?.Invoke(name);

                var sw = Stopwatch.StartNew();
                bool exited = process.WaitForExit(timeoutMs);
                if (exited && capture)
                {
                    // the drain is done after WaitForExit: bound the wait on its EOF by what is left of
                    // the deadline, so it cannot make the call outlive its own timeout
                    var remainingForJoin = timeoutMs == -1
                        ? System.Threading.Timeout.InfiniteTimeSpan
                        : TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs - sw.ElapsedMilliseconds));
                    // Example: with timeoutMs 10000 and 9200ms already spent waiting, at most
                    // 800ms is left for EOF. Once the deadline has passed, the wait is 0.
                    if (!drain.WaitForEof(remainingForJoin))
                        _log.Warn($"{name} exited, but its output pipe was still open at the {timeoutMs}ms deadline " +
                                  "(a process it started may hold it); its stdout may be incomplete");
                }
                if (exited)
                {
                    lock (_lock)
                    {
                        Entry current;
                        // The slot is removed only while it still holds this process, never
                        // another run's entry.
                        if (_running.TryGetValue(name, out current) && ReferenceEquals(current.Process, process))
                            _running.Remove(name);

                        // ExitCode is read before Dispose below; after disposal it can no longer
                        // be read.
                        try { exitCode = process.ExitCode; } catch { exitCode = -1; }
                        // Only name, starter and exit code are recorded, so StartedAtUtc and
                        // LastDurationMs read as defaults for this run.
                        _last[name] = new ToolRunInfo
                        {
                            Name = name, StartedBy = startedBy, LastExitCode = exitCode
                        };

                        try { process.Dispose(); } catch { }
                    }
                }
                else
                {
                    // Deadline hit: the caller no longer waits, but the process keeps its slot in
                    // _running until it actually exits, so another launch under the same name is
                    // refused while this one still runs.
                    HoldSlotUntilExit(name, process, timeoutMs);
                }

                // Raised on both outcomes. After a timeout the tool is still running, and OnExited
                // raises it again when the tool ends.
                StateChanged?.Invoke(name);

                if (!exited)
                {
                    reason = $"{name} timed out after {timeoutMs}ms (left running)";
                    return false;
                }
                return true;
            }
            finally
            {
                // hands back the captured stdout; also covers the refuse / launch-failure / exception
                // branches so no pipe read-loops outlive this call
                if (drain != null)
                {
                    string _errTail;
                    // The drain is non-null only once the is-running check has passed, including
                    // when Start returned false.
                    drain.FinishCapture(out stdout, out _errTail);
                }
            }
        }

        /// <summary>
        /// After a RunToCompletion deadline timeout, keep the name occupying its admission slot
        /// until the child genuinely exits. Uses Process.Exited; when the child has already exited
        /// (or its state cannot be read) the exit bookkeeping runs on a pool thread instead. If the
        /// child cannot be watched at all, releases the slot rather than holding it forever.
        /// </summary>
        private void HoldSlotUntilExit(string name, Process proc, int timeoutMs)
        {
            // the process may already be gone; its id is only for the log line
            int observedId = -1;
            try { observedId = proc.Id; } catch { }
            _log.Warn($"{name} exceeded its {timeoutMs}ms deadline; keeping its slot until it exits " +
                      $"(pid {observedId})");

            int observed = 0;   // exactly-once guard: the Exited event and the HasExited check may both fire
            Action onGone = () =>
            {
                if (Interlocked.Exchange(ref observed, 1) != 0) return;
                // Passes no drain, so there is no EOF wait here; the captured output is finished
                // by the caller's finally. OnExited acts only while this process still holds the
                // slot.
                OnExited(name, proc, null);   // normal exit bookkeeping + StateChanged
            };

            bool armed;
            try
            {
                // arm first, then query: an exit racing the arming is caught by the HasExited query below
                proc.Exited += (s, e) => onGone();
                proc.EnableRaisingEvents = true;
            }
            catch (Exception ex)   // SystemException family: attach race, handle permissions
            {
                _log.Warn($"{name}: cannot watch the timed-out child ({ex.Message}); releasing its slot now");
                lock (_lock)
                {
                    Entry cur;
                    if (_running.TryGetValue(name, out cur) && ReferenceEquals(cur.Process, proc))
                        _running.Remove(name);
                    try { proc.Dispose(); } catch { }
                }
                return;
            }

            try { armed = proc.HasExited; }   // true also when the process is already gone
            catch { armed = true; }

            if (armed)
                // already gone: finish the bookkeeping on a pool thread
                ThreadPool.QueueUserWorkItem(_ => onGone());
            // else: the Exited monitor owns it
        }

        public bool IsRunning(string name)
        {
            lock (_lock)
            {
                return name != null && _running.ContainsKey(name);
            }
        }

        /// <summary>True process id of a running tool (exact case-insensitive key), or null if not running.</summary>
        public int? ProcessIdOf(string name)
        {
            lock (_lock)
            {
                Entry entry;
                if (name == null || !_running.TryGetValue(name, out entry) || entry.Process == null)
                    return null;
                // An exited tool can still hold its entry until OnExited takes the lock; it
                // reports null then. The catch covers a process that is already disposed.
                try { return entry.Process.HasExited ? (int?)null : entry.Process.Id; }
                catch { return null; }
            }
        }

        public ToolRunInfo GetStatus(string name)
        {
            lock (_lock)
            {
                Entry entry;
                // A running entry wins over the last recorded run. Copies are returned so callers
                // cannot change stored state.
                if (name != null && _running.TryGetValue(name, out entry))
                    return new ToolRunInfo
                    {
                        Name = name, IsRunning = true, StartedBy = entry.StartedBy,
                        StartedAtUtc = entry.StartedAtUtc
                    };

                ToolRunInfo last;
                if (name != null && _last.TryGetValue(name, out last))
                    return new ToolRunInfo
                    {
                        Name = last.Name, StartedBy = last.StartedBy, StartedAtUtc = last.StartedAtUtc,
                        LastExitCode = last.LastExitCode, LastDurationMs = last.LastDurationMs
                    };

                // An unknown or null name gets only Name set, with IsRunning false.
                return new ToolRunInfo { Name = name };
            }
        }

        public List<ToolRunInfo> Snapshot()
        {
            lock (_lock)
            {
                var list = new List<ToolRunInfo>();
                foreach (var pair in _running)
                    list.Add(new ToolRunInfo
                    {
                        Name = pair.Key, IsRunning = true, StartedBy = pair.Value.StartedBy,
                        StartedAtUtc = pair.Value.StartedAtUtc
                    });
                foreach (var pair in _last)
                    if (!_running.ContainsKey(pair.Key))
                        list.Add(new ToolRunInfo
                        {
                            Name = pair.Value.Name, StartedBy = pair.Value.StartedBy,
                            StartedAtUtc = pair.Value.StartedAtUtc, LastExitCode = pair.Value.LastExitCode,
                            LastDurationMs = pair.Value.LastDurationMs
                        });
                return list;
            }
        }

        /// <summary>The retained output tail of a hidden run (oldest line first); empty if none.</summary>
        public List<string> GetOutputTail(string name)
        {
            lock (_lock)
            {
                Queue<string> tail;
                return name != null && _outputTail.TryGetValue(name, out tail)
                    ? new List<string>(tail)
                    : new List<string>();
            }
        }

        private void OnOutput(string name, Queue<string> tail, string line)
        {
            lock (_lock)
            {
                Queue<string> current;
                // ignore a late line from a run that has already been superseded
                if (_outputTail.TryGetValue(name, out current) && ReferenceEquals(current, tail))
                {
                    current.Enqueue(line);
                    while (current.Count > OutputTailLines) current.Dequeue();
                }
            }
            if (_log.IsTraceEnabled) _log.Trace($"{name}| {line}");   // hot path: nobody formats lines nobody reads
            // Raised outside the lock, for every line, including lines from superseded runs.
            OutputLine?.Invoke(name, line);
        }

        private void OnExited(string name, Process sender, PipeDrain drain)
        {
            // The EOF wait happens before taking the lock, so a slow pipe holds up only this exit,
            // for at most 5000ms, and never other callers.
            if (drain != null && !drain.WaitForEof(TimeSpan.FromMilliseconds(OutputJoinMs)))
                _log.Warn($"{name} exited, but its output pipe was still open {OutputJoinMs}ms later " +
                          $"(a process it started may hold it); its output tail may be incomplete");

            int exitCode;
            long durationMs;
            lock (_lock)
            {
                Entry entry;
                // Handled runs are skipped: after a second exit signal, after RunToCompletion
                // already freed the slot, or when a newer run now holds the name.
                if (!_running.TryGetValue(name, out entry) || !ReferenceEquals(entry.Process, sender))
                    return;   // already handled, or a different run with the same name

                try { exitCode = entry.Process.ExitCode; } catch { exitCode = -1; }
                // Measured from when the entry was recorded, just after Start. Example: 12345ms is
                // logged as "12.3s".
                durationMs = (long)(DateTime.UtcNow - entry.StartedAtUtc).TotalMilliseconds;

                _last[name] = new ToolRunInfo
                {
                    Name = name, StartedBy = entry.StartedBy, StartedAtUtc = entry.StartedAtUtc,
                    LastExitCode = exitCode, LastDurationMs = durationMs
                };

                // Disposed only after ExitCode has been read above.
                try { entry.Process.Dispose(); } catch { }
                _running.Remove(name);
            }

            if (exitCode == 0)
                _log.Info($"{name} complete in {(durationMs / 1000.0):F1}s");
            else
                _log.Warn($"{name} exited with code {exitCode} after {(durationMs / 1000.0):F1}s");

            StateChanged?.Invoke(name);
        }
    }
}
