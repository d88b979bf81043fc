/*
 * Maintains and queries an SQLite FTS5 full-text index over the Title, Description and Path
 * columns of MediaItems. EnsureSearchIndex creates the external-content virtual table and three
 * triggers that mirror inserts, deletes and updates into it. Search runs a MATCH query and maps
 * hits back to MediaItem Ids, and Rebuild repopulates the index from the content table. All three
 * work on the context's own connection through WithConnection, which opens it only when it is
 * closed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace MBXU;

public static class Fts5
{
    public static void EnsureSearchIndex(MbxuContext context)
    {
        MbxuLog.Debug("FTS5 EnsureSearchIndex: creating MediaItemSearch virtual table + triggers if missing");
        // Each statement uses IF NOT EXISTS, so calling this on every startup is harmless once the
        // table and triggers exist.
        WithConnection(context, conn =>
        {
            using (var cmd = conn.CreateCommand())
            {
                // With content='MediaItems' the index stores only tokens and reads column values
                // from MediaItems by rowid, so it depends on the triggers below to learn about
                // changes.
                cmd.CommandText =
                @"CREATE VIRTUAL TABLE IF NOT EXISTS MediaItemSearch USING fts5(
                    Title,
                    Description,
                    Path,
                    content='MediaItems',
                    content_rowid='rowid'
                )";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                @"CREATE TRIGGER IF NOT EXISTS MediaItems_ai AFTER INSERT ON MediaItems BEGIN
                    INSERT INTO MediaItemSearch(rowid, Title, Description, Path)
                    VALUES (new.rowid, new.Title, new.Description, new.Path);
                END";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // An external-content table cannot find the old tokens by itself, so the special
                // 'delete' insert must pass the old column values for them to be removed.
                cmd.CommandText =
                @"CREATE TRIGGER IF NOT EXISTS MediaItems_ad AFTER DELETE ON MediaItems BEGIN
                    INSERT INTO MediaItemSearch(MediaItemSearch, rowid, Title, Description, Path)
                    VALUES ('delete', old.rowid, old.Title, old.Description, old.Path);
                END";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // An update is done as a delete of the old values followed by an insert of the new
                // ones, which replaces the row's tokens.
                cmd.CommandText =
                @"CREATE TRIGGER IF NOT EXISTS MediaItems_au AFTER UPDATE ON MediaItems BEGIN
                    INSERT INTO MediaItemSearch(MediaItemSearch, rowid, Title, Description, Path)
                    VALUES ('delete', old.rowid, old.Title, old.Description, old.Path);
                    INSERT INTO MediaItemSearch(rowid, Title, Description, Path)
                    VALUES (new.rowid, new.Title, new.Description, new.Path);
                END";
                cmd.ExecuteNonQuery();
            }
        });
    }

    public static List<Guid> Search(MbxuContext context, string query, int limit = 50)
    {
        // Null, empty or whitespace-only queries return an empty list without touching the
        // database.
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        var ids = new List<Guid>();

        try
        {
            WithConnection(context, conn =>
            {
                using var cmd = conn.CreateCommand();
                // ORDER BY rank sorts by FTS5's relevance order, best first, and LIMIT caps the
                // result; with the default limit a query matching 200 rows yields the 50 most
                // relevant Ids.
                cmd.CommandText =
                    @"SELECT m.Id
                      FROM MediaItemSearch s
                      JOIN MediaItems m ON m.rowid = s.rowid
                      WHERE MediaItemSearch MATCH @query
                      ORDER BY rank
                      LIMIT @limit";
                cmd.Parameters.Add(new SqliteParameter("@query", query));
                cmd.Parameters.Add(new SqliteParameter("@limit", limit));

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Column 0 is MediaItems.Id, read back as a Guid in the order the rows arrive.
                    ids.Add(reader.GetGuid(0));
                }
            });
        }
        catch (SqliteException ex)
        {
            // FTS5 rejects queries with dangling operators etc.
            MbxuLog.Debug($"FTS5 search rejected query '{query}': {ex.Message}");
            // Any SqliteException, not only a syntax error in the query, ends here with an empty
            // list.
            return [];
        }

        return ids;
    }

    /// <summary>
    /// Rebuilds MediaItemSearch from the content table. Triggers keep the index in sync.
    /// </summary>
    public static void Rebuild(MbxuContext context)
    {
        var sw = Stopwatch.StartNew();

        WithConnection(context, conn =>
        {
            using var cmd = conn.CreateCommand();
            // The 'rebuild' command discards the index contents and rereads every row of
            // MediaItems.
            cmd.CommandText = "INSERT INTO MediaItemSearch(MediaItemSearch) VALUES ('rebuild');";
            cmd.ExecuteNonQuery();
        });

        sw.Stop();
        MbxuLog.Info($"FTS5 index rebuilt in {sw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Opens the connection only when it is not already open and closes it afterwards only in that
    /// case, so a connection that EF Core or a caller holds open stays open.
    /// </summary>
    private static void WithConnection(MbxuContext context, Action<DbConnection> action)
    {
        var connection = context.Database.GetDbConnection();
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed)
        {
            connection.Open();
        }

        try
        {
            action(connection);
        }
        finally
        {
            if (wasClosed)
            {
                connection.Close();
            }
        }
    }
}
