using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using Windows.UI.Notifications;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class DoNotDisturbTests
    {
        [Fact]
        public async Task DoNotDisturb_SetByTheStoreApp_ShowsANotificationWithoutPopup()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                try
                {
                    // A void call runs on its own: its effect shows shortly after.
                    session.StoreApp.Call("SetDoNotDisturbMode", true);
                    Assert.True(await PhoneSession.Until(() => session.StoreApp.Call<bool>("GetDoNotDisturbMode")));

                    long ticks = DateTime.Now.Ticks;
                    // Sound is asked for, yet do-not-disturb must still keep the popup away.
                    session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|thread-n", "flow-n", "quiet", ticks, hasSound: true));
                    Assert.NotNull(session.StoreApp.WaitForCallback("NotificationDataUpdated"));
                    NotificationData stored = null;
                    // The ticks belong to this send alone and pick out its record.
                    Assert.True(await PhoneSession.UntilAsync(async () => (stored = (await NotificationDataManager.Instance.GetNotificationDataList(true)).FirstOrDefault(n => n.Ticks == ticks)) != null));
                    Assert.True(stored.IsGhostToast);
                    ToastNotification toast = null;
                    // The toast is found by the tag and group of the stored record.
                    Assert.True(await PhoneSession.Until(() => (toast = ToastNotificationManager.History.GetHistory().LastOrDefault(t => t.Tag == stored.Tag && t.Group == stored.Group)) != null));
                    Assert.True(toast.SuppressPopup);
                }
                finally
                {
                    // Restored even when an assert fails, so later tests get popups again.
                    session.StoreApp.Call("SetDoNotDisturbMode", false);
                }
                Assert.True(await PhoneSession.Until(() => !session.StoreApp.Call<bool>("GetDoNotDisturbMode")));
            }
        }
    }
}
