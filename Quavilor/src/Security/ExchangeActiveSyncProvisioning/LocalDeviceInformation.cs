/*
 * Reads descriptive details of the local device, mostly from the Exchange ActiveSync client device
 * information, and returns them as strings or a Guid. Each getter creates its own
 * EasClientDeviceInformation and substitutes an empty value when a property is missing, so callers
 * get an empty string or Guid.Empty rather than null. Only the device name looks elsewhere first,
 * trying the network host names before falling back to the friendly name.
 */
using System;
using System.Linq;
using Windows.Networking.Connectivity;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace Quavilor.Security.ExchangeActiveSyncProvisioning
{
    public class LocalDeviceInformation
    {
        public static String GetLocalDeviceName()
        {
            string result = string.Empty;

            // Takes the first host name whose display name contains ".local"; Replace removes
            // every occurrence and ToUpper normalizes case, so "desk-01.local" becomes "DESK-01".
            Windows.Networking.HostName searchHostname = NetworkInformation.GetHostNames().FirstOrDefault(x => x.DisplayName.Contains(".local"));
            if (searchHostname != null)
                result = searchHostname.DisplayName.Replace(".local", "").ToUpper();

            // Runs when no such host name exists or stripping left nothing, as for a host named
            // just ".local"; if FriendlyName is also empty the result stays an empty string.
            if (string.IsNullOrEmpty(result))
            {
                EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
                if (!String.IsNullOrEmpty(deviceInfo.FriendlyName))
                    result = deviceInfo.FriendlyName;
            }

            return result;
        }

        //GetLocalDeviceManufacturer
        public static String GetLocalDeviceManufacturer()
        {
            string result = string.Empty;

            // A fresh EasClientDeviceInformation is built on every call, so nothing is cached
            // between the getters.
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.SystemManufacturer))
                result = deviceInfo.SystemManufacturer;

            return result;
        }

        //GetLocalDeviceProductName
        public static String GetLocalDeviceProductName()
        {
            string result = string.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.SystemProductName))
                result = deviceInfo.SystemProductName;

            return result;
        }

        //GetLocalDeviceOS
        public static String GetLocalDeviceOS()
        {
            string result = string.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.OperatingSystem))
                result = deviceInfo.OperatingSystem;

            return result;
        }

        //GetLocalDeviceFirmwareVersion
        public static String GetLocalDeviceFirmwareVersion()
        {
            string result = string.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.SystemFirmwareVersion))
                result = deviceInfo.SystemFirmwareVersion;

            return result;
        }

        //GetLocalDeviceHardwareVersion
        public static String GetLocalDeviceHardwareVersion()
        {
            string result = string.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.SystemHardwareVersion))
                result = deviceInfo.SystemHardwareVersion;

            return result;
        }

        //GetLocalDeviceSku
        public static String GetLocalDeviceSku()
        {
            string result = string.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            if (!String.IsNullOrEmpty(deviceInfo.SystemSku))
                result = deviceInfo.SystemSku;

            return result;
        }

        //GetLocalDeviceId
        public static Guid GetLocalDeviceId()
        {
            Guid result = Guid.Empty;

            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            // An unset Id comes back as Guid.Empty, so callers should treat that value as meaning
            // no identifier is available.
            if(deviceInfo.Id!= Guid.Empty)
                result = deviceInfo.Id;

            return result;
        }
    }
}
