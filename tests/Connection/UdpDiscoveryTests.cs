using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quavilor.ValnoRia.Connection;
using Quavilor.ValnoRia.Connection.Udp;
using Xunit;

namespace Quavilor.Tests.Connection
{
    public class UdpDiscoveryTests
    {
        private const string PhoneId = "1A2B3C4D";

        /// <summary>
        /// Port 0 lets the system choose a free port. The probe is disposed before returning so the
        /// watcher can bind that port.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// A watcher aimed at 127.0.0.1 advertises the PC to the phone's port; the phone (played here) reads the
        /// advertisement and answers on the watcher's port; the watcher reports the phone.
        /// </summary>
        [Fact]
        public async Task Watcher_AdvertisesToThePhone_AndReportsThePhonesAnswer()
        {
            using (var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int phonePort = ((IPEndPoint)phone.Client.LocalEndPoint).Port;
                int watcherPort = FreeUdpPort();
                var watcher = UdpWatcher.CreateWatcher(watcherPort, phonePort, "127.0.0.1", PhoneId, 1, 5);
                var found = new TaskCompletionSource<ConnectionInformation>();
                watcher.Added += (sender, information) => found.TrySetResult(information);
                watcher.StartWatcher();
                try
                {
                    var receive = phone.ReceiveAsync();
                    Assert.True(await Task.WhenAny(receive, Task.Delay(5000)) == receive, "No advertisement.");
                    var advertisement = UdpAdvertisingMessage.Create(receive.Result.Buffer);
                    // The advertisement carries the PC's own id from GetLocalDeviceId and the id
                    // of the phone it seeks.
                    Assert.Equal(global::Quavilor.ValnoRia.Authentication.Identity.AuthenticationManager.GetLocalDeviceId(), advertisement.DeviceId);
                    Assert.Equal(PhoneId, advertisement.DeviceIdToFind);

                    // The answer swaps the ids: the phone's id goes in DeviceId and the PC's in
                    // the id to find.
                    var answer = new UdpAdvertisingMessage(PhoneId, advertisement.DeviceId, "Test Phone") { PortNumber = 40001, NotificationPortNumber = 40002 };
                    var bytes = answer.ToEncryptedBytes();
                    await phone.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, watcherPort));

                    Assert.True(await Task.WhenAny(found.Task, Task.Delay(5000)) == found.Task, "The watcher reported no phone.");
                    var information = found.Task.Result;
                    Assert.Equal(PhoneId, information.DeviceId);
                    Assert.Equal("Test Phone", information.DeviceName);
                    Assert.Equal("127.0.0.1", information.RemoteAddress);
                    Assert.Equal(40001, information.PortNumber);
                    Assert.Equal(40002, information.NotificationPortNumber);
                }
                finally
                {
                    // Stopped in finally so the watcher releases its port even when an assert
                    // fails.
                    watcher.StopWatcher();
                }
            }
        }

        [Fact]
        public void AdvertisingMessage_EncryptedBytes_ReadBack()
        {
            var message = new UdpAdvertisingMessage("PCID0001", PhoneId, "My PC") { PortNumber = 45001, NotificationPortNumber = 45002 };

            var bytes = message.ToEncryptedBytes();
            var read = UdpAdvertisingMessage.Create(bytes);

            // The encrypted form must not carry the id as readable ASCII.
            Assert.DoesNotContain("PCID0001", System.Text.Encoding.ASCII.GetString(bytes));
            Assert.Equal("PCID0001", read.DeviceId);
            Assert.Equal(PhoneId, read.DeviceIdToFind);
            Assert.Equal("My PC", read.DeviceName);
            // ProtocolName is filled although the constructor was not given it.
            Assert.Equal("_valnoriaauth._tcp", read.ProtocolName);
            Assert.Equal(45001, read.PortNumber);
            Assert.Equal(45002, read.NotificationPortNumber);
        }
    }
}
