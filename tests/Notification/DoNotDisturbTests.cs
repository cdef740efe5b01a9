using System;
using System.Linq;
using System.Threading.Tasks;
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
                    session.StoreApp.Call("SetDoNotDisturbMode", true);
                    Assert.True(session.StoreApp.Call<bool>("GetDoNotDisturbMode"));

                    long ticks = DateTime.Now.Ticks;
                    session.Phone.Send(PhoneCommands.Notification("0|com.example.messaging|7|null|thread-n", "flow-n", "quiet", ticks, hasSound: true));
                    Assert.NotNull(session.StoreApp.WaitForCallback("NotificationDataUpdated"));
                    var stored = (await NotificationDataManager.Instance.GetNotificationDataList(true)).First(n => n.Ticks == ticks);
                    Assert.True(stored.IsGhostToast);
                    ToastNotification toast = null;
                    Assert.True(await PhoneSession.Until(() => (toast = ToastNotificationManager.History.GetHistory().LastOrDefault(t => t.Tag == stored.Tag && t.Group == stored.Group)) != null));
                    Assert.True(toast.SuppressPopup);
                }
                finally
                {
                    session.StoreApp.Call("SetDoNotDisturbMode", false);
                }
                Assert.False(session.StoreApp.Call<bool>("GetDoNotDisturbMode"));
            }
        }
    }
}
