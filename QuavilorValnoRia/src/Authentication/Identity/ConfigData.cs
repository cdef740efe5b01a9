using Quavilor.ValnoRia.Authentication.Identity;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Windows.Storage.Streams;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Data for Configuration
    /// </summary>
    [DataContract]
    public sealed partial class ConfigData
    {
        /// <summary>
        /// AuthInfo
        /// </summary>
        [DataMember]
        public byte[] AuthInfo { get; set; }

        /// <summary>
        /// Authentication Key
        /// </summary>
        [DataMember]
        public byte[] AuthKey { get; set; }

        /// <summary>
        /// IsQuavilorPass
        /// </summary>
        [DataMember]
        public bool IsQuavilorPass { get; set; }

        /// <summary>
        /// SmartViewPartner Type
        /// </summary>
        [DataMember]
        public Protocol.DeviceKind DeviceTypeV2 { get; set; }

        /// <summary>
        /// QuavilorPassType
        /// </summary>
        [DataMember]
        public QuavilorPassType QuavilorPassType { get; set; }

        /// <summary>
        /// BluetoothAdress
        /// </summary>
        [DataMember]
        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigData()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="authInfo">AuthInfo</param>
        /// <param name="authKey">Authentication Key</param>
        /// <param name="deviceType">Device Type</param>
        /// <param name="bluetoothAddress">Bluetooth Address</param>
        public ConfigData([ReadOnlyArray()] byte[] authInfo, [ReadOnlyArray()] byte[] authKey, QuavilorPassType quavilorPassType, Protocol.DeviceKind deviceType, ulong bluetoothAddress, int version)
        {
            // The arrays are kept by reference, so later changes the caller makes to them show
            // through here.
            AuthInfo = authInfo;
            AuthKey = authKey;
            this.QuavilorPassType = quavilorPassType;
            DeviceTypeV2 = deviceType;
            BluetoothAddress = bluetoothAddress;
            this.Version = version;
            // This form is used for in-app devices, whose auth key is kept under DPAPI.
            IsDpapiData = IsAppAuthentication = true;
        }

        /// <summary>
        /// Converts Xml String
        /// </summary>
        /// <returns>Xml String</returns>
        public string ToXmlString()
        {
            string result = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                var xmlSerializer = new XmlSerializer(typeof(ConfigData));
                xmlSerializer.Serialize(stream, this);
                // Rewind so the reader starts at the written XML rather than at the end of the
                // stream.
                stream.Position = 0;
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = reader.ReadToEnd();
                }
            }

            return result;
        }

        /// <summary>
        /// Converts Bytes
        /// </summary>
        /// <returns>Bytes</returns>
        public byte[] ToBytes()
        {
            var configString = ToXmlString();
            return Encoding.UTF8.GetBytes(configString);
        }

        /// <summary>
        /// Converts Buffer
        /// </summary>
        /// <returns>Buffer</returns>
        public IBuffer AsBuffer()
        {
            IBuffer retVal = null;
            var bytes = ToBytes();
            if (bytes != null)
            {
                // The buffer holds the same UTF-8 XML bytes that the byte[] constructor reads
                // back.
                retVal = bytes.AsBuffer();
            }

            return retVal;
        }
    }
}
