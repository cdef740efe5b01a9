/*
 * Serializable notice listing the affected Guid ids together with the SQLite command type and
 * notification data type, both stored as plain ints.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Quavilor.Data.SQLite;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class NotificationDataUpdatedEventArgs
    {
        [DataMember]
        public List<System.Guid> Ids { get; set; }
        [DataMember]
        public int CommandType { get; set; }
        [DataMember]
        public int NotificationType { get; set; }
        /// <summary>
        /// The ids list is kept by reference, so later changes by the caller show up here; readers
        /// must cast the ints back to the enums.
        /// </summary>
        public NotificationDataUpdatedEventArgs(List<System.Guid> ids, SQLiteCommandType commandType, NotificationDataType notificationType)
        {
            Ids = ids;
            CommandType = (int)commandType;
            NotificationType = (int)notificationType;
        }
    }
}
