/*
 * Describes one companion device for data-contract serialization: its ID, nickname, USB ID,
 * configuration and display and clipboard settings, with RemoteAddress kept out of the contract.
 * The constructor reconciles the ID with the configuration. For version 0 configurations, the
 * stored DeviceId is derived from the Bluetooth address rather than taken as given.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Windows.Foundation;
using Windows.Storage.Streams;


namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Companion device information.
    /// </summary>
    [DataContract]
    public sealed partial class CompanionDeviceInfo
    {
        /// <summary>
        /// Device Identifier.
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>
        /// Nickname of the device.
        /// </summary>
        [DataMember]
        public string DeviceFriendlyName { get; set; }

        /// <summary>
        /// Configuration
        /// </summary>
        [DataMember]
        public ConfigData Configuration { get; set; }
        
        /// <summary>
        /// Connection remote address
        /// </summary>
        [IgnoreDataMember]
        public string RemoteAddress { get; set; }

        /// <summary>
        /// USB Identifier
        /// </summary>
        [DataMember]
        public string UsbId { get; set; }

        /// <summary>
        /// Settings
        /// </summary>
        [DataMember]
        public CompanionDeviceSettings Settings { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="deviceId">Device Identifier.</param>
        /// <param name="deviceFriendlyName">Nickname of the device.</param>
        public CompanionDeviceInfo(string deviceId, string deviceFriendlyName, ConfigData configData, string usbId)
        {
            // Settings always start from the defaults in CompanionDeviceSettings, because the
            // constructor takes no settings from the caller.
            Settings = new CompanionDeviceSettings();
            DeviceFriendlyName = deviceFriendlyName;
            Configuration = configData;
            UsbId = usbId;
            // configData must not be null, since its Version is read here. Version 0 means
            // deviceId holds the Bluetooth address as a decimal number.
            if (Configuration.Version == 0)
            {
                ulong bluetoothAddress;
                // If parsing fails, as for a non-numeric string, bluetoothAddress is 0. A string
                // "123456" yields 123456. Either value overwrites the address already in
                // configData.
                ulong.TryParse(deviceId, out bluetoothAddress);
                Configuration.BluetoothAddress = bluetoothAddress;
                DeviceId = Quavilor.ValnoRia.Connection.Bluetooth.BluetoothConnection.GetDeviceIdFromBluetoothAddress(Configuration.BluetoothAddress);
            }
            else
            {
                DeviceId = deviceId; 
            }
        }
    }
}
