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
                // The session's Mac is the address of the phone's device.
                Assert.Equal(session.Phone.Device.RemoteAddress, info.Mac);
                Assert.True(info.IsConnected);

                Assert.True(storeApp.Call<bool>("IsNotificationSessionStarted"));
                var infos = storeApp.Call<List<NotificationSessionInfo>>("GetNotificationSessionInfos");
                Assert.Equal(info.Mac, Assert.Single(infos).Mac);
                Assert.Equal(Phone.DefaultName, storeApp.Call<string>("GetConnectedDeviceName"));

                storeApp.Call("StopNotificationSession");
                Assert.NotNull(storeApp.WaitForCallback("OnSessionClosed"));
                // The flag may clear after the callback, so it is polled for.
                Assert.True(await PhoneSession.Until(() => !storeApp.Call<bool>("IsNotificationSessionStarted")));
                Assert.True(session.Phone.WaitForDisconnection());
            }
        }

        [Fact]
        public async Task LostConnection_TellsTheStoreAppTheSessionIsDown_CheckMacConnectsAgain()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                session.Phone.Disconnect();
                // The drop reaches the store app as an update of the session infos.
                var infos = PhoneSession.SessionInfos(storeApp.WaitForCallback("NotificationSessionInfosUpdated"));
                Assert.False(Assert.Single(infos).IsConnected);
                // The session stays, to be connected again.
                Assert.True(storeApp.Call<bool>("IsNotificationSessionStarted"));

                storeApp.Call("CheckMac");
                Assert.True(session.Phone.WaitForConnection());
                // After reconnecting, the handshake runs again before the session counts as
                // connected.
                Assert.True(Assert.Single(session.Handshake()).IsConnected);
            }
        }

        [Fact]
        public async Task CheckMac_WhenConnected_RestartsTheSession()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                session.StoreApp.Call("CheckMac");
                Assert.True(session.Phone.WaitForDisconnection());
                // While the session restarts, its list of sessions is empty.
                Assert.Empty(PhoneSession.SessionInfos(session.StoreApp.WaitForCallback("NotificationSessionInfosUpdated")));
                Assert.True(session.Phone.WaitForConnection());
                Assert.True(Assert.Single(session.Handshake()).IsConnected);
            }
        }

        [Fact]
        public async Task CheckReInstallation_StopsTheSession()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                session.StoreApp.Call("CheckReInstallation", "C:\\Program Files\\Quavilor");
                Assert.NotNull(session.StoreApp.WaitForCallback("OnSessionClosed"));
                Assert.True(session.Phone.WaitForDisconnection());
                Assert.True(await PhoneSession.Until(() => !session.StoreApp.Call<bool>("IsNotificationSessionStarted")));
            }
        }

        [Fact]
        public async Task SessionOverWiFi_ConnectsToTheNotificationPort_AndSkipsKeepAliveMarkers()
        {
            using (var session = await PhoneSession.StartAsync(overTcp: true))
            {
                // Over TCP the Mac field holds the phone's address, here the loopback one.
                Assert.Equal("127.0.0.1", session.Infos.Single().Mac);
                Assert.Equal(Phone.DefaultName, session.StoreApp.Call<string>("GetConnectedDeviceName"));

                var frame = session.Phone.Frame(global::Quavilor.ValnoRia.Notification.DataContracts.FlowMessage.ToJsonString(PhoneCommands.Call("Bob", "+1", "RINGING")));
                // The frame is wrapped in two-byte keep-alive markers before and after. The call
                // must still reach the store app, so the markers are skipped and not read as part
                // of a message.
                session.Phone.SendRaw(new byte[] { 0xFF, 0xFE }.Concat(frame).Concat(new byte[] { 0xFF, 0xFD }).ToArray());
                Assert.Equal("RINGING", StoreApp.Parameter(session.StoreApp.WaitForCallback("OnIncomingCallStatusChanged"), 0));
            }
        }
    }
}
