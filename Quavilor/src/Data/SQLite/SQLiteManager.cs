/*
 * Static helpers for one-shot writes and reads against a SQLite database file. Each call opens its
 * own SQLiteConnection on the given path, ensures T's table exists, performs one operation and
 * disposes the connection. Exceptions thrown after the connection opens are caught and written to
 * LogManager as three lines, then turned into false, -1 or a partial count, or null. An exception
 * from opening the connection is not caught. Successful operations raise the static Completed
 * event through OnCompleted, with a null sender and the affected objects.
 */
using Quavilor.Foundation.Diagnostics;
using SQLite.Net;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavilor.Data.SQLite
{
    public class SQLiteManager
    {


        public SQLiteManager()
        {

        }





        /// <summary>
        /// Because the event is static, every caller in the process shares it, and its handlers run
        /// synchronously on the writing thread. In the single-item methods a throwing handler is
        /// caught there, so the method returns false even though the write already ran.
        /// </summary>
        public static event EventHandler<SQLiteCompletedEventArgs> Completed;

        public static bool Insert<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    // CreateTable runs before every operation so that the first write to a new
                    // database file does not fail because the table is missing.
                    conn.CreateTable<T>();
                    conn.Insert(t);
                    OnCompleted(SQLiteCommandType.Insert, needEvent, new List<object>(){ t });
                }
                catch(Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }

        public static bool InsertOrUpdate<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    // InsertOrReplace matches on the primary key, replacing an existing row with
                    // that key and otherwise adding a new row.
                    conn.InsertOrReplace(t);
                    OnCompleted(SQLiteCommandType.InsertOrUpdate, needEvent, new List<object>() { t });
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }

        public static bool Delete<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    conn.Delete(t);
                    OnCompleted(SQLiteCommandType.Delete, needEvent, new List<object>() { t });
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }


        public static int Delete<T>(List<T> ts, string databasePath, bool needEvent = true) where T : class
        {
            // The value -1 marks a list that was never attempted because it was null or empty, and
            // in that case no event is raised.
            int result = -1;
            if (ts == null)
            {
                return result;
            }
            if (ts.Any() == false)
            {
                return result;
            }
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    // The count is the number of Delete calls that returned without throwing, not
                    // the number of rows removed, because Delete's return value is ignored. If the
                    // second of three deletes throws, the loop stops and result stays 1, yet the
                    // event below still lists all three objects with a count of 1.
                    result = 0;
                    foreach (T t in ts)
                    {
                        conn.Delete(t);
                        result = result + 1;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                }
            }

            // Because this call is outside the try, the event fires even after a failed delete,
            // and an exception from a handler reaches the caller instead of being logged.
            OnCompleted(SQLiteCommandType.DeleteList, needEvent, ts.Cast<object>().ToList() , result);

            return result;
        }





        public static bool DeleteAll<T>(string databasePath, bool needEvent = true) where T : class
        {
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    conn.DeleteAll<T>();
                    OnCompleted(SQLiteCommandType.DeleteAll, needEvent);
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }


        public static bool Update<T>(T t, string databasePath, bool needEvent = true) where T : class
        {
            if (t == null)
            {
                return false;
            }
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    // The row count from Update is not checked, so true means that no exception
                    // was thrown, not that a row changed.
                    conn.Update(t);
                    OnCompleted(SQLiteCommandType.Update, needEvent, new List<object>() { t });
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }


        public static List<T> ToList<T>(string databasePath) where T : class
        {
            // Null comes back only when table creation or the query threw, while an empty table
            // yields an empty list, so the two cases can be told apart.
            List<T> result = null;
            using (var conn = new SQLiteConnection(new SQLitePlatformGeneric(), databasePath))
            {
                try
                {
                    conn.CreateTable<T>();
                    result = conn.Table<T>().ToList();
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write("Failed");
                    LogManager.Instance.Write(ex.Message);
                    LogManager.Instance.Write(ex.StackTrace);
                }
            }
            return result;
        }


        /// <summary>
        /// needEvent does not suppress the event; it is only passed into the event arguments for
        /// handlers to inspect. When no objects are given, the shorter SQLiteCompletedEventArgs
        /// constructor is used. Otherwise completedCount defaults to 1, which fits the single-item
        /// methods.
        /// </summary>
        static void OnCompleted(SQLiteCommandType type, bool needEvent, List<object> completedObjects = null, int completedCount = 1)
        {
            if(completedObjects == null)
            {
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent));
            }
            else
            {
                Completed?.Invoke(null, new SQLiteCompletedEventArgs(type, needEvent, completedObjects, completedCount));
            }

        }


    }

}
