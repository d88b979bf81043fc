using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// Thrown by <see cref="StoreStatementRow"/> for a column the query did not
    /// select. Typed so a caller or test can name the cause.
    /// </summary>
    internal sealed class StoreRowException : Exception
    {
        internal StoreRowException(string column, string message) : base(message)
        {
            Column = column;
        }

        internal string Column { get; }
    }

    /// <summary>
    /// Access to a prepared statement's current row by column name, through a
    /// name → ordinal map supplied by the caller.
    /// </summary>
    internal sealed class StoreStatementRow : IStoreRow
    {
        private readonly IntPtr _stmt;
        private readonly IReadOnlyDictionary<string, int> _index;

        internal StoreStatementRow(IntPtr stmt, IReadOnlyDictionary<string, int> index)
        {
            _stmt = stmt;
            _index = index ?? throw new ArgumentNullException(nameof(index));
        }

        private int Col(string column)
        {
            int ordinal;
            // A null column throws StoreRowException, not ArgumentNullException, with Column set
            // to null.
            if (column == null || !_index.TryGetValue(column, out ordinal))
                throw new StoreRowException(column,
                    "store row has no column '" + column + "' (the query did not select it)");
            return ordinal;
        }

        public int StorageClass(string column)
        {
            // This returns SQLite's fundamental type code for the column in the current row.
            return SqliteNative.sqlite3_column_type(_stmt, Col(column));
        }

        public long GetInt64(string column)
        {
            return SqliteNative.sqlite3_column_int64(_stmt, Col(column));
        }

        public string GetText(string column)
        {
            int ordinal = Col(column);
            // Text is fetched before its byte count, so the length matches the UTF-8 form after
            // any conversion SQLite makes.
            IntPtr ptr = SqliteNative.sqlite3_column_text(_stmt, ordinal);
            // The engine's UTF-8 byte length (column_bytes), not the string's
            // UTF-16 code-unit count, so multi-byte characters are read whole.
            int byteLength = SqliteNative.sqlite3_column_bytes(_stmt, ordinal);
            // A SQL NULL gives a null pointer and returns null. Empty text returns "".
            if (ptr == IntPtr.Zero)
                return null;
            // The bytes are copied out because SQLite's buffer does not outlive the next step,
            // reset or type conversion.
            byte[] raw = new byte[byteLength];
            if (byteLength > 0)
                Marshal.Copy(ptr, raw, 0, byteLength);
            return Encoding.UTF8.GetString(raw);
        }

        public byte[] GetBlob(string column)
        {
            int ordinal = Col(column);
            IntPtr ptr = SqliteNative.sqlite3_column_blob(_stmt, ordinal);
            int length = SqliteNative.sqlite3_column_bytes(_stmt, ordinal);
            // Unlike GetText, NULL and zero-length blobs both return an empty array, never null.
            byte[] raw = new byte[length];
            if (length > 0 && ptr != IntPtr.Zero)
                Marshal.Copy(ptr, raw, 0, length);
            return raw;
        }
    }
}
