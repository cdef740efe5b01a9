using System;
using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Connection;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Test;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Xunit;

namespace Quavilor.Tests.Devices
{
    public class WiFiDirectTests
    {
        public const string LocalAddress = "192.168.49.10";
        public const string PhoneAddress = "192.168.49.1";

        /// <summary>The phone as a Wi-Fi Direct device near the PC; its id holds its Wi-Fi Direct MAC, as the store app finds it.</summary>
        public static string AddPhoneDevice(string mac)
        {
            var id = "WiFiDirect#" + mac + "#" + Guid.NewGuid().ToString("N");
            WiFiDirectDevice.Add(id, Phone.DefaultName, LocalAddress, PhoneAddress);
            return id;
        }

        /// <summary>The store app connects to the phone's Wi-Fi Direct device by its id, as it does once it has the phone's MAC.</summary>
        internal static void Connect(StoreApp storeApp, Callbacks callbacks, string id)
        {
            storeApp.Call("ConnectWiFiDirect", Phone.DefaultName, id);
            Assert.Equal(LocalAddress, Assert.Single(callbacks.WaitFor("OnWiFiDirectConnected")));
            Assert.True(storeApp.Call<bool>("IsWiFiDirectConnected"));
        }

        /// <summary>Leaves Wi-Fi Direct down for the next test and forgets the device.</summary>
        internal static void Disconnect(StoreApp storeApp, string id)
        {
            storeApp.Call("DisconnectWiFiDirect", true, (int)WiFiDirectDisconnectReason.None);
            PhoneSession.Until(() => !WiFiDirectConnector.Instance.IsConnected() && !WiFiDirectConnector.Instance.IsWiFiDirectConnecting).Wait();
            DeviceInformation.Remove(id);
        }

        private static object[] Disconnected(Callbacks callbacks, WiFiDirectDisconnectReason reason)
        {
            return callbacks.WaitFor("OnWiFiDirectDisconnected", p => (int)p[0] == (int)reason);
        }

