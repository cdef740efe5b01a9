using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Xunit;

namespace Quavilor.Tests.Notification
{
    public class NotificationSessionTests
    {
        [Fact]
        public async Task StartService_ConnectsToThePhone_HandshakeGivesSessionInfos_StopEndsTheSession()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                var info = Assert.Single(session.Infos);
                Assert.Equal(session.Phone.Device.RemoteAddress, info.Mac);
                Assert.True(info.IsConnected);

                Assert.True(storeApp.Call<bool>("IsNotificationSessionStarted"));
                var infos = storeApp.Call<List<NotificationSessionInfo>>("GetNotificationSessionInfos");
                Assert.Equal(info.Mac, Assert.Single(infos).Mac);
                Assert.Equal(Phone.DefaultName, storeApp.Call<string>("GetConnectedDeviceName"));

                storeApp.Call("StopNotificationSession");
                Assert.NotNull(storeApp.WaitForCallback("OnSessionClosed"));
                Assert.True(await PhoneSession.Until(() => !storeApp.Call<bool>("IsNotificationSessionStarted")));
                Assert.True(session.Phone.WaitForDisconnection());
            }
        }
    }
}
