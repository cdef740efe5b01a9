using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Authentication data to store
    /// Device Key and Auth Key will be stored on the PC, crypted.
    /// </summary>
    #region Crypted Data
    public sealed partial class ConfigData
    {
        /// <summary>
        /// Device Type
        /// </summary>
        [DataMember]
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Is Dpapi Data?
        /// </summary>
        [DataMember]
        public bool IsDpapiData { get; set; }

        /// <summary>
        /// Is User Tpm Data?
        /// </summary>
        [DataMember]
        public bool IsUserTpmData { get; set; }

        /// <summary>
        /// Is Authentication from app?
        /// </summary>
        [DataMember]
        public bool IsAppAuthentication { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Config data from xml string</param>
        public ConfigData([ReadOnlyArray()] byte[] data)
        {
            // The bytes must be UTF-8 XML in the form ToBytes writes; invalid XML makes the
            // deserializer throw.
            string stringData = Encoding.UTF8.GetString(data);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConfigData));

            ConfigData obj = null;

            // Deserialize
            using (var reader = new StringReader(stringData))
            {
                obj = xmlSerializer.Deserialize(reader) as ConfigData;
            }

            // Every field of the deserialized object is copied to this one.
            if (obj != null)
            {
                // The arrays are assigned by reference, so the new object shares them with the
                // deserialized one.
                this.AuthInfo = obj.AuthInfo;
                this.AuthKey = obj.AuthKey;
                this.DeviceType = obj.DeviceType;
                this.DeviceTypeV2 = obj.DeviceTypeV2;
                this.IsDpapiData = obj.IsDpapiData;
                this.IsUserTpmData = obj.IsUserTpmData;
                this.BluetoothAddress = obj.BluetoothAddress;
                this.Version = obj.Version;
                this.QuavilorPassType = obj.QuavilorPassType;
                this.IsAppAuthentication = obj.IsAppAuthentication;
                this.IsQuavilorPass = obj.IsQuavilorPass;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="authInfo">Authentication Information</param>
        /// <param name="authKey">Authentication Key</param>
        /// <param name="quavilorPassType">Quavilor Pass Type</param>
        /// <param name="deviceType">Device Type</param>
        /// <param name="isDpapiData">Is Dpapi Data?</param>
        /// <param name="isAppAuthentication">Is Authentication from app?</param>
        /// <param name="bluetoothAddress">Bluetoth Address</param>
        /// <param name="version">Data version</param>
        public ConfigData([ReadOnlyArray()] byte[] authInfo, [ReadOnlyArray()] byte[] authKey, QuavilorPassType quavilorPassType, DeviceType deviceType, bool isDpapiData, bool isAppAuthentication, ulong bluetoothAddress, int version)
        {
            // The arrays passed in are stored as they are, not copied, so later changes by the
            // caller show through here.
            this.AuthInfo = authInfo;
            this.AuthKey = authKey;
            this.QuavilorPassType = quavilorPassType;
            this.DeviceType = deviceType;
            this.IsDpapiData = isDpapiData;
            this.IsAppAuthentication = isAppAuthentication;
            this.BluetoothAddress = bluetoothAddress;
            // Version decides how CompanionDeviceInfo reads the device id; 0 means the older
            // Bluetooth-address format.
            this.Version = version;
        }
    }
    #endregion
}
