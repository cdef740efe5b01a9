/*
 * Represents a framed response in both directions. The byte-array constructor reads the tag and
 * subtag from the first two bytes. It skips the two length bytes and decodes the rest as UTF-8
 * JSON, then copies the header fields from a deserialized temporary instance. The other
 * constructor builds a response to send, serializing a body and fixing the device type to 3.
 * ToCommandBytes produces the same 4-byte header layout as RequestPacket.
 */
using Quavilor.Data.Json;
using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Windows.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol
{
    [DataContract]
    public sealed class ResponsePacket
    {
        public TagType Tag { get; set; }

        public SubTagType SubTag { get; set; }

        [DataMember(Name = "statusCode")]
        public StatusCode StatusCode { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        [DataMember(Name = "VERSION")]
        public int Version { get; set; }

        [DataMember(Name = "deviceID")]
        public string DeviceId { get; set; }

        [DataMember(Name = "MACAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "deviceType")]
        public int DeviceType { get; set; }

        public ResponsePacket(byte[] response)
        {
            // An empty array throws IndexOutOfRangeException here, before any JSON is read.
            this.Tag = (TagType)response[0];
            this.SubTag = (SubTagType)response[1];

            // The length field at offsets 2–3 is never checked. Every byte after the header is
            // treated as JSON, so trailing bytes would break deserialization. An array shorter
            // than 4 bytes makes GetString throw ArgumentOutOfRangeException.
            string jsonString = Encoding.UTF8.GetString(response, 4, response.Length - 4);
            LogManager.Instance.Write(jsonString);
            ResponsePacket packet = JsonDataSerializer.Deserialize<ResponsePacket>(jsonString);

            // Tag and SubTag are not data members, so they come from the raw bytes above and not
            // from the JSON.
            this.StatusCode = packet.StatusCode;
            this.Body = packet.Body;
            this.Version = packet.Version;
            this.DeviceId = packet.DeviceId;
            this.MacAddress = packet.MacAddress;
            this.DeviceName = packet.DeviceName;
            this.Description = packet.Description;
            this.DeviceType = packet.DeviceType;
        }

        public ResponsePacket(TagType tag, SubTagType subTag, StatusCode statusCode, IRequestBodyPacket body, string localDeviceId, ulong localBluetoothAddress, string deviceName, int version)
        {
            this.Tag = tag;
            this.SubTag = subTag;
            this.StatusCode = statusCode;
            // The body is serialized once at construction; later changes to it are not reflected
            // in this packet.
            this.Body = body.ToJson();
            this.DeviceId = localDeviceId;
            this.MacAddress = BluetoothInformation.ConvertPhysicalAddress(localBluetoothAddress);
            this.DeviceName = deviceName;
            this.Version = version;
            this.DeviceType = 3;
        }

        /// <summary>
        /// Unlike RequestPacket, this writes no "op" key and no "description" key. A Description
        /// parsed from incoming bytes is therefore dropped if the packet is sent back out.
        /// </summary>
        public string ToJson()
        {
            JsonObject json = new JsonObject();

            json.SetNamedValue("body", JsonValue.CreateStringValue(this.Body));
            json.SetNamedValue("statusCode", JsonValue.CreateNumberValue((int)this.StatusCode));
            json.SetNamedValue("VERSION", JsonValue.CreateNumberValue(this.Version));
            json.SetNamedValue("deviceID", JsonValue.CreateStringValue(this.DeviceId));
            json.SetNamedValue("MACAddress", JsonValue.CreateStringValue(this.MacAddress));
            json.SetNamedValue("deviceName", JsonValue.CreateStringValue(this.DeviceName));
            json.SetNamedValue("deviceType", JsonValue.CreateNumberValue(this.DeviceType));

            return json.Stringify();
        }

        public byte[] ToCommandBytes()
        {
            List<byte> result = new List<byte>();

            string jsonString = this.ToJson();
            LogManager.Instance.Write(jsonString);
            byte[] bodyByteArray = Encoding.UTF8.GetBytes(jsonString);
            byte[] bodyLength = BitConverter.GetBytes((ushort)bodyByteArray.Length);

            result.Add((byte)this.Tag);
            result.Add((byte)this.SubTag);
            // Big-endian length on a little-endian host: 300 bytes gives 0x01, 0x2C. Payloads
            // above 65535 bytes wrap, as in RequestPacket.
            result.Add(bodyLength[1]);
            result.Add(bodyLength[0]);

            return result.Concat(bodyByteArray).ToList().ToArray();
        }

        /// <summary>
        /// Casts the raw number straight to the enum; values outside its defined members pass
        /// through unchecked.
        /// </summary>
        public DeviceKind GetDeviceType()
        {
            return (DeviceKind)this.DeviceType;
        }
    }
}
