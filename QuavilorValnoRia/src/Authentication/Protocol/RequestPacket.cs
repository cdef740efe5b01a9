/*
 * Frames an outgoing request for the Bluetooth link. The constructor serializes the supplied body
 * to JSON right away and keeps it as a string. It also formats the local Bluetooth address as
 * text. ToJson wraps that body string, as an escaped string and not as a nested object, together
 * with the device header fields. ToCommandBytes prefixes the UTF-8 bytes of that JSON with a
 * 4-byte header: tag, subtag, then a 2-byte big-endian length.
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
    public sealed class RequestPacket
    {
        /// <summary>
        /// Has no DataMember, so it is sent only as the first header byte and never appears in the
        /// JSON.
        /// </summary>
        public TagType Tag { get; set; }

        public SubTagType SubTag { get; set; }

        [DataMember(Name = "op")]
        public string Operation { get; set; }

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

        /// <summary>
        /// This default and the DeviceType default of 3 are what the JSON carries, because no
        /// constructor parameter sets them.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; } = "windows";

        [DataMember(Name = "deviceType")]
        public int DeviceType { get; set; } = 3;

        public RequestPacket(TagType tag, SubTagType subTag, string opertaion, IRequestBodyPacket body, string localDeviceId, ulong localBluetoothAddress, string deviceName, int version)
        {
            this.Tag = tag;
            this.SubTag = subTag;
            this.Operation = opertaion;
            // The body is serialized here, once. Changes made to the body object after
            // construction do not reach this packet.
            this.Body = body.ToJson();
            this.DeviceId = localDeviceId;
            this.MacAddress = BluetoothInformation.ConvertPhysicalAddress(localBluetoothAddress);
            this.DeviceName = deviceName;
            this.Version = version;
        }

        public string ToJson()
        {
            JsonObject json = new JsonObject();

            json.SetNamedValue("op", JsonValue.CreateStringValue(this.Operation));
            json.SetNamedValue("body", JsonValue.CreateStringValue(this.Body));
            json.SetNamedValue("description", JsonValue.CreateStringValue(this.Description));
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
            // The cast keeps only the low 16 bits, so a payload above 65535 bytes wraps around.
            // For example, 65536 becomes 0.
            byte[] bodyLength = BitConverter.GetBytes((ushort)bodyByteArray.Length);

            result.Add((byte)this.Tag);
            result.Add((byte)this.SubTag);
            // BitConverter returns the low byte first on a little-endian host, so index 1 is
            // written first to get big-endian order. For a 300-byte payload (0x012C) the header is
            // 0x01, 0x2C.
            result.Add(bodyLength[1]);
            result.Add(bodyLength[0]);

            return result.Concat(bodyByteArray).ToList().ToArray();
        }
    }
}
