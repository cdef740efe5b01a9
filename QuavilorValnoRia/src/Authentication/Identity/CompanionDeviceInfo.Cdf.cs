using Quavilor.ValnoRia.Connection.Bluetooth;
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Companion Device Info
    /// </summary>
    public sealed partial class CompanionDeviceInfo
    {
        /// <summary>
        /// Cdf Device Id
        /// </summary>
        [IgnoreDataMember]
        public string CdfDeviceId { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public CompanionDeviceInfo()
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deviceId">Device Id</param>
        /// <param name="deviceFriendlyName">Device Name</param>
        /// <param name="configData">Configuration data</param>
        public CompanionDeviceInfo(string deviceId, string deviceFriendlyName, ConfigData configData)
        {
            // The constructor reads configData.Version, so passing a null configData throws.
            this.CdfDeviceId = deviceId;
            this.DeviceFriendlyName = deviceFriendlyName;
            this.Configuration = configData;

            // Version 0 marks the older data format, where the device id string holds the
            // Bluetooth address as a number.
            if (Configuration.Version == 0)
            {
                // Old version : CDF 1.0
                ulong storedBluetoothAddress;
                // When parsing fails the address becomes 0, and the device id is then derived from
                // that zero address.
                ulong.TryParse(deviceId, out storedBluetoothAddress);
                Configuration.BluetoothAddress = storedBluetoothAddress;

                // For the older format DeviceId is rebuilt from the address, while CdfDeviceId
                // keeps the raw id that was passed in.
                DeviceId = BluetoothConnection.GetDeviceIdFromBluetoothAddress(Configuration.BluetoothAddress);
            }
            else
            {
                // New version : CDF 2.0
                DeviceId = deviceId;
            }
        }
    }
}
