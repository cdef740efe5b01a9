using System;
using System.Diagnostics;
using System.Linq;
using Quavilor.ApplicationModel.AppService;
using Quavilor.Data.Json;
using Quavilor.Devices.WiFi;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Network;
using Quavilor.Storage;
using Quavilor.SystemServices;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Connection.Usb;
using System.ServiceProcess;
using CompanionDeviceTask.CompanionDeviceService;
using Windows.Storage;
using Windows.ApplicationModel;
using Microsoft.Win32;

namespace CompanionDeviceService
{
    public partial class CompanionDeviceService : ICompanionDeviceService
    {
        /// <summary>
        /// Lazily created on first access without a lock, so two threads reading Instance at the
        /// same moment could each build an instance; the first call is expected from service
        /// startup.
        /// </summary>
        private static CompanionDeviceService _instance;
        public static CompanionDeviceService Instance
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new CompanionDeviceService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Subscribes to screen saver, display, session and settings events, then syncs to the
        /// current lock state, because no SessionSwitch event fires for a lock that happened before
        /// startup.
        /// </summary>
        public void StartService()
        {
            LogManager.Instance.Write("In");
            ScreenSaver.Instance.ScreenSaverStatusChanged += Instance_ScreenSaverStatusChanged;
            Quavilor.Devices.Display.DisplayStateNotification.DisplayStateChanged += DisplayManager_DisplayStateChanged;

            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            ApplicationData.Current.DataChanged += Current_DataChanged;

            // Runs before the AuthenticationCompleted subscription below, so a silent
            // authentication that finishes very quickly may complete before the handler is
            // attached.
            SetSessionStatus(UserSession.IsSessionLocked());

            MultiAuthenticationManager.Instance.AuthenticationCompleted += Instance_AuthenticationCompleted;

            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                ConnectivityWrapper.Instance.OpenUsb();
            }
        }

        /// <summary>
        /// Counterpart of StartService: unsubscribes what it subscribed and stops the
        /// authentication, listening and USB that it and the events it follows started.
        /// </summary>
        public void StopService()
        {
            LogManager.Instance.Write("In");
            MultiAuthenticationManager.Instance.AuthenticationCompleted -= Instance_AuthenticationCompleted;
            ApplicationData.Current.DataChanged -= Current_DataChanged;

            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;

            Quavilor.Devices.Display.DisplayStateNotification.DisplayStateChanged -= DisplayManager_DisplayStateChanged;
            ScreenSaver.Instance.ScreenSaverStatusChanged -= Instance_ScreenSaverStatusChanged;

            CdfStageAuthentication.Instance.StopCdfStageAuthentication();
            MultiAuthenticationManager.Instance.StopListen();
            ScreenSaver.Instance.StopScreenSaverWatcher();

            if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
            {
                ConnectivityWrapper.Instance.CloseUsb();
            }
        }

        /// <summary>
        /// async void: callers cannot await it, and an exception after the first await is not
        /// caught by the try blocks in the event handlers that call it.
        /// </summary>
        public async void SetSessionStatus(bool isLocked)
        {
            // This first lookup's result is discarded; only the second lookup below decides
            // whether authentication starts.
            await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.PairedOnly);

