// Stand-in for the Windows Runtime namespace Windows.Security.ExchangeActiveSyncProvisioning (the machine's description, read from the system).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    /// <summary>Describes this machine: its name, and its maker and model from the firmware tables where they can be read.</summary>
    public sealed class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            FriendlyName = Environment.MachineName;
            OperatingSystem = Environment.OSVersion.Platform == PlatformID.Win32NT ? "WINDOWS" : Environment.OSVersion.Platform.ToString().ToUpperInvariant();
            SystemManufacturer = Dmi("sys_vendor");
            SystemProductName = Dmi("product_name");
            SystemFirmwareVersion = Dmi("bios_version");
            SystemHardwareVersion = Dmi("product_version");
            SystemSku = Dmi("product_sku");
            using (var md5 = MD5.Create()) Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("device:" + Environment.MachineName)));
        }

        private static string Dmi(string name)
        {
            try
            {
                // Read only from Linux sysfs, so on Windows these stay empty; Windows fills them
                // from firmware.
                var path = Path.Combine("/sys/class/dmi/id", name);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public Guid Id { get; }

        public string FriendlyName { get; }

        public string OperatingSystem { get; }

        public string SystemManufacturer { get; }

        public string SystemProductName { get; }

        public string SystemFirmwareVersion { get; }

        public string SystemHardwareVersion { get; }

        public string SystemSku { get; }
    }
}
