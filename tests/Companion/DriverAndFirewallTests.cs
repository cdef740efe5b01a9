using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Windows.Storage;
using Xunit;

namespace Quavilor.Tests.Companion
{
    public class DriverAndFirewallTests
    {
        [Fact]
        public async Task InstallUsbDriver_CopiesThePackageZip_Unzips_LaunchesTheInstaller()
        {
            string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopApp");
            string local = ApplicationData.Current.LocalFolder.Path;
            string installer = Path.Combine(local, "ValnoRiaUsbDriver.exe");
            string marker = Path.Combine(local, "installer-ran.txt");
            string currentDirectory = Environment.CurrentDirectory;
            Directory.CreateDirectory(installed);
            try
            {
                // The package's zip holds the installer: here a script that leaves a mark where it runs.
                string content = Path.Combine(Path.GetTempPath(), "quavilor-driver-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(content);
                File.WriteAllText(Path.Combine(content, "ValnoRiaUsbDriver.exe"), "#!/bin/sh\necho installed > installer-ran.txt\n");
                Assembly.Load("System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
                    .GetType("System.IO.Compression.ZipFile").GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) })
                    .Invoke(null, new object[] { content, Path.Combine(installed, "ValnoRiaUsbDriver.zip") });
                Directory.Delete(content, true);
                // What Windows needs not: the unzipped file must be executable (unzipping over an executable file
                // keeps its mode), and Mono finds a program started by shell in the current directory only, where
                // Windows looks in the working directory that the code gives.
                File.WriteAllText(installer, string.Empty);
                Process.Start(new ProcessStartInfo("chmod", "+x \"" + installer + "\"") { UseShellExecute = false }).WaitForExit();
                Environment.CurrentDirectory = local;

                using (var storeApp = await StoreApp.ConnectAsync())
                {
                    storeApp.Call("InstallUsbDriver");

                    Assert.True(await PhoneSession.Until(() => File.Exists(marker)));
                    Assert.True(File.Exists(Path.Combine(local, "ValnoRiaUsbDriver.zip")));
                }
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
                Directory.Delete(installed, true);
                foreach (var file in new[] { "ValnoRiaUsbDriver.zip", "ValnoRiaUsbDriver.exe", "installer-ran.txt" })
                {
                    File.Delete(Path.Combine(local, file));
                }
            }
        }

        /// <summary>
        /// The driver check asks the service control manager and the firewall check asks the firewall's COM policy:
        /// neither is here, so the one answers false and the other keeps its rule that a failed query allows.
        /// </summary>
        [Fact]
        public async Task IsUsbDriverInstalled_AndIsFirewallAllowed_EndInTheWindowsQueries()
        {
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                Assert.False(storeApp.Call<bool>("IsUsbDriverInstalled"));
                Assert.Contains("System.ServiceProcess.ServiceController.GetServices", log.Text);

                Assert.True(storeApp.Call<bool>("IsFirewallAllowed", "Quavilor.TestPackage"));
                Assert.Contains("Name : Quavilor.TestPackage?ms-resource://", log.Text);
                Assert.Contains("Unmanaged activation is not supported", log.Text); // the COM policy HNetCfg.FwPolicy2
            }
        }
    }
}
