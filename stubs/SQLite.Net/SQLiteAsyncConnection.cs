// Stand-in for SQLite.Net-PCL's SQLite.Net.Async: each call runs on the thread pool on the locked connection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SQLite.Net.Async
{
    public class SQLiteAsyncConnection
    {
        private readonly Func<SQLiteConnectionWithLock> _connectionFactory;

        public SQLiteAsyncConnection(Func<SQLiteConnectionWithLock> connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public SQLiteConnectionWithLock GetConnection()
        {
            return _connectionFactory();
        }

        private Task<TResult> Run<TResult>(Func<SQLiteConnectionWithLock, TResult> work)
        {
            return Task.Run(() =>
            {
                var connection = GetConnection();
                using (connection.Lock())
                {
                    return work(connection);
                }
            });
        }

        public Task<int> CreateTableAsync<T>() where T : class { return Run(c => c.CreateTable<T>()); }
        public Task<int> InsertAsync(object item) { return Run(c => c.Insert(item)); }
        public Task<int> InsertOrReplaceAsync(object item) { return Run(c => c.InsertOrReplace(item)); }
        public Task<int> InsertOrIgnoreAsync(object item) { return Run(c => c.InsertOrIgnore(item)); }
        public Task<int> InsertAllAsync(IEnumerable items) { return Run(c => c.InsertAll(items)); }
        public Task<int> InsertOrReplaceAllAsync(IEnumerable items) { return Run(c => c.InsertOrReplaceAll(items)); }
        public Task<int> InsertOrIgnoreAllAsync(IEnumerable items) { return Run(c => c.InsertOrIgnoreAll(items)); }
        public Task<int> UpdateAsync(object item) { return Run(c => c.Update(item)); }
        public Task<int> UpdateAllAsync(IEnumerable items) { return Run(c => c.UpdateAll(items)); }
        public Task<int> DeleteAsync(object item) { return Run(c => c.Delete(item)); }
        public Task<int> DeleteAllAsync<T>() where T : class { return Run(c => c.DeleteAll<T>()); }
        public Task<T> GetAsync<T>(object pk) where T : class { return Run(c => c.Get<T>(pk)); }
        public AsyncTableQuery<T> Table<T>() where T : class { return new AsyncTableQuery<T>(this); }

        internal Task<TResult> RunLocked<TResult>(Func<SQLiteConnectionWithLock, TResult> work) { return Run(work); }
    }

    /// <summary>
    /// Only CountAsync here; SQLite.Net's AsyncTableQuery also has Where, OrderBy, ToListAsync and
    /// more, which this stub lacks.
    /// </summary>
    public class AsyncTableQuery<T> where T : class
    {
        private readonly SQLiteAsyncConnection _connection;

        public AsyncTableQuery(SQLiteAsyncConnection connection)
        {
            _connection = connection;
        }

        public Task<int> CountAsync() { return _connection.RunLocked(c => c.Table<T>().Count()); }
    }
}
