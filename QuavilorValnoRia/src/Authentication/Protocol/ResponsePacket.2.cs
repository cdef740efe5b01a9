/*
 * Response packet in both directions. The byte-array constructor parses a received frame: tag and
 * subtag from the first two bytes, then JSON from offset 4, deserialized and copied field by
 * field. The other constructor builds an outbound response from an IRequestBodyPacket. ToJson and
 * ToCommandBytes then frame it with the same four-byte tag, subtag and big-endian length header
 * that RequestPacket uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

using Windows.Data.Json;

using Quavilor.Devices.Bluetooth;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Data.Json;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class ResponsePacket {
    #region DataContract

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

    #endregion

    #region Property

    public TagType Tag { get; set; }
    public SubTagType SubTag { get; set; }

    #endregion

    #region Constructor

    /// <summary>
    /// The frame must be at least four bytes long. Shorter input throws an index or argument
    /// exception, and bytes 2 and 3 (the length) are skipped.
    /// </summary>
    public ResponsePacket(byte[] response) {
      Tag                                     = (TagType)response[0];
      SubTag                                  = (SubTagType)response[1];

      // Everything after the header is decoded as UTF-8 JSON. Trailing bytes beyond the declared
      // length would be included too, because the length field is not checked.
      string responseString                   = Encoding.UTF8.GetString(response, 4, response.Length - 4);
      LogManager.Instance.Write(responseString);
      
      // Deserializes into a separate instance; a constructor cannot replace this, so each field is
      // copied across below.
      var responsePacket                      = JsonDataSerializer.Deserialize<ResponsePacket>(responseString);

      StatusCode                              = responsePacket.StatusCode;
      Body                                    = responsePacket.Body;
      Version                                 = responsePacket.Version;
      DeviceId                                = responsePacket.DeviceId;
      MacAddress                              = responsePacket.MacAddress;
      DeviceName                              = responsePacket.DeviceName;
      Description                             = responsePacket.Description;
    }

    /// <summary>
    /// Builds a response to send. Description is left at its default here.
    /// </summary>
    public ResponsePacket(TagType tag, SubTagType subTag, StatusCode statusCode, IRequestBodyPacket body, string localDeviceId, ulong localBluetoothAddress, string deviceName, int version) {
      Tag                                     = tag;
      SubTag                                  = subTag;
      StatusCode                              = statusCode;

      // Preprocess
      Body                                    = body.ToJson();
      DeviceId                                = localDeviceId;
      MacAddress                              = BluetoothInformation.ConvertPhysicalAddress(localBluetoothAddress);
      DeviceName                              = deviceName;
      Version = version;
    }
    
    #endregion

    #region Public Method

    /// <summary>
    /// Writes six keys. Description is not written, even though the parsing constructor reads it.
    /// </summary>
    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      jsonObject.SetNamedValue("body",        JsonValue.CreateStringValue(Body));
      // StatusCode is sent as its integer value, so the enum numbering is part of the wire format.
      jsonObject.SetNamedValue("statusCode",  JsonValue.CreateNumberValue((int)StatusCode));
      jsonObject.SetNamedValue("VERSION",     JsonValue.CreateNumberValue(Version));
      jsonObject.SetNamedValue("deviceID",    JsonValue.CreateStringValue(DeviceId));
      jsonObject.SetNamedValue("MACAddress",  JsonValue.CreateStringValue(MacAddress));
      jsonObject.SetNamedValue("deviceName",  JsonValue.CreateStringValue(DeviceName));

      return jsonObject.Stringify();
    }


    public byte[] ToCommandBytes() {
      List<byte> packet = new List<byte>();

      string responseJson = ToJson();
      LogManager.Instance.Write(responseJson, "ToCommandBytes");

      byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(responseJson);
      // Same framing rule as RequestPacket: the UTF-8 length is truncated to 16 bits, then the
      // high byte is written before the low byte.
      byte[] bodyLengthBytes = BitConverter.GetBytes((ushort)responseBytes.Length);

      packet.Add((byte)Tag);                   // Tag               (1)
      packet.Add((byte)SubTag);                // SubTag            (1)
      packet.Add(bodyLengthBytes[1]);          // BodyLength (High) (1)
      packet.Add(bodyLengthBytes[0]);          // BodyLength (Low)  (1)

      return packet.Concat(responseBytes).ToList().ToArray();
    }

    #endregion
  }
}
