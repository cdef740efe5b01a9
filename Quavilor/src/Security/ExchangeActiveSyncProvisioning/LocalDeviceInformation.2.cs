using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Quavilor.Security.ExchangeActiveSyncProvisioning
{
    /// <summary>
    /// Provide information about the device that is running the application.
    /// </summary>
    public class LocalDeviceInformation
    {
        /// <summary>
        /// Gets the user-friendly name of the local device.
        /// </summary>
        /// <returns>The user-friendly name of the local device.</returns>
        public static string GetLocalDeviceName()
        {
            string localDeviceName = string.Empty;
            // Uses the first host name containing ".local". The match is ordinal and
            // case-sensitive, so a name with ".LOCAL" is skipped and the fallback below is used.
            var hostName = Windows.Networking.Connectivity.NetworkInformation.GetHostNames().FirstOrDefault(x => x.DisplayName.Contains(".local"));
            if (hostName != null)
            {
                // Replace removes every ".local", not only a trailing one, and ToUpper follows the
                // current culture: "desk-01.local" becomes "DESK-01".
                localDeviceName = hostName.DisplayName.Replace(".local", "").ToUpper();
            }
            // Also reached when stripping leaves nothing, as for a display name that is exactly
            // ".local".
            if (string.IsNullOrEmpty(localDeviceName))
            {
                // The friendly name is returned as the platform gives it, without upper-casing, so
                // the casing depends on which source answered.
                var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
                if (!string.IsNullOrEmpty(deviceInformation.FriendlyName))
                {
                    localDeviceName = deviceInformation.FriendlyName;
                }
            }
            // Returns an empty string, never null, when neither source has a name.
            return localDeviceName;
        }

        /// <summary>
        /// Gets the manufacturer name of the local device.
        /// </summary>
        /// <returns>The manufacturer name of the local device.</returns>
        public static string GetLocalDeviceManufacturer()
        {
            string localDeviceManufacturer = string.Empty;
            // Each getter builds its own device information object per call. The result is never
            // null, only empty when the platform reports nothing.
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.SystemManufacturer))
            {
                localDeviceManufacturer = deviceInformation.SystemManufacturer;
            }
            return localDeviceManufacturer;
        }

        /// <summary>
        /// Gets the product name of the local device.
        /// </summary>
        /// <returns>The product name of the local device.</returns>
        public static string GetLocalDeviceProductName()
        {
            string localDeviceProductName = string.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.SystemProductName))
            {
                localDeviceProductName = deviceInformation.SystemProductName;
            }
            return localDeviceProductName;
        }

        /// <summary>
        /// Gets the operation system of the local device.
        /// </summary>
        /// <returns>The operation system of the local device.</returns>
        public static string GetLocalDeviceOS()
        {
            string localDeviceOS = string.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.OperatingSystem))
            {
                localDeviceOS = deviceInformation.OperatingSystem;
            }
            return localDeviceOS;
        }

        /// <summary>
        /// Gets the firmware version of the local device.
        /// </summary>
        /// <returns>The firmware version of the local device.</returns>
        public static string GetLocalDeviceFirmwareVersion()
        {
            string localDeviceFirmwareVersion = string.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.SystemFirmwareVersion))
            {
                localDeviceFirmwareVersion = deviceInformation.SystemFirmwareVersion;
            }
            return localDeviceFirmwareVersion;
        }

        /// <summary>
        /// Gets the hardware version of the local device.
        /// </summary>
        /// <returns>The hardware version of the local device.</returns>
        public static string GetLocalDeviceHardwareVersion()
        {
            string localDeviceHardwareVersion = string.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.SystemHardwareVersion))
            {
                localDeviceHardwareVersion = deviceInformation.SystemHardwareVersion;
            }
            return localDeviceHardwareVersion;
        }

        /// <summary>
        /// Gets the SKU code of the local device.
        /// </summary>
        /// <returns>The SKU code of the local device.</returns>
        public static string GetLocalDeviceSku()
        {
            string localDeviceSku = string.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            if (!string.IsNullOrEmpty(deviceInformation.SystemSku))
            {
                localDeviceSku = deviceInformation.SystemSku;
            }
            return localDeviceSku;
        }

        /// <summary>
        /// Gets a unique identifier for this software installation on the device.
        /// </summary>
        /// <returns>A unique identifier for this software installation on the device.</returns>
        public static Guid GetLocalDeviceId()
        {
            Guid localDeviceId = Guid.Empty;
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            // Guid.Empty means no identifier was reported, so callers must test for it rather than
            // expect an exception.
            if (deviceInformation.Id != Guid.Empty)
            {
                localDeviceId = deviceInformation.Id;
            }
            return localDeviceId;
        }
    }
}