        [Fact]
        public async Task WiFiDirect_StartedByTheStoreApp_PhoneGivesItsMac_StoreAppConnects_DisconnectEndsIt()
        {
            using (var log = new LogTail())
            using (var session = await PhoneSession.StartAsync())
            {
                var storeApp = session.StoreApp;
                var callbacks = new Callbacks(storeApp);
                var mac = "a2:b3:c4:d5:e6:f7";
                var id = AddPhoneDevice(mac);
                try
                {
                    storeApp.Call("StartWiFiDirect");
                    Assert.NotNull(session.Phone.WaitFor("RecvWidiStartMemberCommand"));
                    session.Phone.Send(new FlowMessage { Cmd = "RecvWidiStartOwnerCommand", Body = new FlowMessageBody(), Result = mac, ProtocolVersion = 11 });
                    Assert.Equal(mac, Assert.Single(callbacks.WaitFor("OnWiFiDirectMacReceived")));
                    Assert.Equal(mac, storeApp.Call<string>("GetPhoneWifiDirectMacAddress"));

                    Connect(session.StoreApp, callbacks, id);
                    Assert.False(storeApp.Call<bool>("IsWiFiDirectConnecting"));
                    session.Phone.Send("RecvWidiStatusChangedCommand", new FlowMessageBody { WiDiStatus = new WiDiStatusDataContract { Status = "WIDI_CONNECTED" } });
                    Assert.NotNull(callbacks.WaitFor("OnWiFiDirectStatusChanged", p => (int)p[0] == (int)WiFiDirectStatus.Connected));
                    // The PC's own Wi-Fi Direct adapter is read from iphlpapi, where it ends here.
                    Assert.Null(storeApp.Call<string>("GetWiFiDirectAdapterMac"));
                    Assert.NotNull(await log.WaitForLine(5000, "[MessageContainer][InvokeMethod]", "iphlpapi"));

                    storeApp.Call("DisconnectWiFiDirect", true, (int)WiFiDirectDisconnectReason.FileShareFinished);
                    Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.FileShareFinished));
                    Assert.NotNull(session.Phone.WaitFor("RecvWidiStopMemberCommand"));
                    Assert.True(await PhoneSession.Until(() => !storeApp.Call<bool>("IsWiFiDirectConnected")));
                }
                finally
                {
                    Disconnect(session.StoreApp, id);
                }
            }
        }

        /// <summary>
        /// The link ends from the phone's side in three ways: the Wi-Fi Direct device drops, the phone reports the
        /// connection closed, or the phone stops as owner. A drop the phone did not report is told to the phone; a close
        /// or a stop the phone reported is not sent back to it.
        /// </summary>
        [Fact]
        public async Task WiFiDirect_EndedFromThePhoneSide_GivesItsReason_AReportedCloseOrStopIsNotSentBack()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                var id = AddPhoneDevice("a2:b3:c4:d5:e6:01");
                try
                {
                    Connect(session.StoreApp, callbacks, id);
                    WiFiDirectDevice.Disconnect(id);
                    Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.ConnectionStatusChanged));
                    Assert.NotNull(session.Phone.WaitFor("RecvWidiStopMemberCommand"));
                    Assert.False(session.StoreApp.Call<bool>("IsWiFiDirectConnected"));

                    callbacks.Clear();
                    Connect(session.StoreApp, callbacks, id);
                    session.Phone.Send("RecvWidiStatusChangedCommand", new FlowMessageBody { WiDiStatus = new WiDiStatusDataContract { Status = "WIDI_CONNECTION_CLOSED" } });
                    Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.WiFiDirectStatusChangedFromPhone));
                    Assert.NotNull(callbacks.WaitFor("OnWiFiDirectStatusChanged", p => (int)p[0] == (int)WiFiDirectStatus.ConnectionClosed));
                    Assert.Null(session.Phone.WaitFor("RecvWidiStopMemberCommand", 1000));

                    callbacks.Clear();
                    Connect(session.StoreApp, callbacks, id);
                    session.Phone.Send(new FlowMessage { Cmd = "RecvWidiStopOwnerCommand", Body = new FlowMessageBody(), ProtocolVersion = 11 });
                    Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.WidiStopOwnerCommandReceived));
                    Assert.Null(session.Phone.WaitFor("RecvWidiStopMemberCommand", 1000));

                    // A phone that cannot turn its Wi-Fi on says so as it stops.
                    callbacks.Clear();
                    Connect(session.StoreApp, callbacks, id);
                    session.Phone.Send(new FlowMessage { Cmd = "RecvWidiStopOwnerCommand", Body = new FlowMessageBody(), Result = "CANT_TURN_ON", ProtocolVersion = 11 });
                    Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.FailedTurnOnWiFiFromPhone));
                }
                finally
                {
                    Disconnect(session.StoreApp, id);
                }
            }
        }

        /// <summary>
        /// A device that cannot be connected is tried again after a second, as long as a Wi-Fi Direct notification
        /// session is connected: over Bluetooth the retry gives up, the store app hears why, and the phone is told
        /// to stop.
        /// </summary>
        [Fact]
        public async Task WiFiDirect_DeviceThatCannotBeConnected_IsRetried_ThenGivenUpWithoutAWiFiDirectSession()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                int retried = ValnoRiaTestLocalSettings.WiFiDirectRetryCount;

                session.StoreApp.Call("ConnectWiFiDirect", Phone.DefaultName, "WiFiDirect#no-such-device");
                Assert.NotNull(Disconnected(callbacks, WiFiDirectDisconnectReason.NotificationSessionDisconnected));
                Assert.Equal(1, ValnoRiaTestLocalSettings.WiFiDirectRetryCount - retried);
                Assert.Empty(callbacks.All("OnWiFiDirectConnected"));
                Assert.False(session.StoreApp.Call<bool>("IsWiFiDirectConnecting"));
                Assert.NotNull(session.Phone.WaitFor("RecvWidiStopMemberCommand"));
            }
        }

        /// <summary>A phone that never answers the connect is given up after 30 s: the store app hears it failed, and the phone is told to stop.</summary>
        [Fact]
        public async Task WiFiDirect_PhoneThatNeverAnswersTheConnect_IsGivenUpAsFailedAfter30Seconds()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                var id = "WiFiDirect#" + Guid.NewGuid().ToString("N");
                WiFiDirectDevice.Add(id, Phone.DefaultName, null, null);
                try
                {
                    session.StoreApp.Call("ConnectWiFiDirect", Phone.DefaultName, id);
                    Assert.NotNull(callbacks.WaitFor("OnWiFiDirectDisconnected", p => (int)p[0] == (int)WiFiDirectDisconnectReason.ConnectionFailed, 35000));
                    Assert.False(session.StoreApp.Call<bool>("IsWiFiDirectConnecting"));
                    Assert.NotNull(session.Phone.WaitFor("RecvWidiStopMemberCommand"));
                }
                finally
                {
                    DeviceInformation.Remove(id);
                }
            }
        }
    }
}
