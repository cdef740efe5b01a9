/*
 * Wraps one shared SQLite.Net async connection behind static generic helpers for creating tables,
 * inserting, updating, deleting and reading rows of any class type. Each helper opens or reuses
 * the single connection through GetAsyncConnection, awaits one library call, and then raises the
 * static Completed event through OnCompleted with the command kind and the affected objects.
 * Failures never propagate: every helper catches the exception, writes "Failed", the message and
 * the stack trace to LogManager, and returns a sentinel such as false, -1 or null. Read helpers
 * raise no event, and the connection stays open for the life of the process.
 */
using Quavilor.Data.SQLite.Extensions;
using Quavilor.Foundation.Diagnostics;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Quavilor.Data.SQLite
{
    /// <summary>
    /// Holds no instance state; all members are static, so the constructor only allows instances to
    /// exist and every caller shares the same connection and event.
    /// </summary>
    public class SQLiteAsyncManager
    {
        /// <summary>
        /// Raised with a null sender after a successful write, and also after Delete over a list
        /// whether or not it failed; handlers receive the command kind and the needEvent flag
        /// inside the args.
        /// </summary>
        public static event EventHandler<SQLiteCompletedEventArgs> Completed;
        /// <summary>
        /// Created on the first call to GetAsyncConnection and kept for the process, so whichever
        /// databasePath arrives first decides the file used by every later call.
        /// </summary>
        private static SQLiteAsyncConnection _sqliteAsyncConnection;

        public SQLiteAsyncManager()
        {
        }

        /// <summary>
        /// Lazily builds the shared connection; after the first call, databasePath is ignored and
        /// the cached connection is returned as is.
        /// </summary>
        private static SQLiteAsyncConnection GetAsyncConnection(string databasePath)
        {
            //Singleton
            if (_sqliteAsyncConnection == null)
            {
                var sqliteConnectionString = new SQLiteConnectionString(databasePath, true);
                // The locking connection is built once here and captured by the lambda below, so
                // every async operation goes through this same locked instance rather than opening
                // a new one.
                var sqliteConnectionWithLock = new SQLiteConnectionWithLock(new SQLitePlatformGeneric(), sqliteConnectionString);
                // SQLiteAsyncConnection takes a factory; returning the captured instance makes the
                // factory hand back one connection each time it is asked.
                _sqliteAsyncConnection = new SQLiteAsyncConnection(() => { return sqliteConnectionWithLock; });
            }

            return _sqliteAsyncConnection;
        }

        /// <summary>
        /// Returns true when the table exists or was created, and false with the error logged
        /// otherwise; no Completed event is raised for table creation.
        /// </summary>
        public static async Task<bool> CreateTable<T>(string databasePath) where T : class
        {
            try
            {
                //Note that CreateTableAsync creates a new table if there is no table for specified type T.
                await GetAsyncConnection(databasePath).CreateTableAsync<T>();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(CreateTable));
                LogManager.Instance.Write(e.Message, nameof(CreateTable));
                LogManager.Instance.Write(e.StackTrace, nameof(CreateTable));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Single-object write pattern shared by the methods below: a null object returns false
        /// without touching the database or raising the event.
        /// </summary>
        public static async Task<bool> Insert<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                await GetAsyncConnection(databasePath).InsertAsync(t);
                // Reached only after the insert awaited without throwing, so subscribers never see
                // an Insert event for a failed write.
                OnCompleted(SQLiteCommandType.Insert, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(Insert));
                LogManager.Instance.Write(e.Message, nameof(Insert));
                LogManager.Instance.Write(e.StackTrace, nameof(Insert));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as Insert, but the library call also writes related child objects, and the
        /// event carries only the root object.
        /// </summary>
        public static async Task<bool> InsertWithChildren<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                //It recursively inserts all of the child objects
                await GetAsyncConnection(databasePath).InsertWithChildrenAsync(t);
                OnCompleted(SQLiteCommandType.InsertWithChildren, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertWithChildren));
                LogManager.Instance.Write(e.Message, nameof(InsertWithChildren));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertWithChildren));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as Insert, using the library's insert-or-replace so an existing row with the
        /// same key is overwritten instead of causing an exception.
        /// </summary>
        public static async Task<bool> InsertOrReplace<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                await GetAsyncConnection(databasePath).InsertOrReplaceAsync(t);
                OnCompleted(SQLiteCommandType.InsertOrReplace, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertOrReplace));
                LogManager.Instance.Write(e.Message, nameof(InsertOrReplace));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertOrReplace));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as Insert, using insert-or-ignore so a conflicting row leaves the table
        /// unchanged and still counts as success here.
        /// </summary>
        public static async Task<bool> InsertOrIgnore<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                await GetAsyncConnection(databasePath).InsertOrIgnoreAsync(t);
                OnCompleted(SQLiteCommandType.InsertOrIgnore, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertOrIgnore));
                LogManager.Instance.Write(e.Message, nameof(InsertOrIgnore));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertOrIgnore));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Batch helpers take no null check; the event lists every object passed in, while the
        /// count is what the library returned for rows inserted.
        /// </summary>
        public static async Task<bool> InsertAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                int count = await GetAsyncConnection(databasePath).InsertAllAsync(ts);
                // Cast and ToList enumerate ts again, so a lazily built sequence is evaluated a
                // second time for the event payload.
                OnCompleted(SQLiteCommandType.InsertAll, needEvent, ts.Cast<object>().ToList(), count);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertAll));
                LogManager.Instance.Write(e.Message, nameof(InsertAll));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertAll));

                return false;
            }

            return true;
        }

        /// <summary>
        /// The children variant returns no row count, so the event count is taken from ts.Count()
        /// instead, that is, the number of root objects passed in.
        /// </summary>
        public static async Task<bool> InsertAllWithChildren<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                //It recursively inserts all of the children objects
                await GetAsyncConnection(databasePath).InsertAllWithChildrenAsync(ts);
                OnCompleted(SQLiteCommandType.InsertAllWithChildren, needEvent, ts.Cast<object>().ToList(), ts.Count());
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertAllWithChildren));
                LogManager.Instance.Write(e.Message, nameof(InsertAllWithChildren));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertAllWithChildren));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as InsertAll using insert-or-replace; the count comes from the library and the
        /// event is tagged with the command type passed below.
        /// </summary>
        public static async Task<bool> InsertOrReplaceAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                int count = await GetAsyncConnection(databasePath).InsertOrReplaceAllAsync(ts);
                OnCompleted(SQLiteCommandType.InsertOrReplace, needEvent, ts.Cast<object>().ToList(), count);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertOrReplaceAll));
                LogManager.Instance.Write(e.Message, nameof(InsertOrReplaceAll));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertOrReplaceAll));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as InsertAll using insert-or-ignore; ignored rows are not an error, so the
        /// method returns true even if the reported count is lower than the input size.
        /// </summary>
        public static async Task<bool> InsertOrIgnoreAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                int count = await GetAsyncConnection(databasePath).InsertOrIgnoreAllAsync(ts);
                OnCompleted(SQLiteCommandType.InsertOrIgnoreAll, needEvent, ts.Cast<object>().ToList(), count);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(InsertOrIgnoreAll));
                LogManager.Instance.Write(e.Message, nameof(InsertOrIgnoreAll));
                LogManager.Instance.Write(e.StackTrace, nameof(InsertOrIgnoreAll));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets deleted or not(True : Deleted).
        /// </summary>
        public static async Task<bool> Delete<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            // A null object returns false before any database work and no event is raised;
            // otherwise true means the delete call completed without throwing.
            if (t == null)
            {
                return false;
            }

            try
            {
                await GetAsyncConnection(databasePath).DeleteAsync(t);
                OnCompleted(SQLiteCommandType.Delete, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(Delete));
                LogManager.Instance.Write(e.Message, nameof(Delete));
                LogManager.Instance.Write(e.StackTrace, nameof(Delete));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets deleted counts(-1 : Cannot delete objects).
        /// </summary>
        public static async Task<int> Delete<T>(List<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            // -1 is the sentinel for nothing attempted: a null or empty list returns it at once,
            // with no event raised.
            int count = -1;
            if (ts == null)
            {
                return count;
            }

            if (ts.Any() == false)
            {
                return count;
            }

            try
            {
                var connection = GetAsyncConnection(databasePath);
                // Reset to 0 only after the connection is obtained; if GetAsyncConnection throws,
                // count stays -1 and that -1 reaches the event and the caller.
                count = 0;
                foreach (var t in ts)
                {
                    // Each object is deleted in its own awaited call, so a failure stops the loop
                    // and leaves earlier deletes in place; for 3 objects failing on the second,
                    // count ends at 1.
                    await connection.DeleteAsync(t);
                    count++;
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(Delete));
                LogManager.Instance.Write(e.Message, nameof(Delete));
                LogManager.Instance.Write(e.StackTrace, nameof(Delete));
            }

            // Runs outside the try, so the event fires on success and after a logged failure
            // alike, always listing every object in ts alongside the partial count.
            OnCompleted(SQLiteCommandType.DeleteList, needEvent, ts.Cast<object>().ToList(), count);

            return count;
        }

        /// <summary>
        /// Removes every row of T's table; the event carries no objects, so handlers get the
        /// DeleteAll args form without a list or count.
        /// </summary>
        public static async Task<bool> DeleteAll<T>(string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                await GetAsyncConnection(databasePath).DeleteAllAsync<T>();
                OnCompleted(SQLiteCommandType.DeleteAll, needEvent);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(DeleteAll));
                LogManager.Instance.Write(e.Message, nameof(DeleteAll));
                LogManager.Instance.Write(e.StackTrace, nameof(DeleteAll));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same single-object pattern as Insert: null gives false, a thrown exception is logged and
        /// gives false, and success raises an Update event for the object.
        /// </summary>
        public static async Task<bool> Update<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                await GetAsyncConnection(databasePath).UpdateAsync(t);
                OnCompleted(SQLiteCommandType.Update, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(Update));
                LogManager.Instance.Write(e.Message, nameof(Update));
                LogManager.Instance.Write(e.StackTrace, nameof(Update));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as Update, but the library call also updates related objects reached through
        /// the foreign keys.
        /// </summary>
        public static async Task<bool> UpdateWithChildren<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }

            try
            {
                //Gets all FKs and updates them recursively.
                await GetAsyncConnection(databasePath).UpdateWithChildrenAsync(t);
                OnCompleted(SQLiteCommandType.UpdateWithChildren, needEvent, new List<object> { t });
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(UpdateWithChildren));
                LogManager.Instance.Write(e.Message, nameof(UpdateWithChildren));
                LogManager.Instance.Write(e.StackTrace, nameof(UpdateWithChildren));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Batch update with no null check on ts; the event count is the library's return value.
        /// </summary>
        public static async Task<bool> UpdateAll<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                int count = await GetAsyncConnection(databasePath).UpdateAllAsync(ts);
                OnCompleted(SQLiteCommandType.UpdateAll, needEvent, ts.Cast<object>().ToList(), count);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(UpdateAll));
                LogManager.Instance.Write(e.Message, nameof(UpdateAll));
                LogManager.Instance.Write(e.StackTrace, nameof(UpdateAll));

                return false;
            }

            return true;
        }

        public static async Task<bool> UpdateAllWithChildren<T>(IEnumerable<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            try
            {
                var asyncConnection = GetAsyncConnection(databasePath);
                // Updates are awaited one at a time; an exception part way through leaves earlier
                // objects updated, skips the event and returns false.
                foreach (var t in ts)
                {
                    //Gets all FKs and updates them recursively.
                    await asyncConnection.UpdateWithChildrenAsync(t);
                }

                // The count is the number of root objects passed in, not a figure returned by the
                // library.
                OnCompleted(SQLiteCommandType.UpdateAllWithChildren, needEvent, ts.Cast<object>().ToList(), ts.Count());
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(UpdateAllWithChildren));
                LogManager.Instance.Write(e.Message, nameof(UpdateAllWithChildren));
                LogManager.Instance.Write(e.StackTrace, nameof(UpdateAllWithChildren));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Any exception from the lookup is logged and turned into null, so a null result does not
        /// tell the caller why nothing came back; reads raise no event.
        /// </summary>
        public static async Task<T> Get<T>(object primaryKey, string databasePath) where T : class
        {
            try
            {
                var t = await GetAsyncConnection(databasePath).GetAsync<T>(primaryKey);
                return t;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(Get));
                LogManager.Instance.Write(e.Message, nameof(Get));
                LogManager.Instance.Write(e.StackTrace, nameof(Get));

                return null;
            }
        }

        /// <summary>
        /// Same as Get, but related child objects are loaded onto the returned instance; failures
        /// also yield null.
        /// </summary>
        public static async Task<T> GetWithChildren<T>(object primaryKey, string databasePath) where T : class
        {
            try
            {
                //It retrieves child objects as well.
                var t = await GetAsyncConnection(databasePath).GetWithChildrenAsync<T>(primaryKey);
                return t;
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(GetWithChildren));
                LogManager.Instance.Write(e.Message, nameof(GetWithChildren));
                LogManager.Instance.Write(e.StackTrace, nameof(GetWithChildren));

                return null;
            }
        }

        public static async Task<int> GetCount<T>(string databasePath) where T : class
        {
            // -1 stays as the result when counting throws, which separates a failure from an empty
            // table that counts 0.
            int count = -1;

            try
            {
                count = await GetAsyncConnection(databasePath).Table<T>().CountAsync();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(GetCount));
                LogManager.Instance.Write(e.Message, nameof(GetCount));
                LogManager.Instance.Write(e.StackTrace, nameof(GetCount));
            }

            return count;
        }

        public static async Task<List<T>> ToList<T>(string databasePath) where T : class
        {
            // Remains null when the read throws, so callers must tell null (failure) apart from an
            // empty list (no rows).
            List<T> ts = null;
            try
            {
                //It retrieves child objects as well.
                ts = await GetAsyncConnection(databasePath).GetAllWithChildrenAsync<T>();
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Failed", nameof(ToList));
                LogManager.Instance.Write(e.Message, nameof(ToList));
                LogManager.Instance.Write(e.StackTrace, nameof(ToList));
            }

            return ts;
        }

        /// <summary>
        /// Central place where every write helper raises Completed; completedCount defaults to 1
        /// for single-object operations that pass no count.
        /// </summary>
        private static void OnCompleted(SQLiteCommandType type, bool needEvent, List<object> completedObjects = null, int completedCount = 1)
        {
            // A null list selects the args form without objects or count, which DeleteAll uses;
            // every other caller passes a list.
            if (completedObjects == null)
            {
                // The needEvent flag is passed into the args rather than used to skip raising the
                // event, so subscribers are invoked either way and can read the flag to decide.
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent));
            }
            else
            {
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent, completedObjects, completedCount));
            }
        }
    }
}
