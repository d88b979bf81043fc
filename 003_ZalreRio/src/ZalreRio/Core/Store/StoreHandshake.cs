using System;
using System.IO;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// An open, read-only handle to a truedat analysis store, checked against the one schema this
    /// hub reads. Dispose it when the read is done.
    /// </summary>
    internal sealed class StoreConnection : IDisposable
    {
        /// <summary>
        /// Takes ownership of an already-open handle; Dispose is the only close.
        /// </summary>
        internal StoreConnection(IntPtr handle, string path)
        {
            Handle = handle;
            Path = path;
        }

        internal IntPtr Handle { get; private set; }
        internal string Path { get; }

        public void Dispose()
        {
            // Zeroing the handle before closing makes a second Dispose a no-op instead of a double
            // close.
            IntPtr h = Handle;
            Handle = IntPtr.Zero;
            if (h != IntPtr.Zero)
                SqliteNative.sqlite3_close_v2(h);
        }
    }

    /// <summary>
    /// The verdict of opening a store: either a <see cref="StoreConnection"/> against a store at the
    /// one schema this hub reads, or a stated state that keeps every other store surface fail-soft.
    /// </summary>
    internal sealed class StoreHandshakeResult : IDisposable
    {
        /// <summary>
        /// Connection is non-null only on the Ready path; every other state passes null.
        /// </summary>
        internal StoreHandshakeResult(StoreState state, int? version, string reason, string path, StoreConnection connection)
        {
            State = state;
            Version = version;
            Reason = reason;
            Path = path;
            Connection = connection;
        }

        internal StoreState State { get; }

        /// <summary>The store's own <c>max(schema_version.version)</c>. Null unless one was read.</summary>
        internal int? Version { get; }

        /// <summary>Why the store is disabled, for the console, the panel and the menu group.</summary>
        internal string Reason { get; }

        /// <summary>The path that was resolved, matched or not. Null when there was none to match.</summary>
        internal string Path { get; }

        /// <summary>Open only when <see cref="State"/> is <see cref="StoreState.Ready"/>.</summary>
        internal StoreConnection Connection { get; }

        public void Dispose()
        {
            // Most results carry no connection, and disposing them is still allowed.
            Connection?.Dispose();
        }
    }

    /// <summary>
    /// The store handshake: finds the one store schema this hub reads and connects to it, read-only,
    /// or says exactly why it cannot. See <see cref="StoreState"/> for the ladder.
    ///
    /// A missing store, an empty one, an older or newer schema, a read that fails, a SQLite that
    /// cannot load — each names itself and leaves the rest of the hub's surfaces working.
    /// </summary>
    internal static class StoreHandshake
    {
        /// <summary>
        /// The schema this build of the hub reads. A newer or older store is a stated state rather
        /// than something the hub guesses at.
        /// </summary>
        internal const int ExpectedSchemaVersion = 4;

        /// <summary>
        /// Milliseconds a read waits for the writer's lock before <c>SQLITE_BUSY</c>. A WAL writer
        /// holds the lock only briefly, but "this instant" is never guaranteed.
        /// </summary>
        internal const int BusyTimeoutMs = 250;

        private static readonly Logger _logger = HubLogger.GetLogger("Store");

        // READONLY without IMMUTABLE: reads still set up a `-shm` WAL index.
        // Never WRITE, never CREATE. NOMUTEX: one connection per thread.
        private const int OpenFlags = SqliteNative.SQLITE_OPEN_READONLY | SqliteNative.SQLITE_OPEN_NOMUTEX;

        /// <summary>
        /// Opens the store at <paramref name="path"/>. Never throws — a read failure is a state.
        /// Nothing is created, no WAL is written, nobody is signalled; the only side effect a
        /// read-only WAL connection has is the <c>-shm</c> index beside the store.
        /// </summary>
        internal static StoreHandshakeResult Open(string path, Func<SqliteProbeResult> probe = null)
        {
            // A blank path is Absent, not Unreadable: there is nothing to look at.
            if (string.IsNullOrWhiteSpace(path))
                return Result(StoreState.Absent, null, "no store path resolved", null, null);

            string full;
            try
            {
                // A path that cannot be normalised becomes a stated Unreadable rather than a
                // throw, keeping Open's never-throws promise.
                full = System.IO.Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                return Result(StoreState.Unreadable, null, "store path " + path + " is not usable (" + ex.Message + ")", path, null);
            }

            // Checked before the probe, so a machine without a store never loads SQLite at all.
            if (!File.Exists(full))
                return Result(StoreState.Absent, null, "no analysis store at " + full, full, null);

            SqliteProbeResult p;
            try
            {
                // The probe is injectable for tests; one that throws is folded into a failed
                // result instead of escaping.
                p = (probe ?? (() => SqliteProbe.Current))();
            }
            catch (Exception ex)
            {
                p = new SqliteProbeResult { Failure = SqliteProbeFailure.Other, Message = ex.Message };
            }
            if (p == null || !p.Ok)
                return Result(StoreState.Unreadable, null, "store at " + full + " unreadable: " + ((p != null ? p.Message : null) ?? "SQLite probe returned nothing"), full, null);

            // db and kept drive the finally: every exit except the Ready return closes the handle,
            // including the early Empty, Newer and Older returns.
            IntPtr db = IntPtr.Zero;
            bool kept = false;
            try
            {
                // Open can return a handle even on failure; Failure reads its error text and the
                // finally still closes it.
                int rc = SqliteNative.sqlite3_open_v2(SqliteNative.Z(full), out db, OpenFlags, IntPtr.Zero);
                if (rc != SqliteNative.SQLITE_OK)
                    throw Failure(db, rc);

                // Set before the first read, so every read below waits up to BusyTimeoutMs for a
                // writer's lock instead of failing with SQLITE_BUSY at once.
                SqliteNative.sqlite3_busy_timeout(db, BusyTimeoutMs);
                // Refuse any write on this connection.
                Scalar(db, "PRAGMA query_only=1;");

                // count(*) always yields one integer row. Anything but exactly 1, null included,
                // means this is not a truedat store yet.
                long? hasVersionTable = Scalar(db, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='schema_version';");
                if (hasVersionTable != 1)
                    return Result(StoreState.Empty, null, "store at " + full + " has no schema_version table (not a truedat store yet)", full, null);
                long? maxVersion = Scalar(db, "SELECT max(version) FROM schema_version;");
                // max over an empty table yields a single NULL row, which Scalar turns into null.
                if (maxVersion == null)
                    return Result(StoreState.Empty, null, "store at " + full + " has an empty schema_version table", full, null);

                long v = maxVersion.Value;
                // Clamped only for the int Version reported back. The comparisons below use the
                // unclamped long, so 5000000000 still reads as Newer.
                int version = v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v;
                if (v > ExpectedSchemaVersion)
                    return Result(StoreState.Newer, version,
                        string.Format("store at {0} is schema v{1}, newer than this hub reads (v{2})", full, v, ExpectedSchemaVersion), full, null);
                if (v < ExpectedSchemaVersion)
                    return Result(StoreState.Older, version,
                        string.Format("store at {0} is schema v{1}; this hub reads v{2}", full, v, ExpectedSchemaVersion), full, null);

                // Set only on the one path that hands the handle on; from here the StoreConnection
                // owns it.
                kept = true;
                return Result(StoreState.Ready, version,
                    string.Format("store at {0} is schema v{1}", full, v), full, new StoreConnection(db, full));
            }
            catch (Exception ex)
            {
                // ReadFailure messages already carry the SQLite text and code, so only other
                // exceptions get their type name prefixed.
                string detail = ex is ReadFailure ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                return Result(StoreState.Unreadable, null, "store at " + full + " unreadable: " + detail, full, null);
            }
            finally
            {
                if (!kept && db != IntPtr.Zero)
                    SqliteNative.sqlite3_close_v2(db);
            }
        }

        /// <summary>
        /// The smallest read there is: one integer or none. Prepared, stepped and finalized on the
        /// one connection; nothing but reads is ever prepared against the reader's handle.
        /// </summary>
        private static long? Scalar(IntPtr db, string sql)
        {
            // nByte -1 tells SQLite to read the SQL up to its terminating zero byte, which Z
            // supplies.
            int rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql), -1, out IntPtr stmt, IntPtr.Zero);
            if (rc != SqliteNative.SQLITE_OK)
                throw Failure(db, rc);
            try
            {
                rc = SqliteNative.sqlite3_step(stmt);
                if (rc == SqliteNative.SQLITE_DONE)
                    return null;
                if (rc != SqliteNative.SQLITE_ROW)
                    throw Failure(db, rc);
                int type = SqliteNative.sqlite3_column_type(stmt, 0);
                if (type == SqliteNative.SQLITE_NULL)
                    return null;
                // A non-integer result is refused, not coerced. The message carries the numeric
                // storage class, e.g. 2 for a float.
                if (type != SqliteNative.SQLITE_INTEGER)
                    throw new ReadFailure(string.Format("{0} returned storage class {1}, not an integer", sql.TrimEnd(';'), type));
                return SqliteNative.sqlite3_column_int64(stmt, 0);
            }
            finally
            {
                // Finalized on every path, the throws above included, so no statement outlives the
                // read.
                SqliteNative.sqlite3_finalize(stmt);
            }
        }

        private static ReadFailure Failure(IntPtr db, int rc)
        {
            // Without a handle there is no error text to ask for, so the message falls back to a
            // generic one plus the code.
            string msg = db == IntPtr.Zero ? null : SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db));
            return new ReadFailure((msg ?? "SQLite error") + " (sqlite code " + rc + ")");
        }

        private static StoreHandshakeResult Result(StoreState state, int? version, string reason, string path, StoreConnection connection)
        {
            // Every outcome, success included, is logged once here at debug level.
            _logger.Debug("Store handshake: {State}: {Reason}", state, reason);
            return new StoreHandshakeResult(state, version, reason, path, connection);
        }

        private sealed class ReadFailure : Exception
        {
            internal ReadFailure(string message) : base(message) { }
        }
    }
}
