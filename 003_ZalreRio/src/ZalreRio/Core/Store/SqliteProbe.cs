using System;

namespace ZalreRio.Core.Store
{
    /// <summary>What a machine does and does not have of the library the analysis-store reader needs.</summary>
    internal sealed class SqliteProbeResult
    {
        internal SqliteProbeFailure Failure;
        /// <summary>The SQLite version Windows ships, e.g. <c>3.32.3</c>. Null on failure.</summary>
        internal string VersionText;
        /// <summary>Why the reader is disabled, for the log and for the menu group. Null on success.</summary>
        internal string Message;
        /// <summary>
        /// Success is decided by Failure alone; VersionText may still be "?" on success.
        /// </summary>
        internal bool Ok { get { return Failure == SqliteProbeFailure.None; } }
    }

    /// <summary>
    /// Checks, before any store work is offered, that the process can actually load the one native
    /// library the analysis-store reader needs. <c>winsqlite3.dll</c> is a component of Windows 10
    /// (version 1511 and later) and Windows 11; it is resolvable by its well-known name from the
    /// system directory and present exactly when these entry points are.
    ///
    /// On a machine that fails the probe the reader reports itself disabled with the reason rather
    /// than failing at the first call into it.
    /// </summary>
    internal static class SqliteProbe
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Store");

        /// <summary>
        /// Lazy's default mode runs ProbeAndLog once even when threads race for Current, so the
        /// load attempt and its log line happen a single time per process.
        /// </summary>
        private static readonly Lazy<SqliteProbeResult> _current = new Lazy<SqliteProbeResult>(ProbeAndLog);

        /// <summary>The probe result for this process, run and logged once. No store work before this.</summary>
        internal static SqliteProbeResult Current { get { return _current.Value; } }

        internal static SqliteProbeResult Probe()
        {
            // The first P/Invoke into the library is what triggers the load, so this cheap call is
            // the whole probe. A null version pointer reads as "?", not as a failure.
            return Probe(() => SqliteNative.Utf8(SqliteNative.sqlite3_libversion()) ?? "?");
        }

        /// <summary>
        /// The probe with the one native call it makes injectable, so the failure classification and
        /// the result can be exercised on a machine that has no such library.
        /// </summary>
        internal static SqliteProbeResult Probe(Func<string> versionText)
        {
            var r = new SqliteProbeResult();
            try
            {
                // Failure is set only after the call returns, so any throw is left to the catch
                // that classifies it.
                r.VersionText = versionText();
                r.Failure = SqliteProbeFailure.None;
            }
            catch (DllNotFoundException)
            {
                r.Failure = SqliteProbeFailure.DllNotFound;
                r.Message = SqliteNative.Lib + " was not found. The analysis store is read through the SQLite " +
                    "that ships with Windows 10 (1511+) and Windows 11; this Windows does not have it.";
            }
            catch (BadImageFormatException)
            {
                r.Failure = SqliteProbeFailure.BadImage;
                // Reported as a bitness mismatch, so the message names this process's own bitness.
                r.Message = SqliteNative.Lib + " could not be loaded into this process (bitness mismatch: " +
                    "this process is " + (Environment.Is64BitProcess ? "x64" : "x86") + ").";
            }
            catch (EntryPointNotFoundException ex)
            {
                r.Failure = SqliteProbeFailure.EntryPointMissing;
                r.Message = SqliteNative.Lib + " is present but lacks an entry point the hub needs: " + ex.Message + ".";
            }
            catch (Exception ex)
            {
                // This catch stays last: an earlier general catch would make the specific ones
                // unreachable, which C# rejects.
                r.Failure = SqliteProbeFailure.Other;
                r.Message = SqliteNative.Lib + " could not be probed: " + ex.GetType().Name + ": " + ex.Message;
            }
            return r;
        }

        private static SqliteProbeResult ProbeAndLog()
        {
            var r = Probe();
            if (r.Ok)
                _logger.Info("Analysis store reader: {Lib} SQLite {Version}", SqliteNative.Lib, r.VersionText);
            else
                _logger.Warn("Analysis store reader unavailable: {Message}", r.Message);
            return r;
        }
    }
}
