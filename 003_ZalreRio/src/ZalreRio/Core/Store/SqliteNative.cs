using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// The narrowest native surface the hub needs to read a truedat analysis store. Nothing here is
    /// ours to own: the library is the SQLite that Windows 10 (1511+) and Windows 11 ship next to
    /// themselves, resolvable by name and present exactly when these entry points are. A machine
    /// without it has no working analysis store and says so plainly (<see cref="SqliteProbe"/>).
    ///
    /// There is deliberately no <c>sqlite3_bind_*</c>, no writer and no logger.
    /// </summary>
    internal static class SqliteNative
    {
        /// <summary>
        /// Bare name: the loader resolves it like any system DLL, and a failure to resolve only
        /// surfaces at the first call, which SqliteProbe makes on purpose.
        /// </summary>
        internal const string Lib = "winsqlite3.dll";

        internal const int SQLITE_OK = 0;
        internal const int SQLITE_BUSY = 5;
        internal const int SQLITE_LOCKED = 6;
        internal const int SQLITE_READONLY = 8;
        internal const int SQLITE_NOTADB = 26;
        internal const int SQLITE_ROW = 100;
        internal const int SQLITE_DONE = 101;

        internal const int SQLITE_OPEN_READONLY = 0x00000001;
        internal const int SQLITE_OPEN_NOMUTEX = 0x00008000;

        internal const int SQLITE_INTEGER = 1;
        internal const int SQLITE_FLOAT = 2;
        internal const int SQLITE_TEXT = 3;
        internal const int SQLITE_BLOB = 4;
        internal const int SQLITE_NULL = 5;

        // The short names the edge reader uses.
        internal const int OK = SQLITE_OK, ROW = SQLITE_ROW, DONE = SQLITE_DONE, TEXT = SQLITE_TEXT, NULL = SQLITE_NULL;

        /// <summary>
        /// StdCall only matters in an x86 process; on x64 the attribute is ignored. Every import
        /// here must match how the DLL exports it, or an x86 stack goes wrong.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr sqlite3_libversion();

        /// <summary>
        /// The handle can come back non-zero even when the return code is an error, so callers
        /// close it either way.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_open_v2(byte[] utf8Path, out IntPtr db, int flags, IntPtr vfs);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_close_v2(IntPtr db);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_busy_timeout(IntPtr db, int ms);

        /// <summary>
        /// The returned pointer belongs to SQLite and is only good until the next call on the same
        /// handle, so copy it at once with Utf8.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr sqlite3_errmsg(IntPtr db);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_prepare_v2(IntPtr db, byte[] utf8Sql, int nByte, out IntPtr stmt, IntPtr tail);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_step(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_finalize(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_column_count(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_column_type(IntPtr stmt, int col);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern long sqlite3_column_int64(IntPtr stmt, int col);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern double sqlite3_column_double(IntPtr stmt, int col);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern int sqlite3_column_bytes(IntPtr stmt, int col);

        [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);

        /// <summary>A NUL-terminated UTF-8 buffer for the API's <c>const char*</c> parameters.</summary>
        internal static byte[] Z(string s)
        {
            // Appending "\0" before encoding gives exactly one trailing zero byte, since U+0000 is
            // one byte in UTF-8. This pairs with nByte -1 in prepare, which reads up to that byte.
            return System.Text.Encoding.UTF8.GetBytes(s + "\0");
        }

        /// <summary>Copies a NUL-terminated UTF-8 string out of a pointer SQLite still owns.</summary>
        internal static string Utf8(IntPtr p)
        {
            // A null pointer stays null, not an empty string, so callers can fall back with ??.
            if (p == IntPtr.Zero)
                return null;
            int length = 0;
            // Walks to the terminator to find the byte length, then copies the bytes out before
            // SQLite can reuse its buffer.
            while (Marshal.ReadByte(p, length) != 0)
                length++;
            var buffer = new byte[length];
            Marshal.Copy(p, buffer, 0, length);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
    }
}
