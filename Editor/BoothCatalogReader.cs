/*
 * Reads a local SQLite database read-only through the native SQLite C API and turns its rows into
 * BoothCatalogItem objects. Read opens the connection and runs a fixed series of statements
 * through Query, which prepares each statement, hands every result row to a callback and finalizes
 * the statement. The booth_items query fills a dictionary keyed by id, and every later query only
 * enriches entries already in that dictionary, so query order matters. Some optional queries run
 * only after checks against sqlite_master and the booth_items column list. The result is sorted by
 * name, and the connection is closed even when a query throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using UnityEditor;

namespace IxbeTix.BoothLibraryUnity.Editor
{
    /// <summary>
    /// One catalog entry; fields left unset by the optional queries stay null (or false for adult),
    /// while the two lists start empty and only grow.
    /// </summary>
    internal sealed class BoothCatalogItem
    {
        public long id;
        public string name;
        public string thumbnailUrl;
        public string localFolderPath;
        public string category;
        public string parentCategory;
        public string subCategory;
        public bool adult;
        public string shop;
        public readonly List<string> tags = new List<string>();
        public readonly List<string> lists = new List<string>();
    }

    internal static class BoothCatalogReader
    {
        /// <summary>
        /// SQLite's standard result codes (OK, ROW, DONE) and its SQLITE_OPEN_READONLY flag,
        /// compared against the native return values below.
        /// </summary>
        private const int SqliteOk = 0;
        private const int SqliteRow = 100;
        private const int SqliteDone = 101;
        private const int OpenReadOnly = 0x00000001;

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_column_int64(IntPtr statement, int column);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_blob(IntPtr statement, int column);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(IntPtr statement, int column);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_errmsg(IntPtr db);

        /// <summary>
        /// Combines the roaming application-data folder with a fixed subfolder and data.db.
        /// </summary>
        public static string DefaultPath
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pm.booth.library-manager", "data.db"); } }

        /// <summary>
        /// Returns the path stored in EditorPrefs under this key, or DefaultPath when none is
        /// stored.
        /// </summary>
        public static string ConfiguredPath
        { get { return EditorPrefs.GetString("IxbeTix.BoothLibraryUnity.DatabasePath", DefaultPath); } }

        public static List<BoothCatalogItem> Read(string path)
        {
            CatalogActivation.RequireActive();
            if (!File.Exists(path)) throw new FileNotFoundException("BOOTH Library Managerの data.db が見つかりません。", path);
            // SQLite can hand back a connection handle even when opening fails, so the failure
            // branch prefers its error message and closes it before throwing.
            if (sqlite3_open_v2(Utf8(path), out IntPtr db, OpenReadOnly, IntPtr.Zero) != SqliteOk)
            {
                string message = db == IntPtr.Zero ? "SQLiteを開けませんでした。" : ReadPointer(sqlite3_errmsg(db));
                if (db != IntPtr.Zero) sqlite3_close(db);
                throw new IOException(message);
            }
            try
            {
                Dictionary<long, BoothCatalogItem> items = new Dictionary<long, BoothCatalogItem>();
                // Stays empty when preferences has no row or the blob fails the length check, and
                // then no item gets a localFolderPath.
                string itemRoot = "";
                // Must run before the booth_items query, because that callback reads itemRoot.
                Query(db, "SELECT item_directory_path FROM preferences LIMIT 1", statement =>
                {
                    IntPtr pointer = sqlite3_column_blob(statement, 0);
                    int length = sqlite3_column_bytes(statement, 0);
                    // The path is stored as UTF-16 bytes, so an odd or one-byte length is
                    // rejected; e.g. a 5-character path plus a trailing NUL is 12 bytes, and
                    // TrimEnd removes the NUL.
                    if (pointer != IntPtr.Zero && length > 1 && length % 2 == 0)
                    {
                        byte[] bytes = new byte[length];
                        Marshal.Copy(pointer, bytes, 0, length);
                        itemRoot = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                    }
                });
                Query(db, "SELECT id, name, thumbnail_url FROM booth_items", statement =>
                {
                    BoothCatalogItem item = new BoothCatalogItem { id = sqlite3_column_int64(statement, 0), name = ReadColumn(statement, 1), thumbnailUrl = ReadColumn(statement, 2) };
                    if (!string.IsNullOrEmpty(itemRoot)) item.localFolderPath = Path.Combine(itemRoot, "b" + item.id);
                    // Indexer assignment means a repeated id keeps the last row read.
                    items[item.id] = item;
                });
                Query(db, "SELECT booth_item_id, tag FROM booth_item_tag_relations", statement =>
                {
                    // Tag rows whose item id is absent from booth_items are dropped.
                    if (items.TryGetValue(sqlite3_column_int64(statement, 0), out BoothCatalogItem item)) item.tags.Add(ReadColumn(statement, 1));
                });
                HashSet<string> tables = new HashSet<string>();
                Query(db, "SELECT name FROM sqlite_master WHERE type='table'", statement => tables.Add(ReadColumn(statement, 0)));
                HashSet<string> columns = new HashSet<string>();
                Query(db, "PRAGMA table_info(booth_items)", statement => columns.Add(ReadColumn(statement, 1)));
                if (columns.Contains("adult"))
                {
                    // With the override table, the LEFT JOIN keeps items lacking an override and
                    // COALESCE takes the override's adult value only when it is not NULL; a NULL
                    // result reads as 0 and so as false.
                    Query(db, tables.Contains("overwritten_booth_items") ?
                        "SELECT b.id, COALESCE(o.adult, b.adult) FROM booth_items b LEFT JOIN overwritten_booth_items o ON b.id=o.booth_item_id" :
                        "SELECT id, adult FROM booth_items", statement =>
                    {
                        if (items.TryGetValue(sqlite3_column_int64(statement, 0), out BoothCatalogItem item)) item.adult = sqlite3_column_int64(statement, 1) != 0;
                    });
                }
                if (tables.Contains("shops"))
                {
                    // Inner join, so items whose shop_subdomain matches no shop keep shop null.
                    Query(db, "SELECT b.id, s.name FROM booth_items b JOIN shops s ON b.shop_subdomain = s.subdomain", statement =>
                    {
                        if (items.TryGetValue(sqlite3_column_int64(statement, 0), out BoothCatalogItem item)) item.shop = ReadColumn(statement, 1);
                    });
                }
                if (tables.Contains("sub_categories") && tables.Contains("parent_categories"))
                {
                    // Items without a matching sub-category are skipped; a missing parent reads as
                    // an empty string, giving a category such as " / Clothes".
                    Query(db, "SELECT b.id, s.name, p.name FROM booth_items b JOIN sub_categories s ON b.sub_category=s.id LEFT JOIN parent_categories p ON s.parent_category_id=p.id", statement =>
                    {
                        if (items.TryGetValue(sqlite3_column_int64(statement, 0), out BoothCatalogItem item))
                        {
                            item.parentCategory = ReadColumn(statement, 2);
                            item.subCategory = ReadColumn(statement, 1);
                            item.category = item.parentCategory + " / " + item.subCategory;
                        }
                    });
                }
                // Keeps list entries whose item_id is "b" followed by a digit and strips the "b",
                // e.g. "b123" becomes 123, matching the folder naming used for localFolderPath.
                Query(db, "SELECT CAST(SUBSTR(li.item_id, 2) AS INTEGER), l.title FROM list_items li JOIN lists l ON li.list_id = l.id WHERE li.item_id GLOB 'b[0-9]*'", statement =>
                {
                    if (items.TryGetValue(sqlite3_column_int64(statement, 0), out BoothCatalogItem item)) item.lists.Add(ReadColumn(statement, 1));
                });
                // ReadColumn never returns null, so every name is at least an empty string for the
                // ordinal case-insensitive sort.
                return items.Values.OrderBy(item => item.name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            finally { sqlite3_close(db); }
        }

        /// <summary>
        /// Runs one SQL statement to completion, calling onRow once per result row; the statement
        /// pointer is only valid inside the callback.
        /// </summary>
        private static void Query(IntPtr db, string sql, Action<IntPtr> onRow)
        {
            IntPtr statement = IntPtr.Zero;
            // A length of -1 makes SQLite read up to the NUL terminator that Utf8 appends.
            int result = sqlite3_prepare_v2(db, Utf8(sql), -1, out statement, IntPtr.Zero);
            if (result != SqliteOk) throw new IOException("BOOTH Library ManagerのDB項目を読めません: " + ReadPointer(sqlite3_errmsg(db)));
            try
            {
                while ((result = sqlite3_step(statement)) == SqliteRow) onRow(statement);
                // Any step result other than DONE (a busy or corrupt database, for instance)
                // becomes an IOException carrying SQLite's message; the finally block finalizes
                // the statement in every case.
                if (result != SqliteDone) throw new IOException("BOOTH Library ManagerのDB読み取り中に失敗しました: " + ReadPointer(sqlite3_errmsg(db)));
            }
            finally { sqlite3_finalize(statement); }
        }

        /// <summary>
        /// Appends a NUL terminator so the native side sees a C string.
        /// </summary>
        private static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
        /// <summary>
        /// Returns "" for SQL NULL; text is read before its byte count so the count reflects the
        /// UTF-8 form, which excludes the terminator.
        /// </summary>
        private static string ReadColumn(IntPtr statement, int column)
        {
            IntPtr pointer = sqlite3_column_text(statement, column);
            if (pointer == IntPtr.Zero) return "";
            int length = sqlite3_column_bytes(statement, column);
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Decodes a NUL-terminated UTF-8 C string by scanning for the terminator byte by byte; a
        /// null pointer gives "".
        /// </summary>
        private static string ReadPointer(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
