using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.Json;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.DataContracts;
using Windows.System;
using Xunit;

namespace Quavilor.Tests.Devices
{
    public class HotspotTests
    {
        private static NotificationSessionHotspotInfo Hotspot(object[] callback)
        {
            return JsonDataSerializer.Deserialize<List<NotificationSessionInfo>>((string)callback[0]).SingleOrDefault()?.Details?.HotspotInfo;
        }

        /// <summary>The session infos the store app is next told with this hotspot status (and failure reason); null when none comes.</summary>
        private static NotificationSessionHotspotInfo WaitForHotspot(Callbacks callbacks, HotspotStatus status, HotspotFailedReason reason = HotspotFailedReason.None, int timeoutMilliseconds = 15000)
        {
            var callback = callbacks.WaitFor("NotificationSessionInfosUpdated", p =>
                Hotspot(p)?.HotspotStatus == (int)status && Hotspot(p).HotspotFailedReason == (int)reason, timeoutMilliseconds);
            return callback == null ? null : Hotspot(callback);
        }

        private static FlowMessage PhoneAnswer(string result, HotspotDataContract hotspot = null)
        {
            return new FlowMessage { Cmd = "RecvHotspotControlCommand", Body = new FlowMessageBody { Hotspot = hotspot }, Result = result, ProtocolVersion = 11 };
        }

        private static FlowMessage HotspotOn(string password)
        {
            return PhoneAnswer(null, new HotspotDataContract { Result = "true", HotSpotSSID = "Test Phone Hotspot", HotSpotMacAddr = "a2:b3:c4:d5:e6:10", HotSpotPassword = password });
        }

        /// <summary>The store app starts the hotspot; the phone answers once the store app has heard it is starting.</summary>
        private static void Start(PhoneSession session, Callbacks callbacks, bool forceConnect, bool connect = true)
        {
            callbacks.Clear();
            session.StoreApp.Call("StartMobileHotspot", connect, forceConnect);
            Assert.Equal("ENABLE", session.Phone.WaitFor("RecvHotspotControlCommand").Message.Result);
            Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Starting));
        }

        [Fact]
        public async Task MobileHotspot_StartedByTheStoreApp_PhoneTurnsItOn_PcJoinsThroughWlan_StopTurnsItOff()
        {
            using (var log = new LogTail())
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);

                session.StoreApp.Call("StartMobileHotspot", true, true);
                Assert.Equal("ENABLE", session.Phone.WaitFor("RecvHotspotControlCommand").Message.Result);
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Starting));

                // The phone's hotspot is on: the PC joins it through a WLAN profile, which ends in wlanapi here,
                // so the join fails and the PC is not connected.
                session.Phone.Send(HotspotOn("secret"));
                Assert.NotNull(await log.WaitForLine(5000, "[HotspotControlManager.2][Connect]", "wlanapi"));
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Disconnected, HotspotFailedReason.ConnectionFailed));

                session.StoreApp.Call("StopMobileHotspot");
                Assert.Equal("DISABLE", session.Phone.WaitFor("RecvHotspotControlCommand").Message.Result);
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Stopping));
                session.Phone.Send(PhoneAnswer("DISABLE"));
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Disconnected));
            }
        }

        /// <summary>A start without joining has the phone turn its hotspot on; the phone's answer ends there, with no join.</summary>
        [Fact]
        public async Task MobileHotspot_StartedWithoutJoining_PhoneTurnsItOn_PcDoesNotJoin()
        {
            using (var log = new LogTail())
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                Start(session, callbacks, true, connect: false);

                session.Phone.Send(HotspotOn("secret"));
                Assert.NotNull(await log.WaitForLine(5000, "[HotspotControlCommand.2][Run]"));
                Assert.Null(await log.WaitForLine(4000, "[HotspotControlManager.2][Connect]", "wlanapi"));
                Assert.Null(WaitForHotspot(callbacks, HotspotStatus.Connected, timeoutMilliseconds: 500));
            }
        }

        /// <summary>The phone's hotspot info turns into the status: not supported, or supported and off.</summary>
        [Theory]
        [InlineData("false", HotspotStatus.Unsupported)]
        [InlineData("true", HotspotStatus.Disconnected)]
        public async Task HotspotInfo_FromThePhone_GivesTheStatusTheStoreAppIsTold(string support, HotspotStatus status)
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                session.Phone.Send("RecvHotspotInfoCommand", new FlowMessageBody { Hotspot = new HotspotDataContract { HotspotSupport = support, HotspotStatus = "false" } });
                Assert.NotNull(WaitForHotspot(callbacks, status));
            }
        }

        /// <summary>
        /// A start the phone cannot carry out ends disconnected with its reason: the phone cannot turn the hotspot on,
        /// or turns it off while it is starting. A start that checks the password stops at a hotspot with none, and
        /// the store app is opened to warn; a start while Wi-Fi Direct is connected is not sent at all.
        /// </summary>
        [Fact]
        public async Task HotspotStart_FailedOrRefused_GivesItsReason()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);

                Start(session, callbacks, true);
                session.Phone.Send(PhoneAnswer("CANT_TURN_ON"));
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Disconnected, HotspotFailedReason.FailedTurnOnHotspotFromPhone));

                Start(session, callbacks, true);
                session.Phone.Send(PhoneAnswer("DISABLE"));
                Assert.NotNull(WaitForHotspot(callbacks, HotspotStatus.Disconnected, HotspotFailedReason.DisabledByPhone));

                int launched = Launcher.LaunchedUris.Count;
                // The password is checked on the PC, when the phone answers.
                Start(session, callbacks, false);
                session.Phone.Send(HotspotOn(""));
                Assert.True(await PhoneSession.Until(() => Launcher.LaunchedUris.Skip(launched).Any(u => u.OriginalString == "sec-uap-valnoria:Hotspot?Tag=WarningNoPassword")));
                session.StoreApp.Call("StopMobileHotspot");
                Assert.NotNull(session.Phone.WaitFor("RecvHotspotControlCommand"));

                var id = WiFiDirectTests.AddPhoneDevice("a2:b3:c4:d5:e6:11");
                try
                {
                    WiFiDirectTests.Connect(session.StoreApp, callbacks, id);
                    session.StoreApp.Call("StartMobileHotspot", true, true);
                    Assert.Null(session.Phone.WaitFor("RecvHotspotControlCommand", 1000));
                }
                finally
                {
                    WiFiDirectTests.Disconnect(session.StoreApp, id);
                }
            }
        }
    }
}
