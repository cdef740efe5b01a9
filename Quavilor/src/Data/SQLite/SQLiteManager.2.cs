namespace Quavilor.Data.SQLite {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;

    /// <summary>
    /// Static helpers that open a fresh connection to databasePath on each call and dispose it
    /// before returning, so no connection is shared between calls. Finished changes are reported
    /// through Completed.
    /// </summary>
    public class SQLiteManager {
        /// <summary>
        /// Static, so handlers stay subscribed for the life of the app domain until they are
        /// removed. It is raised synchronously on the thread that made the change, with a null
        /// sender.
        /// </summary>
        public static event EventHandler<SQLiteCompletedEventArgs> Completed;
        public SQLiteManager() { }

        /// <summary>
        /// Insert a new object to database with specific table name.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="t">The object 't' will be stored.</param>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static bool Insert<T>(T t, string databasePath, bool needEvent = true) where T : class {
            // A null object is rejected before any file is opened and raises no event.
            if (t == null) return false;

            // The connection is opened outside the try, so a failure to open databasePath reaches
            // the caller as an exception instead of being logged and returned as false.
            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    // Creates the table for T if it does not exist yet, so the first write to a
                    // new database file does not fail on a missing table. Every method here does
                    // this first.
                    connection.CreateTable<T>();
                    connection.Insert(t);
                    // Raised inside the try. An exception from a handler is caught below, and the
                    // method returns false even though the row was already written.
                    OnCompleted(SQLiteCommandType.Insert, needEvent, new List<object> { t }, 1);
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Insert object or update object depend on primary key that is define by SQLite.PrimaryKey.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="t">The object 't' will be stored.</param>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static bool InsertOrUpdate<T>(T t, string databasePath, bool needEvent = true) where T : class {
            if (t == null) return false;

            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    // InsertOrReplace matches on the primary key. An existing row with that key is
                    // replaced as a whole, not merged field by field.
                    connection.InsertOrReplace(t);
                    OnCompleted(SQLiteCommandType.InsertOrUpdate, needEvent, new List<object> { t }, 1);
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Delete a special object.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="t">The object 't' will be deleted.</param>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static bool Delete<T>(T t, string databasePath, bool needEvent = true) where T : class {
            if (t == null) return false;

            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    connection.Delete(t);
                    // The event always reports a count of 1; the number of rows the delete
                    // affected is never read.
                    OnCompleted(SQLiteCommandType.Delete, needEvent, new List<object> { t }, 1);
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Delete a list of specific objects.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="ts">The object list 'ts' will be deleted.</param>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static int Delete<T>(List<T> ts, string databasePath, bool needEvent = true) where T : class {
            // -1 means no delete was counted: the list was null or empty, or CreateTable threw
            // before counting began.
            int count = -1;

            if (ts == null) return count;
            if (!ts.Any()) return count;

            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    // From here, count tracks finished deletes. They are not wrapped in a
                    // transaction, so rows deleted before a failure stay deleted.
                    count = 0;
                    foreach (T t in ts) {
                        connection.Delete(t);
                        count++;
                    }
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                }
            }
            // Raised outside the try, so it fires after a failure too, with the full list but only
            // the count reached. For example, with 5 objects where the third delete throws, the
            // event carries 5 objects and a count of 2. A null or empty list returned earlier, so
            // it raises no event.
            OnCompleted(SQLiteCommandType.DeleteList, needEvent, ts.Cast<object>().ToList(), count);
            return count;
        }

        /// <summary>
        /// Delete all objects with specific table name.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static bool DeleteAll<T>(string databasePath, bool needEvent = true) where T : class {
            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    connection.DeleteAll<T>();
                    // No objects are passed here, so the event arguments are built without a list
                    // or a count.
                    OnCompleted(SQLiteCommandType.DeleteAll, needEvent);
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Update the fields of specific object 't' in database.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="t">The object 't' will be updated.</param>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static bool Update<T>(T t, string databasePath, bool needEvent = true) where T : class {
            if (t == null) return false;

            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    connection.Update(t);
                    OnCompleted(SQLiteCommandType.Update, needEvent, new List<object> { t }, 1);
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Get all objects with specific table name.
        /// </summary>
        /// <typeparam name="T">Specific table name.</typeparam>
        /// <param name="databasePath">SQLite database file path.</param>
        /// <returns></returns>
        public static List<T> ToList<T>(string databasePath) where T : class {
            // Stays null when reading fails. An existing table with no rows yields an empty list
            // instead, so callers can tell the two cases apart.
            List<T> list = null;
            using (global::SQLite.Net.SQLiteConnection connection = new global::SQLite.Net.SQLiteConnection(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(),
                databasePath)) {
                try {
                    connection.CreateTable<T>();
                    list = connection.Table<T>().ToList<T>();
                }
                catch (Exception e) {
                    Foundation.Diagnostics.LogManager.Instance.Write("Failed");
                    Foundation.Diagnostics.LogManager.Instance.Write(e.Message);
                    Foundation.Diagnostics.LogManager.Instance.Write(e.StackTrace);
                }
            }
            return list;
        }

        /// <summary>
        /// needEvent is only forwarded inside the event arguments. The event is raised either way,
        /// so handlers must check it themselves.
        /// </summary>
        private static void OnCompleted(SQLiteCommandType type, bool needEvent, List<object> completedObjects = null, int completedCount = 1) {
            // With no object list, the shorter constructor is used and no completed count is
            // passed.
            if (completedObjects == null)
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent));
            else
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent, completedObjects, completedCount));
        }
    }
}
