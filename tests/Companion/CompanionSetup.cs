using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Xunit;
using CDS = CompanionDeviceService.CompanionDeviceService;

namespace Quavilor.Tests.Companion
{
    /// <summary>What the companion tests set up as Windows and the phone would: the RFCOMM port, a paired and registered phone, session switches.</summary>
    internal static class CompanionSetup
    {
        /// <summary>Points the RFCOMM stand-in at a free loopback port, with the phone as the device that connects in.</summary>
        public static int UseRfcommPort()
        {
            int port = Phone.FreePort();
            Environment.SetEnvironmentVariable("QUAVILOR_RFCOMM_PORT", port.ToString(CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("QUAVILOR_RFCOMM_REMOTE", Phone.Mac);
            return port;
        }

        /// <summary>
        /// Pairs the phone and registers it with Windows Hello as the store app does: RegistrationManager connects over
        /// RFCOMM, the phone answers the key exchange, then StartRegisteringCdfDevice and FinishRegisteringCdfDevice.
        /// </summary>
        public static async Task<Phone> RegisterPhoneAsync(int rfcommPort)
        {
            var phone = new Phone();
            BluetoothDevice.Add(Phone.BluetoothAddress, Phone.Name);
            var listener = new TcpListener(IPAddress.Loopback, rfcommPort);
            listener.Start();
            var passkey = new TaskCompletionSource<PasskeyReceivedEventArgs>();
            TypedEventHandler<RegistrationManager, PasskeyReceivedEventArgs> handler = (sender, e) => passkey.TrySetResult(e);
            RegistrationManager.Instance.PasskeyReceived += handler;
            try
            {
                RegistrationManager.Instance.StartRegistration(Phone.DeviceId, Phone.BluetoothAddress.ToString("X"), ValnoRiaConnectionType.Bluetooth, true, false);
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(await Task.WhenAny(accept, Task.Delay(5000)) == accept, "The PC did not connect to the phone.");
                using (var client = accept.Result)
                {
                    client.ReceiveTimeout = 5000;
                    phone.AnswerRegistration(client.GetStream());
                    Assert.True(await Task.WhenAny(passkey.Task, Task.Delay(5000)) == passkey.Task, "No passkey.");
                    Assert.Equal(CompanionDeviceErrorCode.Success, passkey.Task.Result.ErrorCode);
                    Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.StartRegisteringCdfDevice());
                    Assert.Equal(CompanionDeviceErrorCode.Success, await RegistrationManager.Instance.FinishRegisteringCdfDevice());
                }
            }
            finally
            {
                RegistrationManager.Instance.PasskeyReceived -= handler;
                RegistrationManager.Instance.StopRegistration();
                listener.Stop();
            }
            return phone;
        }

        /// <summary>Forgets the phone: its registration and its pairing.</summary>
        public static async Task ForgetPhoneAsync()
        {
            await RegistrationManager.UnregisterDevicesAsync();
            DeviceInformation.Remove("Bluetooth#Bluetooth00:00:00:00:00:00-" + Phone.Mac.ToLowerInvariant());
            AuthenticationLocalSettings.AuthenticatedDevice = null;
        }

        /// <summary>
        /// Raises the session switch as Windows does. SystemEvents never raises it under Mono (its add is empty), so the
        /// handler that CompanionDeviceService.StartService subscribes is called the way the event would call it.
        /// </summary>
        public static void SwitchSession(SessionSwitchReason reason)
        {
            typeof(CDS).GetMethod("SystemEvents_SessionSwitch", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(CDS.Instance, new object[] { null, new SessionSwitchEventArgs(reason) });
        }
    }
}
