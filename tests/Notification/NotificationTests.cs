using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.Storage;
using Windows.UI.Notifications;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class NotificationTests
    {
        private static string LocalFolder => ApplicationData.Current.LocalFolder.Path;

        /// <summary>
        /// Polls the list read with true until a notification matches and returns it. found stays
        /// null if the wait ends without a match, so a miss shows up as null at the caller.
        /// </summary>
        private static async Task<NotificationData> Stored(Func<NotificationData, bool> match)
        {
            NotificationData found = null;
            // The assignment inside the condition keeps the match the wait stopped on.
            await PhoneSession.UntilAsync(async () =>
                (found = (await NotificationDataManager.Instance.GetNotificationDataList(true)).FirstOrDefault(match)) != null);
            return found;
        }

        /// <summary>
        /// LastOrDefault takes the most recent toast with this group and tag. The wait is blocked
        /// on rather than awaited. toast stays null if no such toast appears.
        /// </summary>
        private static ToastNotification Toast(string group, string tag)
        {
            ToastNotification toast = null;
            PhoneSession.Until(() => (toast = ToastNotificationManager.History.GetHistory().LastOrDefault(t => t.Group == group && t.Tag == tag)) != null).Wait();
            return toast;
        }

        [Fact]
        public async Task PhoneNotification_IsStoredWithItsFiles_ShownAsToast_AndTheStoreAppIsTold()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                // Ticks is the key the stored row is looked up by, so each message in a test needs
                // its own value.
                long ticks = DateTime.Now.Ticks;
                // The group is the last part of the key, "thread-7". withParts adds the icon and
                // the two MMS parts checked below.
                session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|thread-7", "flow-7", "hello", ticks, withParts: true));

                // The first parameter of the callback is the JSON of
                // NotificationDataUpdatedEventArgs. It must list the new row's UniqueID.
                var callback = session.StoreApp.WaitForCallback("NotificationDataUpdated");
                Assert.NotNull(callback);
                var args = JsonDataSerializer.Deserialize<NotificationDataUpdatedEventArgs>((string)StoreApp.Parameter(callback, 0));
                Assert.Equal((int)NotificationDataType.Notifications, args.NotificationType);

                // Read back from the database (SQLiteAsyncManager keeps one connection for the process: the file of the
                // first path it was given, LocalFolder's Notifications.db in the program).
                var stored = await Stored(n => n.Ticks == ticks);
                Assert.Contains(stored.UniqueID, args.Ids);
                Assert.Equal("hello", stored.Content);
                Assert.Equal("thread-7", stored.Group);
                // The phone sends no tag. The stored tag is whatever FlowKeyManager gives for the
                // flow key.
                Assert.Equal(FlowKeyManager.Instance.GetTag("flow-7"), stored.Tag);
                Assert.Equal("flow-7", stored.FlowKey);
                // IconPath and the part file names are relative to LocalFolder.
                Assert.True(File.Exists(Path.Combine(LocalFolder, stored.IconPath)), "icon " + stored.IconPath);
                var parts = JsonDataSerializer.Deserialize<List<MMSData>>(stored.SerializedMMSDataList);
                Assert.True(File.Exists(Path.Combine(LocalFolder, parts[0].FileName)), "part " + parts[0].FileName);
                // Parts keep the order they were sent in. The PNG part is kept as a file, and the
                // text part keeps its text instead.
                Assert.Equal("caption", parts[1].Text);

                // The toast is found by the stored group and tag, the same pair that Remove and
                // MarkMessageThreadAsRead take.
                var toast = Toast(stored.Group, stored.Tag);
                Assert.NotNull(toast);
                // SuppressPopup false means the toast popped up rather than going silently to
                // history.
                Assert.False(toast.SuppressPopup);
            }
        }

        /// <summary>
        /// Sends a notification without parts. It waits for the store app's callback, then for the
        /// stored row with these ticks.
        /// </summary>
        private static async Task<NotificationData> Receive(PhoneSession session, string thread, string flowKey, string text)
        {
            long ticks = DateTime.Now.Ticks;
            session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|" + thread, flowKey, text, ticks));
            Assert.NotNull(session.StoreApp.WaitForCallback("NotificationDataUpdated"));
            return await Stored(n => n.Ticks == ticks);
        }

        [Fact]
        public async Task RemoveAndDelete_SendThePhoneItsRemoveCommand_AndChangeTheStore()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var removed = await Receive(session, "thread-r", "flow-r", "to remove");
                var deleted = await Receive(session, "thread-d", "flow-d", "to delete");

                session.StoreApp.Call("Remove", removed.Key, removed.Group, removed.Tag);
                var command = session.Phone.WaitFor("RecvRemoveNotificationCommand");
                Assert.Equal(removed.Key, command.Message.Body.Notification.Key);
                Assert.NotNull(await Stored(n => n.UniqueID == removed.UniqueID && n.IsDeleted));

                session.StoreApp.Call("DeleteNotificationData", new List<Guid> { deleted.UniqueID }, (int)NotificationDataType.Notifications, new List<string> { deleted.Key });
                command = session.Phone.WaitFor("RecvRemoveNotificationCommand");
                Assert.Equal(deleted.Key, command.Message.Body.Notification.Key);
                // The database and the manager's cache agree.
                Assert.True(await PhoneSession.UntilAsync(async () =>
                    (await NotificationDataManager.Instance.GetNotificationDataList(true)).All(n => n.UniqueID != deleted.UniqueID)));
                Assert.True(await PhoneSession.UntilAsync(async () =>
                    (await NotificationDataManager.Instance.GetNotificationDataList(false)).All(n => n.UniqueID != deleted.UniqueID)));
            }
        }

        [Fact]
        public async Task DataJobs_MarkReadOgDataRemovedFileAlarm_ChangeTheStoredNotification()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                long before = storeApp.Call<long>("GetLatestUpdatedTime");
                var stored = await Receive(session, "thread-m", "flow-m", "data jobs");
                Assert.False(stored.IsRead);
                Assert.True(await PhoneSession.Until(() => storeApp.Call<long>("GetLatestUpdatedTime") > before));

                storeApp.Call("MarkMessageThreadAsRead", stored.Group, stored.Tag, false);
                Assert.NotNull(await Stored(n => n.UniqueID == stored.UniqueID && n.IsRead));

                storeApp.Call("SaveOgData", stored.UniqueID, "Page", "About the page", "https://example.com/page");
                Assert.NotNull(await Stored(n => n.UniqueID == stored.UniqueID && n.OgTitle == "Page" && n.OgDescription == "About the page" && n.Url == "https://example.com/page"));

                storeApp.Call("SetIsRemovedFile", stored.UniqueID.ToString(), true);
                Assert.NotNull(await Stored(n => n.UniqueID == stored.UniqueID && n.IsRemovedFile));

                storeApp.Call("SetNotificationAlarm", "flow-m", stored.PackageName, true, true);
                var command = session.Phone.WaitFor("RecvRegisterNotificationAlarmCommand");
                Assert.Equal("flow-m", command.Message.Body.Notification.FlowKey);
                Assert.Equal(stored.PackageName, command.Message.Body.Notification.PackageName);
                Assert.True(command.Message.Body.Notification.IsAlarmOff);
                Assert.NotNull(await Stored(n => n.UniqueID == stored.UniqueID && n.IsAlarmOff));
            }
        }
    }
}
