// Stand-in for SQLite.Net-PCL (SQLite.Net): the synchronous connection API the code calls, handing on to sqlite-net-pcl.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    public class SQLiteConnectionString
    {
        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
        }

        public string DatabasePath { get; private set; }
        public bool StoreDateTimeAsTicks { get; private set; }
    }

    public class SQLiteConnection : IDisposable
    {
        private readonly global::SQLite.SQLiteConnection _connection;

        /// <summary>
        /// The platform argument is ignored here; in SQLite.Net-PCL it supplies the native SQLite
        /// calls.
        /// </summary>
        public SQLiteConnection(ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
        {
            // The native library opens the path as given: a Windows path separator is the host's one here.
            _connection = new global::SQLite.SQLiteConnection(databasePath.Replace('\\', System.IO.Path.DirectorySeparatorChar), storeDateTimeAsTicks);
        }

        /// <summary>The mapping of a type, with the SQLite.Net attributes (primary key, auto increment, not null) applied.</summary>
        public global::SQLite.TableMapping GetMapping(Type type)
        {
            return MappingAttributes.Apply(_connection.GetMapping(type));
        }

        public int CreateTable<T>()
        {
            GetMapping(typeof(T));
            return (int)_connection.CreateTable(typeof(T));
        }

        public int Insert(object obj) { GetMapping(obj.GetType()); return _connection.Insert(obj); }
        public int InsertOrReplace(object obj) { GetMapping(obj.GetType()); return _connection.InsertOrReplace(obj); }
        public int InsertOrIgnore(object obj) { GetMapping(obj.GetType()); return _connection.Insert(obj, "OR IGNORE"); }
        public int InsertAll(IEnumerable objects) { return InsertAll(objects, ""); }
        public int InsertOrReplaceAll(IEnumerable objects) { return InsertAll(objects, "OR REPLACE"); }
        public int InsertOrIgnoreAll(IEnumerable objects) { return InsertAll(objects, "OR IGNORE"); }

        private int InsertAll(IEnumerable objects, string extra)
        {
            foreach (var type in objects.Cast<object>().Select(o => o.GetType()).Distinct())
                GetMapping(type);
            return _connection.InsertAll(objects, extra);
        }

        public int Update(object obj) { GetMapping(obj.GetType()); return _connection.Update(obj); }

        public int UpdateAll(IEnumerable objects)
        {
            foreach (var type in objects.Cast<object>().Select(o => o.GetType()).Distinct())
                GetMapping(type);
            return _connection.UpdateAll(objects);
        }

        public int Delete(object obj) { GetMapping(obj.GetType()); return _connection.Delete(obj); }
        public int DeleteAll<T>() { return _connection.DeleteAll(GetMapping(typeof(T))); }

        public T Get<T>(object pk) where T : class { return (T)_connection.Get(pk, GetMapping(typeof(T))); }
        public T Find<T>(object pk) where T : class { return (T)_connection.Find(pk, GetMapping(typeof(T))); }
        public object Find(object pk, global::SQLite.TableMapping map) { return _connection.Find(pk, MappingAttributes.Apply(map)); }

        public List<object> Query(global::SQLite.TableMapping map, string query, params object[] args)
        {
            return _connection.Query(MappingAttributes.Apply(map), query, args);
        }

        public TResult ExecuteScalar<TResult>(string query, params object[] args) { return _connection.ExecuteScalar<TResult>(query, args); }

        public TableQuery<T> Table<T>() where T : class { return new TableQuery<T>(this); }

        public void Dispose() { _connection.Dispose(); }
    }

    /// <summary>All rows of a table.</summary>
    public class TableQuery<T> where T : class
    {
        private readonly SQLiteConnection _connection;

        public TableQuery(SQLiteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// This stub has only ToList and Count; SQLite.Net's TableQuery also has Where, OrderBy,
        /// Take, Skip, First and more.
        /// </summary>
        public List<T> ToList()
        {
            var map = _connection.GetMapping(typeof(T));
            return _connection.Query(map, string.Format("select * from \"{0}\"", map.TableName)).Cast<T>().ToList();
        }

        public int Count()
        {
            var map = _connection.GetMapping(typeof(T));
            return _connection.ExecuteScalar<int>(string.Format("select count(*) from \"{0}\"", map.TableName));
        }
    }

    public class SQLiteConnectionWithLock : SQLiteConnection
    {
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(ISQLitePlatform platform, SQLiteConnectionString connectionString)
            : base(platform, connectionString.DatabasePath, connectionString.StoreDateTimeAsTicks)
        {
        }

        /// <summary>Holds the connection for the caller until the returned object is disposed.</summary>
        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private sealed class LockWrapper : IDisposable
        {
            private readonly object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                Monitor.Enter(_lockPoint);
            }

            public void Dispose() { Monitor.Exit(_lockPoint); }
        }
    }

    /// <summary>
    /// sqlite-net reads only its own attributes; this marks the SQLite.Net ones on its mapping of a type, once.
    /// </summary>
    internal static class MappingAttributes
    {
        private static readonly ConditionalWeakTable<global::SQLite.TableMapping, object> _applied = new ConditionalWeakTable<global::SQLite.TableMapping, object>();
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static global::SQLite.TableMapping Apply(global::SQLite.TableMapping map)
        {
            lock (_applied)
            {
                object done;
                if (_applied.TryGetValue(map, out done))
                    return map;

                // Only PrimaryKey, AutoIncrement and NotNull are carried over. SQLite.Net's Table,
                // Column, Ignore, Indexed, Unique and MaxLength attributes are not read by this
                // stub.
                var columnType = typeof(global::SQLite.TableMapping.Column);
                foreach (var column in map.Columns)
                {
                    var property = column.PropertyInfo;
                    bool isPK = column.IsPK || property.IsDefined(typeof(global::SQLite.Net.Attributes.PrimaryKeyAttribute), true);
                    bool isAutoInc = column.IsAutoInc || property.IsDefined(typeof(global::SQLite.Net.Attributes.AutoIncrementAttribute), true);
                    bool notNull = !column.IsNullable || isPK || property.IsDefined(typeof(global::SQLite.Net.Attributes.NotNullAttribute), true);
                    columnType.GetProperty("IsPK").SetValue(column, isPK);
                    columnType.GetProperty("IsAutoInc").SetValue(column, isAutoInc);
                    columnType.GetProperty("IsAutoGuid").SetValue(column, isPK && column.ColumnType == typeof(Guid));
                    columnType.GetProperty("IsNullable").SetValue(column, !notNull);
                }

                var mapType = typeof(global::SQLite.TableMapping);
                var pk = map.Columns.FirstOrDefault(c => c.IsPK);
                var autoPk = map.Columns.FirstOrDefault(c => c.IsPK && c.IsAutoInc);
                mapType.GetProperty("PK").SetValue(map, pk);
                mapType.GetField("_autoPk", Instance).SetValue(map, autoPk);
                mapType.GetProperty("HasAutoIncPK").SetValue(map, autoPk != null);
                mapType.GetProperty("GetByPrimaryKeySql").SetValue(map, pk != null
                    ? string.Format("select * from \"{0}\" where \"{1}\" = ?", map.TableName, pk.Name)
                    : string.Format("select * from \"{0}\" limit 1", map.TableName));
                mapType.GetField("_insertColumns", Instance).SetValue(map, map.Columns.Where(c => !c.IsAutoInc).ToArray());
                mapType.GetField("_insertOrReplaceColumns", Instance).SetValue(map, map.Columns.ToArray());

                _applied.Add(map, null);
                return map;
            }
        }
    }
}

namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.Generic
{
    /// <summary>The platform of a plain process: sqlite-net-pcl reaches the native library itself.</summary>
    public class SQLitePlatformGeneric : ISQLitePlatform
    {
    }
}
