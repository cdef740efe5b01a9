using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quavilor.Tests.Notification;
using Quavilor.Tests.Support;
using Xunit;

namespace Quavilor.Tests.Devices
{
    public class PcChecksTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Each check of the PC runs to the Windows call it rests on and stops there: the store app gets the value
        /// the code gives when that call fails (WMI is not implemented by Mono; the Bluetooth and biometric DLLs are
        /// not here), and the failure is in the log.
        /// </summary>
        [Theory]
        [InlineData("GetNetworkAdapterErrorCode", "[RadioController][GetNetworkAdapterErrorCode]", "Exception")]
        [InlineData("GetMACAddressOfPC", "[MessageContainer][InvokeMethod]", "Bthprops.cpl")]
        [InlineData("SetBTDiscovery", "[MessageContainer][InvokeMethod]", "Bthprops.cpl")]
        [InlineData("IsFingerPrintRegistered", "[MessageContainer][InvokeMethod]", "WinBio.dll")]
        public async Task PcCheck_RunsToItsWindowsCall(string methodName, string logSource, string logText)
        {
            using (var log = new LogTail())
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                switch (methodName)
                {
                    case "GetNetworkAdapterErrorCode":
                        Assert.Equal(-1, storeApp.Call<int>(methodName, "Wi-Fi")); // DeviceManagerErrorCode.None
                        break;
                    case "GetMACAddressOfPC":
                        Assert.Equal(0UL, storeApp.Call<ulong>(methodName));
                        break;
                    case "SetBTDiscovery":
                        Assert.False(storeApp.Call<bool>(methodName, true));
                        break;
                    default:
                        Assert.False(storeApp.Call<bool>(methodName));
                        break;
                }
                Assert.NotNull(await log.WaitForLine(2000, logSource, logText));
            }
        }

        /// <summary>The installed driver's version is read from its uninstall entry in the machine's registry (Mono's, here).</summary>
        [Fact]
        public async Task FlowDriverVersion_IsReadFromTheDriversUninstallEntry()
        {
            var entries = new[] { UninstallKey + @"\Other Program", UninstallKey + @"\QuavilorFlowDriver-" + Guid.NewGuid().ToString("N") };
            using (var storeApp = await StoreApp.ConnectAsync())
            {
                try
                {
                    using (var other = Registry.LocalMachine.CreateSubKey(entries[0]))
                    {
                        other.SetValue("DisplayName", "Other Program");
                        other.SetValue("DisplayVersion", "9.9");
                    }
                    Assert.Null(storeApp.Call<string>("GetFlowDriverVersion"));

                    using (var driver = Registry.LocalMachine.CreateSubKey(entries[1]))
                    {
                        driver.SetValue("DisplayName", "Quavilor Flow Driver (x64)");
                        driver.SetValue("DisplayVersion", "2.3.4");
                    }
                    Assert.Equal("2.3.4", storeApp.Call<string>("GetFlowDriverVersion"));
                }
                finally
                {
                    foreach (var entry in entries) Registry.LocalMachine.DeleteSubKeyTree(entry, false);
                }
            }
        }

        /// <summary>The driver's installer is started silently into the program files folder; one that cannot be started gives false.</summary>
        [Fact]
        public async Task InstallDriver_StartsTheInstallerSilently_FalseWhenItCannotStart()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quavilor-driver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var installer = Path.Combine(folder, "driver-setup.sh");
                var arguments = Path.Combine(folder, "arguments.txt");
                File.WriteAllText(installer, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + arguments + "'\n");
                using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x '" + installer + "'") { UseShellExecute = false }))
                {
                    Assert.True(chmod.WaitForExit(5000));
                }

                using (var storeApp = await StoreApp.ConnectAsync())
                {
                    Assert.True(storeApp.Call<bool>("InstallDriver", installer));
                    Assert.True(await PhoneSession.Until(() => File.Exists(arguments) && new FileInfo(arguments).Length > 0));
                    // Mono splits the command line as a shell does: the Windows path's backslashes are escapes there.
                    var lines = File.ReadAllLines(arguments);
                    Assert.Equal("/S", lines[0]);
                    Assert.StartsWith("/D=", lines[1]);
                    Assert.EndsWith("QuavilorValnoRia Driver", string.Join(" ", lines));

                    Assert.False(storeApp.Call<bool>("InstallDriver", Path.Combine(folder, "missing-setup.exe")));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
