/*
 * Reads and writes ValueSet entries whose key is the member name in a lambda like () => Foo, so
 * the key follows the member rather than a literal string. AddData and GetData both get that key
 * from ExtractPropertyName.
 */
using System;
using System.Linq.Expressions;
using Windows.Foundation.Collections;

namespace Quavilor.Foundation.Collections
{
    public sealed class ValueSetConverter
    {    
        public static void AddData<T>(ref ValueSet valueset, Expression<Func<T>> exp, object data)
        {
            // The indexer overwrites any value already stored under the same name.
            valueset[ExtractPropertyName(exp)] = data;
        }

        public static object GetData<T>(ValueSet valueset, Expression<Func<T>> exp)
        {
            string key = ExtractPropertyName(exp);
            if (valueset.ContainsKey(key))
            {
                return valueset[key];
            }
            else
            {
                // A missing key and a stored null both come back as null.
                return null;
            }
        }

        public static string GetStringOrDefaut(ValueSet valueset, string key)
        {
            if (valueset.ContainsKey(key))
            {
                // A present value that is not a string gives null, while a missing key gives "".
                return valueset[key] as string;
            }
            else
            {
                return "";
            }
        }


        private static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            // Only a plain member access works: () => x.Foo gives "Foo", but a wrapped body such
            // as () => (object)Foo is a UnaryExpression and throws.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("propertyExpression");
            }

            return memberExpression.Member.Name;
        }

    }
}
