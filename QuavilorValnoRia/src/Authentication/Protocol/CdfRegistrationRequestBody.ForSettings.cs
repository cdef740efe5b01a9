/*
 * Adds an isForSettings flag and a constructor to the registration request body. The constructor
 * Base64-encodes the public key and challenge and stores the other arguments. ToJson then writes
 * seven named values, with isForSettings last.
 */
using System;
using Windows.Data.Json;
using System.Runtime.Serialization;

using Quavilor.Security.ExchangeActiveSyncProvisioning;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  public sealed partial class CdfRegistrationRequestBody: IRequestBodyPacket {
    #region DataContract

    [DataMember(Name = "isForSettings")]
    public bool IsForSettings { get; set; }

    #endregion

    #region Constructor

    public CdfRegistrationRequestBody(byte[] publicKey, byte[] challenge, string rfcommServiceId, ManufacturerType manufacturerType, bool isPinAvailable, bool isForSettings) {
      // Preprocess
      PublicKey           = Convert.ToBase64String(publicKey);
      // Both byte arrays must be non-null, or Convert.ToBase64String throws.
      Challenge           = Convert.ToBase64String(challenge);
      RfcommServiceId     = rfcommServiceId;
      this.ManufacturerType = manufacturerType;
      IsPinAvailable      = isPinAvailable;
      // The device name is read from the local machine when the body is built, not passed in by
      // the caller.
      DeviceName          = LocalDeviceInformation.GetLocalDeviceName();
      IsForSettings       = isForSettings;
    }

    #endregion

    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      jsonObject.SetNamedValue("publicKey", JsonValue.CreateStringValue(PublicKey));
      jsonObject.SetNamedValue("challenge", JsonValue.CreateStringValue(Challenge));
      jsonObject.SetNamedValue("rfcommServiceId", JsonValue.CreateStringValue(RfcommServiceId));
      // Cast to int so the manufacturer is sent as a number. Reordering or renumbering the enum
      // changes what is sent.
      jsonObject.SetNamedValue("manufacturerType", JsonValue.CreateNumberValue((int)ManufacturerType));
      jsonObject.SetNamedValue("isPinAvailable", JsonValue.CreateBooleanValue(IsPinAvailable));
      jsonObject.SetNamedValue("deviceName", JsonValue.CreateStringValue(DeviceName));
      jsonObject.SetNamedValue("isForSettings", JsonValue.CreateBooleanValue(IsForSettings));

      return jsonObject.Stringify();
    }
  }
}
