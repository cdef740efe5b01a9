using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.SQLite;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;

namespace Quavilor.ValnoRia.Notification.Managers
{
    /// <summary>
    /// Shared store for NotificationData and FileData. Reads use the cached NotificationData list,
    /// and writes go through SQLiteAsyncManager, whose Completed event triggers the cache reload.
    /// </summary>
    public partial class NotificationDataManager
    {

        /// <summary>
        /// Returns null when group or tag is empty. "Last" means last in list order.
        /// </summary>
        internal async Task<NotificationData> GetLastNotification(string group, string tag)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(tag))
                    return null;
                else
                {
                    return notifications.Where(n => n.Group == group && n.Tag == tag).LastOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// Only the last entry with that flowKey is changed. The write raises an update event.
        /// </summary>
        public async void SetNotificationAlarm(string flowKey, string packageName, bool isAlarmOff)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                IEnumerable<NotificationData> targets = notifications.Where(n => n.FlowKey == flowKey);
                if (targets == null)
                {
                    return;
                }

                if (targets.Count() == 0)
                    return;

                var target = targets.LastOrDefault();
                target.IsAlarmOff = isAlarmOff;
                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, true);
            }
        }
    }
}
