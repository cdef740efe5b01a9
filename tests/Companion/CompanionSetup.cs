using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quavilor.Devices.Display;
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
        private static string _savedRfcommPort;

        /// <summary>Points the RFCOMM stand-in at a free loopback port, with the phone as the device that connects in.</summary>
        public static int UseRfcommPort()
        {
            _savedRfcommPort = Environment.GetEnvironmentVariable("QUAVILOR_RFCOMM_PORT");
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

        /// <summary>Forgets the phone (its registration and its pairing) and puts the RFCOMM stand-in back as it was.</summary>
        public static async Task ForgetPhoneAsync()
        {
            await RegistrationManager.UnregisterDevicesAsync();
            DeviceInformation.Remove("Bluetooth#Bluetooth00:00:00:00:00:00-" + Phone.Mac.ToLowerInvariant());
            AuthenticationLocalSettings.AuthenticatedDevice = null;
            Environment.SetEnvironmentVariable("QUAVILOR_RFCOMM_PORT", _savedRfcommPort);
            Environment.SetEnvironmentVariable("QUAVILOR_RFCOMM_REMOTE", null);
        }

        /// <summary>Whether something listens on the loopback port (a listener of ours can not bind it then).</summary>
        public static bool IsListening(int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            try
            {
                probe.Start();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
            finally
            {
                probe.Stop();
            }
        }

        /// <summary>Waits until the condition holds or the time is up; gives the condition's last value.</summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                await Task.Delay(20);
            }
            return true;
        }

        /// <summary>
        /// Runs a process named LogonUI, as Windows does while the lock screen shows; dispose it to take the lock
        /// screen away.
        /// </summary>
        public static Process ShowLockScreen()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quavilor-logonui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var program = Path.Combine(folder, "LogonUI");
            File.Copy("/bin/sleep", program);
            var process = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false });
            return process;
        }

        public static void HideLockScreen(Process lockScreen)
        {
            if (!lockScreen.HasExited) lockScreen.Kill();
            lockScreen.WaitForExit(5000);
            Directory.Delete(Path.GetDirectoryName(lockScreen.StartInfo.FileName), true);
        }

        /// <summary>Turns the display on or off as powrprof reports it: the display-state callback with the setting.</summary>
        public static void SetDisplay(bool isOn)
        {
            var setting = new DisplayStateNotification.POWERBROADCAST_SETTING { DataLength = 1, Data = (byte)(isOn ? 1 : 0) };
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(setting));
            try
            {
                Marshal.StructureToPtr(setting, pointer, false);
                typeof(DisplayStateNotification).GetMethod("DisplayStateCallback", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { IntPtr.Zero, 0x8013u, pointer });
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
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

        /// <summary>Ends the session as Windows does (the handler of SessionEnding, which Mono never raises).</summary>
        public static void EndSession()
        {
            typeof(CDS).GetMethod("SystemEvents_SessionEnding", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(CDS.Instance, new object[] { null, new SessionEndingEventArgs(SessionEndReasons.Logoff) });
        }
    }
}
