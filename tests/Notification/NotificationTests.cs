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

        private static async Task<NotificationData> Stored(Func<NotificationData, bool> match)
        {
            NotificationData found = null;
            await PhoneSession.UntilAsync(async () =>
                (found = (await NotificationDataManager.Instance.GetNotificationDataList(true)).FirstOrDefault(match)) != null);
            return found;
        }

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
                long ticks = DateTime.Now.Ticks;
                session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|thread-7", "flow-7", "hello", ticks, withParts: true));

                var callback = session.StoreApp.WaitForCallback("NotificationDataUpdated");
                Assert.NotNull(callback);
                var args = JsonDataSerializer.Deserialize<NotificationDataUpdatedEventArgs>((string)StoreApp.Parameter(callback, 0));
                Assert.Equal((int)NotificationDataType.Notifications, args.NotificationType);

                Assert.True(File.Exists(Path.Combine(LocalFolder, "Notifications.db")));
                var stored = await Stored(n => n.Ticks == ticks);
                Assert.Contains(stored.UniqueID, args.Ids);
                Assert.Equal("hello", stored.Content);
                Assert.Equal("thread-7", stored.Group);
                Assert.Equal(FlowKeyManager.Instance.GetTag("flow-7"), stored.Tag);
                Assert.Equal("flow-7", stored.FlowKey);
                Assert.True(File.Exists(Path.Combine(LocalFolder, stored.IconPath)));
                var parts = JsonDataSerializer.Deserialize<List<MMSData>>(stored.SerializedMMSDataList);
                Assert.True(File.Exists(Path.Combine(LocalFolder, parts[0].FileName)));
                Assert.Equal("caption", parts[1].Text);

                var toast = Toast(stored.Group, stored.Tag);
                Assert.NotNull(toast);
                Assert.False(toast.SuppressPopup);
            }
        }
    }
}
