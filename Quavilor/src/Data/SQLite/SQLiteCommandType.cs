namespace Quavilor.Data.SQLite
{
    /// <summary>
    /// Represents the type of the last command executed.
    /// </summary>
    public enum SQLiteCommandType
    {
        /// <summary>
        /// No command has been executed
        /// </summary>
        None = 0x0,

        /// <summary>
        /// The Insert command has been executed
        /// </summary>
        Insert = 0x1,

        /// <summary>
        /// The InsertWithChildren command has been executed
        /// </summary>
        InsertWithChildren = 0x2,

        /// <summary>
        /// The InsertOrUpdate command has been executed
        /// </summary>
        InsertOrUpdate = 0x3,

        /// <summary>
        /// The InsertOrReplace command has been executed
        /// </summary>
        InsertOrReplace = 0x4,

        /// <summary>
        /// The InsertOrIgnore command has been executed
        /// </summary>
        InsertOrIgnore = 0x5,

        /// <summary>
        /// The InsertAll command has been executed
        /// </summary>
        InsertAll = 0x6,

        /// <summary>
        /// The InsertAllWithChildren command has been executed
        /// </summary>
        InsertAllWithChildren = 0x7,

        /// <summary>
        /// The InsertOrReplaceAll command has been executed
        /// </summary>
        InsertOrReplaceAll = 0x8,

        /// <summary>
        /// The InsertOrIgnoreAll command has been executed
        /// </summary>
        InsertOrIgnoreAll = 0x9,

        /// <summary>
        /// The Delete command has been executed
        /// </summary>
        Delete = 0xa,

        /// <summary>
        /// The DeleteWithChildren command has been executed
        /// </summary>
        DeleteWithChildren = 0xb,

        /// <summary>
        /// The DeleteList command has been executed
        /// </summary>
        DeleteList = 0xc,

        /// <summary>
        /// The DeleteAll command has been executed
        /// </summary>
        DeleteAll = 0xd,

        /// <summary>
        /// The DeleteAllWithChildren command has been executed
        /// </summary>
        DeleteAllWithChildren = 0xe,

        /// <summary>
        /// The Update command has been executed
        /// </summary>
        Update = 0xf,

        /// <summary>
        /// The UpdateWithChildren command has been executed
        /// </summary>
        UpdateWithChildren = 0x10,

        /// <summary>
        /// The UpdateAll command has been executed
        /// </summary>
        UpdateAll = 0x11,

        /// <summary>
        /// The UpdateAllWithChildren command has been executed
        /// </summary>
        UpdateAllWithChildren = 0x12,

        /// <summary>
        /// The Get command has been executed
        /// </summary>
        Get = 0x13,

        /// <summary>
        /// The GetWithChildren command has been executed
        /// </summary>
        GetWithChildren = 0x14,

        /// <summary>
        /// The ToList command has been executed
        /// </summary>
        ToList = 0x15,

        /// <summary>
        /// The database file has been deleted
        /// </summary>
        DataBaseDelete = 0x16
    }
}
