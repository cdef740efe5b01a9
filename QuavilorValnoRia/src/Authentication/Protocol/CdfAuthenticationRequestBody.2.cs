/*
 * Builds the JSON body of an authentication request. The constructor Base64-encodes five byte
 * arrays into string properties. The caller then sets the enroll and unlock flags, the unlock
 * method and the address on the public setters. ToJson writes all nine values under the same keys
 * as the DataMember names, and RequestPacket stores that string as its body.
 */
using System;
using System.Runtime.Serialization;

using Windows.Data.Json;

using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Authentication.Protocol {
  [DataContract]
  public sealed class CdfAuthenticationRequestBody: IRequestBodyPacket {
    #region DataContract
    
    [DataMember(Name = "srvNonce")]
    public string SrvNonce { get; set; }

    [DataMember(Name = "skNonce")]
    public string SkNonce { get; set; }

    [DataMember(Name = "dkNonce")]
    public string DkNonce { get; set; }

    [DataMember(Name = "srvHMAC")]
    public string SrvHmac { get; set; }

    [DataMember(Name = "isEnrollRequest")]
    public bool IsEnrollRequest { get; set; }

    [DataMember(Name = "isForUnlock")]
    public bool IsForUnlock { get; set; }

    [DataMember(Name = "unlockMethod")]
    public int UnlockMethod { get; set; }

    [DataMember(Name = "gearMACAddress")]
    public string GearBluetoothAddress { get; set; } = string.Empty;
      

    [DataMember(Name = "sessionKey")]
    public string EncryptedSessionKey { get; set; }

    #endregion

    #region Constructor

    public CdfAuthenticationRequestBody(byte[] srvNonce, byte[] skNonce, byte[] dkNonce, byte[] srvHmac, byte[] encryptedSessionKey) {
      #region Preprocess
      
      // Convert.ToBase64String throws ArgumentNullException on a null array, so every one of the
      // five byte arrays must be non-null.
      SrvNonce = Convert.ToBase64String(srvNonce);

      SkNonce = Convert.ToBase64String(skNonce);

      DkNonce = Convert.ToBase64String(dkNonce);

      SrvHmac = Convert.ToBase64String(srvHmac);

      EncryptedSessionKey = Convert.ToBase64String(encryptedSessionKey);

      #endregion
    }

    #endregion

    #region Public Method
    
    /// <summary>
    /// The JSON is built by hand, so a key renamed in a DataMember attribute must also be renamed
    /// here, or the two forms will disagree.
    /// </summary>
    public string ToJson() {
      JsonObject jsonObject = new JsonObject();

      jsonObject.SetNamedValue("srvNonce", JsonValue.CreateStringValue(SrvNonce));
      jsonObject.SetNamedValue("skNonce",  JsonValue.CreateStringValue(SkNonce));
      jsonObject.SetNamedValue("dkNonce",  JsonValue.CreateStringValue(DkNonce));
      jsonObject.SetNamedValue("srvHMAC",  JsonValue.CreateStringValue(SrvHmac));
      jsonObject.SetNamedValue("isEnrollRequest", JsonValue.CreateBooleanValue(IsEnrollRequest));
      jsonObject.SetNamedValue("isForUnlock", JsonValue.CreateBooleanValue(IsForUnlock));
      // CreateNumberValue takes a double; every int converts exactly, so the method number is sent
      // unchanged.
      jsonObject.SetNamedValue("unlockMethod",  JsonValue.CreateNumberValue(UnlockMethod));

      jsonObject.SetNamedValue("gearMACAddress", JsonValue.CreateStringValue(GearBluetoothAddress));
      jsonObject.SetNamedValue("sessionKey",     JsonValue.CreateStringValue(EncryptedSessionKey));

      return jsonObject.Stringify();
    }

    #endregion
  }
}
