/*
 * Keeps notification and file-transfer rows in a local SQLite file and serves them to callers
 * through one in-memory list. Reads go through GetNotificationDataList, which loads the
 * NotificationData table once and then hands back that same cached list. Most updates therefore
 * change an object in the cache and then write it with SQLiteAsyncManager. When SQLiteAsyncManager
 * raises Completed, the handler reloads the cache, moves LatestUpdatedTime forward and may pass
 * the changed IDs on to FlowSessionManager. FileData rows, the per-file children of folder
 * transfers, are not cached and are read from their table on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.SQLite;
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.Storage;

namespace Quavilor.ValnoRia.Notification.Managers
{
    public partial class NotificationDataManager
    {
        /// <summary>
        /// Backing field for Instance; stays null until the first read of Instance.
        /// </summary>
        private static NotificationDataManager _instance;
        /// <summary>
        /// Creates the shared instance on first access and returns that same object afterwards. The
        /// constructor is public, so other instances can still be made, and each one subscribes its
        /// own Completed handler.
        /// </summary>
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
        /// Cache of every NotificationData row. It is null until the first GetNotificationDataList
        /// call; after that, callers get this same list object, so items they change are the cached
        /// items. Deletes and inserts in this class do not edit the list. It is replaced as a whole
        /// when SQLiteManager_Completed reloads it.
        /// </summary>
        private List<NotificationData> _notifications;
        /// <summary>
        /// Both tables live in this one file under the local folder, and every SQLiteAsyncManager
        /// call in this class passes this path.
        /// </summary>
        private readonly string _databaseFilePath = FlowFolders.LocalFolder + @"\Notifications.db";

        /// <summary>
        /// UTC ticks of the most recent cache reload, or of construction if no reload has happened
        /// yet. Readers can compare two values to tell whether the list was reloaded in between.
        /// </summary>
        public long LatestUpdatedTime => _latestUpdatedTime;
        private long _latestUpdatedTime = DateTime.UtcNow.Ticks;

        private string _latestTag = "-1";

        public NotificationDataManager()
        {
            // Removing before adding only matches a handler of this same instance, so this object
            // never holds two subscriptions if the pair runs again.
            SQLiteAsyncManager.Completed -= SQLiteManager_Completed;
            SQLiteAsyncManager.Completed += SQLiteManager_Completed;
        }

        /// <summary>
        /// Runs before each table read, so a first launch with no database file still finds both
        /// tables. The NotificationData table is created before the FileData table.
        /// </summary>
        private async Task CreateTables()
        {
            await SQLiteAsyncManager.CreateTable<NotificationData>(_databaseFilePath);
            await SQLiteAsyncManager.CreateTable<FileData>(_databaseFilePath);
        }

        /// <summary>
        /// Returns the cached list, loading it first when nothing is cached yet or when callToList
        /// is true. Passing true ensures the tables, rereads the whole table and swaps in a new
        /// list object. References that callers took earlier keep pointing at the previous list.
        /// </summary>
        public async Task<List<NotificationData>> GetNotificationDataList(bool callToList = false)
        {
            if (_notifications == null || callToList)
            {
                await CreateTables();
                // Both tables are ensured first, then the whole NotificationData table replaces
                // the cached list.
                _notifications = await SQLiteAsyncManager.ToList<NotificationData>(_databaseFilePath);
            }
            return _notifications;
        }

        /// <summary>
        /// Unlike GetNotificationDataList, this reads the FileData table on every call and returns
        /// a fresh list each time.
        /// </summary>
        public async Task<List<FileData>> GetFileDataList()
        {
            await CreateTables();
            return await SQLiteAsyncManager.ToList<FileData>(_databaseFilePath);
        }

        /// <summary>
        /// Runs on every SQLiteAsyncManager.Completed event. It waits 200 ms, rereads the table
        /// into the cache and stamps LatestUpdatedTime. It then works out which rows were affected
        /// and, when args.NeedEvent is set, reports them to FlowSessionManager. Because it is async
        /// void, its exceptions are not returned to the code that raised the event.
        /// </summary>
        private async void SQLiteManager_Completed(object sender, SQLiteCompletedEventArgs args)
        {
            // Until this delay ends and the reload below finishes, readers of the cache still see
            // the list from before the operation.
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            await GetNotificationDataList(true);

            // Set after the reload, so the timestamp never runs ahead of the data it describes.
            _latestUpdatedTime = DateTime.UtcNow.Ticks;

            // Collects the UniqueID of each completed NotificationData; it stays empty when args
            // carries no objects.
            var idList = new List<Guid>();
            // Stays Unknown when there are no completed objects, so the event below then reports
            // Unknown with a null ID list.
            NotificationDataType flowDataType = NotificationDataType.Unknown;
            if (args.CompletedObjects != null)
            {
                // Only the first object's type is checked to tell NotificationData results from
                // results of other tables.
                var firstObject = args.CompletedObjects.FirstOrDefault();
                if (firstObject != null)
                {
                    var type = firstObject.GetType();
                    // Results for any other row type, such as FileData, are logged by short type
                    // name and end the handler here. This happens after the reload but before any
                    // FlowSessionManager call. For example, a type named A.B.FileData is logged as
                    // FileData.
                    if (type != typeof(NotificationData))
                    {
                        LogManager.Instance.Write($"[{args.Type}] ({args.CompletedCount}) - type : {type.ToString().Split('.').LastOrDefault()}");
                        return;
                    }
                }

                // After the loop this holds the last completed object, and that object alone
                // decides the data type reported for the whole batch.
                NotificationData lastNotificationData = null;
                foreach (var dr in args.CompletedObjects)
                {
                    var nd = dr as NotificationData;

                    idList.Add(nd.UniqueID);
                    lastNotificationData = nd;
                }
                if (lastNotificationData != null)
                {
                    // Rows in the shared-contents group are reported as FlowHistory and rows of
                    // every other group as Notifications. When a batch mixes groups, the last row
                    // decides.
                    if (lastNotificationData.Group == NotificationData.SharedContentsGroupName)
                    {
                        flowDataType = NotificationDataType.FlowHistory;
                    }
                    else
                    {
                        flowDataType = NotificationDataType.Notifications;
                    }

                    // A batch logs only its last row together with the count; a single row is
                    // logged without the count.
                    if (args.CompletedCount > 1)
                    {
                        LogManager.Instance.Write($"[{args.Type}] ({args.CompletedCount}) - Last Item : {lastNotificationData.UniqueID} | {lastNotificationData.Group} | {lastNotificationData.Tag} | {lastNotificationData.Title} | {lastNotificationData.Content}");
                    }
                    else if (args.CompletedCount == 1)
                    {
                        LogManager.Instance.Write($"[{args.Type}] - {lastNotificationData.UniqueID} | {lastNotificationData.Group} | {lastNotificationData.Tag} | {lastNotificationData.Title} | {lastNotificationData.Content}");
                    }
                }

                // An empty but non-null object list ends up here, with a count below one.
                if (args.CompletedCount < 1)
                {
                    LogManager.Instance.Write($"[{args.Type}] ({args.CompletedCount})");
                }
            }
            else
            {
                LogManager.Instance.Write($"[{args.Type}] ({args.CompletedCount})");
            }

            // When NeedEvent is false, the cache is still reloaded but listeners are not told. An
            // empty ID list is passed on as null.
            if (args.NeedEvent)
            {
                // The ID list holds every completed row in batch order, while the data type comes
                // from the last row only.
                FlowSessionManager.Instance.OnNotificationDataUpdated(idList.Count > 0 ? idList : null, args.Type, flowDataType);
            }

        }

        /// <summary>
        /// Removes the stored rows that a new NotificationData would duplicate, before it is
        /// inserted. Lookups use the cached list, so a row deleted moments ago may still be found
        /// until the next reload.
        /// </summary>
        private async Task DeleteDuplicatedData(NotificationData data)
        {
            // When the remote device copy the file from my device, there is tiemstamp information. So we don't need to compare timestamp.
            // even if tiemstamp information is different.
            if (data.NotiCategory == NotificationCategory.File && !data.IsMine)
            {
                // isLatest false picks the first row with this ShareID in the cached order.
                var ndata = await GetNotificationByShareId(data.ShareID, false);

                if (ndata != null)
                {
                    LogManager.Instance.Write($"Same File NotificationData exist and removed - ID : ({ndata.UniqueID}, ShareID : {ndata.ShareID})");
                    // Passes true, so this removal raises its own Completed event and reload.
                    await DeleteMessage(ndata.UniqueID, true);
                }
                else
                {
                    // With no ShareID match, the ShareID is treated as a row's UniqueID instead.
                    // Guid.Parse throws a FormatException when the text is not in GUID form, so
                    // received file rows that reach this point need a GUID-shaped ShareID.
                    var noti = await GetNotification(Guid.Parse(data.ShareID));
                    if (noti != null)
                    {
                        LogManager.Instance.Write($"Same File NotificationData exist and removed - ID : ({noti.UniqueID})");
                        await DeleteMessage(noti.UniqueID, true);
                    }
                }
            }

            // For every notification that is neither a chat nor a file, all earlier rows with the
            // same Group and Tag are deleted. Once the insert follows, the thread keeps only the
            // newest such notification. Chat messages and files with the same Group and Tag are
            // kept side by side.
            if (!data.IsChat && data.NotiCategory != NotificationCategory.File)
            {
                // Passes true so the delete raises an event; rowCnt is whatever count
                // SQLiteAsyncManager.Delete returns.
                var rowCnt = await SQLiteAsyncManager.Delete((await GetNotificationDataList()).Where(x => x.Group == data.Group && x.Tag == data.Tag).ToList(), _databaseFilePath, true);
                LogManager.Instance.Write($"Delete previous messages({rowCnt})");
            }
        }

        /// <summary>
        /// Logs, removes duplicates through DeleteDuplicatedData, then inserts. The insert starts
        /// only after all of those deletes have completed.
        /// </summary>
        public async Task AddData(NotificationData data, bool needEvent = true)
        {
            LogManager.Instance.Write(data.AppDisplayName + " | " + data.Group + " | " + data.Tag + " | " + data.Title + " | " + data.Content);
            await DeleteDuplicatedData(data);
            await SQLiteAsyncManager.Insert(data, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Skips DeleteDuplicatedData entirely. InsertOrReplace writes the row as given, so other
        /// rows with the same Group and Tag stay.
        /// </summary>
        public async Task AddOrReplaceData(NotificationData data, bool needEvent = true)
        {
            LogManager.Instance.Write(data.AppDisplayName + " | " + data.Group + " | " + data.Tag + " | " + data.Title + " | " + data.Content);
            await SQLiteAsyncManager.InsertOrReplace(data, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Duplicates are removed for each item first, then the whole list is inserted in one call.
        /// DeleteDuplicatedData only looks at rows already stored, so two items in the same batch
        /// with the same Group and Tag do not remove each other.
        /// </summary>
        public async Task AddDatas(List<NotificationData> datas, bool needEvent = true)
        {
            foreach (var data in datas)
            {
                LogManager.Instance.Write($"{data.UniqueID} | {data.AppDisplayName} | {data.Group} | {data.Tag} | {data.Title} | {data.Content}");
                await DeleteDuplicatedData(data);
            }
            await SQLiteAsyncManager.InsertAll(datas, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Same steps as AddDatas, but the insert goes through InsertAllWithChildren so related
        /// child rows are written as well.
        /// </summary>
        public async Task AddDatasWithChildren(List<NotificationData> datas, bool needEvent = true)
        {
            foreach (var data in datas)
            {
                LogManager.Instance.Write($"{data.UniqueID} | {data.AppDisplayName} | {data.Group} | {data.Tag} | {data.Title} | {data.Content}");
                await DeleteDuplicatedData(data);
            }
            await SQLiteAsyncManager.InsertAllWithChildren(datas, _databaseFilePath, needEvent);
        }

        /// <summary>
        /// Marks every unread row of one Group and Tag thread as read. Each changed row is written
        /// with its own Update call carrying needEvent, so a thread with three unread rows makes
        /// three writes. Rows already read are skipped and not rewritten.
        /// </summary>
        public async Task MarkMessageThreadAsRead(string group, string tag, bool needEvent)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var datas = list.Where(n => n.Group == group && n.Tag == tag);
                foreach (var data in datas)
                {
                    if (data.IsRead) continue;
                    data.IsRead = true;
                    await SQLiteAsyncManager.Update(data, _databaseFilePath, needEvent);
                }
            }
        }

        /// <summary>
        /// Finds a row by Tag and Ticks alone, with no Group check, and takes the first match.
        /// newTicks of 0 keeps the old Ticks; any other value replaces them, so later lookups must
        /// use newTicks as the row's time.
        /// </summary>
        public async Task MarkMessageThreadAsReplyFailed(string tag, long oldTicks, bool isFailed, long newTicks = 0)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.Where(n => n.Tag == tag && n.Ticks == oldTicks)?.FirstOrDefault();
                if (data != null)
                {
                    data.IsReplyFailed = isFailed;
                    if (newTicks != 0)
                        data.Ticks = newTicks;
                    await SQLiteAsyncManager.Update(data, _databaseFilePath);
                }
            }
        }

        /// <summary>
        /// Soft delete: sets IsDeleted instead of removing rows. Empty group and empty tag mark
        /// every row, and both set marks that one thread. Group alone marks that group, where the
        /// literal "All Notifications" stands for every row outside the shared-contents group. A
        /// tag with an empty group matches no case and changes nothing.
        /// </summary>
        public async Task MarkMessageThreadAsDeleted(string group, string tag)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                if (string.IsNullOrEmpty(group) && string.IsNullOrEmpty(tag))
                {
                    foreach (var data in list)
                    {
                        if (data.IsDeleted) continue;

                        data.IsDeleted = true;
                        // This method takes no needEvent, so each Update here uses
                        // SQLiteAsyncManager's default event flag.
                        await SQLiteAsyncManager.Update(data, _databaseFilePath);
                    }
                }
                else if (!string.IsNullOrEmpty(group) && !string.IsNullOrEmpty(tag))
                {
                    var datas = list.Where(n => n.Group == group && n.Tag == tag);
                    foreach (var data in datas)
                    {
                        if (data.IsDeleted) continue;

                        data.IsDeleted = true;
                        await SQLiteAsyncManager.Update(data, _databaseFilePath);
                    }
                }
                else if (!string.IsNullOrEmpty(group))
                {
                    // For example, "All Notifications" marks the rows of groups "A" and "B" but
                    // leaves shared-contents rows untouched.
                    if (group == "All Notifications")
                    {
                        var datas = list.Where(n => n.Group != NotificationData.SharedContentsGroupName);
                        foreach (var data in datas)
                        {
                            if (data.IsDeleted) continue;

                            data.IsDeleted = true;
                            await SQLiteAsyncManager.Update(data, _databaseFilePath);
                        }
                    }
                    else
                    {
                        var datas = list.Where(n => n.Group == group);
                        foreach (var data in datas)
                        {
                            if (data.IsDeleted) continue;

                            data.IsDeleted = true;
                            await SQLiteAsyncManager.Update(data, _databaseFilePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsRemovedFromPhone instead of deleting. With both group and tag empty, it marks
        /// every row. Otherwise it matches Group and Tag exactly, so group "A" with a null tag only
        /// marks rows of group A whose Tag is also null.
        /// </summary>
        public async Task MarkMessageThreadAsRemovedFromPhone(string group, string tag, bool needEvent)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                if (string.IsNullOrEmpty(group) && string.IsNullOrEmpty(tag))
                {
                    foreach (var data in list)
                    {
                        if (data.IsRemovedFromPhone) continue;

                        data.IsRemovedFromPhone = true;
                        await SQLiteAsyncManager.Update(data, _databaseFilePath, needEvent);
                    }
                }
                else
                {
                    var datas = list.Where(n => n.Group == group && n.Tag == tag);
                    foreach (var data in datas)
                    {
                        if (data.IsRemovedFromPhone) continue;

                        data.IsRemovedFromPhone = true;
                        await SQLiteAsyncManager.Update(data, _databaseFilePath, needEvent);
                    }
                }
            }

        }

        /// <summary>
        /// Exact match on Group, Tag and Ticks; returns the first such row, or null.
        /// </summary>
        internal async Task<NotificationData> GetNotification(string group, string tag, long ticks)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.Where(n => n.Group == group && n.Tag == tag && n.Ticks == ticks)?.FirstOrDefault();
                if (data != null) return data;
            }

            return null;
        }
        /// <summary>
        /// Looks up one row by UniqueID in the cache and logs the ID when found. Returns null when
        /// the row is absent or nothing is cached.
        /// </summary>
        public async Task<NotificationData> GetNotification(Guid id)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.UniqueID == id);
                if (data == null)
                    return null;

                LogManager.Instance.Write($"ID : ({data.UniqueID})");
                return data;
            }

            return null;
        }

        /// <summary>
        /// groupId is compared with each row's Group and Tag joined by an underscore, so group "G"
        /// with tag "T" matches "G_T". Group "A_B" with tag "C" and group "A" with tag "B_C" both
        /// match "A_B_C". No matches give null, not an empty list.
        /// </summary>
        public async Task<List<NotificationData>> GetNotifications(string groupId)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var datas = list.Where(n => $"{n.Group}_{n.Tag}" == groupId);
                if (datas == null)
                    return null;

                LogManager.Instance.Write($"Count : ({datas.Count()})");
                if (datas.Count() == 0)
                    return null;
                return datas.ToList();
            }

            return null;
        }

        /// <summary>
        /// isLatest true returns the last row with this ShareID in the cached list's order, and
        /// false returns the first. DeleteDuplicatedData uses false.
        /// </summary>
        public async Task<NotificationData> GetNotificationByShareId(string shareId, bool isLatest = true)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = isLatest ?
                            list.LastOrDefault(n => n.ShareID == shareId) : list.FirstOrDefault(n => n.ShareID == shareId);

                if (data == null)
                    return null;

                LogManager.Instance.Write($"ID : ({data.UniqueID}), ShareID : ({data.ShareID})");
                return data;
            }

            return null;
        }

        /// <summary>
        /// Searches a fresh read of the FileData table for the first child row with this ShareID
        /// and logs the ID of that row's parent.
        /// </summary>
        public async Task<FileData> GetFileDataByShareId(string shareId)
        {
            var list = await GetFileDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.ShareID == shareId);
                if (data == null)
                    return null;

                LogManager.Instance.Write($"parent ID : ({data.NotificationDataId}), File Share ID : ({data.ShareID})");
                return data;
            }

            return null;
        }

        /// <summary>
        /// Returns the last row in the thread that did not come from this device (IsMine false). An
        /// empty group or tag returns null without searching.
        /// </summary>
        internal async Task<NotificationData> GetLastReceivedNotification(string group, string tag)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(tag)) return null;

                return list.Where(n => n.Group == group && n.Tag == tag && !n.IsMine).LastOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Deletes one row by UniqueID. When the cached row has a non-null Files collection, its
        /// FileData rows are deleted first without an event. The row itself is then deleted with
        /// needEvent. An unknown ID does nothing.
        /// </summary>
        internal async Task DeleteMessage(Guid id, bool needEvent)
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                // The cached row decides both whether anything is deleted and whether children are
                // looked for.
                var target = list.FirstOrDefault(n => n.UniqueID == id);
                if (target == null) return;

                if (target.Files != null)
                {                   
                    // Children are found by NotificationDataId in a fresh read of the FileData
                    // table, not taken from target.Files.
                    var fdlist = (await GetFileDataList()).Where(f => f.NotificationDataId == id);
                    if (fdlist != null && fdlist.Count() > 0)
                    {
                        LogManager.Instance.Write($"FileData Count : ({fdlist.Count()})");
                        await SQLiteAsyncManager.Delete(fdlist.ToList(), _databaseFilePath, false);
                    }                    
                }

                await SQLiteAsyncManager.Delete(target, _databaseFilePath, needEvent);
            }

        }

        /// <summary>
        /// Deletes every cached row whose UniqueID is in ids, together with their FileData
        /// children. IDs with no row are ignored. If none match, the method returns before touching
        /// either table.
        /// </summary>
        internal async Task DeleteMessages(List<Guid> ids, bool needEvent)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                // The join is lazy, so Any, Count and ToList each run it again over the cached
                // list.
                var result = (from n in list
                              join g in ids on n.UniqueID equals g
                              select n);                

                if (!result.Any()) return;

                LogManager.Instance.Write($"NotificationData Count : {result.Count()}");

                var fdlist = await GetFileDataList();
                if (fdlist != null)
                {
                    var fileresult = (from f in fdlist
                                      join g in ids on f.NotificationDataId equals g
                                      select f);
                    if (fileresult != null && fileresult.Count() > 0)
                    {
                        LogManager.Instance.Write($"FileData Count : {fileresult.Count()}");
                        // Child rows go first with no event. The Completed handler that follows
                        // reloads the cache but reports nothing for them.
                        await SQLiteAsyncManager.Delete(fileresult.ToList(), _databaseFilePath, false);
                    }                    
                }

                // Only this parent delete carries needEvent, so listeners get at most one report
                // for the whole batch.
                await SQLiteAsyncManager.Delete(result.ToList(), _databaseFilePath, needEvent);
            }
        }

        /// <summary>
        /// A null tag deletes the whole group together with its FileData children. An empty-string
        /// tag is not treated as null and goes to the single-row branch. With a tag, only the first
        /// row matching Group and Tag is deleted, and its children are not removed here.
        /// </summary>
        internal async Task DeleteMessage(string group, string tag)
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                if (tag == null)
                {
                    var targets = list.Where(n => n.Group == group);
                    if (targets == null) return;
                    if (!targets.Any()) return;

                    LogManager.Instance.Write($"NotificationData Count : {targets.Count()}");

                    var fdlist = await GetFileDataList();
                    if (fdlist != null)
                    {
                        // Joins child rows to the group's rows by parent ID, so only files that
                        // belong to the deleted group are removed.
                        var fileresult = (from f in fdlist
                                          join n in targets on f.NotificationDataId equals n.UniqueID
                                          select f);
                        if (fileresult != null && fileresult.Count() > 0)
                        {
                            LogManager.Instance.Write($"FileData Count : {fileresult.Count()}");
                            await SQLiteAsyncManager.Delete(fileresult.ToList(), _databaseFilePath, false);
                        }                        
                    }
                                        
                    // Uses SQLiteAsyncManager's default event flag, unlike the child delete above.
                    await SQLiteAsyncManager.Delete(targets.ToList(), _databaseFilePath);
                }
                else
                {
                    // Only the first matching row is removed, even if the thread holds several.
                    var target = list.FirstOrDefault(n => n.Group == group && n.Tag == tag);
                    if (target == null) return;

                    await SQLiteAsyncManager.Delete(target, _databaseFilePath);
                }
            }

        }

        /// <summary>
        /// Deletes every cached row except those whose Group is "Defer", raising an event. It then
        /// runs InitializeShareProgress with no list, which switches any cached row still in
        /// Connecting, Sending or Receiving to the matching failed state.
        /// </summary>
        public async Task ClearNotificationData()
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                // if Overflow, Don't delete file transfer
                var nlist = list.Where(x => x.Group != "Defer");
                if (nlist != null)
                {
                    var rowCnt = await SQLiteAsyncManager.Delete(nlist.ToList(), _databaseFilePath, true);
                    LogManager.Instance.Write($"Delete notification messages({rowCnt})");
                }

                // Runs even when nothing was deleted.
                await InitializeShareProgress();
            }
        }

        //NULL key 값에 대해서 Reply 기능을 중지//
        internal async Task SetReplyEnableIfNullKey(string packageName, string key, bool isReplyEnable)
        {
            // Acts only when packageName equals the single package literal checked here and key
            // has a "null" segment. In that case, every cached row of that package whose Key also
            // has a "null" segment gets IsReplyEnable set to false and is written back one at a
            // time. Rows already disabled are written again.
            var list = await GetNotificationDataList();
            if (list != null && packageName == "com.whatsapp" && IsNotificationKeyContainsNull(key))
            {
                var datas = list.Where(n => n.PackageName == "com.whatsapp" && IsNotificationKeyContainsNull(n.Key));
                foreach (var data in datas)
                {
                    data.IsReplyEnable = false;
                    await SQLiteAsyncManager.Update(data, _databaseFilePath);
                }
            }
        }

        /// <summary>
        /// Splits on '|' and looks for a segment that equals "null" exactly. "1|null|7" gives true,
        /// while "nullable|7" and "1null" give false. key must not be null, since Split is called
        /// on it directly.
        /// </summary>
        private bool IsNotificationKeyContainsNull(string key)
        {
            var keysString = key.Split('|');
            return keysString.Contains("null");
        }

        /// <summary>
        /// Tells whether an incoming notification should count as already known, looking only at
        /// rows with the same Group, Tag and PackageName. It returns true when one of them has
        /// equal Content, Title and Ticks, or when the last received row (IsMine false) is newer
        /// than noti. For one specific package literal, it also returns true when a row has equal
        /// Content and Title, whatever its Ticks. Otherwise it returns false.
        /// </summary>
        public async Task<bool> NotificationExist(NotificationData noti)
        {
            var result = false;
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var targets = list.Where(n => n.Group == noti.Group && n.Tag == noti.Tag && n.PackageName == noti.PackageName);

                // Check the duplicated notification using 5 info.
                if (targets.FirstOrDefault(n => noti.Content == n.Content && noti.Title == n.Title && noti.Ticks == n.Ticks) != null)
                    return true;

                // Check the mine information.
                var last = targets.LastOrDefault(n => !n.IsMine);
                if (last != null)
                {
                    // The comparison is strictly greater. With the last received row at Ticks 500,
                    // a notification at 400 counts as existing, while one at 500 or 600 moves on
                    // to the next check.
                    if(last.Ticks > noti.Ticks)
                        return true;
                }

                // Because the "Quavilor Accounts" notifcation has same Tag and different packag name, it can not send to remote devices.
                if (noti.PackageName == "com.osp.app.signin" && (list.FirstOrDefault(n => n.Tag == noti.Tag && n.Group == noti.Group && n.PackageName == noti.PackageName && noti.Content == n.Content && noti.Title == n.Title) != null))
                {
                    return true;
                }
            }

            return result;
        }

        /// <summary>
        /// Rechecks, for every File-category row, whether its file or folder is still on disk and
        /// stores the result in IsFileDeleted. Rows sent from this device use Content as the full
        /// path. Received rows combine ReceivedFolderPath with Content for folders or with
        /// RelativeFilePath for files. When ReceivedFolderPath is empty, they combine the flow
        /// folder path with Content.
        /// </summary>
        internal async Task CheckFilesExist()
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var targets = list.Where(n => n.NotiCategory == NotificationCategory.File);

                foreach (var data in targets)
                {
                    // The previous flag is kept so the row is written only when the disk check
                    // changes it.
                    bool isFileDeleted = data.IsFileDeleted;

                    if (data.IsMine)
                    {
                        if (data.IsFolderTransfer)
                        {
                            // Rows from this device keep the full path in Content, so nothing is
                            // combined with it.
                            if (FileManager.IsFolderExist(data.Content))
                                data.IsFileDeleted = false;
                            else
                                data.IsFileDeleted = true;
                        }
                        else
                        {
                            if (FileManager.IsFileExist(data.Content))
                                data.IsFileDeleted = false;
                            else
                                data.IsFileDeleted = true;
                        }
                    }
                    else
                    {
                        if (data.IsFolderTransfer)
                        {
                            if (!string.IsNullOrEmpty(data.ReceivedFolderPath))
                            {
                                // Received folders are looked for by name, taken from Content,
                                // under the folder stored when they were received.
                                if (FileManager.IsFolderExist(System.IO.Path.Combine(data.ReceivedFolderPath, data.Content)))
                                    data.IsFileDeleted = false;
                                else
                                    data.IsFileDeleted = true;
                            }
                            else
                            {
                                // With no stored receive folder, the flow folder path is fetched
                                // again for each such row.
                                if (FileManager.IsFolderExist(System.IO.Path.Combine(await FlowFolders.GetFlowFolderPath(), data.Content)))
                                    data.IsFileDeleted = false;
                                else
                                    data.IsFileDeleted = true;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(data.ReceivedFolderPath))
                            {
                                // save relative path in DB
                                if (FileManager.IsFileExist(System.IO.Path.Combine(data.ReceivedFolderPath, data.RelativeFilePath)))
                                    data.IsFileDeleted = false;
                                else
                                    data.IsFileDeleted = true;
                            }
                            else
                            {
                                if (FileManager.IsFileExist(System.IO.Path.Combine(await FlowFolders.GetFlowFolderPath(), data.Content)))
                                    data.IsFileDeleted = false;
                                else
                                    data.IsFileDeleted = true;
                            }
                        }
                    }

                    // Writes with children and no event. Rows whose flag did not change cause no
                    // database write.
                    if (isFileDeleted != data.IsFileDeleted)
                        await SQLiteAsyncManager.UpdateWithChildren(data, _databaseFilePath, false);
                }
            }

        }

        /// <summary>
        /// Runs the same disk check as CheckFilesExist on the first cached row whose Content equals
        /// content, in any category. Returns true when the file or folder is found. Returns false
        /// when it is missing, when no row matches or when nothing is cached. A changed flag is
        /// saved without an event.
        /// </summary>
        internal async Task<bool> CheckFileExist(string content)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var target = list.Where(x => x.Content == content).FirstOrDefault();
                if(target == null)
                {
                    return false;
                }
                else
                {
                    bool isFileDeleted = target.IsFileDeleted;

                    if (target.IsMine)
                    {
                        if (target.IsFolderTransfer)
                        {
                            if (FileManager.IsFolderExist(target.Content))
                                target.IsFileDeleted = false;
                            else
                                target.IsFileDeleted = true;
                        }
                        else
                        {
                            if (FileManager.IsFileExist(target.Content))
                                target.IsFileDeleted = false;
                            else
                                target.IsFileDeleted = true;
                        }
                    }
                    else
                    {
                        if (target.IsFolderTransfer)
                        {
                            if (!string.IsNullOrEmpty(target.ReceivedFolderPath))
                            {
                                if (FileManager.IsFolderExist(System.IO.Path.Combine(target.ReceivedFolderPath, target.Content)))
                                    target.IsFileDeleted = false;
                                else
                                    target.IsFileDeleted = true;
                            }
                            else
                            {
                                if (FileManager.IsFolderExist(System.IO.Path.Combine(await FlowFolders.GetFlowFolderPath(), target.Content)))
                                    target.IsFileDeleted = false;
                                else
                                    target.IsFileDeleted = true;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(target.ReceivedFolderPath))
                            {
                                // save relative path in DB
                                if (FileManager.IsFileExist(System.IO.Path.Combine(target.ReceivedFolderPath, target.RelativeFilePath)))
                                    target.IsFileDeleted = false;
                                else
                                    target.IsFileDeleted = true;
                            }
                            else
                            {
                                if (FileManager.IsFileExist(System.IO.Path.Combine(await FlowFolders.GetFlowFolderPath(), target.Content)))
                                    target.IsFileDeleted = false;
                                else
                                    target.IsFileDeleted = true;
                            }
                        }
                    }

                    if (isFileDeleted != target.IsFileDeleted)
                        await SQLiteAsyncManager.UpdateWithChildren(target, _databaseFilePath, false);

                    return !target.IsFileDeleted;
                }
            }
            else
            {
                return false;
            }
        }

        // For Saving OG data on local DB
        internal async Task SaveOgData(Guid id, string title, string description, string url)
        {
            // Stores the Og fields on the row with this UniqueID; an unknown ID does nothing.
            // Nothing is written unless title is non-empty. In that case an empty description
            // leaves any stored OgDescription as it was, while Url is always replaced, even by an
            // empty or null url. The write raises no event.
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.UniqueID == id);

                if (data == null)
                    return;

                //Save if OG information exist
                if (!string.IsNullOrEmpty(title))
                {
                    // A non-empty title is what marks the Og data as present; the fields are then
                    // written together in one Update.
                    data.OgTitle = title;
                    //don't need to save description has empty value(end of method)
                    if (!string.IsNullOrEmpty(description))
                    {
                        data.OgDescription = description;
                    }
                    data.Url = url;
                    await SQLiteAsyncManager.Update(data, _databaseFilePath, false);
                }
            }
        }

        /// <summary>
        /// Updates the first cached row with this ShareID; an empty shareId or an unknown row does
        /// nothing. completedBytes of -1 leaves CompletedFileSize alone, and any other value is
        /// stored as text, so 2048 becomes "2048". The status is always overwritten and falls back
        /// to None when omitted.
        /// </summary>
        public async Task UpdateFileTransferProgress(string shareId, FileShareStatus status = FileShareStatus.None, long completedBytes = -1, string groupId = "", bool needUpdate = true)
        {
            var list = await GetNotificationDataList();
            if (list != null && !string.IsNullOrEmpty(shareId))
            {
                var data = list.FirstOrDefault(n => n.ShareID == shareId);
                if (data == null)
                    return;

                LogManager.Instance.Write($"shareId : {shareId}, status : {status}");

                if (completedBytes != -1)
                    data.CompletedFileSize = completedBytes.ToString();

                data.FileTransferStatus = status;
                // Saves the row with its children, passing needUpdate on as the event flag.
                await SQLiteAsyncManager.UpdateWithChildren(data, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// Updates a folder row and one of its child files in a single write, setting the folder's
        /// size and status on the cached object first. If Files is loaded but has no child with
        /// fileShareId, the method returns before saving, so those folder changes stay only in
        /// memory. If Files is null, the folder alone is saved.
        /// </summary>
        public async Task UpdateFolderTransferProgress(string folderShareId, FileShareStatus folderStatus, long completedFolderBytes, string fileShareId, FileShareStatus fileStatus, long completedFileBytes, bool needUpdate = true)
        {
            var list = await GetNotificationDataList();
            if (list != null && !string.IsNullOrEmpty(folderShareId))
            {
                var data = list.FirstOrDefault(n => n.ShareID == folderShareId);
                if (data == null)
                    return;

                LogManager.Instance.Write($"folderShareId : {folderShareId}, folderStatus : {folderStatus}");

                if (completedFolderBytes != -1)
                    data.CompletedFileSize = completedFolderBytes.ToString();

                data.FileTransferStatus = folderStatus;

                if (data.Files != null)
                {
                    // Looks the child up in the loaded Files collection, not in the FileData
                    // table.
                    var file = data.Files.FirstOrDefault(f => f.ShareID == fileShareId);
                    if (file == null)
                        return;

                    LogManager.Instance.Write($"fileShareId : {fileShareId}, fileStatus : {fileStatus}");
                    if (completedFileBytes != -1)
                        file.CompletedFileSize = completedFileBytes.ToString();

                    file.FileTransferStatus = fileStatus;
                }

                await SQLiteAsyncManager.UpdateWithChildren(data, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// Sets only the status of the first row with this ShareID and saves it with a plain
        /// Update, without children.
        /// </summary>
        public async Task UpdateShareContent(string shareId, FileShareStatus status, bool needUpdate = true)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.ShareID == shareId);
                if (data == null)
                    return;

                LogManager.Instance.Write($"shareId : {shareId}, status : {status}");
                data.FileTransferStatus = status;
                await SQLiteAsyncManager.Update(data, _databaseFilePath, needUpdate);
            }
        }

        /// <summary>
        /// Moves rows left in Connecting, Sending or Receiving to a final state. When
        /// inProgressFileList is given, only File-category rows are looked at, and a row is skipped
        /// when that list reports it Sent or Received. Without the list, rows of every category are
        /// looked at. All changes are saved together at the end.
        /// </summary>
        public async Task InitializeShareProgress(List<ShareContentsDataContract> inProgressFileList = null)
        {
            var updateList = new List<NotificationData>();
            var list = await GetNotificationDataList();
            if (list != null)
            {
                IEnumerable<NotificationData> targets = null;

                if (inProgressFileList != null)
                {
                    targets = list.Where(n => n.NotiCategory == NotificationCategory.File &&
                                (
                                    n.FileTransferStatus == FileShareStatus.Connecting ||
                                    n.FileTransferStatus == FileShareStatus.Sending ||
                                    n.FileTransferStatus == FileShareStatus.Receiving)
                                );
                }
                else
                {
                    targets = list.Where(n =>
                                (
                                    n.FileTransferStatus == FileShareStatus.Connecting ||
                                    n.FileTransferStatus == FileShareStatus.Sending ||
                                    n.FileTransferStatus == FileShareStatus.Receiving)
                                );
                }

                if (targets == null)
                    return;

                if (targets.Any())
                {
                    foreach (var data in targets)
                    {
                        if (inProgressFileList != null)
                        {
                            if (data.IsFolderTransfer)
                            {
                                // For folders, the last entry with a matching FolderShareId
                                // decides, so a later entry overrides an earlier one.
                                var folderTransferInfo = inProgressFileList?.LastOrDefault(x => x.FolderShareId == data.ShareID);

                                if (folderTransferInfo != null)
                                {
                                    if (folderTransferInfo.FileStatus == FileShareStatus.Sent || folderTransferInfo.FileStatus == FileShareStatus.Received)
                                        continue;
                                }
                            }
                            else
                            {
                                // For single files, the first entry with a matching ShareId
                                // decides.
                                var fileInfo = inProgressFileList?.FirstOrDefault(x => x.ShareId == data.ShareID);

                                if (fileInfo != null)
                                {
                                    if (fileInfo.FileStatus == FileShareStatus.Sent || fileInfo.FileStatus == FileShareStatus.Received)
                                        continue;
                                }
                            }
                        }

                        // Only rows received from another device get the size check and the
                        // zero-byte cleanup. Rows sent from this device go straight to the failed
                        // mapping below.
                        if (!data.IsMine)
                        {
                            // The sizes are compared as strings, so "4096" equals "4096". A fully
                            // received file is marked Received and skips the failed mapping.
                            if (data.FileSize == data.CompletedFileSize)
                            {
                                data.FileTransferStatus = FileShareStatus.Received;
                                updateList.Add(data);
                                continue;
                            }
                            else if (data.CompletedFileSize == "0" || data.CompletedFileSize == null)
                            {
                                // When nothing was received, the file at the expected path is
                                // passed to FileManager.RemoveZeroByteFile. A failure there is
                                // only logged, and the row still gets its failed status below.
                                try
                                {
                                    if (!string.IsNullOrEmpty(data.ReceivedFolderPath))
                                    {
                                        // now file path contain relative directory and file name. but maybe folder is exist
                                        FileManager.RemoveZeroByteFile(System.IO.Path.Combine(data.ReceivedFolderPath, data.RelativeFilePath));
                                    }
                                    else
                                    {
                                        FileManager.RemoveZeroByteFile(System.IO.Path.Combine(await FlowFolders.GetFlowFolderPath(), data.Content));
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogManager.Instance.Write("File Remove Failed. Exception : " + e.Message);
                                }
                            }
                        }

                        // Each active status maps to its own failed status; for example, Sending
                        // becomes SendingFailed.
                        if (data.FileTransferStatus == FileShareStatus.Connecting)
                        {
                            data.FileTransferStatus = FileShareStatus.ConnectingFailed;
                            updateList.Add(data);
                        }
                        else if (data.FileTransferStatus == FileShareStatus.Sending)
                        {
                            data.FileTransferStatus = FileShareStatus.SendingFailed;
                            updateList.Add(data);
                        }
                        else if (data.FileTransferStatus == FileShareStatus.Receiving)
                        {
                            data.FileTransferStatus = FileShareStatus.ReceivingFailed;
                            updateList.Add(data);
                        }
                    }
                    

                    LogManager.Instance.Write("File Transfer Status Initialized");
                }

                // One row is saved with UpdateWithChildren and several with UpdateAllWithChildren,
                // both with the default event flag.
                if (updateList.Count() > 0)
                {
                    LogManager.Instance.Write($"updateList count : {updateList.Count}");
                    if (updateList.Count() == 1)
                        await SQLiteAsyncManager.UpdateWithChildren(updateList.FirstOrDefault(), _databaseFilePath);
                    else
                        await SQLiteAsyncManager.UpdateAllWithChildren(updateList, _databaseFilePath);
                }
            }
        }

        /// <summary>
        /// Applies statuses to rows by position: statusList[i] goes to the row whose ShareID equals
        /// shareIds[i] as text. A null or empty statusList, or lists of different lengths, change
        /// nothing.
        /// </summary>
        public async Task UpdateFileTransferProgress(List<Guid> shareIds, List<int> statusList, bool needUpdate = true)
        {
            var updateList = new List<NotificationData>();
            var list = await GetNotificationDataList();
            if (list != null && shareIds != null)
            {
                if (statusList == null || !statusList.Any())
                    return;

                if (shareIds.Count() != statusList.Count())
                    return;

                for (int index = 0; index < shareIds.Count(); index++)
                {
                    // Guid.ToString gives the lowercase hyphenated form, so a ShareID stored in
                    // another form or case will not match.
                    var sId = shareIds[index].ToString();
                    if (!string.IsNullOrEmpty(sId))
                    {
                        var data = list.FirstOrDefault(n => n.ShareID == sId);
                        // An unknown ID ends the whole method. Nothing is saved, even for earlier
                        // IDs whose cached rows were already changed.
                        if (data == null)
                            return;

                        // The int is cast directly to FileShareStatus, so callers must send values
                        // of that enum.
                        var status = (FileShareStatus)statusList[index];

                        //1. Map FileShareStatus and data status.
                        data.FileTransferStatus = status;

                        updateList.Add(data);
                    }
                }

                if (updateList.Count() > 0)
                {
                    LogManager.Instance.Write($"updateList count : {updateList.Count}");
                    if (updateList.Count() == 1)
                        await SQLiteAsyncManager.UpdateWithChildren(updateList.FirstOrDefault(), _databaseFilePath, needUpdate);
                    else
                        await SQLiteAsyncManager.UpdateAllWithChildren(updateList, _databaseFilePath, needUpdate);
                }
            }
        }

        /// <summary>
        /// Records the end of a transfer on the first row with this ShareID. Returns true once that
        /// row is found and false when it is not. For file rows, the send-or-receive and
        /// success-or-failure flags give Sent, SendingFailed, Received or ReceivingFailed, and
        /// CompletedFileSize is set to FileSize in all four cases. For Text and URL rows, any send
        /// sets Sent. Rows of other categories are found but not written.
        /// </summary>
        public async Task<bool> UpdateTransferCompletedResult(string shareId, bool isSuccess, bool isSending)
        {
            LogManager.Instance.Write("");
            var list = await GetNotificationDataList();
            if (list == null)
                return false;

            var data = list.FirstOrDefault(n => n.ShareID == shareId);
            if(data == null)
            {
                LogManager.Instance.Write("CAN NOT FIND");
                return false;
            }

            if(data.NotiCategory == NotificationCategory.File)
            {
                if(isSending)
                {
                    if (isSuccess)
                    {
                        data.FileTransferStatus = FileShareStatus.Sent;
                        data.CompletedFileSize = data.FileSize;
                    }
                    else
                    {
                        data.FileTransferStatus = FileShareStatus.SendingFailed;
                        data.CompletedFileSize = data.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        data.FileTransferStatus = FileShareStatus.Received;
                        data.CompletedFileSize = data.FileSize;
                    }
                    else
                    {
                        data.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        data.CompletedFileSize = data.FileSize;
                    }
                }

                // File rows are saved with children and no event. Text and URL rows below use a
                // plain Update with the default event flag.
                await SQLiteAsyncManager.UpdateWithChildren(data, _databaseFilePath, false);
            }
            else if(data.NotiCategory == NotificationCategory.Text || data.NotiCategory == NotificationCategory.URL)
            {
                if (isSending)
                {
                    data.FileTransferStatus = FileShareStatus.Sent;
                }

                await SQLiteAsyncManager.Update(data, _databaseFilePath);
            }

            return true;
        }

        /// <summary>
        /// Makes the same four-way status choice as UpdateTransferCompletedResult, applied to a
        /// FileData child found by fileShareId in a fresh read of the FileData table. The parent
        /// folder row is left unchanged, and an unknown ID does nothing.
        /// </summary>
        public async Task UpdateFolderFileTransferCompletedResult(string fileShareId, bool isSuccess, bool isSending, string folderShareId = "")
        {
            var flist = await GetFileDataList();
            if(flist != null)
            {
                LogManager.Instance.Write("");
                var fdata = flist.FirstOrDefault(n => n.ShareID == fileShareId);
                if (fdata == null)
                    return;

                if (isSending)
                {
                    if (isSuccess)
                    {
                        fdata.FileTransferStatus = FileShareStatus.Sent;
                        fdata.CompletedFileSize = fdata.FileSize;
                    }
                    else
                    {
                        fdata.FileTransferStatus = FileShareStatus.SendingFailed;
                        fdata.CompletedFileSize = fdata.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        fdata.FileTransferStatus = FileShareStatus.Received;
                        fdata.CompletedFileSize = fdata.FileSize;
                    }
                    else
                    {
                        fdata.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        fdata.CompletedFileSize = fdata.FileSize;
                    }
                }

                await SQLiteAsyncManager.UpdateWithChildren(fdata, _databaseFilePath);
            }
        }

        /// <summary>
        /// Finishes a folder transfer. The folder row gets the four-way status and its own FileSize
        /// as CompletedFileSize. When fileShareId is given, the same choice is made for that child
        /// in data.Files, then everything is saved once with children. Files must be loaded
        /// whenever fileShareId is given, since FirstOrDefault is called on it.
        /// </summary>
        public async Task UpdateFolderTransferCompletedResult(string folderShareId, bool isSuccess, bool isSending, string fileShareId = "")
        {
            var list = await GetNotificationDataList();
            if(list != null)
            {
                LogManager.Instance.Write("");
                var data = list.FirstOrDefault(n => n.ShareID == folderShareId);
                if (data == null)
                    return;

                if (isSending)
                {
                    if (isSuccess)
                    {
                        data.FileTransferStatus = FileShareStatus.Sent;
                        data.CompletedFileSize = data.FileSize;
                    }
                    else
                    {
                        data.FileTransferStatus = FileShareStatus.SendingFailed;
                        data.CompletedFileSize = data.FileSize;
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        data.FileTransferStatus = FileShareStatus.Received;
                        data.CompletedFileSize = data.FileSize;
                    }
                    else
                    {
                        data.FileTransferStatus = FileShareStatus.ReceivingFailed;
                        data.CompletedFileSize = data.FileSize;
                    }
                }

                // Child rows receive their own FileSize. A missing child returns
                // before the folder changes above are saved.
                if (!string.IsNullOrEmpty(fileShareId))
                {
                    var fdata = data.Files.FirstOrDefault(f => f.ShareID == fileShareId);
                    if (fdata == null)
                        return;

                    if (isSending)
                    {
                        if (isSuccess)
                        {
                            fdata.FileTransferStatus = FileShareStatus.Sent;
                            fdata.CompletedFileSize = fdata.FileSize;
                        }
                        else
                        {
                            fdata.FileTransferStatus = FileShareStatus.SendingFailed;
                            fdata.CompletedFileSize = fdata.FileSize;
                        }
                    }
                    else
                    {
                        if (isSuccess)
                        {
                            fdata.FileTransferStatus = FileShareStatus.Received;
                            fdata.CompletedFileSize = fdata.FileSize;
                        }
                        else
                        {
                            fdata.FileTransferStatus = FileShareStatus.ReceivingFailed;
                            fdata.CompletedFileSize = fdata.FileSize;
                        }
                    }
                }

                await SQLiteAsyncManager.UpdateWithChildren(data, _databaseFilePath);
            }

        }

        /// <summary>
        /// Finds a FileData row by its own ShareID and returns its ParentData as loaded by
        /// GetFileDataList, or null when no child matches.
        /// </summary>
        public async Task<NotificationData> GetNotificationDataByFileDataShareId(string shareId)
        {
            var list = await GetFileDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(x => x.ShareID == shareId);
                if (data == null)
                    return null;

                return data.ParentData;
            }

            return null;
        }

        /// <summary>
        /// Builds the "Group_Tag" key that GetNotifications takes. The id is matched first as a
        /// ShareID in text form and only then as a UniqueID, so a row whose ShareID equals the id
        /// wins over one whose UniqueID does. Group "G" with tag "T" returns "G_T", and no match
        /// gives an empty string.
        /// </summary>
        public async Task<string> GetGroupId(Guid id)
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.ShareID == id.ToString());
                if (data == null)
                {
                    data = list.FirstOrDefault(n => n.UniqueID == id);
                    if (data == null)
                    {
                        return string.Empty;
                    }
                }

                var groupId = $"{data.Group}_{data.Tag}";
                LogManager.Instance.Write($"Share ID : ({data.ShareID}), Group ID : " + groupId);

                return groupId;
            }

            return string.Empty;
        }

        /// <summary>
        /// True when any File-category row is Connecting, Sending or Receiving. Folder rows count
        /// by their own status, not by their children's.
        /// </summary>
        public async Task<bool> IsFileSharingInProgress()
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                var data = list.Where(n => n.NotiCategory == NotificationCategory.File && (
                                n.FileTransferStatus == FileShareStatus.Connecting ||
                                n.FileTransferStatus == FileShareStatus.Sending ||
                                n.FileTransferStatus == FileShareStatus.Receiving)
                                );

                if (data == null)
                    return false;

                if (data.Count() == 0)
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts active transfers file by file. A single-file row counts once while active. A
        /// folder row adds its active children only while the folder itself is active. An active
        /// folder with three children, two Receiving and one Received, adds 2, while a finished
        /// folder adds 0 whatever its children show.
        /// </summary>
        public async Task<int> GetSharingFilesCount()
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                var data = list.Where(n => n.NotiCategory == NotificationCategory.File);

                if (data == null)
                    return 0;

                int count = 0;

                foreach (var item in data)
                {
                    if (item.IsFolderTransfer)
                    {
                        if (item.FileTransferStatus == FileShareStatus.Connecting ||
                               item.FileTransferStatus == FileShareStatus.Sending ||
                               item.FileTransferStatus == FileShareStatus.Receiving)
                        {
                            if (item.Files != null)
                            {
                                foreach (var file in item.Files)
                                {
                                    if (file.FileTransferStatus == FileShareStatus.Connecting ||
                                      file.FileTransferStatus == FileShareStatus.Sending ||
                                      file.FileTransferStatus == FileShareStatus.Receiving)
                                    {
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (item.FileTransferStatus == FileShareStatus.Connecting ||
                               item.FileTransferStatus == FileShareStatus.Sending ||
                               item.FileTransferStatus == FileShareStatus.Receiving)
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
        /// Counts Connecting transfers. A single-file row counts by its own status. For folder rows
        /// only the children are counted, whatever the folder's own status, and the folder row
        /// itself adds nothing.
        /// </summary>
        public async Task<int> GetConnectingFilesCount()
        {
            var list = await GetNotificationDataList();

            if (list != null)
            {
                var data = list.Where(n => n.NotiCategory == NotificationCategory.File);

                if (data == null)
                    return 0;

                int count = 0;

                foreach (var item in data)
                {
                    if (item.IsFolderTransfer)
                    {
                        if (item.Files != null)
                        {
                            foreach (var file in item.Files)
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
                        if (item.FileTransferStatus == FileShareStatus.Connecting)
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
        /// Sets IsRemovedFile on the row with this UniqueID and saves it without an event; an
        /// unknown ID does nothing. Because the method is async void, callers cannot await it: the
        /// write may finish after they continue, and its exceptions do not reach them.
        /// </summary>
        public async void SetIsRemovedFile(Guid id, bool isRemoved)
        {
            var list = await GetNotificationDataList();
            if (list != null)
            {
                var data = list.FirstOrDefault(n => n.UniqueID == id);
                if(data != null)
                {
                    data.IsRemovedFile = isRemoved;
                    await SQLiteAsyncManager.Update(data, _databaseFilePath, false);
                }
            }
        }
    }
}
