/*
 * Saves an object graph in three steps. Before a row is written, each many-to-one foreign key is
 * copied from the related object's primary key. After the write, every object in the row's
 * one-to-many properties gets this row's key and is inserted or updated. The public async methods
 * run this work on the thread pool and hold the connection lock for the whole call, so a whole
 * list of elements is written within one lock scope. Related objects are written only one level
 * deep; their own relationships are not visited.
 */
using Quavilor.Data.SQLite.Extensions.Attributes;
using SQLite.Net;
using SQLite.Net.Async;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Quavilor.Data.SQLite.Extensions
{
    /// <summary>
    /// Writes rows together with their relationships, on the thread pool while holding the
    /// connection's lock: the foreign keys are set from the related rows, and the rows of a
    /// one-to-many property marked CascadeInsert are inserted (new ones) or updated with it.
    /// </summary>
    public static class WriteAsyncOperations
    {
        public static Task InsertWithChildrenAsync<T>(this SQLiteAsyncConnection conn, T element)
        {
            return Task.Run(() =>
            {
                // The lock is held until the using block ends, and any exception reaches the
                // caller through the returned task.
                SQLiteConnectionWithLock c = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (c.Lock())
                {
                    InsertWithChildren(c, element);
                }
            });
        }

        public static Task InsertAllWithChildrenAsync<T>(this SQLiteAsyncConnection conn, IEnumerable<T> elements)
        {
            return Task.Run(() =>
            {
                SQLiteConnectionWithLock c = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (c.Lock())
                {
                    // The sequence is enumerated inside the task and under the lock, not when the
                    // method is called.
                    foreach (T element in elements)
                    {
                        InsertWithChildren(c, element);
                    }
                }
            });
        }

        public static Task UpdateWithChildrenAsync<T>(this SQLiteAsyncConnection conn, T element)
        {
            return Task.Run(() =>
            {
                SQLiteConnectionWithLock c = SQLiteAsyncConnectionWrapper.Lock(conn);
                using (c.Lock())
                {
                    UpdateWithChildren(c, element);
                }
            });
        }

        private static void InsertWithChildren(SQLiteConnection conn, object element)
        {
            SetManyToOneKeys(conn, element);
            // Children are written after the insert, so they read the element's primary key only
            // once the insert has stored it.
            conn.Insert(element);
            WriteOneToManyChildren(conn, element);
        }

        private static void UpdateWithChildren(SQLiteConnection conn, object element)
        {
            SetManyToOneKeys(conn, element);
            conn.Update(element);
            WriteOneToManyChildren(conn, element);
        }

        private static void SetManyToOneKeys(SQLiteConnection conn, object element)
        {
            foreach (PropertyInfo property in element.GetType().GetRelationshipProperties().Where(p => p.GetRelationshipAttribute() is ManyToOneAttribute))
            {
                object parent = property.GetValue(element);
                PropertyInfo foreignKey = element.GetType().GetForeignKeyProperty(property.PropertyType);
                var parentMap = conn.GetMapping(property.PropertyType);
                // A null related object, a missing key property or a related type without a key
                // leaves the foreign key as it was rather than clearing it. The related row itself
                // is never written.
                if (parent != null && foreignKey != null && parentMap.PK != null)
                {
                    foreignKey.SetValue(element, parentMap.PK.GetValue(parent));
                }
            }
        }

        private static void WriteOneToManyChildren(SQLiteConnection conn, object element)
        {
            var elementMap = conn.GetMapping(element.GetType());
            foreach (PropertyInfo property in element.GetType().GetRelationshipProperties().Where(p => p.GetRelationshipAttribute() is OneToManyAttribute))
            {
                var children = property.GetValue(element) as IEnumerable;
                EnclosedType enclosedType;
                var childType = property.GetEntityType(out enclosedType);
                PropertyInfo foreignKey = childType.GetForeignKeyProperty(element.GetType());
                if (children == null || foreignKey == null || elementMap.PK == null)
                {
                    continue;
                }

                bool cascade = property.GetRelationshipAttribute().CascadeOperations.HasFlag(CascadeOperation.CascadeInsert);
                var childMap = conn.GetMapping(childType);
                foreach (object child in children)
                {
                    // The key is set on every child, even when no write follows.
                    foreignKey.SetValue(child, elementMap.PK.GetValue(element));
                    // A child counts as new only when its key is auto-increment and still 0; with
                    // cascade it is inserted. Otherwise it is updated, and when the update touches
                    // no rows (say key 12 is not in the table) it is inserted if cascade is on.
                    // Without cascade, a new child is not saved.
                    bool isNew = childMap.HasAutoIncPK && System.Convert.ToInt64(childMap.PK.GetValue(child)) == 0;
                    if (isNew && cascade)
                    {
                        conn.Insert(child);
                    }
                    else if (!isNew && conn.Update(child) == 0 && cascade)
                    {
                        conn.Insert(child);
                    }
                }
            }
        }
    }
}
