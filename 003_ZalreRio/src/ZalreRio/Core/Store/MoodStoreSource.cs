/*
 * Loads the mood cache for one library root from an open SQLite connection, inside a single read
 * transaction. LoadAll checks CanServe, begins the transaction, counts content rows, reads the
 * store generation, and then requires MatchRoot to find exactly one library_root row with the same
 * path and role. Only after that does it build the entry query from the mapper's column lists.
 * Each result row goes to the mapper through a StoreStatementRow, which resolves column names to
 * the positions recorded while the SQL was built. Errors come back as a failed StoreLoadResult
 * rather than an exception, and the transaction is ended in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using PRIVIVIK;

namespace ZalreRio.Core.Store
{
    /// <summary>What one load of the mood store produced, or why it did not.</summary>
    internal sealed class StoreLoadResult
    {
        /// <summary>
        /// True only when the entry query ran through to completion; a root that did not resolve
        /// leaves this false with Error null and RootUnresolved set.
        /// </summary>
        internal bool Ok;
        internal string Error;
        internal Dictionary<string, MoodCacheEntry> Cache;
        /// <summary>
        /// One entry is appended per row, so an entry whose path collapses onto an earlier Cache
        /// key still appears here even though Cache replaced it.
        /// </summary>
        internal List<MoodCacheEntry> RawEntries;
        internal int LegacyCount;
        internal long ContentRows;
        /// <summary>
        /// Present locations under the root that have content but no track_copy row; the entry
        /// query's inner join drops these, so they are counted separately.
        /// </summary>
        internal int LocationsWithoutCopy;
        /// <summary>
        /// Null when store_meta has no generation row, or its value is neither an integer nor text
        /// that parses as one.
        /// </summary>
        internal long? Generation;
        internal TimeSpan Elapsed;
        internal string RootUnresolved;
        internal string RootPath;
        internal string RootRole;

        /// <summary>
        /// Callers set Elapsed and any counts on the returned object themselves.
        /// </summary>
        internal static StoreLoadResult Failed(string error) => new StoreLoadResult { Ok = false, Error = error };
    }

    /// <summary>Reads the mood cache for one library root out of the SQLite store.</summary>
    internal sealed class MoodStoreSource : IDisposable
    {
        /// <summary>
        /// SQLite C API codes: OK, ROW and DONE are step and prepare results, and the last three
        /// are column type codes.
        /// </summary>
        const int SqliteOk = 0;
        const int SqliteRow = 100;
        const int SqliteDone = 101;
        const int SqliteInteger = 1;
        const int SqliteText = 3;
        const int SqliteNull = 5;

        static readonly Logger _logger = HubLogger.GetLogger("MoodStore");

        /// <summary>
        /// Either argument may be null; CanServe then reports false instead of this constructor
        /// throwing.
        /// </summary>
        internal MoodStoreSource(StoreHandshakeResult handshake, IStoreRowMapper mapper)
        {
            Handshake = handshake;
            Mapper = mapper;
        }

        internal StoreHandshakeResult Handshake { get; }
        internal IStoreRowMapper Mapper { get; }

        /// <summary>
        /// LoadAll tests these conditions in the same order to choose its error message.
        /// </summary>
        internal bool CanServe =>
            Handshake != null && Handshake.State == StoreState.Ready && Mapper != null &&
            Handshake.Connection != null && Handshake.Connection.Handle != IntPtr.Zero;

        internal StoreLoadResult LoadAll(string rootPath, string rootRole)
        {
            // The first failing check picks the message; a null connection or a zero handle both
            // fall through to "store connection is closed".
            if (!CanServe)
                return StoreLoadResult.Failed(Handshake == null ? "no store handshake"
                    : Mapper == null ? "no row mapper registered"
                    : Handshake.State != StoreState.Ready ? string.Format("store is {0}: {1}", Handshake.State, Handshake.Reason)
                    : "store connection is closed");

            IntPtr db = Handshake.Connection.Handle;
            var sw = Stopwatch.StartNew();
            var result = new StoreLoadResult
            {
                Cache = new Dictionary<string, MoodCacheEntry>(PathComparer.Instance),
                RawEntries = new List<MoodCacheEntry>()
            };
            var inTransaction = false;
            try
            {
                // All later reads run inside this one transaction, so the counts, generation, root
                // lookup and entries come from the same database state.
                Exec(db, "BEGIN;");
                // Set only after BEGIN succeeds, so the finally block never commits a transaction
                // that was never opened.
                inTransaction = true;

                // count(*) always yields a row; GetValueOrDefault only guards the null case and
                // maps it to 0.
                result.ContentRows = ScalarLong(db, "SELECT count(*) FROM track_content;").GetValueOrDefault();
                result.Generation = ReadGeneration(db);

                var rootId = MatchRoot(db, rootPath, rootRole, out var matches);
                // With zero matches, or with several (for example two rows with the same path and
                // role give "2 library_root rows match"), nothing is loaded, but the generation
                // and content count are still reported.
                if (matches != 1)
                {
                    sw.Stop();
                    var unresolved = StoreLoadResult.Failed(null);
                    unresolved.RootUnresolved = matches == 0 ? "no library_root matches" : matches + " library_root rows match";
                    unresolved.Generation = result.Generation;
                    unresolved.ContentRows = result.ContentRows;
                    unresolved.Elapsed = sw.Elapsed;
                    return unresolved;
                }
                result.RootPath = rootPath;
                result.RootRole = rootRole;

                // The id is a long formatted with the invariant culture, so only digits and a
                // possible sign are added to the SQL.
                var rootFilter = " AND l.root_id = " + rootId.ToString(CultureInfo.InvariantCulture);
                result.LocationsWithoutCopy = (int)ScalarLong(db,
                    "SELECT count(*) FROM track_location l JOIN track_content c ON c.entity_id = l.entity_id WHERE l.state = 'present'" + rootFilter +
                    " AND NOT EXISTS (SELECT 1 FROM track_copy p WHERE p.location_id = l.id);").GetValueOrDefault();

                // Maps each name to its result position. display_path is 0, followed by content,
                // copy and verdict columns in that order. For example, content ["a","b"] and copy
                // ["c"] give a=1, b=2, c=3. A name repeated across lists keeps its last index.
                var columns = new Dictionary<string, int>(StringComparer.Ordinal);
                var sql = new StringBuilder("SELECT l.display_path");
                columns["display_path"] = 0;
                var index = 1;
                foreach (var column in Mapper.ContentColumns)
                {
                    // Names are wrapped in double quotes as SQL identifiers.
                    sql.Append(", c.\"").Append(column).Append('"');
                    columns[column] = index++;
                }
                foreach (var column in Mapper.CopyColumns)
                {
                    sql.Append(", p.\"").Append(column).Append('"');
                    columns[column] = index++;
                }
                foreach (var column in Mapper.VerdictColumns)
                {
                    sql.Append(", v.\"").Append(column).Append('"');
                    columns[column] = index++;
                }
                // The copy join is inner, so locations without a copy are skipped. The verdict
                // join is left, so verdict columns are NULL where no verdict exists. ORDER BY l.id
                // fixes which row wins a duplicate Cache key.
                sql.Append(" FROM track_location l")
                   .Append(" JOIN track_content c ON c.entity_id = l.entity_id")
                   .Append(" JOIN track_copy p ON p.location_id = l.id")
                   .Append(" LEFT JOIN verdict v ON v.location_id = l.id")
                   .Append(" WHERE l.state = 'present'")
                   .Append(rootFilter)
                   .Append(" ORDER BY l.id;");

                var rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql.ToString()), -1, out IntPtr stmt, IntPtr.Zero);
                // A prepare failure becomes a Fail result built from the connection's error
                // message.
                if (rc != SqliteOk) return Fail(db, rc, sw);
                try
                {
                    // A single row wrapper serves every step and reads whatever row the statement
                    // is currently on.
                    var row = new StoreStatementRow(stmt, columns);
                    while (true)
                    {
                        rc = SqliteNative.sqlite3_step(stmt);
                        if (rc == SqliteDone) break;
                        // Any code other than ROW or DONE ends the load, and the finally block
                        // still finalizes the statement.
                        if (rc != SqliteRow) return Fail(db, rc, sw);

                        var path = row.GetText("display_path");
                        MoodCacheEntry entry;
                        try
                        {
                            // The same row object is passed for both of Map's row arguments.
                            entry = Mapper.Map(row, row, path);
                            Mapper.MapVerdict(row, entry);
                        }
                        catch (StoreRowException ex)
                        {
                            // One refused row aborts the whole load; no partial cache is returned.
                            sw.Stop();
                            var refused = StoreLoadResult.Failed("store row for '" + path + "' refused: column " + ex.Column + ": " + ex.Message);
                            refused.Elapsed = sw.Elapsed;
                            _logger.Warn("Store load refused: {Error}", refused.Error);
                            return refused;
                        }
                        // CatalogKey keeps the display path exactly as stored, while the Cache key
                        // uses normalized separators.
                        entry.CatalogKey = path;
                        // Indexer assignment under PathComparer means a later row whose path
                        // normalizes to an existing key replaces the earlier entry.
                        result.Cache[PathHelper.NormalizeSeparators(path)] = entry;
                        if (entry.HasRawFeatures) result.RawEntries.Add(entry);
                        else result.LegacyCount++;
                    }
                }
                finally { SqliteNative.sqlite3_finalize(stmt); }

                sw.Stop();
                result.Ok = true;
                result.Elapsed = sw.Elapsed;
                _logger.Info("Store load: {Entries} entries ({Raw} scanned, {Legacy} legacy) from {Content} descriptions in {Ms} ms; generation {Gen}",
                    result.Cache.Count, result.RawEntries.Count, result.LegacyCount, result.ContentRows, (long)sw.Elapsed.TotalMilliseconds,
                    result.Generation.HasValue ? result.Generation.Value.ToString(CultureInfo.InvariantCulture) : "absent");
                return result;
            }
            catch (Exception ex)
            {
                // This catches exceptions thrown by the helpers, such as a failing BEGIN,
                // MatchRoot or ScalarLong, and by the mapper other than StoreRowException.
                sw.Stop();
                var failed = StoreLoadResult.Failed("store load failed: " + ex.Message);
                failed.Elapsed = sw.Elapsed;
                _logger.Warn("Store load failed: {Error}", ex.Message);
                return failed;
            }
            finally
            {
                // Runs after every return inside the try, including the unresolved-root, refused
                // and Fail returns.
                if (inTransaction) EndReadTransaction(db);
            }
        }

        /// <summary>
        /// Scans every library_root row and compares path and role ordinally, so the comparison is
        /// case-sensitive. It returns the id of the last match and the number of matches. A null
        /// path or role yields 0 matches without running any query. SQLite errors throw, and
        /// LoadAll's catch turns them into a failed result.
        /// </summary>
        static long MatchRoot(IntPtr db, string rootPath, string rootRole, out int matches)
        {
            matches = 0;
            long rootId = 0;
            if (rootPath == null || rootRole == null) return 0;

            var rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z("SELECT id, path, role FROM library_root ORDER BY id;"), -1, out IntPtr stmt, IntPtr.Zero);
            if (rc != SqliteOk)
                throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
            try
            {
                while ((rc = SqliteNative.sqlite3_step(stmt)) != SqliteDone)
                {
                    if (rc != SqliteRow)
                        throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
                    var path = SqliteNative.Utf8(SqliteNative.sqlite3_column_text(stmt, 1));
                    var role = SqliteNative.Utf8(SqliteNative.sqlite3_column_text(stmt, 2));
                    if (string.Equals(path, rootPath, StringComparison.Ordinal) && string.Equals(role, rootRole, StringComparison.Ordinal))
                    {
                        matches++;
                        rootId = SqliteNative.sqlite3_column_int64(stmt, 0);
                    }
                }
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
            return rootId;
        }

        /// <summary>
        /// If COMMIT fails, a ROLLBACK is tried. If that also fails, both messages are logged and
        /// swallowed, so this never throws out of LoadAll's finally block.
        /// </summary>
        static void EndReadTransaction(IntPtr db)
        {
            try { Exec(db, "COMMIT;"); }
            catch (Exception commit)
            {
                try { Exec(db, "ROLLBACK;"); }
                catch (Exception rollback)
                {
                    _logger.Warn("Store load: could not end the read transaction: {Commit}; {Rollback}", commit.Message, rollback.Message);
                }
            }
        }

        /// <summary>
        /// Steps past any result rows, discarding them. Any final code other than DONE throws, and
        /// the message includes the SQL text.
        /// </summary>
        static void Exec(IntPtr db, string sql)
        {
            var rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql), -1, out IntPtr stmt, IntPtr.Zero);
            if (rc != SqliteOk)
                throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0}) on {1}", rc, sql));
            try
            {
                do rc = SqliteNative.sqlite3_step(stmt);
                while (rc == SqliteRow);
                if (rc != SqliteDone)
                    throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0}) on {1}", rc, sql));
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
        }

        /// <summary>
        /// A null error message from SQLite falls back to "SQLite error"; the stopwatch is stopped
        /// here so Elapsed covers the failed load.
        /// </summary>
        StoreLoadResult Fail(IntPtr db, int rc, Stopwatch sw)
        {
            sw.Stop();
            var message = SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db));
            var failed = StoreLoadResult.Failed(string.Format("{0} (sqlite code {1})", message ?? "SQLite error", rc));
            failed.Elapsed = sw.Elapsed;
            _logger.Warn("Store load failed: {Error}", failed.Error);
            return failed;
        }

        /// <summary>
        /// No row gives null. An integer value is returned directly. Text is parsed as an invariant
        /// integer, so "42" gives 42 and "4.2" gives null. Any other column type gives null.
        /// </summary>
        internal static long? ReadGeneration(IntPtr db)
        {
            var rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z("SELECT value FROM store_meta WHERE key = 'generation';"), -1, out IntPtr stmt, IntPtr.Zero);
            if (rc != SqliteOk)
                throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
            try
            {
                rc = SqliteNative.sqlite3_step(stmt);
                if (rc == SqliteDone) return null;
                if (rc != SqliteRow)
                    throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));

                var type = SqliteNative.sqlite3_column_type(stmt, 0);
                if (type == SqliteInteger) return SqliteNative.sqlite3_column_int64(stmt, 0);
                if (type != SqliteText) return null;
                return long.TryParse(SqliteNative.Utf8(SqliteNative.sqlite3_column_text(stmt, 0)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var generation)
                    ? generation : (long?)null;
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
        }

        /// <summary>
        /// Reads the first column of the first row; no row or a NULL value gives null. Other values
        /// are read through column_int64.
        /// </summary>
        static long? ScalarLong(IntPtr db, string sql)
        {
            var rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql), -1, out IntPtr stmt, IntPtr.Zero);
            if (rc != SqliteOk)
                throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
            try
            {
                rc = SqliteNative.sqlite3_step(stmt);
                if (rc == SqliteDone) return null;
                if (rc != SqliteRow)
                    throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
                return SqliteNative.sqlite3_column_type(stmt, 0) != SqliteNull
                    ? SqliteNative.sqlite3_column_int64(stmt, 0) : (long?)null;
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
        }

        /// <summary>
        /// The handshake holds the connection whose handle LoadAll uses.
        /// </summary>
        public void Dispose()
        {
            Handshake?.Dispose();
        }
    }
}
