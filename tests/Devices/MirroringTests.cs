using System;
using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.ValnoRia.Notification.Commands;
using Quavilor.ValnoRia.Notification.DataContracts;
using Xunit;

namespace Quavilor.Tests.Devices
{
    public class MirroringTests
    {
        /// <summary>
        /// Over Bluetooth the phone is told the PC's Wi-Fi Direct address to mirror to; its answer with its own server
        /// reaches the store app.
        /// </summary>
        [Fact]
        public async Task MirroringCommand_TellsThePhoneTheWiFiDirectHostAndPort_PhoneServerReachesTheStoreApp()
        {
            using (var session = await PhoneSession.StartAsync())
            {
                var callbacks = new Callbacks(session.StoreApp);
                // Connect must come before the command, so the PC has a Wi-Fi Direct address to
                // send.
                var id = WiFiDirectTests.AddPhoneDevice("a2:b3:c4:d5:e6:02");
                try
                {
                    WiFiDirectTests.Connect(session.StoreApp, callbacks, id);

                    // The port given here reaches the phone unchanged, with version 2.
                    session.StoreApp.Call("SendMirroringCommand", (int)MirroringCommand.INIT_OPEN, 7250);
                    var sent = session.Phone.WaitFor("RecvMirroringControlCommand").Message.Body.MirroringInfo;
                    Assert.Equal("INIT_OPEN", sent.CmdType);
                    Assert.Equal(WiFiDirectTests.LocalAddress, sent.HostName);
                    Assert.Equal(7250, sent.MainPortNum);
                    Assert.Equal(2, sent.Version);

                    session.Phone.Send("RecvMirroringControlCommand", new FlowMessageBody
                    {
                        MirroringInfo = new MirroringInfoDataContract { CmdType = "INIT_OPEN", HostName = WiFiDirectTests.PhoneAddress, MainPortNum = 7236, Version = 2 },
                    });
                    var opened = callbacks.WaitFor("OnMainServerOpened");
                    // The callback arguments arrive in order: command type, host, port, version.
                    Assert.Equal(new object[] { "INIT_OPEN", WiFiDirectTests.PhoneAddress, 7236, 2 }, opened);
                }
                finally
                {
                    // Disconnected in finally so the added device's connection does not outlive
                    // the test.
                    WiFiDirectTests.Disconnect(session.StoreApp, id);
                }
            }
        }

        /// <summary>Over Wi-Fi the phone is told the PC's address on the network it was authenticated on.</summary>
        [Fact]
        public async Task MirroringCommand_OverWiFi_TellsThePhoneTheAuthenticatedLocalAddress()
        {
            using (var session = await PhoneSession.StartAsync(overTcp: true))
            {
                session.StoreApp.Call("SendMirroringCommand", (int)MirroringCommand.START, 7250);
                var sent = session.Phone.WaitFor("RecvMirroringControlCommand").Message.Body.MirroringInfo;
                Assert.Equal("START", sent.CmdType);
                // Over TCP the host is the session device's local address, not a Wi-Fi Direct one.
                Assert.Equal(session.Phone.Device.LocalAddress, sent.HostName);
            }
        }
    }
}
