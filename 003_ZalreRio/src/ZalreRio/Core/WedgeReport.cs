using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalreRio.Core
{
    /// <summary>
    /// The diagnostic written when a wedge is <i>detected</i> — one marshal gave up and the UI
    /// thread is still stuck — rather than reconstructed afterwards.
    /// </summary>
    /// <remarks>
    /// What it records is <b>WHAT holds</b>, not <b>when it last moved</b>.
    /// </remarks>
    public static class WedgeReport
    {
        /// <summary>
        /// Incremented in Capture, not Write, so a wedge whose report fails still counts.
        /// </summary>
        private static int _count;

        /// <summary>How many wedges this process has seen.</summary>
        public static int Count { get { return System.Threading.Volatile.Read(ref _count); } }

        internal static void ResetForTests() { System.Threading.Interlocked.Exchange(ref _count, 0); }

        /// <summary>
        /// The report text — the lock holder, the noticing thread's stack, and which routes keep
        /// working — with the path of the mini-dump when one was written.
        /// </summary>
        public static string Compose(string what, string waitingOn, int budgetMs, string caller,
            CursorLock.State lockState, DateTime utc, int occurrence, string dumpPath = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ZalreRio wedge report");
            sb.AppendLine("===================");
            sb.AppendLine();
            sb.AppendLine("WHAT HAPPENED : " + (string.IsNullOrWhiteSpace(what) ? "(not stated)" : what.Trim()));
            sb.AppendLine("WHEN          : " + utc.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            sb.AppendLine("HOW MANY TIMES: " + occurrence.ToString(CultureInfo.InvariantCulture)
                + " this run" + (occurrence > 1 ? "  <-- not a one-off" : ""));
            sb.AppendLine("WAITED        : " + budgetMs.ToString(CultureInfo.InvariantCulture) + "ms before giving up");
            sb.AppendLine("WAITING ON    : " + (string.IsNullOrWhiteSpace(waitingOn) ? "(not stated)" : waitingOn.Trim()));
            sb.AppendLine();

            sb.AppendLine("WHO HOLDS THE CURSOR LOCK");
            // An empty holder is reported as unknown rather than printed blank.
            if (!string.IsNullOrEmpty(lockState.Holder))
            {
                sb.AppendLine("  holder      : " + lockState.Holder);
                sb.AppendLine("  thread      : " + lockState.ThreadId.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("  held for    : " + lockState.HeldMs.ToString("N0", CultureInfo.InvariantCulture) + "ms");
            }
            else
            {
                sb.AppendLine("  holder      : unknown — free, or taken by a bare lock() site that does not");
                sb.AppendLine("                report itself. The dump has the stacks; CursorLock.Hold is how a");
                sb.AppendLine("                site becomes nameable here.");
            }
            sb.AppendLine("  WAITING ON US: " + lockState.Waiting.ToString(CultureInfo.InvariantCulture)
                + " caller(s) queued at the lock right now - AT LEAST. Counted: CursorLock.Hold and");
            sb.AppendLine("                the two query wrappers. A site that takes the lock with a bare lock()");
            sb.AppendLine("                waits without being counted, so 0 here does not mean nobody is stuck.");
            sb.AppendLine();

            sb.AppendLine("STACK (the thread that noticed)");
            sb.AppendLine(string.IsNullOrWhiteSpace(caller) ? "  (unavailable)" : Indent(caller));
            sb.AppendLine();

            sb.AppendLine("EVERY OTHER THREAD'S STACK");
            // dumpPath is also empty whenever TryCapture declined. Write never passes once =
            // false, so only the first report of a process can carry a dump.
            sb.AppendLine(string.IsNullOrEmpty(dumpPath)
                ? "  No dump was written, so the holder's own stack is NOT in this report — it cannot be"
                  + System.Environment.NewLine + "  recovered afterwards."
                : "  " + dumpPath + System.Environment.NewLine
                  + "  Open it in WinDbg/Visual Studio: the holder named above is the thread to read first.");
            sb.AppendLine();

            sb.AppendLine("Routes that keep answering while this is true: /ping, /player/status, /system/*.");
            sb.AppendLine("Routes that do not: /library/*, /queue/*, /playlists/*. A healthy /ping is not a");
            sb.AppendLine("healthy hub — that is what made this hard to see the first time.");
            return sb.ToString();
        }

        private static string Indent(string text)
        {
            var sb = new StringBuilder();
            // Normalises CRLF, trims each frame and drops blank lines, so the stack lines up under
            // its heading.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
                if (raw.Trim().Length != 0) sb.AppendLine("  " + raw.Trim());
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Capture, then write the dump and the report beside the log, returning the report text
        /// (null if composing or writing failed).
        /// </summary>
        public static string Raise(string logPath, string what, string waitingOn, int budgetMs,
            Action<string> say = null, WedgeDump.Writer dumpWriter = null, DateTime? nowUtc = null)
        {
            // Both halves run on the calling thread here. RaiseDetached is the variant that moves
            // the dump elsewhere.
            return Write(Capture(nowUtc), logPath, what, waitingOn, budgetMs, say, dumpWriter);
        }

        /// <summary>Records the occurrence, the time, the cursor lock's state and the current
        /// stack, on the thread that noticed.</summary>
        public static WedgeReport.Captured Capture(DateTime? nowUtc = null)
        {
            // Occurrence and time are set outside the try. A failing snapshot still yields a
            // numbered, timed capture, with Caller left null and shown as "(unavailable)".
            var captured = new WedgeReport.Captured
            {
                Occurrence = System.Threading.Interlocked.Increment(ref _count),
                Utc = nowUtc ?? DateTime.UtcNow,
            };
            try
            {
                captured.LockState = CursorLock.Snapshot();
                // Environment.StackTrace is the current thread's stack, which is why Capture has
                // to run before any hand-off.
                captured.Caller = System.Environment.StackTrace;
            }
            catch { }
            return captured;
        }

        /// <summary>
        /// Capture here, then write the dump and the report on another thread — the given runner,
        /// or the thread pool — so the slow part never runs on the thread being reported on.
        /// </summary>
        public static void RaiseDetached(string logPath, string what, string waitingOn, int budgetMs,
            Action<string> say = null, WedgeDump.Writer dumpWriter = null, DateTime? nowUtc = null,
            Action<Action> run = null)
        {
            // Taken here, on the noticing thread. The closure below carries this copy to the other
            // thread.
            var captured = WedgeReport.Capture(nowUtc);
            Action slow = () => WedgeReport.Write(captured, logPath, what, waitingOn, budgetMs, say, dumpWriter);
            try
            { if (run != null) run(slow); else System.Threading.ThreadPool.QueueUserWorkItem(_ => slow()); }
            catch (Exception e) { if (say != null) say("wedge report could not be queued: " + e.Message); }
        }

        /// <summary>Writes a Capture to disk and returns the report text. The slow half — a
        /// whole-process dump — so it is elsewhere that this runs, never on the thread being
        /// reported.</summary>
        public static string Write(WedgeReport.Captured captured, string logPath, string what,
        string waitingOn, int budgetMs,
            Action<string> say = null, WedgeDump.Writer dumpWriter = null)
        {
            int occurrence = captured.Occurrence;
            DateTime utc = captured.Utc;

            try
            {
                var state = captured.LockState;
                string caller = captured.Caller;
                // The memory dump goes first, so the report can name its path.
                string dumpPath = WedgeDump.TryCapture(logPath, "ui-thread-marshal", say, dumpWriter, utc);
                string report = Compose(what, waitingOn, budgetMs, caller, state, utc, occurrence, dumpPath);
                string dir = WedgeDump.DirectoryFor(logPath);   // shared with the dump: there is one directory
                if (dir != null)
                {
                    Directory.CreateDirectory(dir);
                    // The name has second resolution and no pid. Two reports in one second
                    // overwrite each other.
                    string path = Path.Combine(dir, "wedge-" + utc.ToString("yyyyMMdd-HHmmss") + ".txt");
                    File.WriteAllText(path, report);
                    if (say != null) say("wedge report written: " + path);
                }
                else if (say != null) say("wedge report: no log directory to write beside — report not saved");
                // The text is returned even when it could not be saved, so the caller can still
                // log it.
                return report;
            }
            catch (Exception ex)
            {
                if (say != null) say("wedge report failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>What a detection records before it hands off: taken on the thread that
        /// noticed.</summary>
        public struct Captured
        {
            public int Occurrence;
            public DateTime Utc;
            public CursorLock.State LockState;
            public string Caller;
        }
    }
}
