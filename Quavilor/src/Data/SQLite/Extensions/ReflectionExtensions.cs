/*
 * Reflection helpers that the read and write operations use to find relationship properties and
 * their attributes, the foreign-key property linking two table types, and the element type behind
 * a collection property.
 */
using Quavilor.Data.SQLite.Extensions.Attributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Quavilor.Data.SQLite.Extensions
{
    /// <summary>
    /// Finds the relationship and foreign-key properties of a table type.
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Returns the property named by a lambda such as x =&gt; x.Name. A value-type property, as
        /// in x =&gt; x.Age, arrives wrapped in a conversion to object, which is unwrapped first. A
        /// body that is not a property access fails one of the casts.
        /// </summary>
        public static PropertyInfo GetProperty<T>(Expression<Func<T, object>> expression)
        {
            Expression body = expression.Body;
            if (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            return (PropertyInfo)((MemberExpression)body).Member;
        }

        internal static IEnumerable<PropertyInfo> GetRelationshipProperties(this Type type)
        {
            // Both this and GetRelationshipAttribute accept inherited attributes, so a
            // relationship attribute on an overridden base property still counts.
            return type.GetRuntimeProperties().Where(p => p.GetCustomAttribute<RelationshipAttribute>(true) != null);
        }

        internal static RelationshipAttribute GetRelationshipAttribute(this PropertyInfo property)
        {
            return property.GetCustomAttribute<RelationshipAttribute>(true);
        }

        /// <summary>
        /// The property of type that holds the foreign key to foreignType.
        /// </summary>
        internal static PropertyInfo GetForeignKeyProperty(this Type type, Type foreignType)
        {
            // Properties without a ForeignKey attribute compare null and never match. When several
            // properties point at the same type, the first one found wins.
            return type.GetRuntimeProperties().FirstOrDefault(p => p.GetCustomAttribute<ForeignKeyAttribute>(true)?.ForeignType == foreignType);
        }

        /// <summary>
        /// The element type of a list or array property, or the property type itself.
        /// </summary>
        internal static Type GetEntityType(this PropertyInfo property, out EnclosedType enclosedType)
        {
            Type type = property.PropertyType;
            if (type.IsArray)
            {
                enclosedType = EnclosedType.Array;
                return type.GetElementType();
            }
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
            {
                // List<Order> gives Order and List. Any other generic enumerable, such as
                // ObservableCollection<Order>, gives its first type argument and
                // ObservableCollection. A string is not generic, so it falls through as None.
                enclosedType = type.GetGenericTypeDefinition() == typeof(List<>) ? EnclosedType.List : EnclosedType.ObservableCollection;
                return type.GetGenericArguments()[0];
            }
            enclosedType = EnclosedType.None;
            return type;
        }
    }
}