            if (isLocked)
            {
                // A new lock clears the device that authenticated the previous unlock, so a stale
                // device is never reported for this session.
                AuthenticationLocalSettings.AuthenticatedDevice = null;
                var devices = await RegistrationManager.FindCompanionDevices(CompanionDeviceFindScope.PairedOnly);
                if (devices.Any())
                {
                    await CdfStageAuthentication.Instance.StartCdfStageAuthenticationAsync(AuthenticationProcessType.Silent);

                    // Listening starts only for the Cdf connection type or when at least one
                    // paired device is a tablet; a phone-only USB setup relies on the silent stage
                    // alone.
                    if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Cdf ||
                        devices.Any(x => x.Configuration.DeviceType == DeviceType.Tablet))
                    {
                        MultiAuthenticationManager.Instance.StartListen();
                    }
                }
            }
            else
            {
                // On unlock all authentication activity stops, including the screen saver watcher
                // started from Current_DataChanged.
                CdfStageAuthentication.Instance.StopCdfStageAuthentication();
                MultiAuthenticationManager.Instance.StopListen();
                ScreenSaver.Instance.StopScreenSaverWatcher();
            }
        }

        public bool IsSessionLocked()
        {
            return UserSession.IsSessionLocked();
        }

        /// <summary>
        /// Disconnects and reconnects only the first connected interface, using that interface's
        /// current profile name. Failures are logged and swallowed, so callers get no result.
        /// </summary>
        public void ReconnectWiFi()
        {
            try
            {
                using (WlanClient client = new WlanClient())
                {
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {
                        if (wlanIface.InterfaceState == Quavilor.Devices.WiFi.Wlan.WlanInterfaceState.Connected)
                        {
                            string profileName = wlanIface.CurrentConnection.profileName;
                            LogManager.Instance.Write("Profile Name : " + profileName);

                            wlanIface.Disconnect();
                            wlanIface.Connect(Quavilor.Devices.WiFi.Wlan.WlanConnectionMode.Profile, Quavilor.Devices.WiFi.Wlan.Dot11BssType.Any, profileName);
                            LogManager.Instance.Write("Reconnection completed");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        public void OpenUsbConnection(int port)
        {
            LogManager.Instance.Write($"port : {port}");
            ConnectivityInfo info = new ConnectivityInfo(CONN_TYPE.USB, CONN_PROTO.TCP_SERVER, port);
            ConnectivityWrapper.Instance.OpenConnection(ref info);
        }

        public void CloseUsbConnection(int port)
        {
            LogManager.Instance.Write($"port : {port}");
            ConnectivityWrapper.Instance.CloseConnection(port);
        }

        public bool OpenUsb()
        {
            return ConnectivityWrapper.Instance.OpenUsb();
        }

        public bool OpenUsb(int target)
        {
            return ConnectivityWrapper.Instance.OpenUsb(target);
        }

        public void CloseUsb()
        {
            ConnectivityWrapper.Instance.CloseUsb();
        }

        public void OpenUsbDevice(string deviceInstancePath)
        {
            ConnectivityWrapper.Instance.OpenDevice(deviceInstancePath);
        }

        /// <summary>
        /// Both conditions must hold: the connection service is registered, and the app container
        /// SID below has a loopback exemption. Either missing gives false.
        /// </summary>
        public bool IsUsbDriverInstalled()
        {
            bool result = false;
            if (ServiceController.GetServices().Any(x => x.ServiceName == "ss_conn_service2"))
            {
                using (LoopbackExemption le = new LoopbackExemption())
                {
                    if (le.IsLoopbackExempted("S-1-15-2-2600175893-783355150-721138849-3391371818-2667653740-3893828195-953040500"))
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        public void InstallUsbDriver()
        {
            LogManager.Instance.Write("In");
            CopyAndLaunchUsbDriver();
        }

        /// <summary>
        /// async void: exceptions from package lookup, copy, extraction or process start are not
        /// seen by InstallUsbDriver. The copy replaces any earlier zip, and the installer is
        /// launched without waiting for it to exit.
        /// </summary>
        private async void CopyAndLaunchUsbDriver()
        {
            try
            {
                var storageFolder = await Package.Current.InstalledLocation.GetFolderAsync("DesktopApp");
                var file = await storageFolder.GetFileAsync("ValnoRiaUsbDriver.zip");

                file = await file.CopyAsync(ApplicationData.Current.LocalFolder, "ValnoRiaUsbDriver.zip", NameCollisionOption.ReplaceExisting);

                Compression.ExtractFile(file.Path, ApplicationData.Current.LocalFolder.Path, true);

                Process process = new Process();
                process.StartInfo.WorkingDirectory = ApplicationData.Current.LocalFolder.Path;
                process.StartInfo.FileName = "ValnoRiaUsbDriver.exe";
                process.Start();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

        public string GetOpenedUsbPath()
        {
            return ConnectivityWrapper.Instance.OpenedDeviceUsbPath;
        }

        void Instance_ScreenSaverStatusChanged(object sender, ScreenSaverStatusChangedEventArgs e)
        {
            AuthenticationLocalSettings.IsRunningScreeSaver = e.IsRunningScreenSaver;
        }

        /// <summary>
        /// e is true when the display turns on. Listening follows display state only while locked,
        /// so turning the display on at an unlocked desktop never starts listening.
        /// </summary>
        void DisplayManager_DisplayStateChanged(object sender, bool e)
        {
            try
            {
                AuthenticationLocalSettings.IsDisplayOn = e;
                if (UserSession.IsSessionLocked())
                {
                    if (e)
                    {
                        MultiAuthenticationManager.Instance.StartListen();
                    }
                    else
                    {
                        MultiAuthenticationManager.Instance.StopListen();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                LogManager.Instance.Write("Reason : " + e.Reason);
                switch (e.Reason)
                {
                    case SessionSwitchReason.SessionLock:
                        SetSessionStatus(true);
                        CompanionDeviceServiceCallback.CreateCallback().OnSessionLocked();
                        break;

                    case SessionSwitchReason.SessionUnlock:
                        SetSessionStatus(false);
                        break;

                    // A console disconnect drops the authenticated device without starting or
                    // stopping listening.
                    case SessionSwitchReason.ConsoleDisconnect:
                        if (AuthenticationLocalSettings.AuthenticatedDevice != null)
                        {
                            AuthenticationLocalSettings.AuthenticatedDevice = null;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Before the session ends, the authenticated device is saved as restart data so it can be
        /// restored after the restart. It is then cleared in every case.
        /// </summary>
        void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            try
            {
                LogManager.Instance.Write("SystemEvents_SessionEnding - " + e.Reason.ToString());
                AuthenticatedDeviceInfo deviceInfo = AuthenticationLocalSettings.AuthenticatedDevice;
                if (deviceInfo != null)
                {
                    ApplicationManagement.RegisterApplicationRestart(JsonDataSerializer.Serialize(deviceInfo));
                }
                AuthenticationLocalSettings.AuthenticatedDevice = null;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("SystemEvents_SessionEnding - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on the key most recently recorded as changed, not on args, so a change to any
        /// other key does nothing here.
        /// </summary>
        void Current_DataChanged(ApplicationData sender, object args)
        {
            if (ValnoRiaSettings.DataChangedKey == "AuthenticationStartedTicks")
            {
                LogManager.Instance.Write("AuthenticationStartedTicks");
                AuthenticationLocalSettings.IsRunningScreeSaver = ScreenSaver.Instance.IsRunningScreenSaver();
                // Refreshes the screen saver state right away, because the watcher only reports
                // later changes.
                ScreenSaver.Instance.StartScreenSaverWatcher(30);
            }
            else if (ValnoRiaSettings.DataChangedKey == "AuthenticationPortNumber")
            {
                LogManager.Instance.Write("AuthenticationPortNumber");
                // Port changes open a USB connection only in USB mode; other modes ignore them.
                if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    OpenUsbConnection(ValnoRiaSettings.AuthenticationPortNumber);
                }
            }
            else if (ValnoRiaSettings.DataChangedKey == "NotificationPortNumber")
            {
                LogManager.Instance.Write("NotificationPortNumber");
                if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    OpenUsbConnection(ValnoRiaSettings.NotificationPortNumber);
                }
            }
        }

        /// <summary>
        /// Forwards the whole event args to the app as JSON. Exceptions are logged so they do not
        /// escape the event source.
        /// </summary>
        void Instance_AuthenticationCompleted(AuthenticationManager sender, AuthenticationCompletedEventArgs args)
        {
            try
            {
                CompanionDeviceServiceCallback.CreateCallback().OnSilentAuthenticationCompleted(JsonDataSerializer.Serialize(args));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }
    }
}
