/*
 * Unpacks a firewall-checker program that ships inside the app package and runs it, and answers
 * whether a named firewall rule allows the app. CheckFirewall hands off to
 * CopyAndLaunchFirewallChecker, which moves the file through the package's DesktopApp folder, then
 * the app's local data folder, then extraction. The extracted program is started only if its
 * signing-certificate thumbprint matches a fixed value. CheckFirewall does not wait for any of
 * this, and no result or error reaches its caller. The other members pass straight through to
 * Firewall and BluetoothConnection.
 */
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
        public bool IsFirewallAllowed(string packageName)
        {
            const string sid = "?ms-resource://QUAVILORELECTRONICSCoLtd.QuavilorFlux/Resources/DisplayName";
            // The rule name is the package name with the fixed suffix appended, and the Firewall
            // result is returned unchanged.
            var isAllowed = Firewall.RuleIsEnabledAndAllowedAllProfile(packageName + sid);
            return isAllowed;
        }

        public void CheckFirewall()
        {
            LogManager.Instance.Write("In");

            // CopyAndLaunchFirewallChecker is async void, so this call returns at its first await
            // and its exceptions never come back here.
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
            // Any copy left by an earlier run is overwritten; despite its name, exeFile holds the
            // copied zip, not the program.
            var exeFile = await zipFile.CopyAsync(ApplicationData.Current.LocalFolder, zipFileName, NameCollisionOption.ReplaceExisting);

            // The program is extracted next to the zip in LocalFolder, which is where filePath
            // below expects to find it.
            Compression.ExtractFile(exeFile.Path, ApplicationData.Current.LocalFolder.Path, true);

            var filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, extractFileName);
            // CreateFromSignedFile reads the signer certificate of the extracted program and
            // throws if the file carries no signature.
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            // GetCertHashString yields upper-case hex and the comparison is exact, so the constant
            // must stay upper-case; on a mismatch nothing is launched and nothing is reported.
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
                // The process is started and left running; its exit and exit code are never
                // observed.
                p.Start();
            }
        }

        public async void UnpairBleDevice(string bluetoothDeviceId)
        {
            // The method is async void, so callers cannot await the unpairing or see whether it
            // failed.
            await BluetoothConnection.UnpairBleDeviceAsync(bluetoothDeviceId);
        }
    }
}
