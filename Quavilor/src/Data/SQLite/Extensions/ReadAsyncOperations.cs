/*
 * Runs the synchronous ReadOperations relationship readers on thread-pool tasks. Each method gets
 * the locking connection behind the async connection from SQLiteAsyncConnectionWrapper and holds
 * its lock for the whole read. The cancellation token is checked both before and after the lock is
 * taken. An exception thrown by the read faults the returned task. The expression and string
 * overloads of GetChildAsync only resolve a property and then follow the same lock-and-read steps.
 */
using SQLite.Net;
using SQLite.Net.Async;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilor.Data.SQLite.Extensions
{
    public static class ReadAsyncOperations
    {
        public static Task<List<T>> GetAllWithChildrenAsync<T>(this SQLiteAsyncConnection conn, System.Linq.Expressions.Expression<Func<T, bool>> filter = null, bool recursive = false, CancellationToken cancellationToken = new CancellationToken()) where T : class
        {
            // The token is also given to Task.Run, so a token that is already cancelled before the
            // task starts yields a cancelled task without running the body.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock conn2 = SQLiteAsyncConnectionWrapper.Lock(conn);
                // The using block releases the lock even when the read throws, and it serialises
                // this read against other code that takes the same lock.
                using (conn2.Lock())
                {
                    // Checked again because waiting for the lock can take time, and a cancellation
                    // requested during that wait stops the work before any query runs.
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.GetAllWithChildren<T>(conn2, filter, recursive);
                }
            }, cancellationToken);
        }

        public static Task<T> GetWithChildrenAsync<T>(this SQLiteAsyncConnection conn, object pk, bool recursive = false, CancellationToken cancellationToken = new CancellationToken()) where T : class
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock conn2 = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (conn2.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.GetWithChildren<T>(conn2, pk, recursive);
                }
            }, cancellationToken);
        }

        public static Task<T> FindWithChildrenAsync<T>(this SQLiteAsyncConnection conn, object pk, bool recursive = false, CancellationToken cancellationToken = new CancellationToken()) where T : class
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock conn2 = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (conn2.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.FindWithChildren<T>(conn2, pk, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// The task carries no result, so whatever ReadOperations.GetChildren does to element
        /// happens on the pool thread while the lock is held.
        /// </summary>
        public static Task GetChildrenAsync<T>(this SQLiteAsyncConnection conn, T element, bool recursive = false, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Run(delegate
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock conn2 = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (conn2.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOperations.GetChildren(conn2, element, recursive);
                }
            }, cancellationToken);
        }

        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, string relationshipProperty, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(delegate
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock c = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (c.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The property is looked up on element's runtime type, not on T, so a property
                    // declared only on a derived type is found. GetRuntimeProperty gives null when
                    // no public property has that name, and that null is passed on unchanged.
                    ReadOperations.GetChild(c, element, element.GetType().GetRuntimeProperty(relationshipProperty), recursive);
                }
            }, cancellationToken);
        }

        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, System.Linq.Expressions.Expression<Func<T, object>> propertyExpression, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This overload does no work of its own. It passes the property resolved from the
            // expression, with the same flags and token, to another GetChildAsync overload.
            return GetChildAsync(conn, element, ReflectionExtensions.GetProperty(propertyExpression), recursive, cancellationToken);
        }

        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, PropertyInfo relationshipProperty, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(delegate
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock c = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (c.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOperations.GetChild(c, element, relationshipProperty, recursive);
                }
            }, cancellationToken);
        }
    }

}
