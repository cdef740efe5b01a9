// Stand-in for SQLite.Net-PCL's SQLite.Net.Attributes: the column attributes the code's tables use.
using System;

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NotNullAttribute : Attribute
    {
    }

    /// <summary>The property is not a column (sqlite-net leaves out members carrying its own IgnoreAttribute or a subclass).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : global::SQLite.IgnoreAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexedAttribute : global::SQLite.IndexedAttribute
    {
    }

    /// <summary>Names a column's default value; the table mapping here does not read it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultAttribute : Attribute
    {
        public DefaultAttribute(bool usePropertyValue = false, object value = null)
        {
        }
    }
}
