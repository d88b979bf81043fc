using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// A whole-process memory dump taken at the moment a wedge is recorded, so the report that
    /// <i>names</i> a holder also carries that holder's stack.
    /// </summary>
    /// <remarks>
    /// Opening it needs WinDbg or Visual Studio, which is why the report still leads with the
    /// names in plain text. The dump corroborates; the names are the report.
    /// </remarks>
    public static class WedgeDump
    {
        /// <summary>
        /// 0 until a dump has been attempted, then 1. It changes only through Interlocked, so two
        /// reports racing get one dump between them.
        /// </summary>
        private static int _taken;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, IntPtr hFile,
            uint dumpType, IntPtr expParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>MiniDumpWithHandleData | MiniDumpWithThreadInfo. Stacks, handles, thread info, no heap.</summary>
        private const uint MiniDumpWithHandleData = 0x00000004;
        /// <summary>
        /// Together with MiniDumpWithHandleData this gives 0x1004 as the dump type.
        /// </summary>
        private const uint MiniDumpWithThreadInfo = 0x00001000;

        /// <summary>
        /// Writes one dump and says where, or explains in one line why it could not and returns
        /// null. Never throws: a report that fails halfway must still go on to say what it managed.
        /// </summary>
        /// <remarks>
        /// Once per process unless <paramref name="once"/> is false.
        /// </remarks>
        public static string TryCapture(string logPath, string reason, Action<string> say = null,
            Writer writer = null, DateTime? nowUtc = null, bool once = true)
        {
            try
            {
                // The flag is set before anything else is tried. An attempt that then finds no
                // directory, is refused by the writer or throws still uses up the one dump for
                // this process.
                if (once && Interlocked.CompareExchange(ref _taken, 1, 0) != 0)
                {
                    if (say != null) say("wedge dump: one has already been taken this run — not writing a second");
                    return null;
                }
                string dir = DirectoryFor(logPath);
                if (dir == null)
                {
                    if (say != null) say("wedge dump: no log directory to write beside — nothing captured");
                    return null;
                }
                Directory.CreateDirectory(dir);
                // The given time feeds the name, so a fixed nowUtc gives a predictable file name.
                string path = Path.Combine(dir, FileName(reason, nowUtc ?? DateTime.UtcNow));
                Writer write = writer ?? WriteMiniDump;
                var sw = Stopwatch.StartNew();
                if (!write(path)) { if (say != null) say("wedge dump: the dump writer refused — nothing captured"); return null; }
                sw.Stop();
                // The size is only for the message. If it cannot be read it shows as 0, and the
                // path is still returned.
                long bytes = 0; try { bytes = new FileInfo(path).Length; } catch { }
                if (say != null) say(string.Format(
                    "wedge dump written: {0} ({1:N0} bytes in {2}ms). Send this with the report — it is the only record of which thread held the lock.",
                    path, bytes, sw.ElapsedMilliseconds));
                return path;
            }
            catch (Exception e) { if (say != null) say("wedge dump failed: " + e.Message); return null; }
        }

        internal static void ResetForTests() { Interlocked.Exchange(ref _taken, 0); }

        /// <summary>Where dumps go: a "dumps" directory beside the log, or null when there is
        /// no log.</summary>
        internal static string DirectoryFor(string logPath)
        {
            // No log path means no directory, not the current directory.
            if (string.IsNullOrWhiteSpace(logPath)) return null;
            try
            {
                // A relative path resolves against the current directory. A root path has no
                // parent and gives null below. An invalid path throws and is caught as null.
                string logDir = Path.GetDirectoryName(Path.GetFullPath(logPath));
                return string.IsNullOrEmpty(logDir) ? null : Path.Combine(logDir, "dumps");
            }
            catch { return null; }
        }

        internal static string FileName(string reason, DateTime utc)
        {
            string tag = "wedge";
            if (!string.IsNullOrWhiteSpace(reason))
            {
                var safe = reason.Trim().ToCharArray();
                for (int i = 0; i < safe.Length; i++)
                    if (!char.IsLetterOrDigit(safe[i]) && safe[i] != '-' && safe[i] != '_') safe[i] = '-';
                tag = new string(safe);
            }
            // Times are to the second. A second dump with the same reason in the same second would
            // reuse the name.
            return string.Format("musicbee-wedge-{0}-{1}-pid{2}.dmp",
                tag, utc.ToString("yyyyMMdd-HHmmss"), GetCurrentProcessId());
        }

        /// <summary>
        /// Falls back to pid 0 so that a name can still be formed.
        /// </summary>
        private static int GetCurrentProcessId()
        { try { using (var p = Process.GetCurrentProcess()) return p.Id; } catch { return 0; } }

        private static bool WriteMiniDump(string path)
        {
            // The file stays open until the native call returns, so the raw handle passed to it is
            // valid for the whole write.
            using (var process = Process.GetCurrentProcess())
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                return MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle.DangerousGetHandle(),
                    MiniDumpWithHandleData | MiniDumpWithThreadInfo, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Injectable so tests verify naming and reporting without producing a
        /// real dump on every run.</summary>
        public delegate bool Writer(string path);
    }
}
