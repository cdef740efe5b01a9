namespace Quavilor.Data.SQLite.Extensions
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Reflection;
    using global::System.Threading.Tasks;
    using global::System.Threading;
    using global::SQLite.Net;
    using global::SQLite.Net.Async;

    /// <summary>
    /// Asynchronous methods for autofetching relationships that 
    /// do not require the context of a transaction
    /// </summary>
    public static class ReadAsyncOperations
    {
        /// <summary>
        /// Asynchronous depth first fetch of an object and all its children
        /// </summary>
        /// <param name="conn">Async Database connection</param>
        /// <param name="filter">A filter on the objects to retrieve</param>
        /// <param name="recursive">Indicates whether to automatically load child's child objects</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Object type</typeparam>
        /// <returns>List of auto fetched T objects</returns>
        public static Task<List<T>> GetAllWithChildrenAsync<T>(this SQLiteAsyncConnection conn, Expression<Func<T, bool>> filter = null,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            // Every method in this file follows one pattern. The read runs on a thread pool thread
            // and holds the connection's lock throughout, so it never interleaves with other work
            // that takes the same lock. Because the token is also passed to Task.Run, a token
            // cancelled before the task starts ends it as Canceled without running the body.
            return Task.Run(() =>
            {
                // Checked before taking the lock, so a call already cancelled never waits for it.
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                // The lock is released when the using block ends, including when the read throws.
                using (connection.Lock())
                {
                    // Checked again after the lock is acquired, since the wait for it can be long.
                    // Throwing with the same token ends the task as Canceled rather than Faulted.
                    // Once the read below starts, the token is no longer observed, so a long read
                    // runs to completion.
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.GetAllWithChildren(connection, filter, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Asynchronous depth first fetch of an object and all its children
        /// </summary>
        /// <param name="conn">Async Database connection</param>
        /// <param name="pk">The primary key</param>
        /// <param name="recursive">Indicates whether to automatically load child's child objects</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Object type</typeparam>
        /// <returns>Auto fetched T object</returns>
        public static Task<T> GetWithChildrenAsync<T>(this SQLiteAsyncConnection conn, object pk,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            // Same lock and cancellation pattern as GetAllWithChildrenAsync, for a single object
            // looked up by its primary key.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.GetWithChildren<T>(connection, pk, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Asynchronous depth first fetch of an object and all its children
        /// </summary>
        /// <param name="conn">Async Database connection</param>
        /// <param name="pk">The primary key</param>
        /// <param name="recursive">Indicates whether to automatically load child's child objects</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Object type</typeparam>
        /// <returns>Auto fetched T object</returns>
        public static Task<T> FindWithChildrenAsync<T>(this SQLiteAsyncConnection conn, object pk,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ReadOperations.FindWithChildren<T>(connection, pk, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Asynchronously fetches all child relationships of the element. 
        /// The affected properties, are determined by the child annotations.
        /// </summary>
        /// <param name="conn">Async database connection</param>
        /// <param name="element">Instance to load child relationships for</param>
        /// <param name="recursive">If true the operations also loads the grandchildren, i.e., the children's children</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Type of the objects containing the relationships</typeparam>
        public static Task GetChildrenAsync<T>(this SQLiteAsyncConnection conn, T element,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern again. This returns a plain Task because the children are loaded into
            // element itself and nothing new is returned.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOperations.GetChildren(connection, element, recursive);
                }

            }, cancellationToken);
        }

        /// <summary>
        /// Asynchronously fetches child instances from corresponding table.
        /// The child property can be either of <code>IEnumerable</code> or the child object type.
        /// </summary>
        /// <param name="conn">Async database connection</param>
        /// <param name="element">Instance to load child relationships for</param>
        /// <param name="relationshipProperty">The name of the property to load</param>
        /// <param name="recursive">If true the operations also loads the grandchildren, i.e., the children's children</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Type of the objects containing the relationships</typeparam>
        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, string relationshipProperty,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The property is looked up on the runtime type of element, not on T, so
                    // properties declared on a derived type are found too. GetRuntimeProperty
                    // gives null when no public property has that name. The lookup runs inside the
                    // task, so anything it throws arrives through the returned task.
                    ReadOperations.GetChild(connection, element, element.GetType().GetRuntimeProperty(relationshipProperty), recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Asynchronously fetches a list of child instances from corresponding table.
        /// The child property can be either of <code>IEnumerable</code> or the child object type.
        /// </summary>
        /// <param name="conn">Async database connection</param>
        /// <param name="element">Instance to load child relationships for</param>
        /// <param name="propertyExpression">A property expression that indicates the relationship property</param>
        /// <param name="recursive">If true the operations also loads the grandchildren, i.e., the children's children</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Type of the objects containing the relationships</typeparam>
        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, Expression<Func<T, object>> propertyExpression,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Resolved on the caller's thread before any task exists, so an exception here is
            // thrown by this call itself and is not carried by a returned task.
            PropertyInfo property = ReflectionExtensions.GetProperty<T>(propertyExpression);
            // property is a PropertyInfo, so this binds to the PropertyInfo overload below rather
            // than calling itself.
            return conn.GetChildAsync(element, property, recursive, cancellationToken);
        }

        /// <summary>
        /// Asynchronously fetches a list of child instances from corresponding table.
        /// The child property can be either of <code>IEnumerable</code> or the child object type.
        /// </summary>
        /// <param name="conn">Async database connection</param>
        /// <param name="element">Instance to load child relationships for</param>
        /// <param name="relationshipProperty">A property info instance that indicates the relationship property</param>
        /// <param name="recursive">If true the operations also loads the grandchildren, i.e., the children's children</param>
        /// <param name="cancellationToken">Optional async cancellationToken</param>
        /// <typeparam name="T">Type of the objects containing the relationships</typeparam>
        public static Task GetChildAsync<T>(this SQLiteAsyncConnection conn, T element, PropertyInfo relationshipProperty,
            bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                SQLiteConnectionWithLock connection = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOperations.GetChild(connection, element, relationshipProperty, recursive);
                }

            }, cancellationToken);
        }
    }
}
