/*
 * Defines the discovery message sent over UDP, with fixed protocol, port and device-type values,
 * and converts it to and from encrypted bytes. ToEncryptedBytes writes the fields as JSON, encodes
 * it as UTF-8 and encrypts it with AES in CBC mode with PKCS padding. Create reverses those steps
 * and deserializes through the data-contract names. Encrypt and Decrypt derive the same key from
 * CreateKey on every call, so bytes produced here can be read back by any peer using the same
 * derivation.
 */
using System;
using System.Runtime.Serialization;
using Quavilor.Foundation.Diagnostics;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Streams;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Quavilor.Data.Json;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Quavilor.ValnoRia.Connection.Udp
{
    /// <summary>
    /// The DataMember names must match the keys ToJson writes, because Create deserializes by these
    /// names.
    /// </summary>
    [DataContract]
    public class UdpAdvertisingMessage
    {
        [DataMember(Name = "requestType")]
        public int RequestType { get; set; }

        [DataMember(Name = "protocolName")]
        public string ProtocolName { get; set; }

        [DataMember(Name = "deviceID")]
        public string DeviceId { get; set; }

        [DataMember(Name = "deviceIDToFind")]
        public string DeviceIdToFind { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "deviceIP")]
        public string DeviceIp { get; set; }

        [DataMember(Name = "portNumber")]
        public int PortNumber { get; set; }

        [DataMember(Name = "notiPortNumber")]
        public int NotificationPortNumber { get; set; }

        [DataMember(Name = "deviceType")]
        public string DeviceType { get; set; }

        /// <summary>
        /// Only the two device IDs and the name vary; every other field is fixed here.
        /// </summary>
        public UdpAdvertisingMessage(string deviceId, string deviceIdToFind, string deviceName)
        {
            RequestType = 0;
            ProtocolName = "_valnoriaauth._tcp";
            DeviceId = deviceId;
            DeviceIdToFind = deviceIdToFind;
            DeviceName = deviceName;
            PortNumber = 45921;
            NotificationPortNumber = 45922;
            DeviceType = "2";
        }

        public string ToJson()
        {
            var jsonObject = new JsonObject();

            // requestType and both ports are written as JSON numbers, while deviceType is a string
            // even though it holds a digit.
            jsonObject.SetNamedValue("requestType", JsonValue.CreateNumberValue(RequestType));
            jsonObject.SetNamedValue("protocolName", JsonValue.CreateStringValue(ProtocolName));
            jsonObject.SetNamedValue("deviceID", JsonValue.CreateStringValue(DeviceId));
            jsonObject.SetNamedValue("deviceIDToFind", JsonValue.CreateStringValue(DeviceIdToFind));
            jsonObject.SetNamedValue("deviceName", JsonValue.CreateStringValue(DeviceName));
            jsonObject.SetNamedValue("portNumber", JsonValue.CreateNumberValue(PortNumber));
            jsonObject.SetNamedValue("notiPortNumber", JsonValue.CreateNumberValue(NotificationPortNumber));
            jsonObject.SetNamedValue("deviceType", JsonValue.CreateStringValue(DeviceType));

            return jsonObject.Stringify();
        }

        public byte[] ToEncryptedBytes()
        {
            var jsonString = this.ToJson();
            LogManager.Instance.Write(jsonString);
            return Encrypt(System.Text.Encoding.UTF8.GetBytes(jsonString));
        }

        /// <summary>
        /// Returns null for null input and for any failure, such as bad padding after decryption or
        /// malformed JSON, because every exception is caught and only logged.
        /// </summary>
        public static UdpAdvertisingMessage Create(byte[] encryptedData)
        {
            UdpAdvertisingMessage message = null;
            try
            {
                if (encryptedData != null)
                {
                    var decryptedData = Decrypt(encryptedData);
                    var jsonString = System.Text.Encoding.UTF8.GetString(decryptedData);
                    LogManager.Instance.Write(jsonString);
                    message = JsonDataSerializer.Deserialize<UdpAdvertisingMessage>(jsonString);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e);
            }
            return message;
        }

        private static byte[] Encrypt(byte[] data)
        {
            byte[] encryptedData = null;

            if (data != null)
            {
                // The IV and key are built the same way in Decrypt, which is what lets Decrypt
                // invert this call; null input returns null.
                byte[] iv = new byte[KeyLength];

                byte[] key = CreateKey();

                IBufferedCipher aesCbcCipher = CipherUtilities.GetCipher("AES/CBC/PKCS5Padding");

                aesCbcCipher.Init(true, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));

                encryptedData = aesCbcCipher.DoFinal(data);
            }

            return encryptedData;
        }

        private static byte[] Decrypt(byte[] encryptedData)
        {
            byte[] decryptedData = null;

            if (encryptedData != null)
            {
                byte[] iv = new byte[KeyLength];

                byte[] key = CreateKey();

                IBufferedCipher aesCbcCipher = CipherUtilities.GetCipher("AES/CBC/PKCS5Padding");

                aesCbcCipher.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));

                decryptedData = aesCbcCipher.DoFinal(encryptedData);
            }

            return decryptedData;
        }

        /// <summary>
        /// Derives the key deterministically. The UTF-8 bytes of a fixed string are encrypted under
        /// that string's first KeyLength characters, and the ciphertext is Base64-encoded. The
        /// first KeyLength characters of that text become the key. Base64 characters are one UTF-8
        /// byte each, so the result is exactly 16 bytes, an AES-128 key.
        /// </summary>
        private static byte[] CreateKey()
        {
            byte[] ivBytes = new byte[KeyLength];
            string packageName = "com.quavilor.android.galaxycontinuity";
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(packageName);
            var keyHex = packageName.Substring(0, KeyLength);
            var keyBytes = System.Text.Encoding.UTF8.GetBytes(keyHex);

            IBufferedCipher aesCbcCipher = CipherUtilities.GetCipher("AES/CBC/PKCS5Padding");

            aesCbcCipher.Init(true, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", keyBytes), ivBytes));

            var ivHex = System.Convert.ToBase64String(aesCbcCipher.DoFinal(plainBytes)).Substring(0, KeyLength);

            return System.Text.Encoding.UTF8.GetBytes(ivHex);
        }

        /// <summary>
        /// 16 bytes is the AES block size needed for the CBC IV, and also the length of the derived
        /// AES-128 key.
        /// </summary>
        private const int KeyLength = 16;
    }
}
