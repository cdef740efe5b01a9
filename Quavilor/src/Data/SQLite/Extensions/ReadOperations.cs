/*
 * Loads table rows and then fills their relationship properties: a many-to-one property gets the
 * row its foreign key names, and a one-to-many property gets a new list or array of the rows whose
 * foreign key holds this row's primary key. The public methods only choose the starting rows and
 * create the instance cache. The private GetChildren and GetChild then call each other, one level
 * per relationship, and go deeper only when recursive is true and the property's attribute carries
 * CascadeRead. The cache maps a (type, primary key) pair to the instance already built, and a row
 * is entered before its relationships are followed, so cycles end and each row becomes one object
 * per call.
 */
using Quavilor.Data.SQLite.Extensions.Attributes;
using SQLite.Net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Quavilor.Data.SQLite.Extensions
{
    /// <summary>
    /// Reads rows together with the rows their relationship properties point at. Rows already read
    /// in one call are reused, so a child that points back at its parent gets the same instance.
    /// </summary>
    public static class ReadOperations
    {
        /// <summary>
        /// The whole table is read and the filter then runs in memory as compiled code, so it sees
        /// every row. All returned rows share one cache, so two rows naming the same related key,
        /// say customer 7, get one customer instance from a single query.
        /// </summary>
        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false) where T : class
        {
            IEnumerable<T> elements = conn.Table<T>().ToList();
            if (filter != null)
            {
                elements = elements.Where(filter.Compile());
            }

            var result = elements.ToList();
            var cache = new Dictionary<Tuple<Type, object>, object>();
            foreach (T element in result)
            {
                conn.GetChildren(element, recursive, cache);
            }
            return result;
        }

        public static T GetWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : class
        {
            T element = conn.Get<T>(pk);
            conn.GetChildren(element, recursive);
            return element;
        }

        public static T FindWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : class
        {
            T element = conn.Find<T>(pk);
            // Find yields null when no row has that key, and this check returns that null without
            // touching any relationships.
            if (element != null)
            {
                conn.GetChildren(element, recursive);
            }
            return element;
        }

        public static void GetChildren<T>(this SQLiteConnection conn, T element, bool recursive = false)
        {
            // Each public call starts with an empty cache, so instances are shared only within
            // that call.
            conn.GetChildren(element, recursive, new Dictionary<Tuple<Type, object>, object>());
        }

        public static void GetChild<T>(this SQLiteConnection conn, T element, PropertyInfo relationshipProperty, bool recursive = false)
        {
            conn.GetChild(element, relationshipProperty, recursive, new Dictionary<Tuple<Type, object>, object>());
        }

        private static void GetChildren(this SQLiteConnection conn, object element, bool recursive, Dictionary<Tuple<Type, object>, object> cache)
        {
            var map = conn.GetMapping(element.GetType());
            // A row whose mapping has no primary key can't be looked up again, so it is not
            // cached. Registering the row before reading its relationships is what lets a child
            // that points back at it receive this same instance.
            if (map.PK != null)
            {
                cache[Tuple.Create(element.GetType(), map.PK.GetValue(element))] = element;
            }
            foreach (PropertyInfo property in element.GetType().GetRelationshipProperties())
            {
                conn.GetChild(element, property, recursive, cache);
            }
        }

        private static void GetChild(this SQLiteConnection conn, object element, PropertyInfo relationshipProperty, bool recursive, Dictionary<Tuple<Type, object>, object> cache)
        {
            if (relationshipProperty == null)
            {
                return;
            }

            RelationshipAttribute attribute = relationshipProperty.GetRelationshipAttribute();
            // Without recursive, related rows are still loaded one level deep; only their own
            // relationships are skipped. Attributes other than ManyToOne and OneToMany match
            // neither branch and change nothing.
            bool cascade = recursive && attribute.CascadeOperations.HasFlag(CascadeOperation.CascadeRead);
            Type elementType = element.GetType();
            EnclosedType enclosedType;
            Type entityType = relationshipProperty.GetEntityType(out enclosedType);
            var entityMap = conn.GetMapping(entityType);

            if (attribute is ManyToOneAttribute)
            {
                // The key is read from this row's property whose ForeignKey attribute names the
                // related type. A missing property or a null key leaves the relationship set to
                // null.
                PropertyInfo foreignKey = elementType.GetForeignKeyProperty(entityType);
                object key = foreignKey?.GetValue(element);
                object value = null;
                // A cache hit supplies the instance through value and skips both the query and any
                // cascade.
                if (key != null && !cache.TryGetValue(Tuple.Create(entityType, key), out value))
                {
                    // A key with no matching row leaves value null and caches nothing.
                    value = conn.Find(key, entityMap);
                    if (value != null)
                    {
                        cache[Tuple.Create(entityType, key)] = value;
                        if (cascade)
                        {
                            conn.GetChildren(value, recursive, cache);
                        }
                    }
                }
                relationshipProperty.SetValue(element, value);
            }
            else if (attribute is OneToManyAttribute)
            {
                // Here the foreign key sits on the child type and names this row's type. Without
                // it, or without a primary key on this row, the property is left untouched.
                PropertyInfo foreignKey = entityType.GetForeignKeyProperty(elementType);
                var elementMap = conn.GetMapping(elementType);
                if (foreignKey == null || elementMap.PK == null)
                {
                    return;
                }

                // The SQL needs the column name from the mapping, which may differ from the
                // property name.
                string column = entityMap.FindColumnWithPropertyName(foreignKey.Name).Name;
                var children = new List<object>();
                // Names are quoted and the parent key goes in as a parameter; for parent key 5, a
                // table Order and a column CustomerId this runs select * from "Order" where
                // "CustomerId" = ? with 5.
                foreach (object row in conn.Query(entityMap, string.Format("select * from \"{0}\" where \"{1}\" = ?", entityMap.TableName, column), elementMap.PK.GetValue(element)))
                {
                    object child = row;
                    object cached;
                    object childKey = entityMap.PK != null ? entityMap.PK.GetValue(row) : null;
                    // A row already built earlier in this call, for example by a many-to-one load,
                    // replaces the fresh row, and its links are not set again.
                    if (childKey != null && cache.TryGetValue(Tuple.Create(entityType, childKey), out cached))
                    {
                        child = cached;
                    }
                    else
                    {
                        if (childKey != null)
                        {
                            // The child is cached before its own relationships are read, so
                            // grandchildren that point back at it reuse it.
                            cache[Tuple.Create(entityType, childKey)] = child;
                        }
                        // The child's own link back to this row is this instance.
                        PropertyInfo inverse = entityType.GetRelationshipProperties().FirstOrDefault(p => p.GetRelationshipAttribute() is ManyToOneAttribute && p.PropertyType == elementType);
                        // Only the first many-to-one property whose type is exactly this row's
                        // type is set; if there is none, nothing is set.
                        inverse?.SetValue(child, element);
                        if (cascade)
                        {
                            conn.GetChildren(child, recursive, cache);
                        }
                    }
                    children.Add(child);
                }

                object list;
                // The property is always replaced, with an empty collection when no row matches.
                if (enclosedType == EnclosedType.Array)
                {
                    Array array = Array.CreateInstance(entityType, children.Count);
                    for (int i = 0; i < children.Count; i++)
                    {
                        array.SetValue(children[i], i);
                    }
                    list = array;
                }
                else
                {
                    // The declared property type itself is instantiated, so it must be a concrete
                    // type with a parameterless constructor that implements IList, such as
                    // List<T>.
                    var typed = (IList)Activator.CreateInstance(relationshipProperty.PropertyType);
                    foreach (object child in children)
                    {
                        typed.Add(child);
                    }
                    list = typed;
                }
                relationshipProperty.SetValue(element, list);
            }
        }
    }
}
