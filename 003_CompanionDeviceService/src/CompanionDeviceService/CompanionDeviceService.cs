#region Using Directives
using CompanionDeviceTask.CompanionDeviceService;
using Microsoft.Win32;
using Quavilor;
using Quavilor.ApplicationModel.AppService;
using Quavilor.Foundation.Diagnostics;
using System;
using Quavilor.Network;
using Quavilor.ValnoRia;
using Quavilor.ValnoRia.Connection.Usb;
using Quavilor.Security;
using Quavilor.Storage;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Windows.ApplicationModel;
using Windows.Storage;
using Quavilor.ValnoRia.Authentication.Identity;
using Quavilor.ValnoRia.Connection.Bluetooth;
#endregion

namespace CompanionDeviceService
{
    public partial class CompanionDeviceService : ICompanionDeviceService
    {
        private static CompanionDeviceService _instance;
        public static CompanionDeviceService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CompanionDeviceService();
                }

                return _instance;
            }
        }

        public void StartService()
        {
            LogManager.Instance.Write("In");

            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            var localSettings = ApplicationData.Current;
            localSettings.DataChanged += Current_DataChanged;
        }        

        public void OpenUsbConnection(int port)
        {
            LogManager.Instance.Write($"port : {port}");

            var connInfo = new ConnectivityInfo(CONN_TYPE.CONN_TYPE_USB, CONN_PROTO.CONN_PROTO_HTTP, port);
            ConnectivityWrapper.Instance.OpenConnection(ref connInfo);
        }

        public void CloseUsbConnection(int port)
        {
            LogManager.Instance.Write($"port : {port}");

            ConnectivityWrapper.Instance.CloseConnection(port);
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

        public string GetOpenedUsbPath()
        {
            return ConnectivityWrapper.Instance.OpenedDeviceUsbPath;
        }

        public bool IsUsbDriverInstalled()
        {
            var isInstalled = false;

            var existsService = ServiceController.GetServices().Any(x => x.ServiceName == "ss_conn_service2");
            if (existsService)
            {
                // http://stackoverflow.com/questions/43506410/window-store-desktop-bridge-firewall-exception-for-service-process
                using (var firewall = new LoopbackExemption())
                {
                    const string appId = "S-1-15-2-2600175893-783355150-721138849-3391371818-2667653740-3893828195-953040500";
                    var isLoopbackExempedt = firewall.IsLoopbackExempted(appId);
                    if (isLoopbackExempedt)
                    {
                        isInstalled = true;
                    }
                }
            }

            return isInstalled;
        }

        public void InstallUsbDriver()
        {
            LogManager.Instance.Write("In");

            CopyAndLaunchUsbDriver();
        }

        private async void CopyAndLaunchUsbDriver()
        {
            const string zipFileName = "ValnoRiaUsbDriver.zip";
            const string extractFileName = "ValnoRiaUsbDriver.exe";
            // 설치 파일 인증서의 지문 (Thumbprint)
            const string certSignature = "5E17729B7EE1F4EF0D2248D9EC76C84F70557804";

            var installedLocation = Package.Current.InstalledLocation;
            var desktopAppFolder = await installedLocation.GetFolderAsync("DesktopApp");
            var zipFile = await desktopAppFolder.GetFileAsync(zipFileName);
            var exeFile = await zipFile.CopyAsync(ApplicationData.Current.LocalFolder, zipFileName, NameCollisionOption.ReplaceExisting);

            Compression.ExtractFile(exeFile.Path, ApplicationData.Current.LocalFolder.Path, true);

            var filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, extractFileName);
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            if (cert.GetCertHashString() == certSignature)
            {
                var p = new Process
                {
                    StartInfo =
                    {
                        WorkingDirectory = ApplicationData.Current.LocalFolder.Path,
                        FileName = extractFileName
                    }
                };
                p.Start();
            }
        }

        public bool IsFirewallAllowed(string packageName)
        {
            const string sid = "?ms-resource://QUAVILORELECTRONICSCoLtd.QuavilorFlux/Resources/DisplayName";
            var isAllowed = Firewall.RuleIsEnabledAndAllowedAllProfile(packageName + sid);
            return isAllowed;
        }

        public void CheckFirewall()
        {
            LogManager.Instance.Write("In");

            CopyAndLaunchFirewallChecker();
        }

        private async void CopyAndLaunchFirewallChecker()
        {
            const string zipFileName = "ValnoRiaFirewallChecker.zip";
            const string extractFileName = "ValnoRiaFirewallChecker.exe";
            // 설치 파일 인증서의 지문 (Thumbprint)
            const string certSignature = "5E17729B7EE1F4EF0D2248D9EC76C84F70557804";

            var installedLocation = Package.Current.InstalledLocation;
            var desktopAppFolder = await installedLocation.GetFolderAsync("DesktopApp");
            var zipFile = await desktopAppFolder.GetFileAsync(zipFileName);
            var exeFile = await zipFile.CopyAsync(ApplicationData.Current.LocalFolder, zipFileName, NameCollisionOption.ReplaceExisting);

            Compression.ExtractFile(exeFile.Path, ApplicationData.Current.LocalFolder.Path, true);

            var filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, extractFileName);
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            if (cert.GetCertHashString() == certSignature)
            {
                var p = new Process
                {
                    StartInfo =
                    {
                        WorkingDirectory = ApplicationData.Current.LocalFolder.Path,
                        FileName = extractFileName
                    }
                };
                p.Start();
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                LogManager.Instance.Write($"Reason : {e.Reason}");
                switch (e.Reason)
                {
                    case SessionSwitchReason.SessionLock:
                        {
                            // Clear the authenticated device
                            AuthenticationLocalSettings.AuthenticatedDevice = null;

                            var callback = CompanionDeviceServiceCallback.CreateCallback();
                            // Remote call
                            callback.OnSessionLocked();
                        }
                        break;

                    case SessionSwitchReason.ConsoleDisconnect:
                        // Clear the authenticated device
                        AuthenticationLocalSettings.AuthenticatedDevice = null;
                        break;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
            }
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Clear the authenticated device
	        AuthenticationLocalSettings.AuthenticatedDevice = null;
        }

        private void Current_DataChanged(ApplicationData sender, object args)
        {
            if (ValnoRiaSettings.DataChangedKey == nameof(ValnoRiaSettings.AuthenticationPortNumber))
            {
                LogManager.Instance.Write(nameof(ValnoRiaSettings.AuthenticationPortNumber));

                if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    // Initialize a USB port for listening
                    OpenUsbConnection(ValnoRiaSettings.AuthenticationPortNumber);
                }
            }
            else if (ValnoRiaSettings.DataChangedKey == nameof(ValnoRiaSettings.NotificationPortNumber))
            {
                LogManager.Instance.Write(nameof(ValnoRiaSettings.NotificationPortNumber));

                if (ValnoRiaSettings.ValnoRiaConnectionType == ValnoRiaConnectionType.Usb)
                {
                    // Initialize a USB port for listening
                    OpenUsbConnection(ValnoRiaSettings.NotificationPortNumber);
                }
            }
        }

        public async void UnpairBleDevice(string bluetoothDeviceId)
        {
            await BluetoothConnection.UnpairBleDeviceAsync(bluetoothDeviceId);
        }
    }

    public class CompanionDeviceServiceCallback : ICompanionDeviceServiceCallback
    {
        public static CompanionDeviceServiceCallback CreateCallback()
        {
            return new CompanionDeviceServiceCallback();
        }

        public void OnSessionLocked()
        {
            var channel = AppCommunication.CurrentChannel;
            channel?.RunMethod<object>(null, nameof(OnSessionLocked));
        }
    }

    public interface ICompanionDeviceServiceCallback
    {
        void OnSessionLocked();
    }
}
