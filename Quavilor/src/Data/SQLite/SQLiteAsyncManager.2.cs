/*
 * Wraps one shared SQLite.Net async connection in static helpers for creating tables, inserting,
 * deleting, updating and reading rows of any class type, plus variants that also write or load
 * related child objects. Every helper gets its connection from GetAsyncConnection, which builds it
 * on the first call and then keeps reusing it, so the first database path passed fixes the
 * database for the whole process. Write helpers report success through the static Completed event
 * via OnCompleted, passing the affected objects and a count. Failures are logged through
 * LogManager and turned into false, -1 or null instead of being thrown.
 */
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Foundation.Diagnostics;
using SQLite.Net.Async;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.Data.SQLite
{
    /// <summary>
    /// sqlite DB 접근에 대한 공통 class
    /// </summary>
    public class SQLiteAsyncManager
    {
        #region Event

        /// <summary>
        /// event after command execution
        /// </summary>
        public static event EventHandler<SQLiteCompletedEventArgs> Completed;

        #endregion Event

        #region Private member

        /// <summary>
        /// Shared by every helper and created lazily by GetAsyncConnection; it is never reset or
        /// closed here, so it lives as long as the process.
        /// </summary>
        private static SQLiteAsyncConnection _sqliteAsyncConnection;

        #endregion Private member

        /// <summary>
        /// Holds no state; every member is static, so instances add nothing.
        /// </summary>
        public SQLiteAsyncManager() { }

        #region Private Function

        /// <summary>
        /// Builds the connection only while the field is null; once set, the databasePath argument
        /// is no longer read, so calls naming a different file still get the first connection.
        /// </summary>
        private static SQLiteAsyncConnection GetAsyncConnection(string databasePath)
        {
            if (_sqliteAsyncConnection == null)
            {
                var sCP = new global::SQLite.Net.SQLiteConnectionString(databasePath, true);
                var sqliteScn = new global::SQLite.Net.SQLiteConnectionWithLock(new global::SQLite.Net.Platform.Generic.SQLitePlatformGeneric(), sCP);

                // The factory always returns the same locking connection, so all async operations
                // share one underlying SQLite connection.
                _sqliteAsyncConnection = new SQLiteAsyncConnection(() => sqliteScn);
            }

            return _sqliteAsyncConnection;
        }

        #endregion Private Function

        #region CreateTable

        /// <summary>
        /// Returns true once the library's create-table call completes without throwing; any
        /// exception is logged under this method's name and reported as false.
        /// </summary>
        public static async Task<bool> CreateTable<T>(string databasePath)
            where T : class
        {
            try
            {
                await GetAsyncConnection(databasePath).CreateTableAsync<T>();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "CreateTable");
                LogManager.Instance.Write(e.Message, "CreateTable");
                LogManager.Instance.Write(e.StackTrace, "CreateTable");

                return false;
            }

            return true;
        }

        #endregion CreateTable

        #region Insert

        /// <summary>
        /// Returns false without touching the database when t is null; otherwise true only if both
        /// the insert and the Completed notification run without throwing.
        /// </summary>
        public static async Task<bool> Insert<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                // The notification runs inside the try after the awaited insert, so an exception
                // thrown by a Completed subscriber is caught here and the method returns false
                // even though the row was written.
                await GetAsyncConnection(databasePath).InsertAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.Insert, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "Insert");
                LogManager.Instance.Write(e.Message, "Insert");
                LogManager.Instance.Write(e.StackTrace, "Insert");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as Insert, but the extension call also writes t's related child objects; the
        /// event reports only t itself with a count of 1.
        /// </summary>
        public static async Task<bool> InsertWithChildren<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).InsertWithChildrenAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertWithChildren, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertWithChildren");
                LogManager.Instance.Write(e.Message, "InsertWithChildren");
                LogManager.Instance.Write(e.StackTrace, "InsertWithChildren");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same null guard and result rules as Insert, using an insert that replaces an existing
        /// row with the same key.
        /// </summary>
        public static async Task<bool> InsertOrReplace<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).InsertOrReplaceAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertOrReplace, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertOrReplace");
                LogManager.Instance.Write(e.Message, "InsertOrReplace");
                LogManager.Instance.Write(e.StackTrace, "InsertOrReplace");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same null guard and result rules as Insert, using an insert that leaves an existing
        /// conflicting row in place.
        /// </summary>
        public static async Task<bool> InsertOrIgnore<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).InsertOrIgnoreAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertOrIgnore, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertOrIgnore");
                LogManager.Instance.Write(e.Message, "InsertOrIgnore");
                LogManager.Instance.Write(e.StackTrace, "InsertOrIgnore");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no null guard on ts; the count passed to the event is the value returned by the
        /// library call, and the object list is built only after that call succeeds.
        /// </summary>
        public static async Task<bool> InsertAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            // The cast to IEnumerable<object> works because T is constrained to reference types,
            // so IEnumerable<T> converts covariantly without copying each item by hand.
            try
            {
                // Inserts all the given Objects into the database.
                var completedCount = await GetAsyncConnection(databasePath).InsertAllAsync(ts);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertAll, needEvent, (ts as IEnumerable<object>).ToList(), completedCount);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertAll");
                LogManager.Instance.Write(e.Message, "InsertAll");
                LogManager.Instance.Write(e.StackTrace, "InsertAll");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike InsertAll, the reported count is ts.Count() rather than a value returned by the
        /// library, so it is the number of items passed in.
        /// </summary>
        public static async Task<bool> InsertAllWithChildren<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                // Inserts all the objects in the IEnumerable and 
                // their children
                await GetAsyncConnection(databasePath).InsertAllWithChildrenAsync(ts);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertAllWithChildren, needEvent, (ts as IEnumerable<object>).ToList(), ts.Count());
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertAllWithChildren");
                LogManager.Instance.Write(e.Message, "InsertAllWithChildren");
                LogManager.Instance.Write(e.StackTrace, "InsertAllWithChildren");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as InsertAll, counting with the value returned by the replace-all call.
        /// </summary>
        public static async Task<bool> InsertOrReplaceAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                var completedCount = await GetAsyncConnection(databasePath).InsertOrReplaceAllAsync(ts);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertOrReplace, needEvent, (ts as IEnumerable<object>).ToList(), completedCount);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertOrReplaceAll");
                LogManager.Instance.Write(e.Message, "InsertOrReplaceAll");
                LogManager.Instance.Write(e.StackTrace, "InsertOrReplaceAll");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as InsertAll, counting with the value returned by the ignore-all call.
        /// </summary>
        public static async Task<bool> InsertOrIgnoreAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                var completedCount = await GetAsyncConnection(databasePath).InsertOrIgnoreAllAsync(ts);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.InsertOrIgnoreAll, needEvent, (ts as IEnumerable<object>).ToList(), completedCount);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "InsertOrIgnoreAll");
                LogManager.Instance.Write(e.Message, "InsertOrIgnoreAll");
                LogManager.Instance.Write(e.StackTrace, "InsertOrIgnoreAll");

                return false;
            }

            return true;
        }

        #endregion Insert

        #region Delete

        /// <summary>
        /// Returns false for a null t; on success the event reports the single deleted object with
        /// a count of 1.
        /// </summary>
        public static async Task<bool> Delete<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).DeleteAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.Delete, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "Delete");
                LogManager.Instance.Write(e.Message, "Delete");
                LogManager.Instance.Write(e.StackTrace, "Delete");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes items one at a time and returns how many deletes finished before the first
        /// failure, or -1 when ts is null or empty.
        /// </summary>
        public static async Task<int> Delete<T>(List<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            // Stays at -1 for the early returns; it is reset to 0 only once the connection has
            // been obtained.
            int count = -1;

            if (ts == null)
                return count;

            if (ts.Any() == false)
                return count;

            try
            {
                var conn = GetAsyncConnection(databasePath);

                count = 0;

                // Each delete is awaited before the next starts, so count matches completed
                // deletes; for three items where the second throws, count ends at 1.
                foreach (var t in ts)
                {
                    await conn.DeleteAsync(t);
                    count++;
                }
            }
            catch (Exception e)
            {
                // Unlike the other writers, this catch does not return, so the Completed event
                // below still fires after a failure, carrying the full list and the partial count
                // (for example all three items with a count of 1).
                LogManager.Instance.Write("Failed", "Delete");
                LogManager.Instance.Write(e.Message, "Delete");
                LogManager.Instance.Write(e.StackTrace, "Delete");
            }

            // OnCompleted()
            OnCompleted(SQLiteCommandType.DeleteList, needEvent, (ts as IEnumerable<object>).ToList(), count);

            // Because OnCompleted sits outside the try, an exception thrown by a subscriber here
            // leaves this method rather than being logged.
            return count;
        }

        /// <summary>
        /// Clears the whole table for T; the event is raised without an object list or count, which
        /// selects the short event-args constructor in OnCompleted.
        /// </summary>
        public static async Task<bool> DeleteAll<T>(string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                await GetAsyncConnection(databasePath).DeleteAllAsync<T>();

                // OnCompleted()
                OnCompleted(SQLiteCommandType.DeleteAll, needEvent);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "DeleteAll");
                LogManager.Instance.Write(e.Message, "DeleteAll");
                LogManager.Instance.Write(e.StackTrace, "DeleteAll");

                return false;
            }

            return true;
        }

        #endregion Delete

        #region Update

        /// <summary>
        /// Returns false for a null t; otherwise true only when the update and the notification
        /// both finish without throwing.
        /// </summary>
        public static async Task<bool> Update<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).UpdateAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.Update, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "Update");
                LogManager.Instance.Write(e.Message, "Update");
                LogManager.Instance.Write(e.StackTrace, "Update");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same rules as Update, using the extension call that also updates t's child
        /// relationships.
        /// </summary>
        public static async Task<bool> UpdateWithChildren<T>(T t, string databasePath, bool needEvent = true)
            where T : class
        {
            if (t == null)
                return false;

            try
            {
                await GetAsyncConnection(databasePath).UpdateWithChildrenAsync(t);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.UpdateWithChildren, needEvent, new List<object>() { t }, 1);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "UpdateWithChildren");
                LogManager.Instance.Write(e.Message, "UpdateWithChildren");
                LogManager.Instance.Write(e.StackTrace, "UpdateWithChildren");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no null guard on ts; the event count is the value returned by the library update-all
        /// call.
        /// </summary>
        public static async Task<bool> UpdateAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                var completedCount = await GetAsyncConnection(databasePath).UpdateAllAsync(ts);

                // OnCompleted()
                OnCompleted(SQLiteCommandType.UpdateAll, needEvent, (ts as IEnumerable<object>).ToList(), completedCount);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "UpdateAll");
                LogManager.Instance.Write(e.Message, "UpdateAll");
                LogManager.Instance.Write(e.StackTrace, "UpdateAll");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates items one at a time with their children; ts is enumerated again for the event
        /// list and for Count(), so a lazily built sequence runs more than once.
        /// </summary>
        public static async Task<bool> UpdateAllWithChildren<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true)
            where T : class
        {
            try
            {
                var conn = GetAsyncConnection(databasePath);

                // A failure part-way leaves the earlier items updated, and the method then returns
                // false with no event raised.
                foreach (var t in ts)
                {
                    await conn.UpdateWithChildrenAsync(t);
                }

                // OnCompleted()
                OnCompleted(SQLiteCommandType.UpdateAllWithChildren, needEvent, (ts as IEnumerable<object>).ToList(), ts.Count());
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "UpdateAllWithChildren");
                LogManager.Instance.Write(e.Message, "UpdateAllWithChildren");
                LogManager.Instance.Write(e.StackTrace, "UpdateAllWithChildren");

                return false;
            }

            return true;
        }

        #endregion Update

        #region Select

        /// <summary>
        /// Looks up one row by primary key; any exception is logged and the method returns null
        /// instead of throwing.
        /// </summary>
        public static async Task<T> Get<T>(object primaryKey, string databasePath)
            where T : class
        {
            try
            {
                return await GetAsyncConnection(databasePath)
                    .GetAsync<T>(primaryKey);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "Get");
                LogManager.Instance.Write(e.Message, "Get");
                LogManager.Instance.Write(e.StackTrace, "Get");
            }

            return null;
        }

        /// <summary>
        /// Same as Get, but also loads the related child objects, and returns null on any
        /// exception.
        /// </summary>
        public static async Task<T> GetWithChildren<T>(object primaryKey, string databasePath)
            where T : class
        {
            try
            {
                return await GetAsyncConnection(databasePath)
                    .GetWithChildrenAsync<T>(primaryKey);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "GetWithChildren");
                LogManager.Instance.Write(e.Message, "GetWithChildren");
                LogManager.Instance.Write(e.StackTrace, "GetWithChildren");
            }

            return null;
        }

        /// <summary>
        /// Returns the row count of T's table, or -1 if the count query throws, so callers can tell
        /// a failure from an empty table (0).
        /// </summary>
        public static async Task<int> GetCount<T>(string databasePath)
            where T : class
        {
            int count = -1;
            try
            {
                count = await GetAsyncConnection(databasePath).Table<T>().CountAsync();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "GetCount");
                LogManager.Instance.Write(e.Message, "GetCount");
                LogManager.Instance.Write(e.StackTrace, "GetCount");
            }

            return count;
        }

        /// <summary>
        /// Loads every row of T together with its children; ts stays null when the query throws, so
        /// callers get null rather than an empty list on failure.
        /// </summary>
        public static async Task<List<T>> ToList<T>(string databasePath)
            where T : class
        {
            List<T> ts = null;
            try
            {
                ts = await GetAsyncConnection(databasePath).GetAllWithChildrenAsync<T>();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", "ToList");
                LogManager.Instance.Write(e.Message, "ToList");
                LogManager.Instance.Write(e.StackTrace, "ToList");
            }

            return ts;
        }

        #endregion Select

        #region Event Helper

        /// <summary>
        /// Always raises Completed when it has subscribers, whatever needEvent is; the flag is only
        /// passed on in the event args for subscribers to check. The sender is always null because
        /// every caller is static.
        /// </summary>
        private static void OnCompleted(SQLiteCommandType type, bool needEvent, List<object> completedObjects = null, int completedCount = 1)
        {
            // Only DeleteAll calls without an object list, so this branch builds args carrying
            // just the command type and flag.
            if (completedObjects == null)
            {
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent));
                return;
            }

            Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent, completedObjects, completedCount));
        }

        #endregion Event Helper
    }
}
