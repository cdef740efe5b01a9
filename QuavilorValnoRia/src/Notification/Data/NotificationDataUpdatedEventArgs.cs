/*
 * Describes which stored notifications changed (by id), what kind of database command changed them
 * and which notification type they belong to, in a form that can be serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Storage;
using Windows.UI.Notifications;
using Quavilor.Data.SQLite;
using Quavilor.Data.Json;
using Quavilor.Collections.Generic;
using Quavilor.Foundation.Collections;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Data
{
    [DataContract]
    public class NotificationDataUpdatedEventArgs
    {
        [DataMember]
        public List<Guid> Ids { get; set; }
        [DataMember]
        public int CommandType { get; set; } //SQLiteCommandType
        [DataMember]
        public int NotificationType { get; set; }  // NotificationDataType

         /// <summary>
         /// The enums are stored as ints so the contract carries plain numbers. Readers cast
         /// CommandType back to SQLiteCommandType and NotificationType back to
         /// NotificationDataType.
         /// </summary>
         public NotificationDataUpdatedEventArgs(List<Guid> ids, SQLiteCommandType commandType, NotificationDataType notificationType)
        {
            Ids = ids;
            CommandType = (int)commandType;
            NotificationType = (int)notificationType;
        }
    }
}
