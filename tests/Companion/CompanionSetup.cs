using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quavilor.Devices.Display;
using Quavilor.Tests.Authentication;
using Quavilor.Tests.Support;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Connection.Bluetooth;
using Windows.Security.Authentication.Identity.Provider;
using CDS = CompanionDeviceService.CompanionDeviceService;

namespace Quavilor.Tests.Companion
{
    /// <summary>
    /// What the companion tests set up as Windows and the phone would: a phone paired over Bluetooth (and registered
    /// with Windows Hello when asked) whose RFCOMM port the PC listens on while locked, the service started as
    /// MainWindow starts it, session switches. The base puts back what the phone's registration changes.
    /// </summary>
    public abstract class CompanionSetup : AuthenticationTestBase
    {
        private const ulong PhoneAddress = 0x1234569ABCDE;

        /// <summary>The phone, with the device id that the PC derives from its address (the first 4 bytes of SHA-256).</summary>
        protected readonly TestPhone Phone;

        protected CompanionSetup()
        {
            Phone = NewPhone(BluetoothConnection.GetDeviceIdFromBluetoothAddress(PhoneAddress), PhoneAddress);
        }

        /// <summary>
        /// Runs the body with the phone paired (and registered for unlock when asked, as the store app registers it:
        /// RegistrationManager over RFCOMM, then StartRegisteringCdfDevice and FinishRegisteringCdfDevice), the service
        /// started as MainWindow starts it, the store app connected and the connection type set; the body gets the
        /// RFCOMM port, where the phone no more listens. Everything is undone afterwards.
        /// </summary>
        protected async Task WithService(ValnoRiaConnectionType connectionType, bool registerPhone, Func<int, StoreApp, Task> body)
        {
            if (registerPhone)
            {
                await RegisterAsync(Phone, forUnlock: true, overBluetooth: true);
            }
            else
            {
                PairOverBluetooth(Phone);
            }
            Phone.StopListening();
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                ValnoRiaSettings.ValnoRiaConnectionType = connectionType;
                CDS.Instance.StartService();
                try
                {
                    await body(Phone.Port, storeApp);
                }
                finally
                {
                    SwitchSession(SessionSwitchReason.SessionUnlock);
                    CDS.Instance.StopService();
                    SecondaryAuthenticationFactorAuthentication.SetStage(SecondaryAuthenticationFactorAuthenticationStage.NotStarted);
                }
            }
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
