using SQLite.Net;
using SQLite.Net.Async;

namespace Quavilor.Data.SQLite.Extensions
{
    /// <summary>
    /// Reaches the locked synchronous connection behind an async connection.
    /// </summary>
    public static class SQLiteAsyncConnectionWrapper
    {
        public static SQLiteConnectionWithLock Lock(SQLiteAsyncConnection conn)
        {
            return conn.GetConnection();
        }
    }
}
