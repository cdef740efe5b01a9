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
    public class NotificationDataManager
    {
        private static NotificationDataManager _instance;
        public static NotificationDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NotificationDataManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The database file sits in the local folder and is named with a Windows path separator.
        /// </summary>
        private readonly string _databaseFilePath = FlowFolders.LocalFolder + "\\Notifications.db";

        public long LatestUpdatedTime => _latestUpdatedTime;
        /// <summary>
        /// Starts at creation time in UTC ticks and is set again after each cache reload.
        /// </summary>
        private long _latestUpdatedTime = DateTime.UtcNow.Ticks;
        private string _latestTag = "-1";
        /// <summary>
        /// Null until the first read through GetNotificationDataList.
        /// </summary>
        private List<NotificationData> _notifications;

        /// <summary>
        /// Removing the handler before adding it keeps at most one subscription for this instance.
        /// Subscribing to the static event keeps the instance reachable for the life of the
        /// process.
        /// </summary>
        public NotificationDataManager()
        {
            SQLiteAsyncManager.Completed -= SQLiteManager_Completed;
            SQLiteAsyncManager.Completed += SQLiteManager_Completed;
        }

        /// <summary>
        /// Both tables are ensured before every read, so a fresh database file can be queried.
        /// </summary>
        private async Task CreateTables()
        {
            await SQLiteAsyncManager.CreateTable<NotificationData>(_databaseFilePath);
            await SQLiteAsyncManager.CreateTable<FileData>(_databaseFilePath);
        }

        /// <summary>
        /// Returns the cached list object itself, not a copy. The Mark* and Update* methods change
        /// items of this list in place and then write them, so the cache already shows a change
        /// before the reload that follows the write. Pass callToList = true to force a reload from
        /// the database.
        /// </summary>
        public async Task<List<NotificationData>> GetNotificationDataList(bool callToList = false)
        {
            if (_notifications == null || callToList)
            {
                await CreateTables();
                _notifications = await SQLiteAsyncManager.ToList<NotificationData>(_databaseFilePath);
            }
            return _notifications;
        }

        /// <summary>
        /// FileData is not cached, so each call reads the whole table.
        /// </summary>
        public async Task<List<FileData>> GetFileDataList()
        {
            await CreateTables();
            return await SQLiteAsyncManager.ToList<FileData>(_databaseFilePath);
        }

        /// <summary>
        /// Runs after every SQLiteAsyncManager write that this process makes. After a 200 ms wait
        /// it reloads the whole NotificationData table into _notifications. Objects that callers
        /// held from the old list are then no longer the cached ones. It is async void because it
        /// is an event handler, so nothing awaits it.
        /// </summary>
        private async void SQLiteManager_Completed(object sender, SQLiteCompletedEventArgs args)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            await this.GetNotificationDataList(true);
            _latestUpdatedTime = DateTime.UtcNow.Ticks;

            //request update message
            List<Guid> ids = new List<Guid>();
            NotificationDataType notificationDataType = NotificationDataType.Unknown;
            if (args.CompletedObjects != null)
            {
                // Only the first completed object's type is checked. A batch that starts with
                // anything other than NotificationData, such as FileData rows, is logged and the
                // handler returns before the NeedEvent check, so no update event is raised for it.
                var obj = args.CompletedObjects.FirstOrDefault();
                if (obj != null)
                {
                    var type = obj.GetType();
                    if (type != typeof(NotificationData))
                    {
                        // Logs the short type name only. For example, a type whose full name ends
                        // in ".FileData" is logged as "FileData".
                        LogManager.Instance.Write(String.Format("[{0}] ({1}) - type : {2}", args.Type, args.CompletedCount, type.ToString().Split('.').LastOrDefault()));
                        return;
                    }
                }

                NotificationData lastConversation = null;
                foreach (object item in args.CompletedObjects)
                {
                    NotificationData noti = item as NotificationData;
                    ids.Add(noti.UniqueID);
                    // The last item in the batch decides the data type reported for the whole
                    // batch. A shared-contents group gives FlowHistory, and any other group gives
                    // Notifications.
                    lastConversation = noti;
                }

                if (lastConversation != null)
                {
                    if (lastConversation.Group == NotificationData.SharedContentsGroupName)
                        notificationDataType = NotificationDataType.FlowHistory;
                    else
                    {
                        notificationDataType = NotificationDataType.Notifications;
                    }

                    if (args.CompletedCount > 1)
                        LogManager.Instance.Write(String.Format("[{0}] ({1}) - Last Item : {2} | {3} | {4} | {5} | {6}", args.Type, args.CompletedCount,
                            lastConversation.UniqueID, lastConversation.Group, lastConversation.Tag, lastConversation.Title, lastConversation.Content));
                    else if (args.CompletedCount == 1)
                        LogManager.Instance.Write(String.Format("[{0}] - {1} | {2} | {3} | {4} | {5}", args.Type, lastConversation.UniqueID, lastConversation.Group, lastConversation.Tag, lastConversation.Title, lastConversation.Content));
                }

                // A non-null but empty CompletedObjects leaves the type as Unknown and ids empty.
                // It is logged here with its count.
                if (args.CompletedCount < 1)
                    LogManager.Instance.Write(String.Format("[{0}] ({1})", args.Type, args.CompletedCount));
            }
            else
            {
                LogManager.Instance.Write(String.Format("[{0}] ({1})", args.Type, args.CompletedCount));
            }


            // An empty id list is passed as null, so listeners see null rather than an empty list
            // when no NotificationData was collected.
            if (args.NeedEvent)
                FlowSessionManager.Instance.OnNotificationDataUpdated(ids.Count > 0 ? ids : null, args.Type, notificationDataType);
        }

        /// <summary>
        /// Clears stored entries that the new data would duplicate. For a received file (not
        /// IsMine), it first looks for the first entry with the same ShareID. If there is none, it
        /// looks for an entry whose UniqueID equals ShareID. ShareID must be a GUID string here,
        /// because Guid.Parse throws FormatException otherwise.
        /// </summary>
        private async Task DeleteDuplicatedData(NotificationData data)
        {
            if (data.NotiCategory == NotificationCategory.File && data.IsMine == false)
            {
                NotificationData sameFile = await GetNotificationByShareId(data.ShareID, false);
                if (sameFile != null)
                {
                    LogManager.Instance.Write(string.Format("Same File NotificationData exist and removed - ID : ({0}, ShareID : {1})", sameFile.UniqueID, sameFile.ShareID));
                    // Passing true also deletes the FileData rows that belong to the old entry.
                    await this.DeleteMessage(sameFile.UniqueID, true);
                }
                else
                {
                    NotificationData fileData = await GetNotification(Guid.Parse(data.ShareID));
                    if (fileData != null)
                    {
                        LogManager.Instance.Write(string.Format("Same File NotificationData exist and removed - ID : ({0})", fileData.UniqueID));
                        await this.DeleteMessage(fileData.UniqueID, true);
                    }
                }
            }

            // Non-chat, non-file entries keep only the newest item per thread. Every stored entry
            // with the same Group and Tag is deleted before the new one is inserted. Chat entries
            // skip this step and keep their history. File entries are handled by the block above.
            if (!data.IsChat && data.NotiCategory != NotificationCategory.File)
            {
                int num = await SQLiteAsyncManager.Delete((await GetNotificationDataList(false)).Where(x => x.Group == data.Group && x.Tag == data.Tag).ToList(), _databaseFilePath, true);
                LogManager.Instance.Write(string.Format("Delete previous messages({0})", num));
            }
        }

        public async Task AddData(NotificationData data, bool needEvent = true)
        {
            LogManager.Instance.Write(string.Format("{0} | {1} | {2} | {3} | {4}", data.UniqueID, data.ShareID, data.FlowKey, data.Group, data.Tag));
            await DeleteDuplicatedData(data);
            await SQLiteAsyncManager.Insert(data, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Unlike AddData, no duplicates are removed first, and a row with the same key is
        /// replaced.
        /// </summary>
        public async Task AddOrReplaceData(NotificationData data, bool needEvent = true)
        {
            LogManager.Instance.Write(string.Format("{0} | {1} | {2} | {3} | {4}", data.UniqueID, data.ShareID, data.FlowKey, data.Group, data.Tag));
            await SQLiteAsyncManager.InsertOrReplace(data, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// All duplicate deletions run before the single InsertAll, so entries in the same batch
        /// never delete each other, because none of them is stored yet.
        /// </summary>
        public async Task AddDatas(List<NotificationData> datas, bool needEvent = true)
        {
            foreach (NotificationData data in datas)
            {
                LogManager.Instance.Write(string.Format("{0} | {1} | {2} | {3} | {4}", data.UniqueID, data.ShareID, data.FlowKey, data.Group, data.Tag));
                await DeleteDuplicatedData(data);
            }
            await SQLiteAsyncManager.InsertAll(datas, _databaseFilePath, needEvent);
        }

        public async Task AddDatasWithChildren(List<NotificationData> datas, bool needEvent = true)
        {
            foreach (NotificationData data in datas)
            {
                LogManager.Instance.Write(string.Format("{0} | {1} | {2} | {3} | {4}", data.UniqueID, data.ShareID, data.FlowKey, data.Group, data.Tag));
                await DeleteDuplicatedData(data);
            }
            await SQLiteAsyncManager.InsertAllWithChildren(datas, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Only unread entries are written, one Update each, so a thread with n unread entries can
        /// raise n events when needEvent is true.
        /// </summary>
        public async Task MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                IEnumerable<NotificationData> convList = notifications.Where(n => n.Group == group && n.Tag == tag);
                foreach (NotificationData noti in convList)
                {
                    if (noti.IsRead == false)
                    {
                        noti.IsRead = true;
                        await SQLiteAsyncManager.Update(noti, _databaseFilePath, needEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Matches on Tag and Ticks only, ignoring Group, and updates just the first match. A
        /// newTicks of 0 keeps the stored Ticks. The write always raises the update event.
        /// </summary>
        public async Task MarkMessageThreadAsReplyFailed(string tag, long oldTicks, bool isFailed, long newTicks = 0)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData noti = notifications.Where(n => n.Tag == tag && n.Ticks == oldTicks)?.FirstOrDefault();
                if (noti != null)
                {
                    noti.IsReplyFailed = isFailed;
                    if (newTicks != 0)
                        noti.Ticks = newTicks;
                    await SQLiteAsyncManager.Update(noti, _databaseFilePath, true);
                }
            }
        }

        /// <summary>
        /// Scope depends on which arguments are set. Both empty marks every entry. Both set marks
        /// one thread. Group only marks that group, or every group except shared contents when
        /// group is "All Notifications". Tag only, with an empty group, marks nothing.
        /// </summary>
        public async Task MarkMessageThreadAsDeleted(string group, string tag)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                if (string.IsNullOrEmpty(group) && string.IsNullOrEmpty(tag))
                {
                    foreach (NotificationData noti in notifications)
                    {
                        if (noti.IsDeleted == false)
                        {
                            noti.IsDeleted = true;
                            await SQLiteAsyncManager.Update(noti, _databaseFilePath, true);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(group) && !string.IsNullOrEmpty(tag))
                {
                    IEnumerable<NotificationData> convList = notifications.Where(n => n.Group == group && n.Tag == tag);
                    foreach (NotificationData noti in convList)
                    {
                        if (noti.IsDeleted == false)
                        {
                            noti.IsDeleted = true;
                            await SQLiteAsyncManager.Update(noti, _databaseFilePath, true);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(group))
                {
                    if (group == "All Notifications")
                    {
                        IEnumerable<NotificationData> convList = notifications.Where(n => n.Group != NotificationData.SharedContentsGroupName);
                        foreach (NotificationData noti in convList)
                        {
                            if (noti.IsDeleted == false)
                            {
                                noti.IsDeleted = true;
                                await SQLiteAsyncManager.Update(noti, _databaseFilePath, true);
                            }
                        }
                    }
                    else
                    {
                        IEnumerable<NotificationData> convList = notifications.Where(n => n.Group == group);
                        foreach (NotificationData noti in convList)
                        {
                            if (noti.IsDeleted == false)
                            {
                                noti.IsDeleted = true;
                                await SQLiteAsyncManager.Update(noti, _databaseFilePath, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both empty marks every entry. Any other combination matches Group and Tag exactly as
        /// passed, so an empty group with a set tag matches only entries whose Group is that same
        /// empty value.
        /// </summary>
        public async Task MarkMessageThreadAsRemovedFromPhone(string group, string tag, bool needEvent)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                if (string.IsNullOrEmpty(group) && string.IsNullOrEmpty(tag))
                {
                    foreach (NotificationData noti in notifications)
                    {
                        if (noti.IsRemovedFromPhone == false)
                        {
                            noti.IsRemovedFromPhone = true;
                            await SQLiteAsyncManager.Update(noti, _databaseFilePath, needEvent);
                        }
                    }
                }
                else
                {
                    IEnumerable<NotificationData> convList = notifications.Where(n => n.Group == group && n.Tag == tag);
                    foreach (NotificationData noti in convList)
                    {
                        if (noti.IsRemovedFromPhone == false)
                        {
                            noti.IsRemovedFromPhone = true;
                            await SQLiteAsyncManager.Update(noti, _databaseFilePath, needEvent);
                        }
                    }
                }
            }
        }

        internal async Task<NotificationData> GetNotification(string group, string tag, long ticks)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData data = notifications.Where(n => n.Group == group && n.Tag == tag && n.Ticks == ticks).FirstOrDefault();
                if (data != null)
                {
                    return data;
                }
            }
            return null;
        }

        public async Task<NotificationData> GetNotification(Guid id)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData data = notifications.FirstOrDefault(n => n.UniqueID == id);
                if (data == null)
                {
                    return null;
                }

                LogManager.Instance.Write(string.Format("ID : ({0})", data.UniqueID));
                return data;
            }
            return null;
        }

        /// <summary>
        /// groupId is Group and Tag joined by an underscore. For example, Group "sms" and Tag "42"
        /// give "sms_42". Returns null, not an empty list, when nothing matches.
        /// </summary>
        public async Task<List<NotificationData>> GetNotifications(string groupId)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                IEnumerable<NotificationData> convList = notifications.Where(n => ($"{n.Group}_{n.Tag}") == groupId);
                if (convList == null)
                {
                    return null;
                }

                LogManager.Instance.Write(string.Format("Count : ({0})", convList.Count()));
                if (convList.Count() == 0)
                {
                    return null;
                }

                return convList.ToList();
            }
            return null;
        }

        /// <summary>
        /// isLatest true takes the last match in list order, and false takes the first.
        /// </summary>
        public async Task<NotificationData> GetNotificationByShareId(string shareId, bool isLatest = true)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData data;
                if (isLatest)
                {
                    data = notifications.LastOrDefault(n => n.ShareID == shareId);
                }
                else
                {
                    data = notifications.FirstOrDefault(n => n.ShareID == shareId);
                }

                if (data == null)
                {
                    return null;
                }

                LogManager.Instance.Write(string.Format("ID : ({0}), ShareID : ({1})", data.UniqueID, data.ShareID));
                return data;
            }
            return null;
        }

        public async Task<FileData> GetFileDataByShareId(string shareId)
        {
            List<FileData> fileList = await GetFileDataList();

            if (fileList != null)
            {
                FileData data = fileList.FirstOrDefault(n => n.ShareID == shareId);
                if (data == null)
                {
                    return null;
                }

                LogManager.Instance.Write(string.Format("parent ID : ({0}), File Share ID : ({1})", data.NotificationDataId, data.ShareID));
                return data;
            }
            return null;
        }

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
        /// Same as GetLastNotification but skips entries marked IsMine.
        /// </summary>
        internal async Task<NotificationData> GetLastReceivedNotification(string group, string tag)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(tag))
                    return null;
                else
                {
                    return notifications.Where(n => n.Group == group && n.Tag == tag && !n.IsMine).LastOrDefault();
                }
            }
            return null;
        }


        /// <summary>
        /// Child FileData rows are deleted first with needEvent false, so only the parent delete
        /// can raise the event. The children are found in the FileData table by NotificationDataId,
        /// and this happens only when target.Files is not null.
        /// </summary>
        internal async Task DeleteMessage(Guid id, bool needEvent)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData target = notifications.FirstOrDefault(n => n.UniqueID == id);
                if (target == null)
                {
                    return;
                }
                if (target.Files != null)
                {
                    IEnumerable<FileData> targetfiles = (await GetFileDataList()).Where(f => f.NotificationDataId == id);
                    if (targetfiles != null && targetfiles.Count() > 0)
                    {
                        LogManager.Instance.Write(string.Format("FileData Count : ({0})", targetfiles.Count()));
                        await SQLiteAsyncManager.Delete(targetfiles.ToList(), _databaseFilePath, false);
                    }
                }
                await SQLiteAsyncManager.Delete(target, _databaseFilePath, needEvent);
            }
        }

        /// <summary>
        /// Ids that are not in the cache are ignored. A Guid repeated in ids yields the same entry
        /// twice in targets. The joins are lazy and are evaluated again at each Any, Count and
        /// ToList.
        /// </summary>
        internal async Task DeleteMessages(List<Guid> ids, bool needEvent)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                var targets = notifications.Join(ids,
                                            n => n.UniqueID,
                                            g => g,
                                            (n, g) => { return n; });

                if (!targets.Any())
                    return;

                LogManager.Instance.Write(string.Format("NotificationData Count : {0}", targets.Count()));

                List<FileData> fileList = await GetFileDataList();
                if (fileList != null)
                {
                    // Unlike the single-id DeleteMessage, FileData rows are looked up for every id
                    // whatever the parent's Files value is.
                    var targetfiles = fileList.Join(ids,
                                                f => f.NotificationDataId,
                                                g => g,
                                                (f, g) => { return f; });

                    if (targetfiles != null && targetfiles.Count() > 0)
                    {
                        LogManager.Instance.Write(string.Format("FileData Count : {0}", targetfiles.Count()));
                        await SQLiteAsyncManager.Delete(targetfiles.ToList(), _databaseFilePath, false);
                    }
                }

                await SQLiteAsyncManager.Delete(targets.ToList(), _databaseFilePath, needEvent);
            }
        }

        /// <summary>
        /// A null tag deletes the whole group together with its FileData rows. Any other tag,
        /// including an empty string, deletes only the first entry matching group and tag.
        /// </summary>
        internal async Task DeleteMessage(string group, string tag)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications == null)
                return;

            if (tag == null)
            {
                IEnumerable<NotificationData> targets = notifications.Where(n => n.Group == group);
                if (targets == null)
                {
                    return;
                }
                if (!targets.Any())
                    return;

                LogManager.Instance.Write(string.Format("NotificationData Count : {0}", targets.Count()));
                List<FileData> fileList = await GetFileDataList();
                if (fileList != null)
                {
                    IEnumerable<FileData> targetfiles = fileList.Join(targets,
                                                                    f => f.NotificationDataId,
                                                                    n => n.UniqueID,
                                                                    (f, n) => { return f; });
                    if (targetfiles != null && targetfiles.Count() > 0)
                    {
                        LogManager.Instance.Write(string.Format("FileData Count : {0}", targetfiles.Count()));
                        await SQLiteAsyncManager.Delete(targetfiles.ToList(), _databaseFilePath, false);
                    }
                }

                await SQLiteAsyncManager.Delete(targets.ToList(), _databaseFilePath, true);
            }
            else
            {
                NotificationData convData = notifications.FirstOrDefault(n => n.Group == group && n.Tag == tag);
                if (convData == null)
                {
                    return;
                }
                await SQLiteAsyncManager.Delete(convData, _databaseFilePath, true);
            }
        }

        /// <summary>
        /// Keeps only entries in the "Defer" group that are not DeviceStatus. A "Defer"
        /// DeviceStatus entry is deleted, while a "Defer" text entry is kept. Afterwards, transfers
        /// still in an active state are marked failed.
        /// </summary>
        public async Task ClearNotificationData()
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                //save only time to reply message
                IEnumerable<NotificationData> Notifications = notifications.Where(x => x.Group != "Defer"
                                                                                    || x.NotiCategory == NotificationCategory.DeviceStatus);
                if (Notifications != null)
                {
                    int deletedCount = await SQLiteAsyncManager.Delete(Notifications.ToList(), _databaseFilePath, true);
                    if (deletedCount > 0)
                        LogManager.Instance.Write(String.Format("Delete {0} messages", deletedCount));
                }
                await InitializeShareProgress();
            }
        }

        /// <summary>
        /// Acts only when the package is "com.whatsapp" and key has a "null" segment. Every stored
        /// entry of that package with such a key then gets IsReplyEnable set to false and is
        /// written with an event.
        /// </summary>
        internal async Task SetReplyEnableIfNullKey(string packageName, string key, bool isReplyEnable)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null && packageName == "com.whatsapp" && IsNotificationKeyContainsNull(key))
            {
                IEnumerable<NotificationData> targets = notifications.Where(n => n.PackageName == "com.whatsapp" && IsNotificationKeyContainsNull(n.Key));

                foreach (NotificationData target in targets)
                {
                    target.IsReplyEnable = false;
                    await SQLiteAsyncManager.Update(target, _databaseFilePath, true);
                }
            }
        }

        /// <summary>
        /// key is split on '|' and must not be null. "a|null|b" gives true, while "a|nullx" gives
        /// false because only a whole segment equal to "null" counts.
        /// </summary>
        private bool IsNotificationKeyContainsNull(string key)
        {
            string[] keys = key.Split('|');
            return keys.Contains("null");
        }

        /// <summary>
        /// Treats the incoming item as already known in three cases. The first is an identical
        /// Content, Title and Ticks in the same Group, Tag and PackageName. The second is a
        /// received entry in that thread with strictly later Ticks: with stored 500 and incoming
        /// 400 this returns true, but with incoming 500 it does not. The third applies to
        /// "com.osp.app.signin" only, where matching Content and Title is enough and Ticks is
        /// ignored.
        /// </summary>
        public async Task<bool> NotificationExist(NotificationData noti)
        {
            bool result = false;

            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                IEnumerable<NotificationData> list = notifications.Where(n => n.Group == noti.Group && n.Tag == noti.Tag && n.PackageName == noti.PackageName);
                if (list.FirstOrDefault(n => noti.Content == n.Content && noti.Title == n.Title && noti.Ticks == n.Ticks) != null)
                {
                    return true;
                }

                // This is the last received entry in list order, not the one with the highest
                // Ticks.
                NotificationData latest = list.LastOrDefault(n => !n.IsMine);

                if (latest != null && latest.Ticks > noti.Ticks)
                {
                    return true;
                }

                if (noti.PackageName == "com.osp.app.signin")
                {
                    if (notifications.FirstOrDefault(n =>
                          n.Tag == noti.Tag
                          && n.Group == noti.Group
                          && n.PackageName == noti.PackageName
                          && noti.Content == n.Content
                          && noti.Title == n.Title) != null)
                    {
                        return true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Path rules for each file entry are as follows. For an own item, Content is the full
        /// path. For a received folder, the path is ReceivedFolderPath plus Content. For a received
        /// file, it is ReceivedFolderPath plus RelativeFilePath. Without ReceivedFolderPath, a
        /// received item is looked up under the flow folder plus Content.
        /// </summary>
        internal async Task CheckFilesExist()
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                IEnumerable<NotificationData> list = notifications.Where(n => n.NotiCategory == NotificationCategory.File);
                foreach (NotificationData noti in list)
                {
                    bool isDeleted = noti.IsFileDeleted;

                    if (noti.IsMine)
                    {
                        if (noti.IsFolderTransfer)
                        {
                            if (FileManager.IsFolderExist(noti.Content))
                            {
                                noti.IsFileDeleted = false;
                            }
                            else
                            {
                                noti.IsFileDeleted = true;
                            }
                        }
                        else
                        {
                            if (FileManager.IsFileExist(noti.Content))
                            {
                                noti.IsFileDeleted = false;
                            }
                            else
                            {
                                noti.IsFileDeleted = true;
                            }
                        }
                    }
                    else
                    {
                        if (noti.IsFolderTransfer)
                        {
                            if (!string.IsNullOrEmpty(noti.ReceivedFolderPath))
                            {
                                // Path.Combine returns the second argument unchanged when it is an
                                // absolute path, so an absolute Content ignores
                                // ReceivedFolderPath.
                                if (FileManager.IsFolderExist(Path.Combine(noti.ReceivedFolderPath, noti.Content)))
                                {
                                    noti.IsFileDeleted = false;
                                }
                                else
                                {
                                    noti.IsFileDeleted = true;
                                }
                            }
                            else
                            {
                                if (FileManager.IsFolderExist(Path.Combine(await FlowFolders.GetFlowFolderPath(), noti.Content)))
                                {
                                    noti.IsFileDeleted = false;
                                }
                                else
                                {
                                    noti.IsFileDeleted = true;
                                }
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(noti.ReceivedFolderPath))
                            {
                                if (FileManager.IsFileExist(Path.Combine(noti.ReceivedFolderPath, noti.RelativeFilePath)))
                                {
                                    noti.IsFileDeleted = false;
                                }
                                else
                                {
                                    noti.IsFileDeleted = true;
                                }
                            }
                            else
                            {
                                if (FileManager.IsFileExist(Path.Combine(await FlowFolders.GetFlowFolderPath(), noti.Content)))
                                {
                                    noti.IsFileDeleted = false;
                                }
                                else
                                {
                                    noti.IsFileDeleted = true;
                                }
                            }
                        }
                    }

                    // Only entries whose IsFileDeleted flag changed are written, and without an
                    // update event.
                    if (isDeleted != noti.IsFileDeleted)
                    {
                        await SQLiteAsyncManager.UpdateWithChildren(noti, _databaseFilePath, false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same path rules as CheckFilesExist, but to the first entry of any category
        /// whose Content equals content. Returns true only when that entry's file or folder exists.
        /// Returns false when no entry has that Content.
        /// </summary>
        internal async Task<bool> CheckFileExist(string content)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData target = notifications.Where(x => x.Content == content).FirstOrDefault();
                if (target == null)
                {
                    LogManager.Instance.Write("can't find a file in DB - content : " + content);
                    return false;
                }

                bool isDeleted = target.IsFileDeleted;

                if (target.IsMine)
                {
                    if (target.IsFolderTransfer)
                    {
                        if (FileManager.IsFolderExist(target.Content))
                        {
                            target.IsFileDeleted = false;
                        }
                        else
                        {
                            target.IsFileDeleted = true;
                        }
                    }
                    else
                    {
                        if (FileManager.IsFileExist(target.Content))
                        {
                            target.IsFileDeleted = false;
                        }
                        else
                        {
                            target.IsFileDeleted = true;
                        }
                    }
                }
                else
                {
                    if (target.IsFolderTransfer)
                    {
                        if (!string.IsNullOrEmpty(target.ReceivedFolderPath))
                        {
                            if (FileManager.IsFolderExist(Path.Combine(target.ReceivedFolderPath, target.Content)))
                            {
                                target.IsFileDeleted = false;
                            }
                            else
                            {
                                target.IsFileDeleted = true;
                            }
                        }
                        else
                        {
                            if (FileManager.IsFolderExist(Path.Combine(await FlowFolders.GetFlowFolderPath(), target.Content)))
                            {
                                target.IsFileDeleted = false;
                            }
                            else
                            {
                                target.IsFileDeleted = true;
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(target.ReceivedFolderPath))
                        {
                            string fullPath = Path.Combine(target.ReceivedFolderPath, target.RelativeFilePath);
                            if (FileManager.IsFileExist(fullPath))
                            {
                                target.IsFileDeleted = false;
                            }
                            else
                            {
                                LogManager.Instance.Write("can't find a file - fullPath : " + fullPath);
                                target.IsFileDeleted = true;
                            }
                        }
                        else
                        {
                            string fullPath = Path.Combine(await FlowFolders.GetFlowFolderPath(), target.Content);
                            if (FileManager.IsFileExist(fullPath))
                            {
                                target.IsFileDeleted = false;
                            }
                            else
                            {
                                LogManager.Instance.Write("can't find a file - fullPath : " + fullPath);
                                target.IsFileDeleted = true;
                            }
                        }
                    }
                }

                if (isDeleted != target.IsFileDeleted)
                {
                    await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, false);
                }

                return !target.IsFileDeleted;
            }
            return false;
        }

        /// <summary>
        /// Nothing is saved when title is empty. Description overwrites only when it is non-empty,
        /// while Url is always overwritten, even with null. The write raises no event.
        /// </summary>
        internal async Task SaveOgData(Guid id, string title, string description, string url)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications == null)
                return;
            NotificationData target = notifications.FirstOrDefault(n => n.UniqueID == id);
            if (target == null)
                return;
            if (!string.IsNullOrEmpty(title))
            {
                target.OgTitle = title;
                if (!String.IsNullOrEmpty(description))
                    target.OgDescription = description;
                target.Url = url;
                await SQLiteAsyncManager.Update(target, _databaseFilePath, false);
            }
        }

        /// <summary>
        /// A completedBytes of -1 keeps the stored size. Otherwise it is stored as text, for
        /// example 1048576 becomes "1048576". The status always overwrites the stored one,
        /// including the default None. Only the first entry with that ShareID is updated.
        /// </summary>
        public async Task UpdateFileTransferProgress(string shareId, FileShareStatus status = FileShareStatus.None, long completedBytes = -1, string groupId = "", bool needUpdate = true)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null && !string.IsNullOrEmpty(shareId))
            {
                NotificationData target = notifications.FirstOrDefault(n => n.ShareID == shareId);

                if (target == null)
                    return;

                LogManager.Instance.Write(string.Format("shareId : {0}, status : {1}", shareId, status));
                if (completedBytes != -1)
                {
                    target.CompletedFileSize = completedBytes.ToString();
                }

                target.FileTransferStatus = status;
                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// The folder entry and one child file are updated in memory, then written together with
        /// UpdateWithChildren. A value of -1 for either byte count keeps the stored size.
        /// </summary>
        public async Task UpdateFolderTransferProgress(string folderShareId
                                                        , FileShareStatus folderStatus
                                                        , long completedFolderBytes
                                                        , string fileShareId
                                                        , FileShareStatus fileStatus
                                                        , long completedFileBytes
                                                        , bool needUpdate = true)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null && !string.IsNullOrEmpty(folderShareId))
            {
                NotificationData target = notifications.FirstOrDefault(n => n.ShareID == folderShareId);

                if (target == null)
                    return;

                LogManager.Instance.Write(string.Format("folderShareId : {0}, folderStatus : {1}", folderShareId, folderStatus));
                if (completedFolderBytes != -1)
                {
                    target.CompletedFileSize = completedFolderBytes.ToString();
                }
                target.FileTransferStatus = folderStatus;
                if (target.Files != null)
                {
                    FileData file = target.Files.FirstOrDefault(f => f.ShareID == fileShareId);
                    if (file == null)
                        return;
                    LogManager.Instance.Write(string.Format("fileShareId : {0}, fileStatus : {1}", fileShareId, fileStatus));
                    if (completedFileBytes != -1)
                    {
                        file.CompletedFileSize = completedFileBytes.ToString();
                    }
                    file.FileTransferStatus = fileStatus;
                }

                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// Changes only the status. It writes with Update, so child FileData rows are not written.
        /// </summary>
        public async Task UpdateShareContent(string shareId, FileShareStatus status, bool needUpdate = true)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                NotificationData target = notifications.FirstOrDefault(n => n.ShareID == shareId);

                if (target == null)
                    return;

                LogManager.Instance.Write(string.Format("shareId : {0}, status : {1}", shareId, status));
                target.FileTransferStatus = status;
                await SQLiteAsyncManager.Update(target, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// Turns transfers left in Connecting, Sending or Receiving into their failed states.
        /// Without inProgressFileList, every entry in an active state is handled. With the list,
        /// only File entries are considered, and those the list reports as Sent or Received are
        /// left alone.
        /// </summary>
        public async Task InitializeShareProgress(List<ShareContentsDataContract> inProgressFileList = null)
        {
            var updateList = new List<NotificationData>();
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                IEnumerable<NotificationData> list = null;
                if (inProgressFileList != null)
                {
                    list = notifications.Where(n =>
                                n.NotiCategory == NotificationCategory.File
                                && (n.FileTransferStatus == FileShareStatus.Connecting
                                || n.FileTransferStatus == FileShareStatus.Sending
                                || n.FileTransferStatus == FileShareStatus.Receiving
                                ));
                }
                else
                {
                    list = notifications.Where(n =>
                                n.FileTransferStatus == FileShareStatus.Connecting
                                || n.FileTransferStatus == FileShareStatus.Sending
                                || n.FileTransferStatus == FileShareStatus.Receiving
                                );
                }

                if (list == null)
                    return;

                if (list.Any())
                {
                    foreach (NotificationData noti in list)
                    {
                        if (inProgressFileList != null)
                        {
                            if (noti.IsFolderTransfer)
                            {
                                // A folder entry is matched by FolderShareId and the last report
                                // wins. A single file is matched by ShareId and the first report
                                // wins.
                                var data = inProgressFileList?.LastOrDefault(x => x.FolderShareId == noti.ShareID);
                                if (data != null && (data.FileStatus == FileShareStatus.Sent || data.FileStatus == FileShareStatus.Received))
                                    continue;
                            }
                            else
                            {
                                var data = inProgressFileList?.FirstOrDefault(x => x.ShareId == noti.ShareID);
                                if (data != null && (data.FileStatus == FileShareStatus.Sent || data.FileStatus == FileShareStatus.Received))
                                    continue;
                            }
                        }

                        if (!noti.IsMine)
                        {
                            // Sizes are compared as strings. For example, FileSize "2048" and
                            // CompletedFileSize "2048" count as fully received, and the entry
                            // becomes Received instead of failed.
                            if (noti.FileSize == noti.CompletedFileSize)
                            {
                                noti.FileTransferStatus = FileShareStatus.Received;
                                updateList.Add(noti);
                                continue;
                            }

                            // Nothing has arrived yet, so any zero-byte file left at the target
                            // path is removed. The path choice follows CheckFilesExist for
                            // received files. A failed removal is only logged, and the status
                            // change below still happens.
                            if (noti.CompletedFileSize == "0" || noti.CompletedFileSize == null)
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(noti.ReceivedFolderPath))
                                    {
                                        FileManager.RemoveZeroByteFile(Path.Combine(noti.ReceivedFolderPath, noti.RelativeFilePath));
                                    }
                                    else
                                    {
                                        FileManager.RemoveZeroByteFile(Path.Combine(await FlowFolders.GetFlowFolderPath(), noti.Content));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Instance.Write("File Remove Failed. Exception : " + ex.Message);
                                }
                            }
                        }

                        // Connecting becomes ConnectingFailed, Sending becomes SendingFailed, and
                        // Receiving becomes ReceivingFailed. Entries already marked Received above
                        // were skipped by continue.
                        if (noti.FileTransferStatus == FileShareStatus.Connecting)
                        {
                            noti.FileTransferStatus = FileShareStatus.ConnectingFailed;
                            updateList.Add(noti);
                        }

                        else if (noti.FileTransferStatus == FileShareStatus.Sending)
                        {
                            noti.FileTransferStatus = FileShareStatus.SendingFailed;
                            updateList.Add(noti);
                        }
                        else if (noti.FileTransferStatus == FileShareStatus.Receiving)
                        {
                            noti.FileTransferStatus = FileShareStatus.ReceivingFailed;
                            updateList.Add(noti);
                        }
                    }
                    LogManager.Instance.Write("File Transfer Status Initialized");
                }

                if (updateList.Count() > 0)
                {
                    LogManager.Instance.Write(String.Format("updateList count : {0}", updateList.Count));
                    // One entry is written with UpdateWithChildren and several with
                    // UpdateAllWithChildren. Both raise the update event.
                    if (updateList.Count() == 1)
                        await SQLiteAsyncManager.UpdateWithChildren(updateList.FirstOrDefault(), _databaseFilePath, true);
                    else
                        await SQLiteAsyncManager.UpdateAllWithChildren(updateList, _databaseFilePath, true);
                }
            }
        }
        
        /// <summary>
        /// statusList pairs with shareIds by index, and each int is cast to FileShareStatus. An
        /// empty or null statusList, or a count different from shareIds, changes nothing.
        /// </summary>
        public async Task UpdateFileTransferProgress(List<Guid> shareIds, List<int> statusList, bool needUpdate = true)
        {
            var updateList = new List<NotificationData>();
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null && shareIds != null)
            {
                if (statusList == null || !statusList.Any())
                {
                    return;
                }
                if (shareIds.Count() != statusList.Count())
                {
                    return;
                }

                for (int i = 0; i < shareIds.Count(); ++i)
                {
                    // Guid.ToString() gives the lowercase hyphenated form, so stored ShareIDs must
                    // use that form to match.
                    var shareId = shareIds[i].ToString();

                    if (!string.IsNullOrEmpty(shareId))
                    {
                        NotificationData target = notifications.FirstOrDefault(n => n.ShareID == shareId);

                        if (target == null)
                            return;

                        FileShareStatus status = (FileShareStatus)statusList[i];
                        target.FileTransferStatus = status;
                        updateList.Add(target);
                    }
                }

                if (updateList.Count() > 0)
                {
                    LogManager.Instance.Write(String.Format("updateList count : {0}", updateList.Count));
                    if (updateList.Count() == 1)
                        await SQLiteAsyncManager.UpdateWithChildren(updateList.FirstOrDefault(), _databaseFilePath, needUpdate);
                    else
                        await SQLiteAsyncManager.UpdateAllWithChildren(updateList, _databaseFilePath, needUpdate);
                }
            }
        }

        /// <summary>
        /// For File entries, CompletedFileSize is set to FileSize on failure as well as success,
        /// and the write raises no event. Text and URL entries become Sent only when sending, and
        /// they are written with an event either way. Other categories are not written but still
        /// return true.
        /// </summary>
        public async Task<bool> UpdateTransferCompletedResult(string shareId, bool isSuccess, bool isSending)
        {
            LogManager.Instance.Write("");
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications == null)
                return false;

            NotificationData target = notifications.FirstOrDefault(n => n.ShareID == shareId);
            if (target == null)
            {
                LogManager.Instance.Write("CAN NOT FIND");
                return false;
            }
            if (target.NotiCategory == NotificationCategory.File)
            {
                if (isSending)
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Sent;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.SendingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Received;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, false);
            }
            else if (target.NotiCategory == NotificationCategory.Text || target.NotiCategory == NotificationCategory.URL)
            {
                if (isSending)
                    target.FileTransferStatus = FileShareStatus.Sent;
                await SQLiteAsyncManager.Update(target, _databaseFilePath, true);
            }
            return true;
        }

        /// <summary>
        /// The file is looked up directly in the FileData table by its own ShareID, not through its
        /// parent entry.
        /// </summary>
        public async Task UpdateFolderFileTransferCompletedResult(string fileShareId, bool isSuccess, bool isSending, string folderShareId = "")
        {
            List<FileData> files = await GetFileDataList();
            if (files != null)
            {
                LogManager.Instance.Write("");
                FileData target = files.FirstOrDefault(n => n.ShareID == fileShareId);
                if (target == null)
                    return;

                if (isSending)
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Sent;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.SendingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Received;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, true);
            }
        }

        public async Task UpdateFolderTransferCompletedResult(string folderShareId, bool isSuccess, bool isSending, string fileShareId = "")
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                LogManager.Instance.Write("");
                NotificationData target = notifications.FirstOrDefault(n => n.ShareID == folderShareId);
                if (target == null)
                    return;

                if (isSending)
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Sent;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.SendingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        target.FileTransferStatus = FileShareStatus.Received;
                        target.CompletedFileSize = target.FileSize;
                    }
                    else
                    {
                        target.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        target.CompletedFileSize = target.FileSize;
                    }
                }
                if (!string.IsNullOrEmpty(fileShareId))
                {
                    var file = target.Files.FirstOrDefault(f => f.ShareID == fileShareId);
                    if (file == null)
                        return;
                    if (isSending)
                    {
                        if (isSuccess)
                        {
                            file.FileTransferStatus = FileShareStatus.Sent;
                            file.CompletedFileSize = target.FileSize;
                        }
                        else
                        {
                            file.FileTransferStatus = FileShareStatus.SendingFailed;
                            file.CompletedFileSize = target.FileSize;
                        }
                    }
                    else
                    {
                        if (isSuccess)
                        {
                            file.FileTransferStatus = FileShareStatus.Received;
                            file.CompletedFileSize = target.FileSize;
                        }
                        else
                        {
                            file.FileTransferStatus = FileShareStatus.ReceivingFailed;
                            file.CompletedFileSize = target.FileSize;
                        }
                    }
                }
                await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, true);
            }
        }

        /// <summary>
        /// Returns the ParentData of the first FileData row with that ShareID, or null when there
        /// is no such row.
        /// </summary>
        public async Task<NotificationData> GetNotificationDataByFileDataShareId(string shareId)
        {
            List<FileData> files = await GetFileDataList();
            if (files != null)
            {
                FileData target = files.FirstOrDefault(x => x.ShareID == shareId);
                if (target == null)
                {
                    return null;
                }

                return target.ParentData;
            }
            return null;
        }

        /// <summary>
        /// Looks up by ShareID first and then by UniqueID. Returns "Group_Tag", or an empty string
        /// rather than null when neither lookup matches.
        /// </summary>
        public async Task<string> GetGroupId(Guid id)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);

            if (notifications != null)
            {
                // The comparison uses Guid.ToString(), which gives the lowercase hyphenated form,
                // so ShareID must be stored in that same form to match.
                NotificationData data = notifications.FirstOrDefault(n => n.ShareID == id.ToString());

                if (data == null)
                {
                    data = notifications.FirstOrDefault(n => n.UniqueID == id);

                    if (data == null)
                    {
                        return string.Empty;
                    }
                }

                string groupId = $"{data.Group}_{data.Tag}";
                LogManager.Instance.Write("Share ID : (" + data.ShareID + "), Group ID : " + groupId);
                return groupId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Only File entries count. Folder children are not inspected here.
        /// </summary>
        public async Task<bool> IsFileSharingInProgress()
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                IEnumerable<NotificationData> list = notifications.Where(n => n.NotiCategory == NotificationCategory.File
                                                                    && (n.FileTransferStatus == FileShareStatus.Connecting
                                                                        || n.FileTransferStatus == FileShareStatus.Sending
                                                                        || n.FileTransferStatus == FileShareStatus.Receiving));
                if (list == null)
                    return false;

                if (list.Count() == 0)
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Children of a folder are counted only while the folder itself is active. For example, an
        /// active folder with two Sending files and one Sent file counts 2. A single file counts 1.
        /// </summary>
        public async Task<int> GetSharingFilesCount()
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                IEnumerable<NotificationData> list = notifications.Where(n => n.NotiCategory == NotificationCategory.File);

                if (list == null)
                {
                    return 0;
                }

                int count = 0;
                foreach (NotificationData noti in list)
                {
                    if (noti.IsFolderTransfer)
                    {
                        if ((noti.FileTransferStatus == FileShareStatus.Connecting
                            || noti.FileTransferStatus == FileShareStatus.Sending
                            || noti.FileTransferStatus == FileShareStatus.Receiving)
                            && noti.Files != null)
                        {
                            foreach (FileData file in noti.Files)
                            {
                                if (file.FileTransferStatus == FileShareStatus.Connecting
                                    || file.FileTransferStatus == FileShareStatus.Sending
                                    || file.FileTransferStatus == FileShareStatus.Receiving)
                                {
                                    count++;
                                }
                            }
                        }
                    }
                    else if (noti.FileTransferStatus == FileShareStatus.Connecting
                        || noti.FileTransferStatus == FileShareStatus.Sending
                        || noti.FileTransferStatus == FileShareStatus.Receiving)
                    {
                        count++;
                    }
                }
                return count;
            }
            return 0;
        }

        /// <summary>
        /// Unlike GetSharingFilesCount, a folder's Connecting children are counted whatever the
        /// folder's own status is.
        /// </summary>
        public async Task<int> GetConnectingFilesCount()
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                IEnumerable<NotificationData> list = notifications.Where(n => n.NotiCategory == NotificationCategory.File);
                if (list == null)
                {
                    return 0;
                }

                int count = 0;
                foreach (NotificationData noti in list)
                {
                    if (noti.IsFolderTransfer)
                    {
                        if (noti.Files != null)
                        {
                            foreach (FileData file in noti.Files)
                            {
                                if (file.FileTransferStatus == FileShareStatus.Connecting)
                                {
                                    count++;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (noti.FileTransferStatus == FileShareStatus.Connecting)
                        {
                            count++;
                        }
                    }
                }
                return count;
            }
            return 0;
        }

        /// <summary>
        /// async void, so callers cannot await the write or see its errors. The write raises no
        /// event.
        /// </summary>
        public async void SetIsRemovedFile(Guid id, bool isRemoved)
        {
            List<NotificationData> notifications = await GetNotificationDataList(false);
            if (notifications != null)
            {
                NotificationData target = notifications.FirstOrDefault(n => n.UniqueID == id);
                if (target == null)
                {
                    return;
                }
                target.IsRemovedFile = isRemoved;
                await SQLiteAsyncManager.Update(target, _databaseFilePath, false);
            }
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
