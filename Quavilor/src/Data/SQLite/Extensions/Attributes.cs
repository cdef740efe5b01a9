using System;

namespace Quavilor.Data.SQLite.Extensions
{
    /// <summary>
    /// Numbers are explicit, so each name keeps its value if members are reordered or new ones are
    /// inserted.
    /// </summary>
    public enum EnclosedType
    {
        /// <summary>
        /// None is 0, which is the value an unset field of this type holds.
        /// </summary>
        None = 0,
        Array = 1,
        List = 2,
        ObservableCollection = 3
    }

    namespace Attributes
    {
        using System;

        /// <summary>
        /// Controls which cascade operation to enabled for that property
        /// </summary>
        [Flags]
        public enum CascadeOperation
        {
            /// <summary>
            /// Cascade operations will be disabled for this property.
            /// </summary>
            None = 0x0,

            /// <summary>
            /// Cascade read operations will be enabled for this property.
            /// </summary>
            CascadeRead = 0x00000002,

            /// <summary>
            /// Cascade insert operations will be enabled for this property.
            /// </summary>
            CascadeInsert = 0x00000004,

            /// <summary>
            /// Cascade delete operations will be enabled for this property
            /// </summary>
            CascadeDelete = 0x00000008,

            /// <summary>
            /// Cascade operations will be enabled for this property.
            /// This is a shorcut of CascadeRead + CascadeInsert + CascadeDelete operations.
            /// </summary>
            All = CascadeRead + CascadeInsert + CascadeDelete,
        }
    }
}
