using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;

namespace Quavilor.Tests.Companion
{
    public class WiFiAndBleTests
    {
        /// <summary>ReconnectWiFi goes through WlanClient to wlanapi.dll (not here); the failure is logged as the code intends.</summary>
        [Fact]
        public async Task ReconnectWiFi_ReachesWlanapi()
        {
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                storeApp.Call("ReconnectWiFi");

                // Waiting on the WlanOpenHandle entry makes sure the attempt has finished before
                // the exception text is searched.
                Assert.True(await log.WaitFor("Quavilor.Devices.WiFi.Wlan.WlanOpenHandle"));
                Assert.Contains("DllNotFoundException: wlanapi.dll", log.Text);
            }
        }

        [Fact]
        public async Task UnpairBleDevice_UnpairsThePairedLeDeviceOfThatAddress_Only()
        {
            string selector = BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
            // The two paired LE endpoints differ only in the last address byte. The store app is
            // given a classic Bluetooth id, so the endpoint is matched by address alone.
            var phone = DeviceInformation.Add(selector, "BluetoothLE#BluetoothLE00:00:00:00:00:00-12:34:56:9a:bc:de", "Phone LE", kind: DeviceInformationKind.AssociationEndpoint);
            var watch = DeviceInformation.Add(selector, "BluetoothLE#BluetoothLE00:00:00:00:00:00-12:34:56:9a:bc:df", "Watch LE", kind: DeviceInformationKind.AssociationEndpoint);
            try
            {
                using (var storeApp = await StoreApp.ConnectAsync())
                {
                    storeApp.Call("UnpairBleDevice", "Bluetooth#Bluetooth00:00:00:00:00:00-12:34:56:9a:bc:de");

                    Assert.True(await PhoneSession.Until(() => !phone.Pairing.IsPaired));
                    Assert.True(watch.Pairing.IsPaired);
                }
            }
            finally
            {
                // Removed in finally so the added endpoints cannot leak into other tests.
                DeviceInformation.Remove(phone.Id);
                DeviceInformation.Remove(watch.Id);
            }
        }
    }
}
