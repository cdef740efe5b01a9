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
    [DataContract]
    public sealed class ConfigData
    {
        /// <summary>
        /// Authentication Information
        /// </summary>
        [DataMember]
        public byte[] AuthInfo { get; set; }

        /// <summary>
        /// Authentication Key
        /// </summary>
        [DataMember]
        public byte[] AuthKey { get; set; }

        /// <summary>
        /// Is Quavilor Pass?
        /// </summary>
        [DataMember]
        public bool IsQuavilorPass { get; set; }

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
        /// QuavilorPass Type
        /// </summary>
        [DataMember]
        public QuavilorPassType QuavilorPassType { get; set; }

        /// <summary>
        /// Is Authentication from app?
        /// </summary>
        [DataMember]
        public bool IsAppAuthentication { get; set; }

        /// <summary>
        /// Bluetooth Addresst
        /// </summary>
        [DataMember]
        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// Data version
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ConfigData()
        {
        }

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

            // Not every field is copied: QuavilorPassType and IsAppAuthentication keep their
            // default values after this constructor.
            if (obj != null)
            {
                // The arrays are assigned by reference, so the new object shares them with the
                // deserialized one.
                this.AuthInfo = obj.AuthInfo;
                this.AuthKey = obj.AuthKey;
                this.DeviceType = obj.DeviceType;
                this.IsDpapiData = obj.IsDpapiData;
                this.IsUserTpmData = obj.IsUserTpmData;
                this.BluetoothAddress = obj.BluetoothAddress;
                this.Version = obj.Version;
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

        /// <summary>
        /// Convert to Xml string
        /// </summary>
        /// <returns>Xml string</returns>
        public string ToXmlString()
        {
            string xmlData = string.Empty;

            // Serialize
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConfigData));
                xmlSerializer.Serialize(memoryStream, this);
                // The stream is rewound so the reader starts at the beginning of the XML that was
                // just written.
                memoryStream.Position = 0;

                using (var reader = new StreamReader(memoryStream))
                {
                    xmlData = reader.ReadToEnd();
                }
            }

            return xmlData;
        }

        /// <summary>
        /// Convert config class to byte[]
        /// </summary>
        /// <returns>Byte array</returns>
        public byte[] ToBytes()
        {
            string xmlString = this.ToXmlString();

            // UTF-8 matches the encoding that the byte-array constructor decodes with, so the two
            // round-trip.
            return Encoding.UTF8.GetBytes(xmlString);
        }

        /// <summary>
        /// As buffer reference
        /// </summary>
        /// <returns>Windows Buffer</returns>
        public IBuffer AsBuffer()
        {
            IBuffer buffer = null;

            byte[] data = this.ToBytes();

            // ToBytes never returns null, so in practice this always wraps the bytes as a buffer.
            if (data != null)
            {
                buffer = data.AsBuffer();
            }

            return buffer;
        }
    }
    #endregion
}
