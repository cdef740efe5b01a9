using System;
using System.Reflection;
using System.Threading.Tasks;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Connection.Usb;
using Xunit;
using CDS = CompanionDeviceService.CompanionDeviceService;

namespace Quavilor.Tests.Companion
{
    /// <summary>
    /// The USB jobs end in the USB library (ss_conn_lib2.dll, then ss_conn_lib.dll), which is not here: the tests
    /// show that the store app's request reaches it through ConnectivityWrapper.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// Puts the wrapper back as it was before the test: without the library, an open never gets past its first
        /// call, so it stays "opening" with its stacks.
        /// </summary>
        private static void ResetUsb()
        {
            var wrapper = ConnectivityWrapper.Instance;
            typeof(ConnectivityWrapper).GetProperty("IsUsbOpening").SetValue(wrapper, false);
            foreach (var name in new[] { "_stackV1", "_stackV2" })
            {
                typeof(ConnectivityWrapper).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(wrapper, null);
            }
        }

        [Fact]
        public async Task OpenUsb_BothForms_ReachTheUsbLibrary_CloseUsbReleases()
        {
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                try
                {
                    Assert.False(storeApp.Call<bool>("OpenUsb"));
                    Assert.Contains("[ConnectivityStackV2][Startup]", log.Text);
                    Assert.Contains("DllNotFoundException: ss_conn_lib2", log.Text);

                    storeApp.Call("CloseUsb");
                    Assert.True(await log.WaitFor("[ConnectivityStackV2][Cleanup]"));
                    ResetUsb();

                    // The store app reaches OpenUsb() by name; the overload that takes the target is the service's own.
                    Assert.Throws<DllNotFoundException>(() => CDS.Instance.OpenUsb(1));
                    Assert.Contains("Target : 1", log.Text);
                }
                finally
                {
                    ResetUsb();
                }
            }
        }

        [Fact]
        public async Task OpenUsbDevice_GetOpenedUsbPath_ReachTheUsbLibrary()
        {
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                storeApp.Call<bool>("OpenUsb");
                try
                {
                    storeApp.Call("OpenUsbDevice", @"USB\VID_04E8&PID_6860\0001");

                    Assert.True(await log.WaitFor(@"Device Instance Path : USB\VID_04E8&PID_6860\0001"));
                    Assert.True(await log.WaitFor("[ConnectivityStackV2][GetDeviceList]"));
                    Assert.True(string.IsNullOrEmpty(storeApp.Call<string>("GetOpenedUsbPath")));
                }
                finally
                {
                    ResetUsb();
                }
            }
        }

        /// <summary>
        /// The port numbers that the settings signal open a USB connection on that port in USB mode only; the store
        /// app's OpenUsbConnection/CloseUsbConnection take the same path.
        /// </summary>
        [Theory]
        [InlineData(ValnoRiaConnectionType.Usb, true)]
        [InlineData(ValnoRiaConnectionType.Bluetooth, false)]
        public async Task PortSettings_OpenAUsbConnectionOnlyInUsbMode(ValnoRiaConnectionType connectionType, bool opens)
        {
            var previousType = ValnoRiaSettings.ValnoRiaConnectionType;
            var previousPort = ValnoRiaSettings.NotificationPortNumber;
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                ValnoRiaSettings.ValnoRiaConnectionType = ValnoRiaConnectionType.Bluetooth;
                CDS.Instance.StartService();
                storeApp.Call<bool>("OpenUsb");
                try
                {
                    ValnoRiaSettings.ValnoRiaConnectionType = connectionType;
                    Exception thrown = Record.Exception(() => ValnoRiaSettings.NotificationPortNumber = 45123);

                    Assert.Equal(opens, log.Text.Contains("port : 45123"));
                    Assert.Equal(opens, log.Text.Contains("[ConnectivityStackV1][ConnectionOpen]"));
                    Assert.Equal(opens, thrown is DllNotFoundException);

                    storeApp.Call("CloseUsbConnection", 45123);
                    Assert.True(await log.WaitFor("[CompanionDeviceService][CloseUsbConnection]"));
                }
                finally
                {
                    ValnoRiaSettings.ValnoRiaConnectionType = previousType;
                    CDS.Instance.StopService();
                    ValnoRiaSettings.NotificationPortNumber = previousPort;
                    ResetUsb();
                }
            }
        }
    }
}
