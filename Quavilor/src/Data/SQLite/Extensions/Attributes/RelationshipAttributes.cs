using System;
using SQLite.Net.Attributes;

namespace Quavilor.Data.SQLite.Extensions.Attributes
{
    /// <summary>
    /// A property that holds related rows instead of a column; SQLite leaves it out of the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class RelationshipAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }

    /// <summary>
    /// The property holds the primary key of a row of the foreign type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; private set; }
    }

    /// <summary>
    /// The property holds the one row of its type that this row's foreign key points at.
    /// </summary>
    public class ManyToOneAttribute : RelationshipAttribute
    {
    }

    /// <summary>
    /// The property holds a list of the rows whose foreign key points at this row.
    /// </summary>
    public class OneToManyAttribute : RelationshipAttribute
    {
    }
}
