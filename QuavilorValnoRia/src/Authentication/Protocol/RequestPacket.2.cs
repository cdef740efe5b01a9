/*
 * Outbound request packet: an operation name, a body produced by an IRequestBodyPacket, device
 * identity and a version. ToJson writes these seven fields as JSON, and ToCommandBytes frames that
 * JSON behind a four-byte header of tag, subtag and big-endian length. Tag and SubTag carry no
 * DataMember attribute, so they appear only in the header and never in the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Windows.Data.Json;

using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  // JSON
  [DataContract]
  public sealed class RequestPacket {
    #region DataContract

    [DataMember(Name = "op")]
    public string Operation { get; set; }

    [DataMember(Name = "body")]
    public string Body { get; set; }

    [DataMember(Name = "description")]
    public string Description { get; set; } = "windows";

    [DataMember(Name = "VERSION")]
    public int Version { get; set; }

    [DataMember(Name = "deviceID")]
    public string DeviceId { get; set; }

    [DataMember(Name = "MACAddress")]
    public string MacAddress { get; set; }

    [DataMember(Name = "deviceName")]
    public string DeviceName { get; set; }

    #endregion

    #region Property

    public TagType Tag { get; set; }
    public SubTagType SubTag { get; set; }

    #endregion

    #region Constructor

    public RequestPacket(TagType tag, SubTagType subTag, string opertaion, IRequestBodyPacket body, string localDeviceId, ulong localBluetoothAddress, string deviceName, int version) {
      Tag       = tag;
      SubTag    = subTag;
      Operation = opertaion;
      // The body is stored as a JSON string, so ToJson embeds it as an escaped string value, not
      // as a nested object.
      Body      = body.ToJson();
      DeviceId  = localDeviceId;

      // Preprocess
      MacAddress = BluetoothInformation.ConvertPhysicalAddress(localBluetoothAddress);
      DeviceName = deviceName;
      Version = version;
    }

    #endregion

    #region Public Method

    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      jsonObject.SetNamedValue("op",          JsonValue.CreateStringValue(Operation));
      jsonObject.SetNamedValue("body",        JsonValue.CreateStringValue(Body));
      jsonObject.SetNamedValue("description", JsonValue.CreateStringValue(Description));
      jsonObject.SetNamedValue("VERSION",     JsonValue.CreateNumberValue(Version));
      jsonObject.SetNamedValue("deviceID",    JsonValue.CreateStringValue(DeviceId));
      jsonObject.SetNamedValue("MACAddress",  JsonValue.CreateStringValue(MacAddress));
      jsonObject.SetNamedValue("deviceName",  JsonValue.CreateStringValue(DeviceName));

      return jsonObject.Stringify();
    }

    /// <summary>
    /// Produces [Tag][SubTag][LenHi][LenLo] followed by the UTF-8 JSON. The length counts UTF-8
    /// bytes, not characters.
    /// </summary>
    public byte[] ToCommandBytes() {
      List<byte> packet = new List<byte>();

      string requestJson = ToJson();
      LogManager.Instance.Write(requestJson, "ToCommandBytes");

      byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(requestJson);
      // The length is truncated to 16 bits, so a JSON payload of 70000 bytes would be framed as
      // 4464. On a little-endian machine, 300 bytes gives {0x2C, 0x01}.
      byte[] bodyLengthBytes = BitConverter.GetBytes((ushort)requestBytes.Length);

      packet.Add((byte)Tag);                   // Tag               (1)
      packet.Add((byte)SubTag);                // SubTag            (1)
      // Byte 1 goes first, so the length is written high byte first. For 300 bytes (0x012C) the
      // header carries 0x01 then 0x2C.
      packet.Add(bodyLengthBytes[1]);          // BodyLength (High) (1)
      packet.Add(bodyLengthBytes[0]);          // BodyLength (Low)  (1)

      return packet.Concat(requestBytes).ToList().ToArray();
    }

    #endregion
  }
}
